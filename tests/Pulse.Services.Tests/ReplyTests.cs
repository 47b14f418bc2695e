/*
 * Integration tests for replies to activities: comments, answers and votes, likes, following an
 * activity, tags, read-later and invites. Each test makes activities and replies as one caller and
 * checks what another caller reads, what they are notified of, and what they are forbidden to do.
 * make posts and returns the new item's relative path, and throughFeed rewrites any such path into
 * the form that goes through the stream's own feed, so most tests check that both path forms act
 * on the same item. newest reads the latest notification of a kind, so tests read it right after
 * the step that should raise it.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Pulse.Services.Tests
{
    /// <summary>
    /// Comments, answers, votes, likes, following activities, tags, read later and activity invites.
    /// </summary>
    public class ReplyTests : StreamsSiteTests
    {
        public ReplyTests(StreamsSite streams) : base(streams)
        {
        }

        string stream(string cookie)
        {
            // Builds the caller's own stream path from the id returned by streams/my.
            return "streams/" + get("streams/my", cookie)["id"];
        }

        /// <summary>
        /// Posts (or replies) and answers the path of what was made.
        /// </summary>
        string make(string path, string json, string cookie)
        {
            // Any status other than 201 fails the test, and the returned path has Base removed so
            // it can be used directly with get and post.
            var reply = post(path, json, cookie);
            Assert.Equal(201, reply.Status);
            return reply.Header("Location").Substring(Base.Length);
        }

        /// <summary>
        /// The same path through the stream's feed (the FA form).
        /// </summary>
        static string throughFeed(string path)
        {
            // Inserts feeds/{streamId} after the stream, reusing the stream id as the feed id; for
            // example, "streams/abc/activities/7" splits into four parts and becomes
            // "streams/abc/feeds/abc/activities/7".
            var parts = path.Split('/');
            return string.Join("/", parts.Take(2)) + "/feeds/" + parts[1] + "/" + string.Join("/", parts.Skip(2));
        }

        JToken activity(string path, string cookie)
        {
            return get(path, cookie)["activity"];
        }

        /// <summary>
        /// The newest unread notification of the kind, as its text and the path it refers to.
        /// </summary>
        Tuple<string, string> newest(string kind, string cookie)
        {
            // Returns the first notification of the kind, or null when there is none, paired with
            // its reference path with Base removed.
            var notification = get("streams/my/notifications?type=" + kind, cookie)["notifications"].FirstOrDefault();
            return notification == null ? null : Tuple.Create((string)notification["text"], ((string)notification["reference"]["url"]).Substring(Base.Length));
        }

        [Fact]
        public void CommentsAreAddedReadAndDeletedInEachForm()
        {
            string post = make(stream(_user) + "/activities", "{\"text\":\"Lunch?\"}", _user);
            string question = make(stream(_user) + "/activities", "{\"text\":\"Where?\",\"type\":\"question\"}", _user);
            string answer = make(question + "/answers", "{\"text\":\"Downtown\"}", _other);

            string comment = make(post + "/comments", "{\"text\":\"Yes!\"}", _other);
            // Read right after the first comment, so the notification refers to that comment and
            // to the post's text.
            var notified = newest("comment", _user);
            string viaFeed = make(throughFeed(post) + "/comments", "{\"text\":\"Via the feed\"}", _other);
            string onAnswer = make(answer + "/comments", "{\"text\":\"Really?\"}", _user);

            // A comment's path is its post's path followed by /comments/{id}.
            Assert.Equal(post + "/comments/" + comment.Split('/').Last(), comment);
            Assert.Equal(Tuple.Create(get("streams/my", _other)["name"] + " commented on Lunch?", comment), notified);
            Assert.Equal("Yes!", (string)activity(comment, _user)["text"]);
            Assert.Equal("Via the feed", (string)activity(throughFeed(viaFeed), _user)["text"]);
            // The comment on the answer is read again at the answer's path plus its last segment,
            // as _other, the answer's author.
            Assert.Equal("Really?", (string)activity(answer + "/comments/" + onAnswer.Split('/').Last(), _other)["text"]);
            // Only the post's two comments are listed, oldest first; the comment on the answer is
            // kept apart.
            Assert.Equal(new[] { "Yes!", "Via the feed" }, activity(post, _user)["comments"].Select(x => (string)x["text"]));
            Assert.Equal(200, _site.Send("DELETE", comment, cookie: _other).Status);
            // Each comment is deleted by its own author, one of them through the feed form of its
            // path.
            Assert.Equal(200, _site.Send("DELETE", throughFeed(viaFeed), cookie: _other).Status);
            Assert.Equal(200, _site.Send("DELETE", answer + "/comments/" + onAnswer.Split('/').Last(), cookie: _user).Status);
            Assert.Equal(0, (int)activity(post, _user)["totalComments"]);
            Assert.Equal(404, _site.Send("GET", comment, cookie: _user).Status);
        }

        [Fact]
        public void AMentionGrantInACommentLetsTheMentionedReadThePostAndTellsThem()
        {
            // The page grants access only to _user, so _other is refused the post until the
            // mention below.
            string page = created(post("streams/pages", "{\"name\":\"Board\",\"security\":{\"accountAccess\":[{\"id\":\"" + get("streams/my", _user)["id"] + "\",\"role\":\"Author\"}]}}", _user));
            string post1 = make(page + "/activities", "{\"text\":\"Budget\"}", _user);
            Assert.Equal(403, _site.Send("GET", post1, cookie: _other).Status);

            // The comment names _other's stream address in brackets and sets grantMentionAccess,
            // which lets _other read the post and sends _other a mention notification pointing at
            // the comment.
            string comment = make(post1 + "/comments", "{\"text\":\"See [" + Base + stream(_other) + "]\",\"grantMentionAccess\":true}", _user);

            Assert.Equal("Budget", (string)activity(post1, _other)["text"]);
            Assert.Equal(comment, newest("mention", _other).Item2);
        }

        [Fact]
        public void AnAnswerTakesOneVoteFromEachUser()
        {
            string question = make(stream(_user) + "/activities", "{\"text\":\"Best editor?\",\"type\":\"question\"}", _user);
            string answer = make(question + "/answers", "{\"text\":\"vim\"}", _other);
            // Returns only the status of a vote cast by _user on the answer.
            Func<string, int> vote = value => post(answer + "/votes", "{\"vote\":\"" + value + "\"}", _user).Status;
            // The total is read by _other from the question's first answer.
            Func<int> total = () => (int)activity(question, _other)["answers"][0]["totalVotes"];

            Assert.Equal("answer vim", activity(answer, _user)["type"] + " " + activity(answer, _user)["text"]);
            Assert.Equal("vim", (string)activity(throughFeed(answer), _user)["text"]);
            Assert.Equal(200, vote("up"));
            // Casting the same vote a second time is refused and leaves the total at 1.
            Assert.Equal(403, vote("up"));
            Assert.Equal(1, total());
            Assert.Equal("up", (string)activity(question, _user)["answers"][0]["currentVote"]);
            // Changing the vote replaces it, moving the total from 1 to -1; "none" then clears it
            // back to 0.
            Assert.Equal(200, vote("down"));
            Assert.Equal(-1, total());
            Assert.Equal(200, vote("none"));
            Assert.Equal(0, total());
            string plain = make(stream(_user) + "/activities", "{\"text\":\"plain\"}", _user);
            // Answers can only be added to a question, so a plain activity gives 404.
            Assert.Equal(404, post(plain + "/answers", "{\"text\":\"no\"}", _other).Status);
            // The answerer deletes the answer through the feed form, and the question's answer
            // count drops to zero.
            Assert.Equal(200, _site.Send("DELETE", throughFeed(answer), cookie: _other).Status);
            Assert.Equal(0, (int)activity(question, _user)["totalAnswers"]);
        }

        [Fact]
        public void ALikeCountsOnceAndIsReadThroughTheFeed()
        {
            string post1 = make(stream(_user) + "/activities", "{\"text\":\"Like me\"}", _user);
            string question = make(stream(_user) + "/activities", "{\"text\":\"Tea?\",\"type\":\"question\"}", _user);
            string answer = make(question + "/answers", "{\"text\":\"Green\"}", _other);

            post(post1 + "/likes", "{\"isLiked\":true}", _other);
            // The second like comes from the same caller through the feed form, so the total stays
            // at one.
            post(throughFeed(post1) + "/likes", "{\"isLiked\":true}", _other);
            var liked = activity(post1, _user);
            // The like notification refers to the like itself, at the post's path plus
            // /likes/{id}.
            var like = newest("like", _user);
            post(answer + "/likes", "{\"isLiked\":true}", _user);
            var answerLike = newest("like", _other);

            Assert.Equal(1, (int)liked["totalLikes"]);
            Assert.Equal(get("streams/my", _other)["name"], liked["likes"][0]["name"]);
            // Reading the like through the feed form still reports its url in the plain stream
            // form.
            Assert.Equal(Base + post1 + "/likes/" + like.Item2.Split('/').Last(), (string)activity(throughFeed(like.Item2), _user)["url"]);
            Assert.Equal(Base + answer + "/likes/" + answerLike.Item2.Split('/').Last(), (string)activity(throughFeed(answerLike.Item2), _other)["url"]);
            Assert.Equal(1, (int)activity(question, _user)["answers"][0]["totalLikes"]);
            Assert.Equal(200, post(post1 + "/likes", "{\"isLiked\":false}", _other).Status);
            // Unliking twice returns 200 both times and leaves the total at zero.
            Assert.Equal(200, post(post1 + "/likes", "{\"isLiked\":false}", _other).Status);
            Assert.Equal(0, (int)activity(post1, _user)["totalLikes"]);
        }

        [Fact]
        public void AFollowedActivityBringsItsReplies()
        {
            string post1 = make(stream(_user) + "/activities", "{\"text\":\"Plans\"}", _user);
            // The admin's notifications are marked read first, so newest sees only notifications
            // raised after this point.
            post("streams/my/notifications", "{\"isRead\":true}", _admin);

            Assert.Equal(200, post("streams/my/subscriptions", "{\"url\":\"" + Base + post1 + "\",\"isSubscribed\":true}", _admin).Status);
            make(post1 + "/comments", "{\"text\":\"Count me in\"}", _other);
            var followed = newest("comment", _admin);
            post("streams/my/notifications", "{\"isRead\":true}", _admin);
            // After unfollowing, a further comment leaves the admin with no unread comment
            // notification.
            Assert.Equal(200, post("streams/my/subscriptions", "{\"url\":\"" + Base + post1 + "\",\"isSubscribed\":false}", _admin).Status);
            make(post1 + "/comments", "{\"text\":\"Me too\"}", _other);

            Assert.EndsWith("commented on Plans", followed.Item1);
            Assert.Null(newest("comment", _admin));
        }

        [Fact]
        public void TagsFileStreamsFeedsAndActivities()
        {
            string mine = stream(_other);
            // Returns the tag names of the stream's first feed.
            Func<string[]> streamTags = () => get(mine, _other)["feeds"][0]["tags"].Select(x => (string)x["name"]).ToArray();

            post(mine + "/tags", "{\"tagName\":\"engineering\",\"isSubscribed\":true}", _other);
            post(mine + "/tags", "{\"tags\":[\"engineering\",\"devs\"],\"isSubscribed\":true}", _other);
            var both = streamTags();
            // After this unsubscribe the stream lists no tags at all, including "engineering".
            post(mine + "/tags", "{\"tags\":[\"devs\"],\"isSubscribed\":false}", _other);
            var none = streamTags();
            // XML through the feed form leaves the stream with just "xml-tag".
            _site.Send("POST", mine + "/feeds/" + mine.Split('/').Last() + "/tags", "text/xml", "<subscribe><tagName>xml-tag</tagName><isSubscribed>true</isSubscribed></subscribe>", cookie: _other);

            Assert.Equal(new[] { "engineering", "devs" }, both);
            Assert.Empty(none);
            Assert.Equal(new[] { "xml-tag" }, streamTags());

            string tag = make("streams/tags", "{\"name\":\"software\"}", _other);
            // Tagging a tag records the new tag under it, which the site's TagParent reports.
            post(tag + "/tags", "{\"tagName\":\"databases\",\"isSubscribed\":true}", _other);
            Assert.Equal("software", _site.TagParent("databases"));

            string post1 = make(mine + "/activities", "{\"text\":\"Release notes\"}", _other);
            post(post1 + "/tags", "{\"tags\":[\"release\",\"notes\"],\"isSubscribed\":true}", _other);
            var tagged = activity(post1, _other)["tags"].Select(x => (string)x["name"]).ToArray();
            // After this later tag the activity lists only "shipped", not the earlier two.
            post(throughFeed(post1) + "/tags", "{\"tagName\":\"shipped\",\"isSubscribed\":true}", _other);

            Assert.Equal(new[] { "release", "notes" }, tagged);
            Assert.Equal(new[] { "shipped" }, activity(post1, _other)["tags"].Select(x => (string)x["name"]));
            // _user does not own the activity and may not tag it.
            Assert.Equal(403, post(post1 + "/tags", "{\"tagName\":\"spam\",\"isSubscribed\":true}", _user).Status);
            // A 101-character tag name yields a server error.
            Assert.Equal(500, post(post1 + "/tags", "{\"tagName\":\"" + new string('x', 101) + "\",\"isSubscribed\":true}", _other).Status);
        }

        [Fact]
        public void ReadLaterKeepsAnActivityForTheCaller()
        {
            string post1 = make(stream(_user) + "/activities", "{\"text\":\"Long read\"}", _user);
            Func<string[]> saved = () => get("streams/my/activities?view=readLater", _other)["activities"].Select(x => (string)x["text"]).ToArray();

            post(post1 + "/read-later", "{\"readLater\":true}", _other);
            var kept = saved();
            // Read-later is switched off through the feed form and is kept per caller, so _user's
            // view stays empty throughout.
            post(throughFeed(post1) + "/read-later", "{\"readLater\":false}", _other);

            Assert.Equal(new[] { "Long read" }, kept);
            Assert.Empty(saved());
            Assert.Empty(get("streams/my/activities?view=readLater", _user)["activities"]);
        }

        [Fact]
        public void AnActivityInviteNotifiesAndMailsTheInvitees()
        {
            string post1 = make(stream(_user) + "/activities", "{\"text\":\"Offsite\"}", _user);
            string group = _site.PostJson("access/groups", "{\"name\":\"Offsite crew\"}", _admin).Header("Location").Substring(Base.Length);
            // Adds the admin to the group, so inviting the group reaches the admin.
            _site.PostJson(group, "{\"name\":\"Offsite crew\",\"users\":[\"" + get("streams/my", _admin)["id"] + "\"]}", _admin);
            // Gives the admin a name and an email address so that a group invite can be mailed.
            post("streams/my/profile", "{\"firstName\":\"Pulse\",\"lastName\":\"Admin\",\"emailAddress\":\"admin@example.com\"}", _admin);
            // Counts existing mails so that only those sent by the invites below are checked.
            int mails = _streams.Mail.Messages.Length;

            Assert.Equal(200, post(post1 + "/invites", "{\"users\":[\"" + Base + stream(_other) + "\"],\"personalMessage\":\"Come along\"}", _user).Status);
            Assert.Equal(200, post(post1 + "/invites", "{\"groups\":[\"" + Base + "streams/" + group.Split('/').Last() + "\"]}", _user).Status);
            // An empty invite is accepted and sends no mail, so the three calls send two mails in
            // all.
            Assert.Equal(200, post(post1 + "/invites", "{}", _user).Status);
            var sent = _streams.Mail.Messages.Skip(mails).ToArray();

            Assert.Equal(2, sent.Length);
            Assert.Contains("Come along", sent[0]);
            Assert.Contains("To: admin@example.com", sent[1]);
            Assert.Equal(Tuple.Create(get("streams/my", _user)["name"] + " invites you to Offsite", post1), newest("invite", _other));
            // The invite list gives the invitees' names in the order they were invited, with the
            // group member listed as a user.
            Assert.Equal(new[] { get("streams/my", _other)["name"], get("streams/my", _admin)["name"] }.Select(x => (string)x), get(post1 + "/invites", _user)["users"].Select(x => (string)x["name"]));
        }
    }
}

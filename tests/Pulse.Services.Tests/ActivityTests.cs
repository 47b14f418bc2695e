/*
 * Tests the activity endpoints: posting every kind, refusing mentions of people who cannot read,
 * edit rules, reading through a stream or a feed, paging and list views, pending counts,
 * notifications and deletion. It inherits the get and post helpers, Base, _site and three sign-in
 * cookies (_user, _other, _admin) from StreamsSiteTests. Most tests create their own pages, posts
 * or views and assert on what they just created. Paths that the site returns as absolute URLs have
 * Base stripped so they can go back through the helpers.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Pulse.Services.Tests
{
    /// <summary>
    /// Posting, editing, reading, listing, counting and deleting activities, and their notifications.
    /// </summary>
    public class ActivityTests : StreamsSiteTests
    {
        /// <summary>
        /// Passes the shared StreamsSite fixture to the base class, which holds the site and the
        /// cookies.
        /// </summary>
        public ActivityTests(StreamsSite streams) : base(streams)
        {
        }

        string streamOf(string cookie)
        {
            // "streams/my" resolves to the caller's own stream, and its id gives that stream's
            // path.
            return "streams/" + get("streams/my", cookie)["id"];
        }

        /// <summary>
        /// Posts and answers the new activity's path.
        /// </summary>
        string postTo(string stream, string json, string cookie)
        {
            var reply = post(stream + "/activities", json, cookie);
            // Asserting 201 here makes a failed post stop the test at its source instead of at a
            // later bad path.
            Assert.Equal(201, reply.Status);
            // Location is absolute, so Base is removed, leaving for example
            // "streams/<id>/activities/<id>".
            return reply.Header("Location").Substring(Base.Length);
        }

        JToken activity(string path, string cookie)
        {
            return get(path, cookie)["activity"];
        }

        string mention(string cookie)
        {
            // A mention is the mentioned user's absolute stream URL in square brackets, placed in
            // the post text.
            return "[" + Base + streamOf(cookie) + "]";
        }

        [Fact]
        public void EachKindOfPostIsStoredAsPosted()
        {
            // Pages are created by posting to streams/pages, and the page id is the last segment
            // of the Location header.
            string page = "streams/" + post("streams/pages", "{\"name\":\"Sales\"}", _user).Header("Location").Split('/').Last();
            string status = postTo(streamOf(_user), "{\"text\":\"Hello " + mention(_other) + "\",\"tags\":[\"crm\"]}", _user);
            string onPage = postTo(page, "{\"text\":\"On the page\"}", _other);
            string link = postTo(streamOf(_user), "{\"text\":\"Look\",\"link\":\"www.example.com\"}", _user);
            // A share links to the status activity's absolute URL; 422 checks that the shared
            // activity's text starts with "Hello".
            string share = postTo(streamOf(_other), "{\"text\":\"Worth it\",\"type\":\"share\",\"link\":\"" + Base + status + "\"}", _other);
            string question = postTo(streamOf(_user), "{\"text\":\"Why?\",\"type\":\"question\"}", _user);
            string article = postTo(streamOf(_user), "{\"type\":\"article\",\"title\":\"News\",\"text\":\"Body\",\"html\":\"<p>Body</p>\"}", _user);
            // A verb post is stored with the verb itself as its type, so 425 expects "approved".
            string verb = postTo(streamOf(_user), "{\"type\":\"verb\",\"verb\":\"approved\",\"entityUrl\":\"" + Base + streamOf(_user) + "\",\"directObjectUrl\":\"" + Base + page + "\"}", _user);
            // A bracketed placeholder in custom text comes back as a replacement entry, as 426
            // checks.
            string custom = postTo(streamOf(_user), "{\"type\":\"custom\",\"text\":\"[PostedBy-DisplayName] closed a deal\"}", _user);

            Assert.Equal("status crm " + Base + streamOf(_other), string.Join(" ", activity(status, _other)["type"], activity(status, _other)["tags"][0]["name"], activity(status, _other)["mentions"][0]["url"]));
            Assert.Equal("On the page", (string)activity(onPage, _user)["text"]);
            Assert.Equal("link http://www.example.com", activity(link, _user)["type"] + " " + activity(link, _user)["link"]);
            Assert.Equal("share Hello", activity(share, _user)["type"] + " " + ((string)activity(share, _user)["sharedActivity"]["text"]).Split(' ')[0]);
            Assert.Equal("question Why?", activity(question, _user)["type"] + " " + activity(question, _user)["text"]);
            Assert.Equal("article News <p>Body</p>", string.Join(" ", activity(article, _user)["type"], activity(article, _user)["title"], activity(article, _user)["html"]));
            Assert.Equal("approved", (string)activity(verb, _user)["type"]);
            Assert.Equal("custom [PostedBy-DisplayName]", activity(custom, _user)["type"] + " " + activity(custom, _user)["replacements"][0]["text"]);
        }

        [Fact]
        public void AMentionOfSomeoneWhoCannotReadIsRefusedAndOnlyWritersPost()
        {
            string user = (string)get("streams/my", _user)["id"], other = (string)get("streams/my", _other)["id"];
            // Secret gives the user Author and the other Reader; Hidden gives only the user
            // access.
            string secret = "streams/" + post("streams/pages", "{\"name\":\"Secret\",\"security\":{\"accountAccess\":[{\"id\":\"" + user + "\",\"role\":\"Author\"},{\"id\":\"" + other + "\",\"role\":\"Reader\"}]}}", _user).Header("Location").Split('/').Last();
            string hidden = "streams/" + post("streams/pages", "{\"name\":\"Hidden\",\"security\":{\"accountAccess\":[{\"id\":\"" + user + "\",\"role\":\"Author\"}]}}", _user).Header("Location").Split('/').Last();

            // With requireMentionAccess, mentioning someone who cannot read the page is rejected.
            // The reply names the mention and whether the author may grant access, and 440 shows
            // nothing was posted.
            var refused = JObject.Parse(post(hidden + "/activities", "{\"text\":\"See " + mention(_other) + "\",\"requireMentionAccess\":true}", _user).Body);

            Assert.Equal(Base + "streams/" + other, (string)refused["rejectedMentions"][0]["url"]);
            Assert.True((bool)refused["canGrantMentionAccess"]);
            Assert.Empty(get(hidden + "/activities", _user)["activities"]);
            // A Reader may read Secret but not post to it.
            Assert.Equal(403, post(secret + "/activities", "{\"text\":\"Me too\"}", _other).Status);
            Assert.Equal(403, _site.Send("GET", postTo(hidden, "{\"text\":\"for me only\"}", _user), cookie: _other).Status);
        }

        [Fact]
        public void ArticlesAndQuestionsAreEditedOtherKindsNot()
        {
            string article = postTo(streamOf(_user), "{\"type\":\"article\",\"title\":\"News\",\"text\":\"Body\",\"html\":\"<p>Body</p>\"}", _user);
            string question = postTo(streamOf(_user), "{\"text\":\"Why?\",\"type\":\"question\"}", _user);
            string status = postTo(streamOf(_user), "{\"text\":\"Plain\"}", _user);

            // Editing posts new content to the activity's own path; only articles and questions
            // accept it, and only from their author.
            Assert.Equal(200, post(article, "{\"title\":\"News, again\",\"text\":\"Body 2\",\"html\":\"<p>Body 2</p>\"}", _user).Status);
            Assert.Equal(200, post(question, "{\"text\":\"Why not?\"}", _user).Status);

            Assert.Equal("News, again Body 2 <p>Body 2</p>", string.Join(" ", activity(article, _other)["title"], activity(article, _other)["text"], activity(article, _other)["html"]));
            Assert.Equal("Why not?", (string)activity(question, _other)["text"]);
            Assert.Equal(403, post(status, "{\"text\":\"Changed\"}", _user).Status);
            Assert.Equal(403, post(article, "{\"title\":\"Mine\",\"text\":\"x\"}", _other).Status);
        }

        [Fact]
        public void AnActivityIsReadThroughItsStreamOrItsFeed()
        {
            string stream = streamOf(_user), status = postTo(stream, "{\"text\":\"Read me\"}", _user);
            // The same activity can also be reached as feeds/<streamId>/activities/<activityId>
            // under the stream.
            string throughFeed = status.Replace("/activities/", "/feeds/" + stream.Split('/').Last() + "/activities/");

            // JSON must be asked for through the accept header; without one the reply at 468 is
            // XML with its own media type.
            var json = _site.Send("GET", status, accept: "application/json", cookie: _other);
            var xml = _site.Send("GET", throughFeed, cookie: _other);

            Assert.Equal("application/vnd.pulse.activity+json", json.Header("Content-Type").Split(';')[0]);
            Assert.Equal(Base + stream, (string)JObject.Parse(json.Body)["stream"]["url"]);
            Assert.Equal("application/vnd.pulse.activity+xml", xml.Header("Content-Type").Split(';')[0]);
            Assert.Contains("<text>Read me</text>", xml.Body);
            Assert.Equal(404, _site.Send("GET", stream + "/activities/" + Guid.NewGuid(), cookie: _other).Status);
        }

        [Fact]
        public void ListsPageThroughTimelinesViewsTagsAndQuestions()
        {
            string page = "streams/" + post("streams/pages", "{\"name\":\"Busy\"}", _admin).Header("Location").Split('/').Last();
            // 21 posts against a page size of 20: the first page holds Busy 21 down to Busy 2, and
            // the older page holds only Busy 1.
            for (int i = 1; i <= 21; i++)
                postTo(page, "{\"text\":\"Busy " + i + "\"}", _admin);
            postTo(streamOf(_admin), "{\"text\":\"Tagged " + mention(_other) + "\",\"tags\":[\"busy-tag\"]}", _admin);
            // Subscribing puts the page into the other user's personal view, which 496 checks.
            post("streams/my/subscriptions", "{\"url\":\"" + Base + page + "/activities\",\"isSubscribed\":true}", _other);
            string view = post("streams/my/views", "{\"name\":\"Busy\",\"feeds\":[\"" + Base + page + "/activities\"]}", _other).Header("Location").Split('/').Last();

            var first = get(page + "/activities", _other);
            var second = get(((string)first["paging"]["older"]).Substring(Base.Length), _other);
            var back = get(((string)second["paging"]["newer"]).Substring(Base.Length), _other);
            // Lists a path as the other user and joins the texts of its first two, newest,
            // activities.
            Func<string, string> texts = path => string.Join(",", get(path, _other)["activities"].Take(2).Select(x => (string)x["text"]));

            Assert.Equal(20, first["activities"].Count());
            Assert.Null((string)first["paging"]["newer"]);
            Assert.Equal("Busy 1", (string)second["activities"].Single()["text"]);
            Assert.Equal("Busy 21", (string)back["activities"][0]["text"]);
            Assert.Equal("Busy 21,Busy 20", texts("streams/my/activities?view=personal"));
            Assert.Equal("Busy 21,Busy 20", texts("streams/my/activities?view=" + view));
            Assert.StartsWith("Tagged", texts("streams/my/activities?view=mentions"));
            Assert.StartsWith("Tagged", texts(streamOf(_admin) + "/activities"));
            // The tag's url comes from the activity itself, so its activities list should begin
            // with the tagged post.
            string tag = ((string)get(streamOf(_admin) + "/activities", _other)["activities"][0]["tags"][0]["url"]).Substring(Base.Length);
            Assert.StartsWith("Tagged", texts(tag + "/activities"));
            Assert.Empty(get("streams/my/activities?view=readLater", _other)["activities"]);

            postTo(streamOf(_admin), "{\"text\":\"Anyone?\",\"type\":\"question\"}", _admin);
            // The question can share the unanswered list with others, so only its first entry is
            // checked.
            Assert.Equal("Anyone?", texts("streams/questions/activities?view=unanswered").Split(',')[0]);
            Assert.Equal("Anyone?", string.Join(",", get("streams/questions/activities?view=my", _admin)["activities"].Select(x => (string)x["text"])));
            Assert.Empty(get("streams/questions/activities?view=my", _other)["activities"]);
            // An unknown view name gives 500.
            Assert.Equal(500, _site.Send("GET", "streams/questions/activities?view=bogus", cookie: _other).Status);
        }

        [Fact]
        public void ThePendingCountIsOfNewerActivities()
        {
            string stream = streamOf(_other), oldest = postTo(stream, "{\"text\":\"Seen\"}", _other);
            postTo(stream, "{\"text\":\"New 1\"}", _other);
            postTo(stream, "{\"text\":\"New 2\"}", _other);
            string view = post("streams/my/views", "{\"name\":\"Other\",\"feeds\":[\"" + Base + stream + "/activities\"]}", _user).Header("Location").Split('/').Last();
            // The pending count takes an activity id; with "Seen" as the point, the two later
            // posts give 2.
            string after = oldest.Split('/').Last();

            Assert.Equal(2, (int)get(stream + "/activities/pending?after=" + after, _user)["count"]);
            Assert.Equal(2, (int)get("streams/my/activities/pending?after=" + after + "&feedViewId=" + view, _user)["count"]);
            Assert.Equal(2, (int)get("streams/my/activities/pending?after=" + after, _other)["count"]);
            // Without an after id the count is 0, not the number of all activities.
            Assert.Equal(0, (int)get("streams/my/activities/pending", _other)["count"]);
        }

        [Fact]
        public void NotificationsListMentionsAndAreCleared()
        {
            string stream = streamOf(_admin);
            // Marking every notification read first means the mention below is the only unread
            // one, so totalUnread is 1.
            post("streams/my/notifications", "{\"isRead\":true}", _user);
            postTo(stream, "{\"text\":\"Ping " + mention(_user) + "\"}", _admin);

            var all = get("streams/my/notifications", _user);
            var mentions = get("streams/my/notifications?type=mention", _user);
            string one = ((string)mentions["notifications"][0]["url"]).Substring(Base.Length);

            Assert.Equal(1, (int)all["totalUnread"]);
            Assert.StartsWith(get("streams/my", _admin)["name"] + " mentioned you in ", (string)mentions["notifications"][0]["text"]);
            // Paging links keep the type filter.
            Assert.EndsWith("&type=mention", (string)mentions["paging"]["newer"]);
            Assert.Equal(404, post("streams/my/notifications/" + Guid.NewGuid(), "{\"isRead\":true}", _user).Status);
            Assert.Equal(403, _site.Send("GET", streamOf(_user) + "/notifications", cookie: _other).Status);
            // Marking the one notification read removes it from the list, and marking it unread
            // then marking all read leaves the list empty again.
            Assert.Equal(200, post(one, "{\"isRead\":true}", _user).Status);
            Assert.Empty(get("streams/my/notifications", _user)["notifications"]);
            Assert.Equal(200, post(one, "{\"isRead\":false}", _user).Status);
            Assert.Equal(200, post("streams/my/notifications", "{\"isRead\":true}", _user).Status);
            Assert.Empty(get("streams/my/notifications", _user)["notifications"]);
        }

        [Fact]
        public void APostIsDeletedByItsAuthorThroughEitherForm()
        {
            string stream = streamOf(_user), first = postTo(stream, "{\"text\":\"Going\"}", _user), second = postTo(stream, "{\"text\":\"Gone\"}", _user);
            string throughFeed = second.Replace("/activities/", "/feeds/" + stream.Split('/').Last() + "/activities/");

            // Only the author may delete; a second delete of the same post gives 404, as does
            // reading it afterwards.
            Assert.Equal(403, _site.Send("DELETE", first, cookie: _other).Status);
            Assert.Equal(200, _site.Send("DELETE", first, cookie: _user).Status);
            // Deleting through the feed form removes the activity just as the stream form does.
            Assert.Equal(200, _site.Send("DELETE", throughFeed, cookie: _user).Status);
            Assert.Equal(404, _site.Send("GET", first, cookie: _user).Status);
            Assert.Equal(404, _site.Send("GET", second, cookie: _user).Status);
            Assert.Equal(404, _site.Send("DELETE", first, cookie: _user).Status);
        }
    }
}

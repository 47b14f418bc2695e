/*
 * Integration tests for direct messages and for searching people, groups, pages, tags, systems,
 * phrases and questions. Each test builds JSON (sometimes XML) request bodies by string
 * concatenation and sends them as one of the callers _user, _other or _admin, then checks
 * statuses, error messages and the order of returned items. The private helpers link the steps:
 * url splices a stream address into a JSON recipient list, send posts a message and hands back its
 * conversation id, and texts and names project result lists for comparison. Within a test, later
 * requests read what earlier ones created, so the order of the calls matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Pulse.Services.Tests
{
    /// <summary>
    /// Direct messages, and the searches for people, pages, tags, systems, phrases and questions.
    /// </summary>
    public class MessageAndSearchTests : StreamsSiteTests
    {
        public MessageAndSearchTests(StreamsSite streams) : base(streams)
        {
        }

        string url(string cookie)
        {
            return "\"" + Base + "streams/" + id(cookie) + "\"";
        }

        /// <summary>
        /// Sends the message and answers its conversation's id.
        /// </summary>
        string send(string json, string cookie)
        {
            // A status other than 201 fails the test here, before the body is parsed.
            var reply = post("streams/my/messages", json, cookie);
            Assert.Equal(201, reply.Status);
            // Reads the "id" field of the reply, which is the conversation the message joined, not
            // the message itself.
            return (string)JObject.Parse(reply.Body)["id"];
        }

        static IEnumerable<string> texts(JToken list)
        {
            // An item without a "text" field becomes null rather than being skipped; the
            // attachment-only message in the first test depends on this.
            return list.Select(x => (string)x["text"]);
        }

        static IEnumerable<string> names(JToken list)
        {
            return list.Select(x => (string)x["name"]);
        }

        [Fact]
        public void MessagesStartOrContinueAConversationInEachForm()
        {
            // The same two-recipient list is reused below, and the assertions show that an
            // identical recipient list returns the existing conversation instead of starting a new
            // one.
            string to = "[" + url(_other) + "," + url(_admin) + "]";
            var first = post("streams/my/messages", "{\"to\":" + to + ",\"text\":\"Hello both\"}", _user);
            string conversation = (string)JObject.Parse(first.Body)["id"];
            // The linked activity is read back, and its stored link is used as the attachment, so
            // the test depends on the server's form of the link rather than on the posted one.
            string doc = created(post("streams/my/activities", "{\"text\":\"Doc\",\"link\":\"http://example.com/doc.pdf\",\"title\":\"The doc\"}", _user));
            string file = (string)get(doc, _user)["activity"]["link"];

            // The Location header names the shared path streams/messages/{id}, not the caller's
            // streams/my path.
            Assert.Equal(Base + "streams/messages/" + conversation, first.Header("Location"));
            Assert.Equal(conversation, send("{\"to\":" + to + ",\"text\":\"Again\"}", _user));
            // A recipient continues the thread by conversationId alone, with no "to" list.
            Assert.Equal(conversation, send("{\"conversationId\":\"" + conversation + "\",\"text\":\"From other\"}", _other));
            Assert.Equal("<result><id>" + conversation + "</id></result>", _site.Send("POST", "streams/my/messages", "text/xml",
                "<message><text>In XML</text><conversationId>" + conversation + "</conversationId></message>", cookie: _admin).Body);
            // This message has attachments but no text, which gives the trailing null among the
            // texts checked next.
            Assert.Equal(conversation, send("{\"to\":" + to + ",\"attachments\":[\"" + file + "\"]}", _user));
            var messages = get("streams/my/messages/" + conversation, _other)["messages"];
            // Read as _other, a recipient: all five messages come back oldest first, in the order
            // they were sent.
            Assert.Equal(new[] { "Hello both", "Again", "From other", "In XML", null }, texts(messages));
            // The attachment's fileName is taken from the linked activity's title.
            Assert.Equal("The doc " + file, messages.Last()["attachments"][0]["fileName"] + " " + messages.Last()["attachments"][0]["url"]);
            // The same XML body is accepted with an application/xml content type and with none;
            // these posts come after the reads above, so the earlier list is unaffected.
            Assert.All(new[] { "application/xml", null }, type => Assert.Equal("<result><id>" + conversation + "</id></result>", _site.Send("POST", "streams/my/messages", type,
                "<message><text>In XML</text><conversationId>" + conversation + "</conversationId></message>", cookie: _admin).Body));
        }

        [Fact]
        public void ARecipientIsAnotherUserAndAConversationHasAtMostTen()
        {
            string page = Base + created(post("streams/pages", "{\"name\":\"Not a user\"}", _user));
            // Sends as _user and returns only error.message from the reply.
            Func<string, string> error = json => (string)JObject.Parse(post("streams/my/messages", json, _user).Body)["error"]["message"];

            // A message with neither "to" nor "conversationId" has no recipients.
            Assert.Equal("A message needs at least one recipient.", error("{\"text\":\"Hi\"}"));
            Assert.Equal("You cannot send messages to yourself.", error("{\"to\":[" + url(_user) + "],\"text\":\"Hi\"}"));
            // A page is a stream but not a user, so naming it as a recipient is rejected with its
            // full address in the message.
            Assert.Equal("Unknown user: " + page, error("{\"to\":[\"" + page + "\"],\"text\":\"Hi\"}"));
            // Text made only of whitespace counts as blank.
            Assert.Equal("The message cannot be blank.", error("{\"to\":[" + url(_other) + "],\"text\":\" \"}"));
            // Eleven copies of one recipient, with no text, are rejected on the recipient limit,
            // so repeated entries still count toward the ten.
            Assert.Equal("A conversation can have at most 10 recipients.", error("{\"to\":[" + string.Join(",", Enumerable.Repeat(url(_other), 11)) + "]}"));
            // A fresh Guid matches no conversation.
            Assert.Equal("Invalid conversation id", error("{\"conversationId\":\"" + Guid.NewGuid() + "\",\"text\":\"Hi\"}"));
        }

        [Fact]
        public void ConversationsListPageAndAreMarkedReadAndHidden()
        {
            // All three messages go to the same single recipient, so each send returns the same
            // conversation and the last value is kept.
            string conversation = null;
            foreach (var text in new[] { "One", "Two", "Three" })
                conversation = send("{\"to\":[" + url(_admin) + "],\"text\":\"" + text + "\"}", _user);
            string path = "streams/my/messages/" + conversation;
            // Returns this conversation's entry in the admin's list for the given query, or null
            // when it is not listed.
            Func<string, JToken> listed = query => get("streams/my/messages" + query, _admin)["conversations"].SingleOrDefault(x => (string)x["id"] == conversation);
            // With pageSize=2 the newest two messages come back, still ordered oldest first within
            // the page.
            var newest = get(path + "?pageSize=2", _admin);
            // Paging links are absolute, so Base is removed before the link is passed to get.
            var older = get(((string)newest["previous"]).Substring(Base.Length), _admin);
            // The sequence numbers of "Two" and "Three" drive the read and hide calls below.
            long second = (long)newest["messages"][0]["sequence"], third = (long)newest["messages"][1]["sequence"];

            Assert.Equal(3, (int)listed("")["unreadMessages"]);
            // The same list read without a content type is deserialized as XML, and the
            // conversation must carry a last-posted time.
            var xml = (ListConversationsResponse)new XmlSerializer(typeof(ListConversationsResponse)).Deserialize(new StringReader(_site.Send("GET", "streams/my/messages", cookie: _admin).Body));
            Assert.NotNull(xml.Conversations.Single(x => x.Id == conversation).LastMessagePosted);
            Assert.NotNull(listed("?status=unread"));
            Assert.Equal(new[] { "Two", "Three" }, texts(newest["messages"]));
            Assert.Equal(new[] { "One" }, texts(older["messages"]));
            // Following "next" from the newest page gives an empty page.
            Assert.Empty(get(((string)newest["next"]).Substring(Base.Length), _admin)["messages"]);
            // Posting the sequence of "Three" marks everything up to it as read, so the
            // conversation drops out of the unread filter.
            Assert.Equal(200, post(path, "{\"sequence\":" + third + "}", _admin).Status);
            Assert.Null(listed("?status=unread"));
            // Hiding up to the sequence of "Two" removes "One" and "Two" for the admin only; the
            // sender still sees all three.
            Assert.Equal(200, post(path, "{\"hide\":" + second + "}", _admin).Status);
            Assert.Equal(new[] { "Three" }, texts(get(path, _admin)["messages"]));
            Assert.Equal(new[] { "One", "Two", "Three" }, texts(get(path, _user)["messages"]));
            // _other takes no part in this conversation and is refused.
            Assert.Equal(403, _site.Send("GET", path, cookie: _other).Status);
        }

        [Fact]
        public void MessagesAreFoundOnlyInTheCallersConversations()
        {
            // _other receives "budget" messages in two separate conversations, one from _user and
            // one from _admin.
            string mine = send("{\"to\":[" + url(_other) + "],\"text\":\"The quarterly budget\"}", _user);
            string theirs = send("{\"to\":[" + url(_other) + "],\"text\":\"Budget draft two\"}", _admin);
            var newest = get("streams/messages/search?p=budget&pageSize=1", _other);

            // Search is case-insensitive, so "Budget" matches, and results from all of the
            // caller's conversations come back oldest first.
            Assert.Equal(new[] { "The quarterly budget", "Budget draft two" }, texts(get("streams/messages/search?p=budget", _other)["messages"]));
            Assert.Equal(new[] { "Budget draft two" }, texts(newest["messages"]));
            // The "previous" link from the one-item newest page leads to the older match.
            Assert.Equal(new[] { "The quarterly budget" }, texts(get(((string)newest["previous"]).Substring(Base.Length), _other)["messages"]));
            // _user belongs only to the first conversation, so only its message is found.
            Assert.Equal(new[] { "The quarterly budget" }, texts(get("streams/messages/search?p=budget", _user)["messages"]));
            Assert.Equal(new[] { "The quarterly budget" }, texts(get("streams/messages/" + mine + "/search?p=QUARTERLY", _other)["messages"]));
            // Searching inside a conversation the caller is not part of is forbidden.
            Assert.Equal(403, _site.Send("GET", "streams/messages/" + theirs + "/search?p=budget", cookie: _user).Status);
        }

        [Fact]
        public void PeopleAreFoundByNameExpertiseAndGroup()
        {
            // _other posts the tag twice and _user once; the expert search below lists _other
            // first.
            foreach (var cookie in new[] { _other, _other, _user })
                post("streams/my/activities", "{\"text\":\"Oiled\",\"tags\":[\"gears\"]}", cookie);
            // Creates a group and returns the last segment of its Location header.
            Func<string, string> group = name => _site.PostJson("access/groups", "{\"name\":\"" + name + "\"}", _admin).Header("Location").Split('/').Last();
            group("Gear makers");
            // Only the second group goes through the site's LinkGroup, and search then reports it
            // with isSynchronized True.
            _site.LinkGroup(group("Gear syncers"));
            // Each group is shown as its name followed by its isSynchronized value, for example
            // "Gear makers False".
            Func<string, IEnumerable<string>> groups = query => get("streams/search/groups?p=gear" + query, _user)["groups"].Select(x => x["name"] + " " + x["isSynchronized"]);
            var image = _site.Send("GET", ((string)get("streams/search/groups?p=gear", _user)["groups"][0]["image"]).Substring(Base.Length), cookie: _user);
            var principals = get("streams/search/principals?p=gear", _user);

            Assert.Equal(new[] { id(_other) }, get("streams/search/users?p=other@example", _user)["users"].Select(x => (string)x["id"]));
            // The lower-case pagesize parameter caps the matching users at one.
            Assert.Single(get("streams/search/users?p=example.com&pagesize=1", _user)["users"]);
            Assert.Equal(new[] { id(_other), id(_user) }, get("streams/search/users?p=gears&searchType=expert", _user)["users"].Select(x => (string)x["id"]));
            Assert.Equal(new[] { "Gear makers False", "Gear syncers True" }, groups(""));
            // internalOnly=1 leaves out the synchronized group.
            Assert.Equal(new[] { "Gear makers False" }, groups("&internalOnly=1"));
            Assert.Equal("200 image/jpeg", image.Status + " " + image.Header("Content-Type"));
            // The principal search for "gear" matches no users and returns both groups.
            Assert.Equal("0 Gear makers Gear syncers", principals["users"].Count() + " " + string.Join(" ", names(principals["groups"])));
            Assert.Equal(new[] { "gears" }, names(get("streams/search/all?p=gears", _user)["tags"]));
        }

        [Fact]
        public void PagesTagsAndSystemsAreFoundByPhraseKeyUrlAndParent()
        {
            created(post("streams/pages", "{\"name\":\"Sprocket Guild\",\"externalKey\":\"sprocket-1\"}", _user));
            // This page grants access only to _user as Author, so _other does not find it.
            created(post("streams/pages", "{\"name\":\"Sprocket Secrets\",\"security\":{\"accountAccess\":[{\"id\":\"" + id(_user) + "\",\"role\":\"Author\"}]}}", _user));
            string system = created(post("streams/systems", "{\"name\":\"Sprocket Works\"}", _admin));
            // The feed belongs to the system and is found by the system-scoped search and by its
            // source url.
            created(post(system + "/feeds", "{\"name\":\"Sprocket News\",\"source\":{\"type\":\"syndication\",\"settings\":{\"url\":\"https://sprockets.example/rss\"}}}", _admin));
            post("streams/my/activities", "{\"text\":\"Spun\",\"tags\":[\"sprockets\"]}", _user);
            Func<string, string, IEnumerable<string>> pages = (query, cookie) => names(get("streams/search/pages?" + query, cookie)["pages"]);
            var child = get(system + "/search/pages?p=sprocket", _admin)["pages"].Single();

            Assert.Equal(new[] { "Sprocket Guild", "Sprocket Secrets" }, pages("p=sprocket", _user));
            Assert.Equal(new[] { "Sprocket Guild" }, pages("p=sprocket", _other));
            // With a page size of one, currentPage=1 gives the second match, so page numbers start
            // at zero.
            Assert.Equal(new[] { "Sprocket Secrets" }, pages("p=sprocket&pagingSize=1&currentPage=1", _user));
            Assert.Equal(new[] { "Sprocket Guild" }, pages("externalKey=sprocket-1", _other));
            Assert.Equal(new[] { "Sprocket News" }, pages("url=https://sprockets.example/rss", _other));
            Assert.Equal(new[] { "Sprocket News" }, pages("s=true&p=sprocket&entityType=all", _other));
            // The feed is reported with one follower and no updates.
            Assert.Equal("Sprocket News 1 0", child["name"] + " " + child["followers"] + " " + child["updates"]);
            Assert.Equal(403, _site.Send("GET", system + "/search/pages?p=sprocket", cookie: _other).Status);
            // The upper-case query "SPROCKET" still finds the tag "sprockets".
            Assert.Equal(new[] { "sprockets" }, names(get("streams/search/tags?p=SPROCKET", _other)["tags"]));
            Assert.Equal(new[] { "Sprocket Works" }, names(get("streams/search/systems?p=sprocket", _other)["systems"]));
        }

        [Fact]
        public void ARestrictedUserFindsOnlyPagesGrantedToItAndNoPeopleOrSystems()
        {
            // customer creates a restricted caller and returns its cookie, whose id is granted
            // Reader on the first page below.
            string customer = this.customer("customer@example.com", "customer-password"), customerId = id(customer);
            created(post("streams/pages", "{\"name\":\"Client Corner\",\"security\":{\"accountAccess\":[{\"id\":\"" + id(_user) + "\",\"role\":\"Author\"},{\"id\":\"" + customerId + "\",\"role\":\"Reader\"}]}}", _user));
            created(post("streams/pages", "{\"name\":\"Client Lounge\"}", _user));

            // The restricted caller sees only the page that grants it access, not the open page.
            Assert.Equal(new[] { "Client Corner" }, names(get("streams/search/pages?p=client", customer)["pages"]));
            // A normal caller sees the open page but not the page limited to named accounts.
            Assert.Equal(new[] { "Client Lounge" }, names(get("streams/search/pages?p=client", _other)["pages"]));
            Assert.Equal(403, _site.Send("GET", "streams/search/systems?p=client", cookie: customer).Status);
            Assert.Equal(403, _site.Send("GET", "streams/search/principals?p=client", cookie: customer).Status);
        }

        [Fact]
        public void PhrasesFindActivitiesAndAreFiledUnderTags()
        {
            post("streams/my/activities", "{\"text\":\"Cogwheels are turning\"}", _user);
            post("streams/my/activities", "{\"text\":\"More cogwheels\"}", _other);
            post("streams/my/activities", "{\"text\":\"Cogwheels from the admin\"}", _admin);
            // _other subscribes to the phrase and also follows _user's activity stream, but not
            // the admin's.
            post("streams/my/subscriptions", "{\"phrase\":\"cogwheels\",\"isSubscribed\":true}", _other);
            post("streams/my/subscriptions", "{\"url\":\"" + Base + "streams/" + id(_user) + "/activities\",\"isSubscribed\":true}", _other);
            var found = get("streams/search/phrases?p=cogwheels", _other);

            // A phrase search returns matching activities from every author, newest first.
            Assert.Equal(new[] { "Cogwheels from the admin", "More cogwheels", "Cogwheels are turning" }, texts(found["activities"]));
            Assert.True((bool)found["isSubscribed"]);
            Assert.False((bool)get("streams/search/phrases?p=cogwheels", _user)["isSubscribed"]);
            // With subscribed=true only the caller's own activity and those from streams it
            // follows remain, so the admin's is dropped.
            Assert.Equal(new[] { "More cogwheels", "Cogwheels are turning" }, texts(get("streams/my/search/phrases?p=cogwheels&subscribed=true", _other)["activities"]));
            Assert.Equal(new[] { "Cogwheels are turning" }, texts(get("streams/" + id(_user) + "/search/phrases?p=cogwheels", _admin)["activities"]));
            // Searching within _user's stream is open to the admin but forbidden to _other, even
            // though _other follows it.
            Assert.Equal(403, _site.Send("GET", "streams/" + id(_user) + "/search/phrases?p=cogwheels", cookie: _other).Status);
            // Files the phrase under the tag "machinery", after which the tag's activities match
            // the earlier phrase results in the same order.
            Assert.Equal(200, post("streams/search/phrases/cogwheels/tags", "{\"tags\":[\"machinery\"],\"isSubscribed\":true}", _other).Status);
            string tag = ((string)get("streams/search/tags?p=machinery", _other)["tags"].Single()["url"]).Substring(Base.Length);
            Assert.Equal(texts(found["activities"]), texts(get(tag + "/activities", _other)["activities"]));
        }

        [Fact]
        public void QuestionSuggestionsHoldOnlyQuestions()
        {
            post("streams/my/activities", "{\"type\":\"question\",\"text\":\"How do flanges fit?\"}", _user);
            post("streams/my/activities", "{\"text\":\"Flanges fit well\"}", _user);

            // The non-question activity also contains both words, yet only the question is
            // suggested.
            Assert.Equal(new[] { "How do flanges fit?" }, texts(get("streams/questions/suggestions?p=flanges%20fit", _other)["questions"]));
        }
    }
}

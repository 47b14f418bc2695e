/*
 * Exercises feed views, suggested feeds, system feeds, CRM field lookup, custom apps and presence
 * over HTTP, through the StreamsSiteTests helpers and the _user, _other and _admin cookies. The
 * path and activitiesOf helpers turn replies into site-relative paths and absolute activity feed
 * URLs that later requests send back. The CRM test points its query at a local stub server's port.
 * Most tests check with status codes who may read, change or delete a resource.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Pulse.Data;
using Xunit;

namespace Pulse.Services.Tests
{
    /// <summary>
    /// Feed views, suggested feeds, system feeds, CRM fields, custom apps and presence.
    /// </summary>
    public class ViewTests : StreamsSiteTests
    {
        public ViewTests(StreamsSite streams) : base(streams)
        {
        }

        /// <summary>
        /// Site-relative path of a newly created resource, taken from the Location header.
        /// </summary>
        static string path(Reply reply)
        {
            return reply.Header("Location").Substring(Base.Length);
        }

        /// <summary>
        /// Absolute URL of a user's activities feed, built from the id returned by streams/my.
        /// </summary>
        string activitiesOf(string cookie)
        {
            return Base + "streams/" + get("streams/my", cookie)["id"] + "/activities";
        }

        [Fact]
        public void AFeedViewIsMadeReadChangedAndDeletedByItsOwner()
        {
            string page = path(post("streams/pages", "{\"name\":\"Support\"}", _user));
            // _other makes a view with two member feeds: _user's activities and the page's
            // activities.
            var made = post("streams/my/views", "{\"name\":\"Work\",\"feeds\":[\"" + activitiesOf(_user) + "\",\"" + Base + page + "/activities\"]}", _other);
            string view = path(made);
            string id = view.Split('/').Last();
            var names = get("streams/my/views", _other)["views"].Select(x => (string)x["name"]).ToList();
            var read = get("streams/my/views/" + id, _other);
            // Sending url with isMember false removes that feed, leaving only the page as a
            // member.
            post(view, "{\"name\":\"Work stuff\",\"url\":\"" + activitiesOf(_user) + "\",\"isMember\":false}", _other);
            var renamed = get(view, _other);
            // Sending "feeds" replaces the member set, and each member then holds one feed.
            post(view, "{\"name\":\"Work stuff\",\"feeds\":[\"" + Base + page + "/activities\",\"" + activitiesOf(_user) + "\"]}", _other);
            var replaced = get(view, _other);

            Assert.Equal(201, made.Status);
            // The built-in views are listed before the new one.
            Assert.Equal(new[] { "Top News", "Most Recent", "Mentions", "Read Later", "Work" }, names);
            // The view's feed is the owner's activities with ?view= and the view id appended.
            Assert.Equal(Base + "streams/" + get("streams/my", _other)["id"] + "/activities?view=" + id, (string)read["feed"]["url"]);
            Assert.Equal(new[] { "Fay Fox", "Support" }, read["members"].Select(x => (string)x["name"]));
            Assert.Equal("Work stuff Support", renamed["feed"]["name"] + " " + string.Join(",", renamed["members"].Select(x => x["name"])));
            Assert.Equal(new[] { 1, 1 }, replaced["members"].Select(x => x["feeds"].Count()));
            // Users other than the owner get 403 for reads and deletes. After the owner deletes
            // the view, a read gives 403 rather than 404.
            Assert.Equal(403, _site.Send("GET", view, cookie: _user).Status);
            Assert.Equal(403, _site.Send("DELETE", view, cookie: _user).Status);
            Assert.Equal(200, _site.Send("DELETE", view, cookie: _other).Status);
            Assert.Equal(403, _site.Send("GET", view, cookie: _other).Status);
        }

        [Fact]
        public void TheFavoritesViewHoldsFavoritesAndStays()
        {
            // Subscribing with isFavorite true puts the followed stream into the Favorites view.
            post("streams/my/subscriptions", "{\"url\":\"" + activitiesOf(_other) + "\",\"isSubscribed\":true,\"isFavorite\":true}", _user);
            string favorites = (string)get("streams/my/views", _user)["views"].Single(x => (string)x["name"] == "Favorites")["url"];

            Assert.Equal(new[] { get("streams/my", _other)["name"] }, get(favorites.Substring(Base.Length), _user)["members"].Select(x => x["name"]));
            // Favorites refuses deletion with a JSON error.
            Assert.Equal("{\"error\":{\"message\":\"Favorite view cannot be deleted.\"}}", _site.Send("DELETE", favorites.Substring(Base.Length), accept: "application/json", cookie: _user).Body);
        }

        [Fact]
        public void SuggestedFeedsAreForGroupsAndMayBeForced()
        {
            string group = path(post("access/groups", "{\"name\":\"Newcomers\"}", _admin));
            // Posting the group with a users list makes _other a member.
            post(group, "{\"name\":\"Newcomers\",\"users\":[\"" + get("streams/my", _other)["id"] + "\"]}", _admin);
            string page = path(post("streams/pages", "{\"name\":\"Welcome desk\"}", _user));
            string groupId = group.Split('/').Last();

            Assert.Equal(200, post("streams/feeds/suggestedfeed", "{\"name\":\"Start here\",\"groupId\":\"" + groupId + "\",\"feeds\":[\"" + activitiesOf(_user) + "\"]}", _admin).Status);
            // Suggested feeds are listed with a lowercase groupid key, which is used here to find
            // the new one.
            string id = (string)get("streams/feeds/suggestedfeeds", _admin)["suggestedfeeds"].Single(x => (string)x["groupid"] == groupId)["id"];
            Assert.Equal(200, post("streams/feeds/suggestedfeed/" + id, "{\"name\":\"Start here first\",\"forced\":true,\"feeds\":[\"" + Base + page + "/activities\"]}", _admin).Status);
            Assert.Equal("Start here first", (string)get("streams/feeds/suggestedfeeds", _admin)["suggestedfeeds"].Single(x => (string)x["id"] == id)["name"]);
            // After the update marks it forced, _other, as a group member, is subscribed to the
            // Welcome desk page.
            Assert.Contains(get("streams/my/subscriptions?type=page", _other)["streams"], x => (string)x["name"] == "Welcome desk");
            Assert.Equal(200, post("streams/feeds/suggestedfeeds", "{\"suggestedFeedId\":\"" + id + "\"}", _other).Status);
            // _user gets 403 when creating a suggested feed, while _admin gets 200 for the same
            // request above.
            Assert.Equal(403, post("streams/feeds/suggestedfeed", "{\"name\":\"x\",\"groupId\":\"" + groupId + "\",\"feeds\":[\"" + activitiesOf(_user) + "\"]}", _user).Status);
            Assert.Equal(200, _site.Send("DELETE", "streams/feeds/suggestedfeed/" + id, cookie: _admin).Status);
            // After the delete, the listing no longer contains the id.
            Assert.DoesNotContain(id, _site.Send("GET", "streams/feeds/suggestedfeeds", cookie: _admin).Body);
        }

        [Fact]
        public void ASystemFeedKeepsItsSourceUntilUpdated()
        {
            string system = path(post("streams/systems", "{\"name\":\"Integrations\"}", _admin));
            // A syndication source takes its URL from settings, and the feed reports it as
            // externalUrl.
            var created = post(system + "/feeds", "{\"name\":\"News\",\"source\":{\"type\":\"syndication\",\"settings\":{\"url\":\"https://news.example/rss\"}}}", _admin);
            string feed = path(created);
            var first = get(feed, _admin);
            // Updating the source replaces the earlier URL.
            post(feed, "{\"name\":\"News\",\"description\":\"Atom\",\"source\":{\"type\":\"syndication\",\"settings\":{\"url\":\"https://news.example/atom\"}}}", _admin);

            Assert.Equal(201, created.Status);
            Assert.Equal("News https://news.example/rss", first["name"] + " " + first["externalUrl"]);
            Assert.Equal("https://news.example/atom", (string)get(feed, _admin)["externalUrl"]);
            Assert.Equal(201, post(system + "/feeds", "{\"name\":\"Deals\",\"source\":{\"type\":\"crm\",\"settings\":{\"serverUrl\":\"http://crm\",\"organizationName\":\"contoso\",\"viewName\":\"Deals\"}}}", _admin).Status);
            // A pop3 source without a password setting is refused, and the message names the
            // missing setting.
            Assert.Equal("{\"error\":{\"message\":\"The Pop3FeedSource needs the setting 'password'.\"}}",
                post(system + "/feeds", "{\"name\":\"Mail\",\"source\":{\"type\":\"pop3\",\"settings\":{\"host\":\"pop.example\",\"username\":\"u\"}}}", _admin).Body);
            Assert.Equal("{\"error\":{\"message\":\"Invalid system feed source type\"}}", post(system + "/feeds", "{\"name\":\"X\",\"source\":{\"type\":\"ftp\"}}", _admin).Body);
            Assert.Equal("{\"error\":{\"message\":\"Feed source was not specified\"}}", post(system + "/feeds", "{\"name\":\"X\"}", _admin).Body);
            // The feeds route under streams/my gives 404.
            Assert.Equal(404, post("streams/my/feeds", "{\"name\":\"X\",\"source\":{\"type\":\"syndication\",\"settings\":{\"url\":\"u\"}}}", _admin).Status);
        }

        [Fact]
        public void CrmFieldsAreTheColumnsOfTheSavedView()
        {
            // The stub server runs crm-server.py from the site root, and the using block disposes
            // it after the asserts.
            using (var crm = new StubServer(_site.Root, "crm-server.py"))
            {
                // viewname comes last so each call can append its own view name.
                string query = "streams/feedsource/crmfields?username=crm-reader&password=crm-password&domain=CORP&organizationname=contoso&version=8.2&serverurl=http://127.0.0.1:" + crm.Port + "&viewname=";

                Assert.Equal(new[] { "name", "telephone1", "address1_city" }, get(query + "Active%20Accounts", _admin)["fields"].Select(x => (string)x["name"]));
                // An unknown view and a wrong password both give an empty field list rather than
                // an error status.
                Assert.Empty(get(query + "Nothing", _admin)["fields"]);
                Assert.Empty(get(query.Replace("crm-password", "wrong") + "Active%20Accounts", _admin)["fields"]);
            }
        }

        [Fact]
        public void CustomAppsArePerUser()
        {
            string id = (string)get("streams/my", _user)["id"];

            // customApps is stored and returned as a plain string.
            Assert.Equal(200, post("streams/my/customapps", "{\"customApps\":\"[wiki]\"}", _user).Status);

            Assert.Equal("[wiki]", (string)get("streams/" + id + "/customapps", _user)["customApps"]);
            // Another user gets 403 for someone else's custom apps.
            Assert.Equal(403, _site.Send("GET", "streams/" + id + "/customapps", cookie: _other).Status);
        }

        [Fact]
        public void PresenceSaysWhoIsOnlineAndWhomOneFollows()
        {
            string user = (string)get("streams/my", _user)["id"], admin = (string)get("streams/my", _admin)["id"];
            // _other follows _user here, which puts _user in _other's followed presence list.
            post("streams/my/subscriptions", "{\"url\":\"" + activitiesOf(_user) + "\",\"isSubscribed\":true}", _other);
            // Read before _user posts presence, when _user is not yet online.
            bool before = (bool)get("streams/" + user + "/presence", _other)["isOnline"];

            Assert.Equal(200, post("streams/my/presence", "{}", _user).Status);

            Assert.False(before);
            Assert.True((bool)get("streams/" + user + "/presence", _other)["isOnline"]);
            // _admin never posted presence in this test and reads as offline.
            Assert.False((bool)get("streams/" + admin + "/presence", _other)["isOnline"]);
            Assert.Contains(get("streams/my/presence/followed", _other)["users"], x => (string)x["id"] == user);
        }
    }
}

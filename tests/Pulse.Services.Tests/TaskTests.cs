/*
 * Exercises the task endpoints of a running streams site over HTTP, parsing JSON replies with
 * Newtonsoft JObject. TaskListTests works on a site of its own from a class fixture and sends one
 * cookie with every request. Its helpers strip the site base from returned URLs, so the paths can
 * be sent back in later calls. TaskTests uses the StreamsSiteTests helpers and the _user, _other
 * and _admin cookies to cover assignments, results, task activities with notifications and
 * acceptance, and completion filters. Several assertions send requests that change state, so the
 * order of statements inside a test matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Pulse.Services.Tests
{
    /// <summary>
    /// The task list at streams/tasks, on a site of its own so that its order is the test's.
    /// </summary>
    public class TaskListTests : IClassFixture<SignedInSite>
    {
        /// <summary>
        /// The site comes from an xUnit class fixture, so the tasks made here stay for every test
        /// in this class.
        /// </summary>
        readonly Site _site;
        readonly string _admin;

        public TaskListTests(SignedInSite signedIn)
        {
            _site = signedIn.Site;
            // The fixture's cookie, sent with every request in this class.
            _admin = signedIn.Cookie;
        }

        /// <summary>
        /// Posts the JSON to streams/tasks, reads "url" from the reply body and strips
        /// StreamsSiteTests.Base. The result is a site-relative path that can go straight to
        /// PostJson or Send, or be re-prefixed with Base for an "after" field.
        /// </summary>
        string make(string json)
        {
            return ((string)JObject.Parse(_site.PostJson("streams/tasks", json, _admin).Body)["url"]).Substring(StreamsSiteTests.Base.Length);
        }

        JObject page(string path)
        {
            return JObject.Parse(_site.Send("GET", path, accept: "application/json", cookie: _admin).Body);
        }

        /// <summary>
        /// Strips Base from the page's "next" link. Calling it on a page with no next value throws,
        /// because Substring is called on null.
        /// </summary>
        static string next(JObject page)
        {
            return ((string)page["next"]).Substring(StreamsSiteTests.Base.Length);
        }

        /// <summary>
        /// Gives one "name indent" pair per task, comma-separated. For example, Alpha renamed to
        /// "Alpha 2" with indent 1 appears as "Alpha 2 1".
        /// </summary>
        string list()
        {
            return string.Join(",", page("streams/tasks")["tasks"].Select(x => x["name"] + " " + x["indent"]));
        }

        [Fact]
        public void TheTaskListKeepsItsOrderAndPagesThroughIt()
        {
            // Beta goes right after Alpha, and Gamma with an empty "after" goes to the front,
            // giving the order Gamma, Alpha, Beta.
            string alpha = make("{\"name\":\"Alpha\"}");
            string beta = make("{\"name\":\"Beta\",\"after\":\"" + StreamsSiteTests.Base + alpha + "\"}");
            string gamma = make("{\"name\":\"Gamma\",\"after\":\"\"}");
            // With pageSize=2 the three tasks span two pages. The next link of the second page
            // still leads to a third page, which is empty.
            var first = page("streams/tasks?pageSize=2");
            var second = page(next(first));
            var last = page(next(second));
            // Posting to a task's own path updates it in place: it renames Alpha, moves it after
            // Beta and indents it by 1, and the url in the reply is unchanged.
            var renamed = JObject.Parse(_site.PostJson(alpha, "{\"name\":\"Alpha 2\",\"after\":\"" + StreamsSiteTests.Base + beta + "\",\"indent\":1}", _admin).Body);

            Assert.Equal(new[] { "Gamma", "Alpha" }, first["tasks"].Select(x => (string)x["name"]));
            Assert.Equal(new[] { "Beta" }, second["tasks"].Select(x => (string)x["name"]));
            // The empty last page has no next value, so its next renders as an empty string.
            Assert.Equal("0 ", last["tasks"].Count() + " " + last["next"]);
            Assert.Equal(StreamsSiteTests.Base + alpha + " Alpha 2", renamed["url"] + " " + renamed["name"]);
            Assert.Equal("Gamma 0,Beta 0,Alpha 2 1", list());
            // An empty "after" moves Beta to the front.
            _site.PostJson(beta, "{\"name\":\"Beta\",\"after\":\"\"}", _admin);
            Assert.Equal("Beta 0,Gamma 0,Alpha 2 1", list());
            // A task can also be posted as XML with a text/xml content type, and the reply comes
            // back as XML.
            Assert.Contains("<Name>Delta</Name>", _site.Send("POST", "streams/tasks", "text/xml", "<TaskDescription><Name>Delta</Name></TaskDescription>", cookie: _admin).Body);
            // Deleting Gamma twice gives 200 and then 404. A path whose id is not a GUID gives
            // 500.
            Assert.Equal(new[] { 200, 404, 500 }, new[] { gamma, gamma, "streams/tasks/not-a-guid" }.Select(x => _site.Send("DELETE", x, cookie: _admin).Status));
            // Delta was posted without "after" and ends up first.
            Assert.Equal("Delta 0,Beta 0,Alpha 2 1", list());
        }
    }

    /// <summary>
    /// Task assignments and results, and task activities.
    /// </summary>
    public class TaskTests : StreamsSiteTests
    {
        public TaskTests(StreamsSite streams) : base(streams)
        {
        }

        /// <summary>
        /// Creates a task as _user and returns its site-relative path.
        /// </summary>
        string task(string name)
        {
            return ((string)JObject.Parse(post("streams/tasks", "{\"name\":\"" + name + "\"}", _user).Body)["url"]).Substring(Base.Length);
        }

        IEnumerable<string> assignments(string task)
        {
            // Formats each assignment as "id due result". Due is yyyy-MM-dd or empty, and result
            // is "result percentComplete" or empty. A due date with no result gives "id 2027-01-15
            // " with a trailing space; a result with no due date gives "id  passed 100".
            return get(task + "/assignments", _user)["assignments"].Select(x => x["to"]["id"] + " " + (x["due"].Type == JTokenType.Null ? "" : ((DateTime)x["due"]).ToString("yyyy-MM-dd")) + " " + (x["result"].HasValues ? x["result"]["result"] + " " + x["result"]["percentComplete"] : ""));
        }

        [Fact]
        public void AssignmentsAreMadeMovedAndRemoved()
        {
            string task = this.task("Review");
            // The assignee can be given by stream URL, as here, or by id, as on the next call.
            // Both return the new assignment in the Location header.
            var byUrl = post(task + "/assignments", "{\"to\":{\"url\":\"" + Base + "streams/" + id(_other) + "\"},\"due\":\"2027-01-15T00:00:00.000Z\"}", _user);
            string assignment = byUrl.Header("Location").Substring(Base.Length);
            string byId = post(task + "/assignments", "{\"to\":{\"id\":\"" + id(_user) + "\"}}", _user).Header("Location").Substring(Base.Length);
            var listed = assignments(task).ToList();
            // Posting to an assignment changes its assignee and due date but keeps its id.
            var moved = JObject.Parse(post(assignment, "{\"to\":{\"id\":\"" + id(_admin) + "\"},\"due\":\"2027-02-01T00:00:00.000Z\"}", _user).Body);

            Assert.Equal((string)JObject.Parse(byUrl.Body)["url"], Base + assignment);
            // Assignments are listed in the order they were made.
            Assert.Equal(new[] { id(_other) + " 2027-01-15 ", id(_user) + "  " }, listed);
            Assert.Equal(assignment.Split('/').Last(), (string)moved["id"]);
            Assert.Equal(new[] { id(_admin) + " 2027-02-01 ", id(_user) + "  " }, assignments(task));
            // The same assignment deleted twice gives 200 and then 404.
            Assert.Equal(new[] { 200, 404 }, new[] { byId, byId }.Select(x => _site.Send("DELETE", x, cookie: _user).Status));
            Assert.Equal(new[] { id(_admin) + " 2027-02-01 " }, assignments(task));
        }

        [Fact]
        public void AnAssignmentShowsItsLastResult()
        {
            string task = this.task("Exam");
            post(task + "/assignments", "{\"to\":{\"id\":\"" + id(_other) + "\"}}", _user);
            var first = post(task + "/results", "{\"result\":\"incomplete\",\"percentComplete\":40}", _other);
            // The later result replaces the earlier one in the assignment view. "Passed" comes
            // back lowercased as "passed".
            post(task + "/results", "{\"result\":\"Passed\",\"percentComplete\":100}", _other);

            Assert.Equal((string)JObject.Parse(first.Body)["url"], first.Header("Location"));
            Assert.Equal(new[] { id(_other) + "  passed 100" }, assignments(task));
            // "great" is not an accepted result value, so the post is rejected with 400.
            Assert.Equal(400, post(task + "/results", "{\"result\":\"great\"}", _other).Status);
        }

        [Fact]
        public void TaskActivitiesAreAssignedEditedAcceptedAndDone()
        {
            // Builds the quoted stream URL of a user, for use in an assignedTo array.
            Func<string, string> url = cookie => "\"" + Base + "streams/" + id(cookie) + "\"";
            string task = created(post("streams/my/activities", "{\"type\":\"task\",\"title\":\"Write report\",\"due\":\"2027-01-10\",\"importance\":\"High\",\"assignedTo\":[" + url(_other) + "," + url(_admin) + "]}", _user));
            // Reads the newest task notification of each of the two assignees.
            var notified = new[] { _other, _admin }.Select(x => (string)get("streams/my/notifications?type=task", x)["notifications"].First()["text"]).ToList();
            // Reads the activity as _other as "title description status tags assignments", with
            // each assignment shown as "id=accepted". The posted "text" field appears as the
            // description.
            Func<string> state = () =>
            {
                var activity = get(task, _other)["activity"];
                return string.Join(" ", activity["title"], activity["description"], activity["status"], string.Join(",", activity["tags"].Select(x => x["name"])),
                                   string.Join(",", activity["assignments"].Select(x => x["to"]["id"] + "=" + x["accepted"])));
            };
            Assert.Equal(200, post(task, "{\"title\":\"Write the report\",\"text\":\"by Friday\",\"due\":\"2027-01-12\",\"importance\":\"Low\",\"assignedTo\":[" + url(_other) + "],\"tags\":[\"reports\"]}", _user).Status);
            // This edit sends no tags, yet the "reports" tag stays. The assignees become _other
            // and _user, which drops _admin.
            Assert.Equal(200, post(task, "{\"title\":\"Write the report\",\"text\":\"by Monday\",\"assignedTo\":[" + url(_other) + "," + url(_user) + "]}", _user).Status);
            post(task + "/assignment", "{\"accepted\":true}", _other);
            string accepted = state();
            // Accepting and then declining leaves _other at false. _user never answered and stays
            // null.
            post(task + "/assignment", "{\"accepted\":false}", _other);
            // Completing sets the status to complete; posting completed false sets it back to
            // incomplete.
            post(task + "/taskstatus", "{\"completed\":true}", _other);
            string done = state();
            post(task + "/taskstatus", "{\"completed\":false}", _other);

            Assert.Equal(Enumerable.Repeat(get("streams/my", _user)["name"] + " assigned you Write report", 2), notified);
            Assert.Equal(new[] { id(_other), id(_user) }, get(task + "/assignment", _admin)["users"].Select(x => (string)x["id"]));
            Assert.Equal("Write the report by Monday incomplete reports " + id(_other) + "=true," + id(_user) + "=null", accepted);
            Assert.Equal("Write the report by Monday complete reports " + id(_other) + "=false," + id(_user) + "=null", done);
            Assert.EndsWith("incomplete reports " + id(_other) + "=false," + id(_user) + "=null", state());
            // _admin was dropped from the task, so it can no longer accept it.
            Assert.Equal("{\"error\":{\"message\":\"You are not assigned to this task.\"}}", post(task + "/assignment", "{\"accepted\":true}", _admin).Body);
            // Assigning _admin again sends a new notification that carries the current title.
            post(task, "{\"title\":\"Write the final report\",\"assignedTo\":[" + url(_other) + "," + url(_admin) + "]}", _user);
            Assert.Equal(get("streams/my", _user)["name"] + " assigned you Write the final report", (string)get("streams/my/notifications?type=task", _admin)["notifications"].First()["text"]);
        }

        [Fact]
        public void TaskFiltersNarrowTheActivitiesAndTheCompletionPercentage()
        {
            // A freshly registered planner, whose activity list then holds only the four tasks
            // made below, plus a customer account.
            string planner = _streams.Register("planner@example.com", "planner-password").Cookie, client = customer("client@example.com", "client-password");
            foreach (var name in new[] { "T1", "T2", "T3", "T4" })
            {
                // T1 and T2 are tagged sprint and the others backlog. T1 and T3 are completed, so
                // 2 of the 4 tasks and 1 of the 2 sprint tasks are done.
                string task = created(post("streams/my/activities", "{\"type\":\"task\",\"title\":\"" + name + "\",\"tags\":[\"" + (name == "T1" || name == "T2" ? "sprint" : "backlog") + "\"]}", planner));
                if (name == "T1" || name == "T3")
                    post(task + "/taskstatus", "{\"completed\":true}", planner);
            }
            string sprint = ((string)get("streams/search/tags?p=sprint", planner)["tags"].Single()["url"]).Substring(Base.Length);
            string stream = "streams/" + id(planner) + "/GetTaskCompletionPercentage";
            Func<string, string, int> percentage = (path, cookie) => (int)get(path, cookie)["completionPercentage"];

            // The filter value is matched regardless of case, and the activities come newest
            // first.
            Assert.Equal(new[] { "T3", "T1" }, get("streams/my/activities?taskfilter=completed", planner)["activities"].Select(x => (string)x["title"]));
            Assert.Equal(new[] { "T4", "T2" }, get("streams/my/activities?taskfilter=Incomplete", planner)["activities"].Select(x => (string)x["title"]));
            // The percentages are: everything 2/4 = 50; no filter also 50; completed 2/2 = 100;
            // the sprint tag 1/2 = 50; incomplete with the sprint tag 0.
            Assert.Equal(new[] { 50, 50, 100, 50, 0 }, new[] { stream + "?taskFilter=everything", stream, stream + "?taskFilter=completed", sprint + "/GetTaskCompletionPercentage",
                                                        stream + "?taskFilter=incomplete&tagIds=" + sprint.Split('/').Last() }.Select(x => percentage(x, planner)));
            // The customer account gets 403 for the planner's percentage.
            Assert.Equal(403, _site.Send("GET", stream, cookie: client).Status);
        }
    }
}

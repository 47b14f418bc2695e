/*
 * Exposes REST operations for tasks, their assignments and their results, and maps between the
 * request and response description objects and the backend task model reached through
 * Backend.Tasks. Each operation on an existing task reads the task-id route parameter and loads
 * the task first, aborting with NotFound when it is missing. Responses are built by toDescription
 * and getAssignmentDescriptions, which compute every resource URL with createUrl, so tasks,
 * assignments and results share one URL scheme under /tasks. A task's position is given as the URL
 * of the task it should follow, which getTaskByUrl turns back into a task.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.ServiceModel.Web;
using System.ServiceModel;
using System.IO;

using TaskResult = Pulse.Apps.Tasks.TaskResult;

namespace Pulse.Services
{
    partial class StreamService
    {
        /// <summary>
        /// Turns an absolute task URL such as base/tasks/{guid} back into a task. It returns null
        /// when the string is not an absolute URI, when it does not match /tasks/{task-id} under
        /// the current base URL, or when the id is not a GUID. Otherwise it returns whatever the
        /// backend lookup gives, which may also be null. Callers treat null as an invalid after
        /// URL.
        /// </summary>
        private Pulse.Apps.Tasks.Task getTaskByUrl(string url)
        {
            UriTemplate template = new UriTemplate("/tasks/{task-id}");

            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
                return null;

            // The match is made against the request's base URL, so a URL on another host or base
            // path does not match and yields null.
            UriTemplateMatch templateMatch = template.Match(RestOperationContext.Current.BaseUrl, uri);
            if (templateMatch != null)
            {
                Guid taskId;

                if (Guid.TryParse(templateMatch.BoundVariables["task-id"], out taskId))
                {
                    return this.Backend.Tasks.GetTask(taskId);
                }
            }

            return null;
        }

        #region Tasks

        [RestOperation(Method = "POST", UriTemplate = "/tasks")]
        public TaskDescription CreateTask(TaskDescription taskDescription)
        {
            // The server assigns the id and overwrites any id the client sent. The URL is derived
            // from that id, and this same description object is returned as the response.
            taskDescription.Id = Guid.NewGuid();
            taskDescription.Url = createUrl("/tasks/" + taskDescription.Id);

            var task = new Pulse.Apps.Tasks.Task();
            task.Id = taskDescription.Id;
            task.Name = taskDescription.Name;
            // The task's description text always starts empty, because nothing from the request is
            // copied into it.
            task.Description = "";
            task.CompletionOrder = taskDescription.Ordered ? Pulse.Apps.Tasks.CompletionOrder.ordered : Pulse.Apps.Tasks.CompletionOrder.unordered;
            task.Indent = taskDescription.Indent;
            
            // A null or empty After creates the task with a null predecessor. A non-empty After
            // must resolve to an existing task, or the request fails with 400 before anything is
            // created.
            if (!string.IsNullOrEmpty(taskDescription.After))
            {
                var afterTask = getTaskByUrl(taskDescription.After);

                if (afterTask == null)
                    throw CreateException("Invalid after URL", HttpStatusCode.BadRequest, null);

                Backend.Tasks.Create(task, afterTask);
            }
            else
            {
                Backend.Tasks.Create(task, null);
            }

            return taskDescription;
        }



        /// <summary>
        /// The task-id is converted with new Guid, which throws FormatException on a malformed
        /// value instead of reaching the NotFound check.
        /// </summary>
        [RestOperation(Method="DELETE", UriTemplate="/tasks/{task-id}")]
        public DeleteActivityResponse DeleteTask()
        {
            var task = Backend.Tasks.GetTask(new Guid(RestOperationContext.Current.Parameters["task-id"]));
            if (task == null)
                Abort.NotFound();

            Backend.Tasks.Delete(task);

            return new DeleteActivityResponse();
        }

        // Task Assignments

        [RestOperation(Method = "POST", UriTemplate = "/tasks/{task-id}/assignments")]
        public TaskAssignmentDescription CreateTaskAssignment(TaskAssignmentDescription assignmentDescription)
        {
            // The id is generated up front because the assignment URL built after creation also
            // uses it.
            assignmentDescription.Id = Guid.NewGuid();

            var task = this.Backend.Tasks.GetTask(new Guid(RestOperationContext.Current.Parameters["task-id"]));
            if (task == null)
                Abort.NotFound();

            Guid to = Guid.Empty;
            if (assignmentDescription.To == null)
                Abort.BadRequest();

            // The assignee can be given in two ways. By URL, it is resolved to a feed entity the
            // caller can at least browse, and then to the account that owns that feed. By Id, it
            // is read as a feed GUID and mapped to its account. Either way, to ends up holding an
            // account id, not a feed id.
            if (assignmentDescription.To.Url != null)
            {
                var entity = getEntityByUrl(assignmentDescription.To.Url, AccessLevel.Browse);
                if (entity == null)
                {
                    Abort.BadRequest();
                }
                else
                {
                    var account = this.Backend.Accounts.GetAccountByFeed(entity.FeedId);
                    if (account == null)
                    {
                        Abort.BadRequest();
                    }
                    to = account.Id;
                }
            }
            else
            {
                to = Backend.Accounts.GetAccountByFeed(new Guid(assignmentDescription.To.Id)).Id;
            }

            // The account is loaded so that the response's To can be replaced with the assignee's
            // full author details instead of echoing what the client sent.
            var to_ac = this.Backend.Accounts.GetAccount(to);

            // The assigner is the calling account, the status starts as Assigned, and completedUtc
            // is null. Only the due date comes from the request.
            var assignment = new Pulse.Apps.Tasks.TaskAssignment(
                        id: assignmentDescription.Id,
                        assignedToAccount: to,
                        assignedByAccount: PulseContext.Current.SecurityContext.Account.Id,
                        status: Pulse.Apps.Tasks.AssignmentStatus.Assigned,
                        assignedUtc: DateTime.UtcNow,
                        dueUtc: assignmentDescription.Due,
                        completedUtc: null);

            assignment.Task = task;

            this.Backend.Tasks.CreateAssignment(assignment);

            assignmentDescription.Url = createUrl("/tasks/" + task.Id + "/assignments/" + assignmentDescription.Id);
            assignmentDescription.To = getAuthor(to_ac);

            // The Location header points at the new assignment's URL.
            RestContext.Response.SetLocation(assignmentDescription.Url);

            return assignmentDescription;
        }


        /// <summary>
        /// Returns every assignment of the task, in the same shape that is embedded in task
        /// descriptions.
        /// </summary>
        [RestOperation(Method = "GET", UriTemplate = "/tasks/{task-id}/assignments")]
        public TaskAssignmentQueryResults ListTaskAssignment()
        {
            var task = Backend.Tasks.GetTask(new Guid(RestOperationContext.Current.Parameters["task-id"]));
            if (task == null)
                Abort.NotFound();

            return new TaskAssignmentQueryResults
            {
                Assignments = getAssignmentDescriptions(task)
            };
        }

        /// <summary>
        /// Projects each assignment into a description with its assignee and a single result. When
        /// the task's completion type is lastresult, that is the latest result for the assignee's
        /// account; for any other type it is the best result. The query is deferred, so the account
        /// and result lookups run when ToArray enumerates it.
        /// </summary>
        TaskAssignmentDescription[] getAssignmentDescriptions(Pulse.Apps.Tasks.Task task)
        {
            var a =
                from x in task.Assignments
                select new TaskAssignmentDescription
                {
                    Id = x.Id,
                    Url = createUrl("/tasks/" + task.Id + "/assignments/" + x.Id),
                    To = getAuthor(this.Backend.Accounts.GetAccount(x.AssignedToAccount)),
                    Due = x.DueUtc,
                    Result = task.CompletionType == Apps.Tasks.CompletionType.lastresult ? toDescription(this.Backend.Tasks.GetLastResult(task, x.AssignedToAccount)) : toDescription(this.Backend.Tasks.GetBestResult(task, x.AssignedToAccount))
                };

            // Assignments whose assignee renders to a null author are dropped. Because filtering
            // happens after projection, their result lookups still run.
            return (from y in a where y.To != null select y).ToArray();
        }

        /// <summary>
        /// Resolves the assignee the same way CreateTaskAssignment does. It then stores a new
        /// assignment instance that keeps the existing id, assigner, status, assigned time and
        /// completed time, and takes the assignee and due date from the request. The response is
        /// the request description with only Id overwritten, so To comes back exactly as the client
        /// sent it.
        /// </summary>
        [RestOperation(Method = "POST", UriTemplate = "/tasks/{task-id}/assignments/{assignment-id}")]
        public TaskAssignmentDescription UpdateTaskAssignment(TaskAssignmentDescription assignmentDescription)
        {
            var task = this.Backend.Tasks.GetTask(new Guid(RestOperationContext.Current.Parameters["task-id"]));
            if (task == null)
                Abort.NotFound();

            Guid to = Guid.Empty;
            if (assignmentDescription.To == null)
                Abort.BadRequest();

            if (assignmentDescription.To.Url != null)
            {
                var entity = getEntityByUrl(assignmentDescription.To.Url, AccessLevel.Browse);
                if (entity == null)
                {
                    Abort.BadRequest();
                }
                else
                {
                    var account = this.Backend.Accounts.GetAccountByFeed(entity.FeedId);
                    if (account == null)
                    {
                        Abort.BadRequest();
                    }
                    to = account.Id;
                }
            }
            else
            {
                to = Backend.Accounts.GetAccountByFeed(new Guid(assignmentDescription.To.Id)).Id;
            }

            // The assignee is resolved before this lookup, so a bad To gives 400 even when the
            // assignment itself does not exist.
            var assignment = this.Backend.Tasks.GetAssignment(task, new Guid(RestOperationContext.Current.Parameters["assignment-id"]));
            if (assignment == null)
                Abort.NotFound();
            assignmentDescription.Id = assignment.Id;


            this.Backend.Tasks.UpdateAssignment(new Pulse.Apps.Tasks.TaskAssignment(
                id: assignment.Id,
                assignedToAccount: to,
                assignedByAccount: assignment.AssignedByAccount,
                status: assignment.Status,
                assignedUtc: assignment.AssignedUtc,
                dueUtc: assignmentDescription.Due,
                completedUtc: assignment.CompletedUtc)
            { Task = task });

            return assignmentDescription;
        }


        /// <summary>
        /// Both the task and the assignment must be found, otherwise the request aborts with
        /// NotFound before anything is deleted.
        /// </summary>
        [RestOperation(Method="DELETE", UriTemplate="/tasks/{task-id}/assignments/{assignment-id}")]
        public DeleteActivityResponse DeleteTaskAssignment()
        {
            var task = Backend.Tasks.GetTask(new Guid(RestOperationContext.Current.Parameters["task-id"]));
            if (task == null)
                Abort.NotFound();

            var assignment = Backend.Tasks.GetAssignment(task, new Guid(RestOperationContext.Current.Parameters["assignment-id"]));
            if (assignment == null)
                Abort.NotFound();

            Backend.Tasks.DeleteAssignment(assignment);

            return new DeleteActivityResponse();
        }

        // Task Results
        [RestOperation(Method = "POST", UriTemplate = "/tasks/{task-id}/results")]
        public TaskResultDescription CreateTaskResult(TaskResultDescription resultDescription)
        {
            var task = this.Backend.Tasks.GetTask(new Guid(RestOperationContext.Current.Parameters["task-id"]));
            if (task == null)
                Abort.NotFound();

            if (resultDescription.Result == null) Abort.BadRequest();
            Pulse.Apps.Tasks.TaskResultCode resultCode;
            // The result name is parsed case-insensitively. The IsDefined check also rejects
            // numeric strings such as "99", which Enum.TryParse accepts even when no member has
            // that value.
            if (!Enum.TryParse(resultDescription.Result, true, out resultCode) || !Enum.IsDefined(typeof(Pulse.Apps.Tasks.TaskResultCode), resultCode)) Abort.BadRequest();

            // The result is recorded under the caller's account and stamped with the current UTC
            // time.
            var result = new Pulse.Apps.Tasks.TaskResult(
                id: Guid.NewGuid(),
                byAccount: PulseContext.Current.SecurityContext.Account.Id,
                percentComplete: resultDescription.PercentComplete,
                result: resultCode,
                createdUtc: DateTime.UtcNow,
                taskId: task.Id);

            // Only tasks whose completion type is lastresult accept new results. For any other
            // completion type the request is answered with BadRequest and nothing is stored.
            if (task.CompletionType == Apps.Tasks.CompletionType.lastresult)
            {
                // last result.
                this.Backend.Tasks.CreateResult(task, result);

                // The server-set time, id and URL are copied back into the request description,
                // which becomes the response, and the URL is also placed in the Location header.
                resultDescription.Time = result.CreatedUtc;
                resultDescription.Id = result.Id;
                resultDescription.Url = createUrl("/tasks/" + task.Id + "/results/" + result.Id);

                Response.SetLocation(resultDescription.Url);
            }
            else
            {
                // best.
                Abort.BadRequest();
            }

            return resultDescription;
        }

        /// <summary>
        /// A null result is returned as null, so an assignee without results gets a null Result.
        /// The result code is rendered as its lower-case enum name, which the case-insensitive
        /// parse in CreateTaskResult accepts again.
        /// </summary>
        private TaskResultDescription toDescription(TaskResult result)
        {
            if (result == null)
                return null;

            return new TaskResultDescription()
            {
                Id = result.Id,
                Url = createUrl("/tasks/" + result.TaskId + "/results/" + result.Id),
                Time = result.CreatedUtc,
                PercentComplete = result.PercentComplete,
                Result = result.Result.ToString().ToLowerInvariant(),
                By = getAuthor(this.Backend.Accounts.GetAccount(result.AccountId))
            };
        }

        /// <summary>
        /// Keyset paging: after is the id of the last task on the previous page, and pageSize
        /// defaults to 20 when it is absent. Next is built from the last returned task's id and is
        /// null only for an empty page. So any non-empty page gets a Next link, even the final one,
        /// and following that link returns an empty page with Next null.
        /// </summary>
        [RestOperation(Method="GET", UriTemplate="/tasks?after={after}&pageSize={pageSize}")]
        public TaskQueryResults QueryTasks()
        {
            var taskManager = Backend.Tasks;

            // int.Parse throws on a non-numeric pageSize.
            int pageSize = int.Parse(RestOperationContext.Current.Parameters["pageSize"] ?? "20");

            var tasks = taskManager.ListTasksByProject(
                projectId: Guid.Empty,
                after: RestOperationContext.Current.Parameters["after"] != null ? new Guid(RestOperationContext.Current.Parameters["after"]) : (Guid?)null,
                pageSize: pageSize);

            return new TaskQueryResults()
            {
                Tasks = (from x in tasks select toDescription(x)).ToArray(),
                Next = tasks.Count() == 0 ? null : createUrl("/tasks?after=" + tasks.Last().Id + "&pageSize=" + pageSize)
            };
        }


        /// <summary>
        /// Embeds the task's assignments through getAssignmentDescriptions, so listing a page of
        /// tasks also performs account and result lookups for every assignment.
        /// </summary>
        TaskDescription toDescription(Pulse.Apps.Tasks.Task task)
        {
            return new TaskDescription
            {
                Id = task.Id,
                Name = task.Name,
                Ordered = task.CompletionOrder == Apps.Tasks.CompletionOrder.ordered,
                Url = createUrl("/tasks/" + task.Id),
                Indent = task.Indent,
                Assignments = getAssignmentDescriptions(task)
            };
        }

        /// <summary>
        /// Overwrites name, ordering and indent from the request, optionally pushes a due date onto
        /// every assignment, and then saves the task. After controls moving: null leaves the
        /// position alone, an empty string moves the task with a null predecessor, and any other
        /// value must resolve to a task or the request fails with 400. At that point the task and
        /// assignment changes have already been saved.
        /// </summary>
        [RestOperation(Method = "POST", UriTemplate = "/tasks/{task-id}")]
        public TaskDescription UpdateTask(TaskDescription taskDescription)
        {
            var task = Backend.Tasks.GetTask(new Guid(RestOperationContext.Current.Parameters["task-id"]));
            if (task == null) Abort.NotFound();

            task.Name = taskDescription.Name;
            task.CompletionOrder = taskDescription.Ordered ? Pulse.Apps.Tasks.CompletionOrder.ordered : Pulse.Apps.Tasks.CompletionOrder.unordered;
            task.Indent = taskDescription.Indent;

            // update all the assignments due dates if a due date is given for the task
            if (taskDescription.DueUtc.HasValue)
            {
                // Each assignment is saved on its own, before the task itself is saved.
                foreach (var assignment in task.Assignments)
                {
                    assignment.DueUtc = taskDescription.DueUtc;
                    Backend.Tasks.UpdateAssignment(assignment);
                }
            }

            Backend.Tasks.UpdateTask(task);    

            if (taskDescription.After != null)
            {
                Apps.Tasks.Task afterTask = null;
                if(taskDescription.After != "")
                {
                    afterTask = getTaskByUrl(taskDescription.After);

                    if (afterTask == null)
                        throw CreateException("Invalid after URL", HttpStatusCode.BadRequest, null);
                }
                
                Backend.Tasks.MoveTaskAfter(task, afterTask);
            }

            // The response is rebuilt from the stored task rather than echoed from the request.
            return toDescription(task);
        }

        #endregion
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Pulse.Apps.Tasks;
using Pulse.Data;

namespace Pulse
{
    /// <summary>
    /// The tasks of task lists, their assignments and results. Each project's tasks are kept in
    /// their list order.
    /// </summary>
    public class TaskManager
    {
        readonly Database _database;

        internal TaskManager(Database database)
        {
            _database = database;
        }

        /// <summary>
        /// A copy of the stored task with a snapshot of its assignments.
        /// </summary>
        Task copyOf(Task stored)
        {
            var task = Database.Copy(stored);
            task.Assignments = _database.TaskAssignments.Where(x => x.Task.Id == stored.Id).Select(x => assignmentCopy(x, task)).ToList();
            return task;
        }

        static TaskAssignment assignmentCopy(TaskAssignment stored, Task task)
        {
            var assignment = Database.Copy(stored);
            assignment.Task = task;
            return assignment;
        }

        Task stored(Guid id)
        {
            var task = _database.Tasks.FirstOrDefault(x => x.Id == id);
            if (task == null)
                throw new NotFoundPulseException();
            return task;
        }

        /// <summary>
        /// The task, or null.
        /// </summary>
        public Task GetTask(Guid id)
        {
            lock (_database.SyncRoot)
            {
                var task = _database.Tasks.FirstOrDefault(x => x.Id == id);
                return task == null ? null : copyOf(task);
            }
        }

        /// <summary>
        /// Inserts the task right after the other one, or first without one.
        /// </summary>
        public void Create(Task task, Task after)
        {
            lock (_database.SyncRoot)
            {
                var row = Database.Copy(task);
                row.Assignments = null;
                _database.Tasks.Insert(after == null ? 0 : _database.Tasks.IndexOf(stored(after.Id)) + 1, row);
            }
        }

        public void UpdateTask(Task task)
        {
            lock (_database.SyncRoot)
            {
                var row = stored(task.Id);
                row.Name = task.Name;
                row.CompletionOrder = task.CompletionOrder;
                row.Indent = task.Indent;
            }
        }

        /// <summary>
        /// Moves the task right after the other one, or to the top without one.
        /// </summary>
        public void MoveTaskAfter(Task task, Task after)
        {
            lock (_database.SyncRoot)
            {
                var row = stored(task.Id);
                _database.Tasks.Remove(row);
                _database.Tasks.Insert(after == null ? 0 : _database.Tasks.IndexOf(stored(after.Id)) + 1, row);
            }
        }

        /// <summary>
        /// Removes the task with its assignments and results.
        /// </summary>
        public void Delete(Task task)
        {
            lock (_database.SyncRoot)
            {
                _database.Tasks.Remove(stored(task.Id));
                _database.TaskAssignments.RemoveAll(x => x.Task.Id == task.Id);
                _database.TaskResults.RemoveAll(x => x.TaskId == task.Id);
            }
        }

        /// <summary>
        /// Up to a page of the project's tasks in list order, after the task given or from the top.
        /// </summary>
        public IList<Task> ListTasksByProject(Guid projectId, Guid? after, int pageSize = 20)
        {
            lock (_database.SyncRoot)
            {
                var tasks = _database.Tasks.Where(x => x.ProjectId == projectId).ToList();
                int start = after == null ? 0 : tasks.FindIndex(x => x.Id == after.Value) + 1;
                return tasks.Skip(start).Take(pageSize).Select(copyOf).ToList();
            }
        }

        IEnumerable<TaskResult> results(Task task, Guid accountId)
        {
            return _database.TaskResults.Where(x => x.TaskId == task.Id && x.AccountId == accountId);
        }

        /// <summary>
        /// The account's newest result on the task, or null.
        /// </summary>
        public TaskResult GetLastResult(Task task, Guid accountId)
        {
            lock (_database.SyncRoot)
            {
                return results(task, accountId).LastOrDefault();
            }
        }

        /// <summary>
        /// The account's best result on the task: the highest code, then the highest percentage,
        /// then the newest; or null.
        /// </summary>
        public TaskResult GetBestResult(Task task, Guid accountId)
        {
            lock (_database.SyncRoot)
            {
                return results(task, accountId).Reverse().OrderByDescending(x => x.Result).ThenByDescending(x => x.PercentComplete ?? 0).FirstOrDefault();
            }
        }

        public void CreateResult(Task task, TaskResult result)
        {
            lock (_database.SyncRoot)
            {
                stored(task.Id);
                _database.TaskResults.Add(result);
            }
        }

        public void CreateAssignment(TaskAssignment assignment)
        {
            lock (_database.SyncRoot)
            {
                _database.TaskAssignments.Add(assignmentCopy(assignment, stored(assignment.Task.Id)));
            }
        }

        /// <summary>
        /// The task's assignment, or null.
        /// </summary>
        public TaskAssignment GetAssignment(Task task, Guid assignmentId)
        {
            lock (_database.SyncRoot)
            {
                var assignment = _database.TaskAssignments.FirstOrDefault(x => x.Id == assignmentId && x.Task.Id == task.Id);
                return assignment == null ? null : assignmentCopy(assignment, task);
            }
        }

        /// <summary>
        /// Replaces the stored assignment of the same id.
        /// </summary>
        public void UpdateAssignment(TaskAssignment assignment)
        {
            lock (_database.SyncRoot)
            {
                int index = _database.TaskAssignments.FindIndex(x => x.Id == assignment.Id);
                if (index < 0)
                    throw new NotFoundPulseException();
                _database.TaskAssignments[index] = assignmentCopy(assignment, stored(assignment.Task.Id));
            }
        }

        public void DeleteAssignment(TaskAssignment assignment)
        {
            lock (_database.SyncRoot)
            {
                _database.TaskAssignments.RemoveAll(x => x.Id == assignment.Id);
            }
        }
    }
}

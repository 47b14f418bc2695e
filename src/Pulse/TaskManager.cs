using System;
using System.Collections.Generic;
using Pulse.Apps.Tasks;
using Pulse.Data;

namespace Pulse
{
    /// <summary>
    /// The tasks of task lists, their assignments and results.
    /// </summary>
    public class TaskManager
    {
        readonly Database _database;

        internal TaskManager(Database database)
        {
            _database = database;
        }

        public Task GetTask(Guid id)
        {
            throw new NotImplementedException();
        }

        public void Create(Task task, Task after)
        {
            throw new NotImplementedException();
        }

        public void UpdateTask(Task task)
        {
            throw new NotImplementedException();
        }

        public void MoveTaskAfter(Task task, Task after)
        {
            throw new NotImplementedException();
        }

        public void Delete(Task task)
        {
            throw new NotImplementedException();
        }

        public IList<Task> ListTasksByProject(Guid projectId, Guid? after, int pageSize = 20)
        {
            throw new NotImplementedException();
        }

        public TaskResult GetLastResult(Task task, Guid accountId)
        {
            throw new NotImplementedException();
        }

        public TaskResult GetBestResult(Task task, Guid accountId)
        {
            throw new NotImplementedException();
        }

        public void CreateResult(Task task, TaskResult result)
        {
            throw new NotImplementedException();
        }

        public void CreateAssignment(TaskAssignment assignment)
        {
            throw new NotImplementedException();
        }

        public TaskAssignment GetAssignment(Task task, Guid assignmentId)
        {
            throw new NotImplementedException();
        }

        public void UpdateAssignment(TaskAssignment assignment)
        {
            throw new NotImplementedException();
        }

        public void DeleteAssignment(TaskAssignment assignment)
        {
            throw new NotImplementedException();
        }
    }
}

/*
 * Describes task-list data: a Task belongs to a project through ProjectId and lists its
 * TaskAssignment records, each naming the account assigned, the account that assigned it, its
 * status and its times. TaskResult records one account's reported outcome for a task, linked only
 * by TaskId, while an assignment can point back to its task through TaskAssignment.Task.
 * TaskResultCode is declared worst first, so its numeric values rank outcomes, from none (0) up to
 * completed (4).
 */
using System;
using System.Collections.Generic;

namespace Pulse.Apps.Tasks
{
    /// <summary>
    /// A task of a project's task list.
    /// </summary>
    public class Task
    {
        public Guid Id { get; set; }
        public Guid ProjectId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public CompletionOrder CompletionOrder { get; set; }
        public CompletionType CompletionType { get; set; }
        public int Indent { get; set; }
        /// <summary>
        /// No constructor sets this, so a new Task has null here until it is assigned.
        /// </summary>
        public IEnumerable<TaskAssignment> Assignments { get; set; }
    }

    public class TaskAssignment
    {
        /// <summary>
        /// Id, both accounts and AssignedUtc are fixed here through private setters; status, due
        /// time and completed time stay writable so the assignment can change later.
        /// </summary>
        public TaskAssignment(Guid id, Guid assignedToAccount, Guid assignedByAccount, AssignmentStatus status, DateTime assignedUtc, DateTime? dueUtc, DateTime? completedUtc)
        {
            Id = id;
            AssignedToAccount = assignedToAccount;
            AssignedByAccount = assignedByAccount;
            Status = status;
            AssignedUtc = assignedUtc;
            DueUtc = dueUtc;
            CompletedUtc = completedUtc;
        }

        public Guid Id { get; private set; }
        public Guid AssignedToAccount { get; private set; }
        public Guid AssignedByAccount { get; private set; }
        public AssignmentStatus Status { get; set; }
        public DateTime AssignedUtc { get; private set; }
        public DateTime? DueUtc { get; set; }
        public DateTime? CompletedUtc { get; set; }
        public Task Task { get; set; }
    }

    public class TaskResult
    {
        /// <summary>
        /// Every value is fixed at construction; percentComplete is stored as given, with no range
        /// check, and byAccount becomes AccountId.
        /// </summary>
        public TaskResult(Guid id, Guid byAccount, int? percentComplete, TaskResultCode result, DateTime createdUtc, Guid taskId)
        {
            Id = id;
            AccountId = byAccount;
            PercentComplete = percentComplete;
            Result = result;
            CreatedUtc = createdUtc;
            TaskId = taskId;
        }

        public Guid Id { get; private set; }
        public Guid AccountId { get; private set; }
        public int? PercentComplete { get; private set; }
        public TaskResultCode Result { get; private set; }
        public DateTime CreatedUtc { get; private set; }
        public Guid TaskId { get; private set; }
    }

    public enum CompletionOrder
    {
        ordered,
        unordered
    }

    public enum CompletionType
    {
        lastresult,
        best
    }

    public enum AssignmentStatus
    {
        Assigned,
        Completed
    }

    /// <summary>
    /// Results in rank order, worst first.
    /// </summary>
    public enum TaskResultCode
    {
        none,
        incomplete,
        failed,
        passed,
        completed
    }
}

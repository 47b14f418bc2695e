using System;
using System.Collections.Generic;

namespace Nordetra.Scheduling.Data
{
    /// <summary>
    /// A job for the worker: its type, when it first runs and how often.
    /// </summary>
    public class Task
    {
        public Task(Guid id, string name, short type, DateTime startUtc, TimeSpan interval, bool runOnce)
        {
            Id = id;
            Name = name;
            Type = type;
            StartUtc = startUtc;
            Interval = interval;
            RunOnce = runOnce;
            ExtensionIds = new Dictionary<string, Guid>();
        }

        public Guid Id { get; private set; }
        public string Name { get; private set; }
        public short Type { get; private set; }
        public DateTime StartUtc { get; private set; }
        public TimeSpan Interval { get; private set; }
        public bool RunOnce { get; private set; }

        /// <summary>
        /// The ids of what the task works on, by name.
        /// </summary>
        public Dictionary<string, Guid> ExtensionIds { get; private set; }
    }
}

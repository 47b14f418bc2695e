using System;
using Pulse.Data;

namespace Pulse
{
    /// <summary>
    /// The jobs for the worker, handed to it as they are scheduled.
    /// </summary>
    public class Scheduler
    {
        readonly Database _database;

        internal Scheduler(Database database)
        {
            _database = database;
        }

        public void Schedule(Nordetra.Scheduling.Data.Task task)
        {
            Nordetra.Scheduling.Worker.Take(task);
        }
    }
}

/*
 * JSON-only task shapes. Task and assignment query results each pair an array with a Next string.
 * A task holds its assignments, and each assignment may hold a result recording who reported it,
 * when, and an optional percent complete.
 */
using System;
using Newtonsoft.Json;

namespace Pulse.Services
{
    public class TaskQueryResults 
    {
        [JsonProperty("tasks")]
        public TaskDescription[] Tasks;
        [JsonProperty("next")]
        public string Next;
    }

    public class TaskDescription
    {
        [JsonProperty("id")]
        public Guid Id;
        [JsonProperty("url")]
        public string Url;
        [JsonProperty("name")]
        public string Name;
        [JsonProperty("ordered")]
        public bool Ordered;
        [JsonProperty("indent")]
        public int Indent;
        [JsonProperty("after")]
        public string After;
        /// <summary>
        /// Serialized as due even though the member is named DueUtc; null means no due time.
        /// </summary>
        [JsonProperty("due")]
        public DateTime? DueUtc;
        [JsonProperty("assignments")]
        public TaskAssignmentDescription[] Assignments;
    }

    public class TaskAssignmentDescription 
    {
        [JsonProperty("id")]
        public Guid Id;
        [JsonProperty("url")]
        public string Url;
        [JsonProperty("to")]
        public Author To;
        [JsonProperty("due")]
        public DateTime? Due;
        [JsonProperty("result")]
        public TaskResultDescription Result;
    }

    public class TaskAssignmentQueryResults
    {
        [JsonProperty("assignments")]
        public TaskAssignmentDescription[] Assignments;
        [JsonProperty("next")]
        public string Next;
    }

    public class TaskResultDescription 
    {
        [JsonProperty("url")]
        public string Url;
        [JsonProperty("result")]
        public string Result;
        /// <summary>
        /// Nullable, so a result can omit a percentage; nothing here bounds its value.
        /// </summary>
        [JsonProperty("percentComplete")]
        public int? PercentComplete;
        [JsonProperty("by")]
        public Author By;
        [JsonProperty("time")]
        public DateTime Time;
        [JsonProperty("id")]
        public Guid Id;
    }

}

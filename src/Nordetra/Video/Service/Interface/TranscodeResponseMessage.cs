using System;
using Newtonsoft.Json;

namespace Nordetra.Video.Service.Interface
{
    public enum TranscodeStatus
    {
        InProgress,
        Success,
        Failed
    }

    public enum OutputFormat
    {
        FeedImage,
        Mp4
    }

    /// <summary>
    /// What the transcoder reports of a job.
    /// </summary>
    public class TranscodeResponseMessage
    {
        public Guid JobId { get; set; }
        public TranscodeStatus Status { get; set; }
        public OutputFormat? Format { get; set; }
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public string ErrorMessage { get; set; }

        public static TranscodeResponseMessage ReadFrom(JsonReader reader, string folder)
        {
            throw new NotImplementedException();
        }
    }
}

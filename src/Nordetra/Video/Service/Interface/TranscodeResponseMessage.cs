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

        /// <summary>
        /// The message, its file (base64 "data") written into the folder as FilePath; null for
        /// an empty body.
        /// </summary>
        public static TranscodeResponseMessage ReadFrom(JsonReader reader, string folder)
        {
            if (!reader.Read())
                return null;
            var json = Newtonsoft.Json.Linq.JObject.Load(reader);
            var message = json.ToObject<TranscodeResponseMessage>();
            message.FilePath = null;
            var data = (string)json["data"];
            if (data != null)
            {
                message.FilePath = System.IO.Path.Combine(folder, Guid.NewGuid() + System.IO.Path.GetExtension(message.FileName));
                System.IO.File.WriteAllBytes(message.FilePath, Convert.FromBase64String(data));
            }
            return message;
        }
    }
}

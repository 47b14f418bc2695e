using System;
using Nordetra.Video.Service.Interface;

namespace Pulse.Data
{
    /// <summary>
    /// The kinds of the worker's jobs.
    /// </summary>
    public enum TaskType : short
    {
        PostEncode = 1,
        PostUploadCdn = 2,
        UploadDataToCdn = 3
    }

    public enum FileProcessingStatusType
    {
        OriginalVersion,
        Processing,
        Finalized,
        CdnQueued,
        Ready,
        Error
    }

    public enum VideoType
    {
        Original,
        Tgp,
        MP4V,
        Flv,
        Mp4h,
        Mp4
    }

    /// <summary>
    /// A part of one version of a video.
    /// </summary>
    public class VideoRow
    {
        public Guid Id { get; set; }
        public string FileName { get; set; }
        public byte[] Data { get; set; }
        public long ContentLength { get; set; }
        public DateTime PostedUtc { get; set; }
        public Guid CreatedBy { get; set; }
        public Guid? CdnId { get; set; }
        public string CdnContentKey { get; set; }
    }

    /// <summary>
    /// Where a file's version is kept on a CDN, if it is.
    /// </summary>
    public class FileCdnRow
    {
        public Guid? CdnId { get; set; }
        public string CdnContentKey { get; set; }
    }

    public class FilePartRow
    {
        public byte[] Data { get; set; }
    }

    public static class OutputFormatExtensions
    {
        /// <summary>
        /// The version a video output is stored as; a feed image is no version.
        /// </summary>
        public static VideoType ToVideoType(this OutputFormat format)
        {
            if (format != OutputFormat.Mp4)
                throw new ArgumentOutOfRangeException("format");
            return VideoType.Mp4;
        }
    }
}

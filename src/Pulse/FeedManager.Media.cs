using System;
using System.Collections.Generic;
using System.IO;
using Pulse.Data;

namespace Pulse
{
    /// <summary>
    /// Files, images, videos and avatars of the streams.
    /// </summary>
    public partial class FeedManager
    {
        public Guid GetAccountAvatarId(Guid accountId, out DateTime modified)
        {
            throw new NotImplementedException();
        }

        public Tuple<string, byte[]> GetAccountAvatarBytes(Guid accountId)
        {
            throw new NotImplementedException();
        }

        public void SetAccountAvatar(System.Drawing.Bitmap image, Guid accountId)
        {
            throw new NotImplementedException();
        }

        public Guid GetPageAvatarId(Guid pageId, out DateTime modified)
        {
            throw new NotImplementedException();
        }

        public Tuple<string, byte[]> GetPageAvatarBytes(Guid pageId)
        {
            throw new NotImplementedException();
        }

        public void SetPageAvatar(System.Drawing.Bitmap image, Guid pageId)
        {
            throw new NotImplementedException();
        }

        public Guid GetListAvatarId(Guid listId, out DateTime modified)
        {
            throw new NotImplementedException();
        }

        public Tuple<string, byte[]> GetListAvatarBytes(Guid listId)
        {
            throw new NotImplementedException();
        }

        public void SetListAvatar(System.Drawing.Bitmap image, Guid listId)
        {
            throw new NotImplementedException();
        }

        public Guid CreateImage(byte[] data, Guid? createdBy = null)
        {
            throw new NotImplementedException();
        }

        public Tuple<string, byte[]> GetImageData(object stream, Guid imageId)
        {
            throw new NotImplementedException();
        }

        public Guid CreateFile(Stream data, string fileName, string contentType)
        {
            throw new NotImplementedException();
        }

        public FileCdnRow GetFileCdnInfo(Guid fileId, int? version)
        {
            throw new NotImplementedException();
        }

        public void GetFileInfo(Guid fileId, out string fileName, out string mimeType, out long size, out Guid contentNeutralId, out int contentVersion, int version)
        {
            throw new NotImplementedException();
        }

        public FilePartRow GetFilePart(Guid contentNeutralId, long start, long end)
        {
            throw new NotImplementedException();
        }

        public bool CanViewMessageFileAttachment(Guid fileId, Account account)
        {
            throw new NotImplementedException();
        }

        public byte[] GetThumbnailFile(Guid thumbnailId, out string name, out string mimeType)
        {
            throw new NotImplementedException();
        }

        public LinkMetadata GetLinkMetadata(string url)
        {
            throw new NotImplementedException();
        }

        public Guid CreateVideo(Stream data, string fileName, string contentType)
        {
            throw new NotImplementedException();
        }

        public VideoRow GetVideo(Guid videoId, long start, long end, string fileType)
        {
            throw new NotImplementedException();
        }

        public void CreateVideoVersion(Stream data, Guid videoId, string fileType, string fileName, Guid createdBy)
        {
            throw new NotImplementedException();
        }

        public void UpdateVideoThumbImageId(Guid videoId, Guid imageId)
        {
            throw new NotImplementedException();
        }

        public void UpdateFileProcessingStatus(Guid fileId, int? version, FileProcessingStatusType status, string message = null)
        {
            throw new NotImplementedException();
        }

        public List<Guid> GetActivityIdsByVideoId(Guid videoId)
        {
            throw new NotImplementedException();
        }
    }
}

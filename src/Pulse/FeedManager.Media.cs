using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using HtmlAgilityPack;
using Pulse.Data;

namespace Pulse
{
    /// <summary>
    /// Files, images, videos and avatars of the streams.
    /// </summary>
    public partial class FeedManager
    {
        #region Avatars

        Guid avatarId(Guid entityId, out DateTime modified)
        {
            lock (_database.SyncRoot)
            {
                Guid blobId;
                var blob = _database.Avatars.TryGetValue(entityId, out blobId) ? _database.Blobs[blobId] : null;
                modified = blob == null ? DateTime.MinValue : blob.CreatedUtc;
                return blob == null ? Guid.Empty : blob.Id;
            }
        }

        Tuple<string, byte[]> avatarBytes(Guid entityId)
        {
            DateTime modified;
            return getBlob(avatarId(entityId, out modified));
        }

        /// <summary>
        /// Stores the image as PNG, with a new id, for those who may change the feed.
        /// </summary>
        void setAvatar(Bitmap image, Guid entityId, Guid feedId)
        {
            using (var png = new MemoryStream())
            {
                image.Save(png, ImageFormat.Png);
                lock (_database.SyncRoot)
                {
                    demand(feedId, AccessLevel.Change);
                    _database.Avatars[entityId] = addBlob(null, "image/png", png.ToArray(), caller.Id).Id;
                }
            }
        }

        public Guid GetAccountAvatarId(Guid accountId, out DateTime modified)
        {
            return avatarId(accountId, out modified);
        }

        public Tuple<string, byte[]> GetAccountAvatarBytes(Guid accountId)
        {
            return avatarBytes(accountId);
        }

        public void SetAccountAvatar(Bitmap image, Guid accountId)
        {
            setAvatar(image, accountId, _database.Accounts[accountId].FeedId);
        }

        public Guid GetPageAvatarId(Guid pageId, out DateTime modified)
        {
            return avatarId(pageId, out modified);
        }

        public Tuple<string, byte[]> GetPageAvatarBytes(Guid pageId)
        {
            return avatarBytes(pageId);
        }

        public void SetPageAvatar(Bitmap image, Guid pageId)
        {
            setAvatar(image, pageId, _database.Pages[pageId].FeedId);
        }

        public Guid GetListAvatarId(Guid listId, out DateTime modified)
        {
            return avatarId(listId, out modified);
        }

        public Tuple<string, byte[]> GetListAvatarBytes(Guid listId)
        {
            return avatarBytes(listId);
        }

        public void SetListAvatar(Bitmap image, Guid listId)
        {
            setAvatar(image, listId, _database.Lists[listId].FeedId);
        }

        #endregion

        #region Stored content

        BlobRow addBlob(string name, string contentType, byte[] data, Guid createdBy)
        {
            var blob = new BlobRow { Id = Guid.NewGuid(), Name = name, ContentType = contentType, Data = data, CreatedBy = createdBy, CreatedUtc = DateTime.UtcNow };
            lock (_database.SyncRoot)
            {
                _database.Blobs[blob.Id] = blob;
            }
            return blob;
        }

        Tuple<string, byte[]> getBlob(Guid id)
        {
            lock (_database.SyncRoot)
            {
                BlobRow blob;
                return _database.Blobs.TryGetValue(id, out blob) ? Tuple.Create(blob.ContentType, blob.Data) : null;
            }
        }

        static byte[] readAll(Stream data)
        {
            using (var copy = new MemoryStream())
            {
                data.CopyTo(copy);
                return copy.ToArray();
            }
        }

        /// <summary>
        /// Stores the image as it came, for the caller or the account given, in the stream named
        /// by its feed's or its own id.
        /// </summary>
        public Guid CreateImage(byte[] data, Guid? createdBy = null, Guid? streamId = null)
        {
            string contentType;
            using (var image = Image.FromStream(new MemoryStream(data)))
            {
                contentType = ImageCodecInfo.GetImageDecoders().First(x => x.FormatID == image.RawFormat.Guid).MimeType;
            }
            var blob = addBlob(null, contentType, data, createdBy ?? caller.Id);
            lock (_database.SyncRoot)
            {
                blob.FeedId = feedOfPath(streamId);
            }
            return blob.Id;
        }

        /// <summary>
        /// The feed that a path's stream id names: the feed itself, or that of the account, page
        /// or tag.
        /// </summary>
        Guid? feedOfPath(Guid? streamId)
        {
            Account account;
            Page page;
            ListDetail list;
            if (streamId == null)
                return null;
            if (_database.Accounts.TryGetValue(streamId.Value, out account))
                return account.FeedId;
            if (_database.Pages.TryGetValue(streamId.Value, out page))
                return page.FeedId;
            return _database.Lists.TryGetValue(streamId.Value, out list) ? list.FeedId : streamId;
        }

        /// <summary>
        /// The image's type and bytes, or null when it was neither stored in the stream nor
        /// shared there.
        /// </summary>
        public Tuple<string, byte[]> GetImageData(object stream, Guid imageId)
        {
            Guid feedId = feedIdOf(stream);
            lock (_database.SyncRoot)
            {
                BlobRow blob;
                bool there = _database.Blobs.TryGetValue(imageId, out blob) && (blob.FeedId == feedId ||
                             _database.Activities.Values.OfType<ShareImageActivity>().Any(x => x.ImageId == imageId && x.To.FeedId == feedId));
                return there ? getBlob(imageId) : null;
            }
        }

        #endregion

        #region Files

        /// <summary>
        /// Stores the file as version 1, or as the next version of the caller's file of that name
        /// in the stream (named by its feed's or its own id).
        /// </summary>
        public Guid CreateFile(Stream data, string fileName, string contentType, Guid? streamId = null)
        {
            var blob = addBlob(fileName, contentType, readAll(data), caller.Id);
            lock (_database.SyncRoot)
            {
                var feedId = feedOfPath(streamId);
                var file = _database.Files.Values.FirstOrDefault(x => !(x is LinkedFile) && x.CreatedBy.Id == caller.Id && x.Title == fileName && x.FeedId == feedId);
                if (file == null)
                {
                    file = new PulseFile { Id = Guid.NewGuid(), Title = fileName, ContentType = contentType, CreatedUtc = blob.CreatedUtc, CreatedBy = Database.Copy(caller), FeedId = feedId };
                    _database.Files[file.Id] = file;
                    _database.FileVersions[file.Id] = new List<Guid>();
                }
                file.ContentType = contentType;
                _database.FileVersions[file.Id].Add(blob.Id);
                if (new SettingsManager(_database).GetCdnConfigs().Any(x => x.ForDocument && !x.Disabled))
                {
                    var task = new Nordetra.Scheduling.Data.Task(Guid.NewGuid(), "Upload Data to CDN", (short)TaskType.UploadDataToCdn, DateTime.UtcNow, TimeSpan.Zero, true);
                    task.ExtensionIds.Add("FileId", file.Id);
                    new Scheduler(_database).Schedule(task);
                }
                return file.Id;
            }
        }

        /// <summary>
        /// The stored content of the file's version (1-based; the latest for null or -1).
        /// </summary>
        BlobRow fileVersion(Guid fileId, int? version, out int number)
        {
            List<Guid> versions;
            if (!_database.FileVersions.TryGetValue(fileId, out versions))
                throw new NotFoundPulseException();
            number = version == null || version == -1 ? versions.Count : version.Value;
            if (number < 1 || number > versions.Count)
                throw new NotFoundPulseException();
            return _database.Blobs[versions[number - 1]];
        }

        public FileCdnRow GetFileCdnInfo(Guid fileId, int? version)
        {
            lock (_database.SyncRoot)
            {
                int number;
                var blob = fileVersion(fileId, version, out number);
                return new FileCdnRow { CdnId = blob.CdnId, CdnContentKey = blob.CdnContentKey };
            }
        }

        public void GetFileInfo(Guid fileId, out string fileName, out string mimeType, out long size, out Guid contentNeutralId, out int contentVersion, int version)
        {
            lock (_database.SyncRoot)
            {
                var blob = fileVersion(fileId, version, out contentVersion);
                fileName = blob.Name;
                mimeType = blob.ContentType;
                size = blob.Data.Length;
                contentNeutralId = blob.Id;
            }
        }

        /// <summary>
        /// The bytes of the content from start up to end (exclusive).
        /// </summary>
        public FilePartRow GetFilePart(Guid contentNeutralId, long start, long end)
        {
            return new FilePartRow { Data = slice(getBlob(contentNeutralId).Item2, start, end) };
        }

        static byte[] slice(byte[] data, long start, long end)
        {
            start = Math.Min(start, data.Length);
            return data.Skip((int)start).Take((int)(Math.Min(end, data.Length) - start)).ToArray();
        }

        /// <summary>
        /// True when the caller may read the files of the stream the file was stored in or of one
        /// it was shared to, or may see a message it is attached to.
        /// </summary>
        internal bool canReadFile(PulseFile file)
        {
            var feeds = _database.Activities.Values.OfType<ShareFileActivity>().Where(x => x.FileId == file.Id).Select(x => x.To.FeedId).ToList();
            if (file.FeedId != null)
                feeds.Add(file.FeedId.Value);
            return feeds.Any(x => _database.Feeds.ContainsKey(x) && (levelOf(x, caller) & AccessLevel.GetFeedFiles) != 0) || CanViewMessageFileAttachment(file.Id, caller);
        }

        /// <summary>
        /// True when the file is attached to a message of one of the account's conversations.
        /// </summary>
        public bool CanViewMessageFileAttachment(Guid fileId, Account account)
        {
            lock (_database.SyncRoot)
            {
                return account != null && _database.DirectMessages.Any(x => x.Attachments.Any(y => y.Id == fileId) && _database.Conversations[x.ConversationId].Members.ContainsKey(account.Id));
            }
        }

        #endregion

        #region Links

        /// <summary>
        /// Fetches the URL: its content type and bytes, or null when it cannot be had.
        /// </summary>
        internal static Tuple<string, byte[]> download(Uri url)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Timeout = 10000;
                using (var response = request.GetResponse())
                using (var body = response.GetResponseStream())
                {
                    return Tuple.Create(response.ContentType, readAll(body));
                }
            }
            catch (WebException)
            {
                return null;
            }
        }

        /// <summary>
        /// Stores the picture at the URL as a link thumbnail; null when it cannot be had.
        /// </summary>
        internal Guid? CreateThumbnail(string url)
        {
            Uri uri;
            var picture = Uri.TryCreate(url, UriKind.Absolute, out uri) ? download(uri) : null;
            if (picture == null)
                return null;
            var blob = addBlob(Path.GetFileName(uri.LocalPath), picture.Item1, picture.Item2, caller.Id);
            lock (_database.SyncRoot)
            {
                blob.Thumbnail = true;
            }
            return blob.Id;
        }

        /// <summary>
        /// A thumbnail that a link preview stored, or null.
        /// </summary>
        public byte[] GetThumbnailFile(Guid thumbnailId, out string name, out string mimeType)
        {
            lock (_database.SyncRoot)
            {
                BlobRow blob;
                if (_database.Blobs.TryGetValue(thumbnailId, out blob) && !blob.Thumbnail)
                    blob = null;
                name = blob == null ? null : blob.Name;
                mimeType = blob == null ? null : blob.ContentType;
                return blob == null ? null : blob.Data;
            }
        }

        /// <summary>
        /// The page's Open Graph title, description and images, else its title, description meta
        /// and images; nothing when the page cannot be had.
        /// </summary>
        public LinkMetadata GetLinkMetadata(string url)
        {
            var uri = new Uri(url);
            var metadata = new LinkMetadata { Thumbnails = new LinkThumbnail[0] };
            var page = download(uri);
            if (page == null)
                return metadata;
            var html = new HtmlDocument();
            html.LoadHtml(System.Text.Encoding.UTF8.GetString(page.Item2));
            Func<string, IEnumerable<string>> meta = name => (html.DocumentNode.SelectNodes("//meta[@property='" + name + "' or @name='" + name + "']") ?? Enumerable.Empty<HtmlNode>())
                                                           .Select(x => HtmlEntity.DeEntitize(x.GetAttributeValue("content", null))).Where(x => x != null);
            var title = html.DocumentNode.SelectSingleNode("//title");
            metadata.Title = meta("og:title").FirstOrDefault() ?? (title == null ? null : HtmlEntity.DeEntitize(title.InnerText).Trim());
            metadata.Description = meta("og:description").FirstOrDefault() ?? meta("description").FirstOrDefault();
            var images = meta("og:image").ToList();
            if (images.Count == 0)
                images = (html.DocumentNode.SelectNodes("//img[@src]") ?? Enumerable.Empty<HtmlNode>()).Select(x => x.GetAttributeValue("src", null)).ToList();
            metadata.Thumbnails = images.Select(x => new LinkThumbnail { Url = new Uri(uri, x) }).ToList();
            return metadata;
        }

        #endregion

        #region Videos

        public Guid CreateVideo(Stream data, string fileName, string contentType)
        {
            var original = addBlob(fileName, contentType, readAll(data), caller.Id);
            var video = new VideoItem { Id = Guid.NewGuid(), CreatedBy = caller.Id, PostedUtc = original.CreatedUtc, Status = FileProcessingStatusType.OriginalVersion };
            video.Versions[VideoType.Original.ToString()] = original.Id;
            lock (_database.SyncRoot)
            {
                _database.Videos[video.Id] = video;
            }
            return video.Id;
        }

        /// <summary>
        /// The part of the video's version (the MP4 when none is named, else the original, when
        /// the version is missing) from start up to end (exclusive); null for no video.
        /// </summary>
        public VideoRow GetVideo(Guid videoId, long start, long end, string fileType)
        {
            lock (_database.SyncRoot)
            {
                VideoItem video;
                if (!_database.Videos.TryGetValue(videoId, out video))
                    return null;
                Guid blobId;
                if (!video.Versions.TryGetValue(fileType ?? VideoType.Mp4.ToString(), out blobId))
                    blobId = video.Versions[VideoType.Original.ToString()];
                var blob = _database.Blobs[blobId];
                return new VideoRow
                {
                    Id = blob.Id, FileName = blob.Name, Data = slice(blob.Data, start, end), ContentLength = blob.Data.Length, PostedUtc = video.PostedUtc,
                    CreatedBy = video.CreatedBy, CdnId = blob.CdnId, CdnContentKey = blob.CdnContentKey
                };
            }
        }

        public void CreateVideoVersion(Stream data, Guid videoId, string fileType, string fileName, Guid createdBy)
        {
            var blob = addBlob(fileName, "video/mp4", readAll(data), createdBy);
            lock (_database.SyncRoot)
            {
                _database.Videos[videoId].Versions[fileType] = blob.Id;
            }
        }

        public void UpdateVideoThumbImageId(Guid videoId, Guid imageId)
        {
            lock (_database.SyncRoot)
            {
                _database.Videos[videoId].ThumbImageId = imageId;
            }
        }

        public void UpdateFileProcessingStatus(Guid fileId, int? version, FileProcessingStatusType status, string message = null)
        {
            lock (_database.SyncRoot)
            {
                VideoItem video;
                if (!_database.Videos.TryGetValue(fileId, out video))
                    throw new NotFoundPulseException();
                video.Status = status;
                video.StatusMessage = message;
            }
        }

        public List<Guid> GetActivityIdsByVideoId(Guid videoId)
        {
            lock (_database.SyncRoot)
            {
                return _database.Activities.Values.OfType<ShareVideoActivity>().Where(x => x.VideoId == videoId).Select(x => x.Id).ToList();
            }
        }

        #endregion
    }

    /// <summary>
    /// Stored bytes: an image, an avatar, a link thumbnail, a file's or a video's version; with
    /// the CDN copy, if one was made.
    /// </summary>
    class BlobRow
    {
        public Guid Id;
        public string Name;
        public string ContentType;
        public byte[] Data;
        public Guid CreatedBy;
        public DateTime CreatedUtc;
        public Guid? CdnId;
        public string CdnContentKey;
        /// <summary>
        /// The feed of the stream an image was stored in.
        /// </summary>
        public Guid? FeedId;
        /// <summary>
        /// True for a link preview's thumbnail.
        /// </summary>
        public bool Thumbnail;
    }

    /// <summary>
    /// A video: its versions by type, its processing status and thumbnail.
    /// </summary>
    class VideoItem
    {
        public Guid Id;
        public Guid CreatedBy;
        public DateTime PostedUtc;
        public FileProcessingStatusType Status;
        public string StatusMessage;
        public Guid? ThumbImageId;
        public readonly Dictionary<string, Guid> Versions = new Dictionary<string, Guid>();
    }
}

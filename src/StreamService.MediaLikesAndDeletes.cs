/*
 * Implements the stream service's media and activity endpoints. Transcoder callbacks attach
 * thumbnails or transcoded versions to an original video and set its processing status. Videos and
 * files are served either by a 302 redirect to a signed CDN URL or from a local cache copy
 * assembled in 1 MB chunks, and videos also support byte ranges. Other endpoints accept image,
 * video and file uploads, resolve link metadata, and set or clear likes. Feed, answer and comment
 * route variants delegate to shared handlers that map backend exceptions to HTTP aborts.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using Nordetra.Scheduling;
using Nordetra.Scheduling.Data;
using Newtonsoft.Json;
using Pulse.Data;
using Pulse.Text;
using Nordetra.Video.Service.Interface;
using Pulse.Apps.Tasks;

namespace Pulse.Services
{
    public partial class StreamService : RestService
    {
        /// <summary>
        /// Callback for the encoding worker. It parses the JSON result and looks up the original
        /// video by the message's JobId. Depending on the status, it stores a thumbnail or a new
        /// video version and advances the processing status. Failures after parsing are traced and,
        /// when the video was found, recorded on the video; the caller always gets an empty
        /// response.
        /// </summary>
        [RestOperation(Method = "POST", UriTemplate = "/VideoTranscodeResult/{video-id}")]
        public VideoTranscodeResponse VideoTranscodeResult(Stream uploadStream)
        {
            Guid id = Guid.Empty;
            // A missing or non-GUID video-id aborts with 404 before any body is read.
            if (RestContext.Parameters["video-id"] == null || !Guid.TryParse(RestContext.Parameters["video-id"], out id))
            {
                Abort.NotFound();
                return new VideoTranscodeResponse();
            }

            // Only the worker account may post results; a missing context at any level counts as
            // denied.
            if (PulseContext.Current == null ||
                PulseContext.Current.SecurityContext == null ||
                PulseContext.Current.SecurityContext.Account == null ||
                PulseContext.Current.SecurityContext.Account.Id != DatabaseConstants.AccountIds.PulseWorker)
            {
                Abort.AccessDenied();
                return new VideoTranscodeResponse();
            }

            TranscodeResponseMessage responseMsg;
            // The image cache folder is passed to the message reader along with the JSON stream;
            // the reader is disposed once the message is built.
            using (var reader = new JsonTextReader(new StreamReader(uploadStream)))
            {
                responseMsg = TranscodeResponseMessage.ReadFrom(reader, PulseConfiguration.Current.ImageCacheFolder);
            }

            VideoRow video = null;
            try
            {
                if (responseMsg != null)
                {
                    // Fetches the Original-type row with zero offsets. The row is used to confirm
                    // the video exists and to supply CreatedBy as the owner of anything created
                    // below.
                    video = Backend.Current.Feeds.GetVideo(responseMsg.JobId, 0, 0, VideoType.Original.ToString());
                    if (video == null)
                    {
                        throw new Exception(string.Format("Could not find original video with Id='{0}'", responseMsg.JobId));
                    }
                    // Both InProgress and Success carry an output file. Only Success later moves
                    // the video to CdnQueued or Ready, so several InProgress messages can each add
                    // a version first.
                    if (responseMsg.Status == TranscodeStatus.InProgress || responseMsg.Status == TranscodeStatus.Success)
                    {
                        if (responseMsg.Format == null)
                        {
                            throw new Exception("responseMsg.Format must have value if Status is InProgress or Success");
                        }

                        // At least one activity must reference the video, because the CDN upload
                        // task below is keyed by the first activity id.
                        var activityIds = Backend.Current.Feeds.GetActivityIdsByVideoId(responseMsg.JobId);
                        if (activityIds.Count < 1)
                        {
                            throw new Exception(string.Format("Could not find activity associated with video Id='{0}'", responseMsg.JobId));
                        }

                        // A FeedImage result becomes a stored image whose id replaces the video's
                        // thumbnail, rather than becoming a video version.
                        if (responseMsg.Format == OutputFormat.FeedImage)
                        {
                            // store the image as the video thumbnail

                            var jpegData = System.IO.File.ReadAllBytes(responseMsg.FilePath);
                            var thumbnailImageId = Backend.Current.Feeds.CreateImage(jpegData, video.CreatedBy);
                            Backend.Current.Feeds.UpdateVideoThumbImageId(responseMsg.JobId, thumbnailImageId);                            
                        }
                        else
                        {
                            // Each other format is streamed from the worker's file path into a new
                            // version, tagged with the VideoType mapped from the output format.
                            using (var fileStream = System.IO.File.OpenRead(responseMsg.FilePath))
                            {
                                Backend.Current.Feeds.CreateVideoVersion(fileStream, responseMsg.JobId, responseMsg.Format.Value.ToVideoType().ToString(), responseMsg.FileName, video.CreatedBy);
                            }
                        }

                        if (responseMsg.Status == TranscodeStatus.Success)
                        {
                            // SingleOrDefault throws when more than one enabled video CDN config
                            // exists. That exception is caught below and marks the video as
                            // errored.
                            var cdnConfig = Backend.Current.Settings.GetCdnConfigs().SingleOrDefault(x => x.ForVideo && !x.Disabled);
                            if (cdnConfig != null)
                            {
                                // Upload to CDN in batch                                
                                var task = new Nordetra.Scheduling.Data.Task(Guid.NewGuid(), "Upload Data to CDN", (short) TaskType.UploadDataToCdn, DateTime.UtcNow, TimeSpan.Zero, true);
                                // The scheduled task identifies its work only through the
                                // ActivityId extension, using the first activity found for the
                                // video.
                                task.ExtensionIds.Add("ActivityId", activityIds.First());
                                Backend.Current.Scheduler.Schedule(task);

                                // The status becomes CdnQueued here; with no CDN it goes straight
                                // to Ready.
                                Backend.Current.Feeds.UpdateFileProcessingStatus(responseMsg.JobId, null, FileProcessingStatusType.CdnQueued);
                            }
                            else
                            {
                                // video may be downloaded from local request handler, thus be edge ready
                                Backend.Current.Feeds.UpdateFileProcessingStatus(responseMsg.JobId, null, FileProcessingStatusType.Ready);
                            }
                        }
                    }
                    else // error
                    {
                        // Any status other than InProgress or Success is treated as an encoder
                        // failure and logged with the worker's error text.
                        Diag.Utility.Trace(System.Diagnostics.TraceEventType.Error, (int)Diag.TraceIds.VideoTranscodeResponseErrorMessage, null, null, "Error from video encoding server: {0}", responseMsg.ErrorMessage);
                        if (video != null)
                        {
                            Backend.Current.Feeds.UpdateFileProcessingStatus(responseMsg.JobId, null, FileProcessingStatusType.Error, "Error from video encoding server.");
                        }
                    }
                }
                else
                {
                    // A null message is only traced; there is no video to mark.
                    Diag.Utility.Trace(System.Diagnostics.TraceEventType.Error, (int)Diag.TraceIds.VideoTranscodeResponseErrorMessage, null, null, "Null message from video encoding server.");
                }
            }
            catch( Exception ex)
            {
                // Every exception from the lookup, storage or scheduling steps lands here. The
                // error status is written only if the original video row had already been loaded.
                Diag.Utility.Trace(System.Diagnostics.TraceEventType.Error, (int)Diag.TraceIds.VideoTranscodeResponseErrorMessage, ex, null, "Exception processing response from video encoding server.");
                if (video != null)
                {
                    Backend.Current.Feeds.UpdateFileProcessingStatus(responseMsg.JobId, null, FileProcessingStatusType.Error, "Exception processing response from video encoding server.");
                }                 
            }

            return new VideoTranscodeResponse();
        }

        /// <summary>
        /// Streams a video. The variant is chosen from the User-Agent or a fileType query. The
        /// response is either a 302 to the CDN or a local cached MP4 with optional single-range
        /// support.
        /// </summary>
        [RestOperation(Method = "GET", UriTemplate = "/{stream-id}/videos/{video-id}?fileType={fileType}")]
        public Stream GetVideo() {

            string fileType = null;
            // ios devices accepts only 3gp video format
            string userAgent = (Request.Headers["USER-AGENT"] ?? "").ToLower();
            // Order matters: an iPhone agent wins first, and "android 3."/"android 4." must be
            // tested before plain "android", which would also match them. iPad is only reached for
            // agents containing neither iphone nor android.
            if (userAgent.Contains("iphone"))
            {
                fileType = VideoType.Tgp.ToString();
            }
            else if (userAgent.Contains("android 3.") || userAgent.Contains("android 4."))
            {
                fileType = VideoType.MP4V.ToString();
            }
            else if (userAgent.Contains("android"))
            {
                fileType = VideoType.Flv.ToString();
            }
            else if (userAgent.Contains("ipad"))
            {
                fileType = VideoType.Mp4h.ToString();

            }
            else if (RestContext.Parameters["fileType"] != null)
            {
                // The query fileType is honoured only when no agent rule matched. It must be
                // letters and digits only; any other character throws.
                fileType = RestContext.Parameters["fileType"];
                foreach (char c in fileType) {
                    if (!Char.IsLetterOrDigit(c)) {
                        throw new InvalidOperationException();
                    }
                }
            }

            // Only a single "bytes=a-b" range is understood. Splitting on '-' and '=' must give
            // exactly three parts. For example, "bytes=0-499" gives start 0 and end 499,
            // "bytes=-500" gives only end 500, "bytes=500-" gives only start 500, and multi-range
            // headers are ignored.
            string rangeHeader = Request.Headers["Range"];
            long? start = null;
            long? end = null;
            if (rangeHeader != null)
            {
                var ranges = rangeHeader.Split(new char[] { '-', '='});
                if (ranges.Length == 3 && ranges[0] == "bytes")
                {
                    long x;
                    if (Int64.TryParse(ranges[1], out x))
                    {
                        start = x;
                    }
                    long y;
                    if (Int64.TryParse(ranges[2], out y))
                    {
                        end = y;
                    }
                }
            }

            Guid streamId;
            Guid videoId;
            // The stream id must resolve and the video id must be a GUID; otherwise the request
            // ends in 404 at the bottom.
            if (resolveEntityId(RestContext.Parameters["stream-id"], out streamId) && 
                Guid.TryParse(RestContext.Parameters["video-id"], out videoId))
            {
                // The offset and length arguments are zero, so this call fetches the metadata row
                // for the chosen variant, which is used for its ids and length.
                VideoRow v = Backend.Feeds.GetVideo(videoId, 0, 0, fileType);
                if (v == null)
                {
                    Abort.NotFound();
                    return null;
                }

                // video is stored on a cdn
                if ((v.CdnId != null) && (Backend.Settings.GetCdnConfigs().FirstOrDefault(x => x.Id == v.CdnId.Value.ToString()) != null))
                {
                    // The CDN config is looked up by the row's CdnId. If no matching config
                    // exists, the video falls through to local serving instead of redirecting.
                    var uri = Backend.Settings.GetCdnConfigs().FirstOrDefault(x => x.Id == v.CdnId.Value.ToString()).GetSignedUrlForPrivateContent(v.CdnContentKey);

                    Response.StatusCode = HttpStatusCode.Found;
                    Response.Headers.Add("Location", uri);
                    return null;
                }

                // local request handling
                string cacheFolder = PulseConfiguration.Current.ImageCacheFolder;
                // The cache file name joins the requested video id with the variant row's id, so
                // each variant gets its own cache file.
                string cachePath = System.IO.Path.Combine(cacheFolder, videoId + "-" + v.Id + ".mp4");
                if (!System.IO.File.Exists(cachePath))
                {
                    // Double-checked locking: the unlocked check keeps cache hits fast. The second
                    // check inside the lock stops a waiting request from rebuilding a file another
                    // request just finished.
                    lock (_videoLock)
                    {
                        if (!System.IO.File.Exists(cachePath))
                        {
                            var bufferSize = 1048576; // buffer size of 1mb
                            const string tempExtension = ".tmp";
                            // Chunks are written to a .tmp file and renamed only when complete, so
                            // the existence check never sees a partial MP4.
                            string tempPath = cachePath + tempExtension;
                            using (var outputStream = System.IO.File.Create(tempPath, bufferSize))
                            {
                                // The content is copied in 1 MB steps. For example, a
                                // 2,621,440-byte video fetches chunks starting at 0, 1,048,576 and
                                // 2,097,152, and the last chunk's end is capped at the content
                                // length.
                                for (long i = 0; i < v.ContentLength; i += bufferSize)
                                {
                                    // v is replaced by each chunk's row. After a fresh cache fill,
                                    // the headers below read Id, PostedUtc and ContentLength from
                                    // the last fetched chunk row.
                                    v = Backend.Feeds.GetVideo(videoId, i, Math.Min(v.ContentLength, i + bufferSize), fileType);

                                    outputStream.Write(v.Data, 0, v.Data.Length);
                                }
                            }

                            // The rename runs inside the lock after the output stream is closed,
                            // so the file is fully flushed before other requests can open it.
                            System.IO.File.Move(tempPath, cachePath);
                        }
                    }
                }

                Response.SetContentType("video/mp4");
                Response.Headers.Add("Accept-Ranges", "bytes");
                // The row id serves as the ETag, and the posted time marked as UTC serves as
                // Last-Modified.
                Response.SetETag(v.Id.ToString());
                Response.SetLastModified(DateTime.SpecifyKind(v.PostedUtc, DateTimeKind.Utc));
                // Either bound being present switches to a 206 response; with neither, the whole
                // file is returned.
                if (start != null || end != null)
                {
                    Response.StatusCode = HttpStatusCode.PartialContent;
                    Response.StatusDescription = "Partial Content";

                    var file = System.IO.File.OpenRead(cachePath);

                    // Both ends are inclusive; "bytes=-N" asks for the last N bytes.
                    long last = start == null ? file.Length - 1 : Math.Min(end ?? file.Length - 1, file.Length - 1);
                    // Worked example for a 1000-byte file: "bytes=500-" gives last 999 and start
                    // 500. "bytes=-500" gives last 999 and start max(0, 1000-500) = 500. Both send
                    // 500 bytes.
                    start = start ?? Math.Max(0, file.Length - end.Value);
                    Response.Headers.Add("Content-Length", (last - start + 1).ToString());

                    // The total after the slash is the row's ContentLength, not the cached file's
                    // length.
                    Response.Headers.Add("Content-Range", String.Format("bytes {0}-{1}/{2}", start, last, v.ContentLength));

                    // The stream is wrapped so that reading covers only start up to last
                    // inclusive, which is why last + 1 is passed as the end.
                    return new RangeStream(file, start.Value, last + 1);
                }
                else
                {
                    // A full response advertises the row's ContentLength and then streams the
                    // whole cache file.
                    Response.Headers.Add("Content-Length", v.ContentLength.ToString());
                }

                return System.IO.File.OpenRead(cachePath);
            }

            Abort.NotFound();
            return null;
        }

        /// <summary>
        /// Resolves preview metadata for a link. An explicit Url is preferred; otherwise the first
        /// URL-like token in free text is used.
        /// </summary>
        [RestOperation(Method = "POST", UriTemplate = "/links/metadata")]
        public GetLinkResponse GetLink(GetLinkRequest request)
        {
            string url = null;
            if (request.Url != null)
            {
                url = request.Url;
            }
            else if (request.Text != null)
            {
                var re = new Regex(@"\b(([\w-]+://?|www[.])[^\s()<>]+(?:\([\w\d]+\)|([^\p{P}\s<][/]*))?([#]|[\-])*[^\p{P}\s<])");
                var m = re.Match(request.Text);
                if (m != null && m.Success)
                {
                    if (!m.Value.StartsWith("http", StringComparison.InvariantCultureIgnoreCase))
                    {
                        url = "http://" + m.Value;
                    }
                    else
                    {
                        url = m.Value;
                    }

                }
            }

            if (url != null)
            {
                LinkMetadata metadata;

                try
                {
                    // A URL the metadata lookup cannot parse yields an empty response instead of
                    // an error.
                    metadata = Backend.Feeds.GetLinkMetadata(url);
                }
                catch (UriFormatException)
                {
                    return new GetLinkResponse();
                }
                // HTML tags are stripped from the description before linkify turns plain URLs back
                // into links, and each thumbnail is reduced to its URL string.
                return new GetLinkResponse() { Url = url, Title = metadata.Title, Description = Linkify.Html(HtmlRemoval.StripTagsCharArray(metadata.Description)), Thumbnails = metadata.Thumbnails.Select(x => x.Url.ToString()).ToArray() };
            }
            return new GetLinkResponse();
        }

        [RestOperation(Method = "GET", UriTemplate = "/{stream-id}/thumbnails/{thumbnail-id}")]
        [AuthenticationRequirement(AuthenticationRequirement.None)]
        public Stream GetThumbnail()
        {
            // Last-Modified is set to the current local time before any lookup, so it is present
            // even on the not-found path.
            Response.SetLastModified(DateTime.Now);

            Guid streamId;
            Guid thumbnailId;
            if (resolveEntityId(RestContext.Parameters["stream-id"], out streamId) && 
                Guid.TryParse(RestContext.Parameters["thumbnail-id"], out thumbnailId))
            {
                // Serves a stored thumbnail with no authentication; a bad id or a missing
                // thumbnail ends in 404.
                string name;
                string mimeType;
                var thumbnail = Backend.Feeds.GetThumbnailFile(thumbnailId, out name, out mimeType);

                if (thumbnail != null)
                {
                    Response.SetContentType(mimeType);
                    // The byte array is wrapped as a read-only MemoryStream, and the content type
                    // comes from the stored mime type.
                    return new MemoryStream(thumbnail, false);
                }
            }

            Abort.NotFound();
            return null;
        }

        [AuthenticationRequirement(AuthenticationRequirement.None)]
        [RestOperation(Method = "GET", UriTemplate = "/{stream-id}/files/{file-id}?version={version}")]
        public Stream GetFile()
        {
            // Serves a file attachment. Possible outcomes are a redirect for linked files, a CDN
            // redirect, a redirect to pin the current version, or a local cached copy with a
            // download disposition.
            Guid streamId;
            if (resolveEntityId(RestContext.Parameters["stream-id"], out streamId))
            {   
                // getEntity is called with GetMessages access for the stream before the file-level
                // checks below.
                var feed = getEntity(streamId, AccessLevel.GetMessages);

                Guid fileId;
                // The parse result is not checked; a non-GUID file-id leaves fileId as Guid.Empty
                // for the lookups below.
                Guid.TryParse(RestContext.Parameters["file-id"], out fileId);

                // Access is granted by either feed-level file access or permission to view the
                // file as a message attachment; only when both fail is the request denied.
                if (!Backend.Feeds.CanAccess(AccessLevel.GetFeedFiles, feed) && !Backend.Feeds.CanViewMessageFileAttachment(fileId, PulseContext.Current.SecurityContext.Account))
                {
                    Abort.AccessDenied();
                    return null;
                }
                var file = Backend.Files.Get(fileId, false);
                if (file == null)
                {
                    Abort.NotFound();
                }
                if (file is LinkedFile)
                {
                    Abort.Redirect(((LinkedFile)file).Url);
                }

                // serve files from cdn if appropriate
                var feedFileRow = Backend.Feeds.GetFileCdnInfo(fileId, RestContext.Parameters["version"] != null ? int.Parse(RestContext.Parameters["version"]) : (int?)null);
                if ((feedFileRow.CdnId != null) && (Backend.Settings.GetCdnConfigs().FirstOrDefault(x => x.Id == feedFileRow.CdnId.Value.ToString()) != null))
                {
                    var uri = Backend.Settings.GetCdnConfigs().FirstOrDefault(x => x.Id == feedFileRow.CdnId.Value.ToString()).GetSignedUrlForPrivateContent(feedFileRow.CdnContentKey);

                    Response.StatusCode = HttpStatusCode.Found;
                    Response.Headers.Add("Location", uri);
                    return null;
                }
                string filename;
                string mimeType;
                long size;
                Guid contentNeutralId;
                int contentVersion;
                // Passing -1 when no version is given lets GetFileInfo resolve the current
                // version, which is returned in contentVersion.
                Backend.Feeds.GetFileInfo(fileId, out filename, out mimeType, out size, out contentNeutralId, out contentVersion, RestContext.Parameters["version"] == null ? -1 : Convert.ToInt32(RestContext.Parameters["version"]) );
                string accessToken = "";
                System.Collections.Specialized.NameValueCollection pars = HttpUtility.ParseQueryString(RestOperationContext.Current.Request.QueryString);
                // The access token is read from the raw query string so it can be carried into the
                // version redirect.
                if (pars["access_token"] != null) accessToken = pars["access_token"];
                

                if (RestContext.Parameters["version"] == null)
                {
                    // An unversioned request is redirected to a pinned version. For example, when
                    // contentVersion is 3, the target is ".../files/{file-id}?version=3" plus the
                    // access token if one was supplied.
                    Abort.Redirect(createUrl("/" + RestContext.Parameters["stream-id"] + "/files/" + RestContext.Parameters["file-id"] + "?version=" + contentVersion + (accessToken != "" ? "&access_token=" + accessToken : "")));
                }

                string cacheFolder = PulseConfiguration.Current.ImageCacheFolder;
                // GetFileName keeps only the last path segment of the stored name, and the
                // content-neutral id prefix keeps same-named files from different content apart.
                string cachePath = System.IO.Path.Combine(cacheFolder, contentNeutralId + "-" + System.IO.Path.GetFileName(filename));

                // Unlike GetVideo, this lock covers the existence check itself, so every request
                // reaching this point is serialized on _fileLock, including cache hits.
                lock (_fileLock)
                {
                    if (!System.IO.File.Exists(cachePath))
                    {
                        int bufferSize = 1048576; // buffer size of 1mb
                        string tempPath = cachePath + ".tmp";
                        using (var outputStream = System.IO.File.Create(tempPath, bufferSize))
                        {
                            for (long i = 0; i < size; i += bufferSize)
                            {                    
                                // Chunks are read by content-neutral id in 1 MB steps up to size.
                                // The same .tmp-then-rename pattern keeps partial files from being
                                // served.
                                var data = Backend.Feeds.GetFilePart(contentNeutralId, i, Math.Min(size, i + bufferSize));

                                outputStream.Write(data.Data, 0, data.Data.Length);
                            }
                        }
                        System.IO.File.Move(tempPath, cachePath);                    
                    }
                }

                Response.SetContentType(mimeType);
                // The file name is URL-path-encoded inside the quoted attachment filename.
                Response.Headers["Content-Disposition"] = string.Format("attachment; filename=\"{0}\"", HttpUtility.UrlPathEncode(filename));

                return System.IO.File.OpenRead(cachePath);
            }

            Abort.NotFound();
            return null;
        }

        [RestOperation(Method = "DELETE", UriTemplate = "/{stream-id}/activities/{activity-id}")]
        public DeleteActivityResponse DeleteActivity()
        {
            return deleteActivity();
        }

        /// <summary>
        /// Shared delete handler. The parameter name lets comment and answer routes reuse it by
        /// reading comment-id or answer-id instead of activity-id. Backend exceptions map to 403,
        /// the access-denied abort and 404; an unparsable id gives 404.
        /// </summary>
        DeleteActivityResponse deleteActivity(string activityIdParameterName = "activity-id")
        {
            Guid activityId;
            if (Guid.TryParse(RestContext.Parameters[activityIdParameterName], out activityId))
            {
                try
                {
                    // Only the activity id reaches the backend; the stream id in the route is not
                    // resolved here.
                    Backend.Activities.DeleteActivity(activityId);
                    return new DeleteActivityResponse();
                }
                catch (ForbiddenPulseException)
                {
                    Abort.Forbidden();
                    return null;
                }
                catch (AccessDeniedPulseException)
                {
                    Abort.AccessDenied();
                    return null;
                }
                catch (NotFoundPulseException)
                {
                    Abort.NotFound();
                    return null;
                }
            }

            Abort.NotFound();
            return null;
        }

        [RestOperation(Method = "DELETE", UriTemplate = "/{stream-id}/feeds/{feed-id}/activities/{activity-id}")]
        public DeleteActivityResponse DeleteActivityForFeed()
        {
            return deleteActivityForFeedResponse();
        }

        /// <summary>
        /// Same as deleteActivity, but the route's feed-id must also parse as a GUID. The feed id
        /// only gates the request; deletion uses the activity id alone.
        /// </summary>
        private DeleteActivityResponse deleteActivityForFeedResponse(string activityIdParameterName = "activity-id")
        {
            Guid feedId;

            Guid activityId;
            if (Guid.TryParse(RestContext.Parameters["feed-id"], out feedId) &&
                Guid.TryParse(RestContext.Parameters[activityIdParameterName], out activityId))
            {
                try
                {
                    Backend.Activities.DeleteActivity(activityId);
                    return new DeleteActivityResponse();
                }
                catch (ForbiddenPulseException)
                {
                    Abort.Forbidden();
                    return null;
                }
                catch (AccessDeniedPulseException)
                {
                    Abort.AccessDenied();
                    return null;
                }
                catch (NotFoundPulseException)
                {
                    Abort.NotFound();
                    return null;
                }
            }

            Abort.NotFound();
            return null;
        }

        /// <summary>
        /// Accepts raw image bytes for a stream. The data must decode as an image before it is
        /// stored, and success returns 201 with a Location for the new image.
        /// </summary>
        [RestOperation(Method = "POST", UriTemplate = "/{stream-id}/images")]
        public CreateImageResponse CreateImage(Stream imageData)
        {
            Guid streamId;
            if (resolveEntityId(RestContext.Parameters["stream-id"], out streamId))
            {
                try
                {
                    // Decoding with validation on confirms the bytes form a readable image. The
                    // image is disposed at once because only the stored bytes are needed.
                    System.Drawing.Image.FromStream(imageData, false, true).Dispose();
                    // The body must be a MemoryStream for this cast, and ToArray copies the whole
                    // buffer regardless of how far decoding advanced the stream's position.
                    Guid id = Backend.Feeds.CreateImage(((MemoryStream) imageData).ToArray(), null, streamId);
                    Response.Headers.Add("Location", createUrl("/" + streamId + "/images/" + id));
                    Response.StatusCode = HttpStatusCode.Created;
                }
                catch (NotSupportedException)
                {
                    // Each decode failure type maps to 415 with the same message.
                    throw CreateException("Unable to read image data", HttpStatusCode.UnsupportedMediaType);
                }
                catch (FileFormatException)
                {
                    throw CreateException("Unable to read image data", HttpStatusCode.UnsupportedMediaType);
                }
                catch (ArgumentException)
                {
                    throw CreateException("Unable to read image data", HttpStatusCode.UnsupportedMediaType);
                }

                return new CreateImageResponse();
            }

            Abort.NotFound();
            return null;
        }

        [RestOperation(Method = "POST", UriTemplate = "/{stream-id}/videos")]
        public CreateVideoResponse CreateVideo(Stream videoData)
        {
            // Both headers are required before the stream id is resolved, so a missing header is
            // reported even for an unknown stream.
            if (String.IsNullOrEmpty(Request.Headers["Content-Type"]))
            {
                throw CreateException("The Content-Type header was not specified");
            }
            if (String.IsNullOrEmpty(Request.Headers["File-Name"]))
            {
                throw CreateException("The File-Name header was not specified");
            }

            Guid streamId;
            if (resolveEntityId(RestContext.Parameters["stream-id"], out streamId))
            {                
                string contentType = Request.Headers["Content-Type"];
                string fileName = Request.Headers["File-Name"];
                string extension = "";
                // The extension is everything from the last dot, lowercased. For example,
                // "Clip.MOV" gives ".mov", and a name with no dot gives "", which every rule below
                // rejects.
                if (fileName.LastIndexOf(".") != -1)
                {
                    extension = fileName.Substring(fileName.LastIndexOf(".")).ToLower();
                }

                // With encoding enabled, five container types are accepted; otherwise only .mp4
                // passes, since it can be served without transcoding.
                if (Backend.Settings.GetSettings().EnableVideoEncoding)
                {
                    if (extension != ".mp4" && extension != ".mov" && extension != ".wmv" && extension != ".3gp" && extension != ".avi")
                    {
                        throw CreateException("Video type not supported.", HttpStatusCode.UnsupportedMediaType);
                    }
                }
                else
                {
                    if (extension != ".mp4")
                    {
                        throw CreateException("Video type not supported.", HttpStatusCode.UnsupportedMediaType);
                    }
                }

                // The stream id is used only for the Location URL; CreateVideo receives the body,
                // file name and content type.
                Guid id = Backend.Feeds.CreateVideo(videoData, fileName, contentType);

                Response.Headers.Add("Location", createUrl("/" + streamId + "/videos/" + id));
                Response.StatusCode = HttpStatusCode.Created;

                return new CreateVideoResponse();
            }

            Abort.NotFound();
            return null;
        }

        [RestOperation(Method = "POST", UriTemplate = "/{stream-id}/files")]
        public CreateFileResponse CreateFile(Stream fileData)
        {
            // File uploads carry no extension restrictions; only the File-Name and Content-Type
            // headers are required.
            if (String.IsNullOrEmpty(Request.Headers["File-Name"]))
            {
                throw CreateException("The File-Name header was not specified");
            }
            if (String.IsNullOrEmpty(Request.Headers["Content-Type"]))
            {
                throw CreateException("The Content-Type header was not specified");
            }

            Guid streamId;
            if (resolveEntityId(RestContext.Parameters["stream-id"], out streamId))
            {
                // Unlike CreateVideo, the file is created with the stream id and the raw File-Name
                // header.
                Guid id = Backend.Feeds.CreateFile(fileData, Request.Headers["File-Name"], Request.Headers["Content-Type"], streamId);

                Response.Headers.Add("Location", createUrl("/" + streamId + "/files/" + id));
                Response.StatusCode = HttpStatusCode.Created;

                return new CreateFileResponse();
            }

            Abort.NotFound();
            return null;
        }

        /// <summary>
        /// The feed-id must parse as a GUID; beyond that check, handling is identical to PostLike.
        /// </summary>
        [RestOperation(Method = "POST", UriTemplate = "/{stream-id}/feeds/{feed-id}/activities/{activity-id}/likes")]
        public LikeResponse PostLikeForFeed(LikeRequest request)
        {
            Guid feedId;
            if (Guid.TryParse(RestContext.Parameters["feed-id"], out feedId))
            {
                return PostLike(request);
            }
            Abort.NotFound();
            return null;
        }

        [RestOperation(Method = "POST", UriTemplate = "/{stream-id}/activities/{activity-id}/likes")]
        public LikeResponse PostLike(LikeRequest request)
        {
            Guid streamId;
            Guid activityId;
            if (resolveEntityId(RestContext.Parameters["stream-id"], out streamId) && Guid.TryParse(RestContext.Parameters["activity-id"], out activityId))
            {
                try
                {
                    if (request.IsLiked)
                    {
                        Backend.Activities.CreateLike(activityId, request.SourceId);
                    }
                    else
                    {
                        Backend.Activities.DeleteLike(activityId, PulseContext.Current.SecurityContext.Account.Id);
                    }
                }
                catch (NotFoundPulseException x)
                {
                    // Not-found is rethrown as a 404 exception that keeps the backend message and
                    // inner exception, unlike the plain aborts used for 403 and access denied.
                    throw CreateException(x.Message, HttpStatusCode.NotFound, x);
                }
                catch (ForbiddenPulseException)
                {
                    Abort.Forbidden();
                    return null;
                }
                catch (AccessDeniedPulseException)
                {
                    Abort.AccessDenied();
                    return null;
                }
                catch (DuplicateActionPulseException)
                {
                    // ignored since this is specifically a like action
                }
                catch (NoActionPulseException)
                {
                    // ignored since this is specifically an unlike action
                }

                return new LikeResponse();
            }

            Abort.NotFound();
            return null;
        }

        [RestOperation(Method = "POST", UriTemplate = "/{stream-id}/activities/{question-id}/answers/{answer-id}/likes")]
        public LikeResponse PostAnswerLike(LikeRequest request)
        {
            // The answer id is copied into activity-id so PostLike acts on the answer; the
            // question id in the route is not used.
            RestContext.Parameters["activity-id"] = RestContext.Parameters["answer-id"];
            return PostLike(request);
        }

        [RestOperation(Method = "POST", UriTemplate = "/{stream-id}/activities/{question-id}/answers/{answer-id}/comments")]
        public CommentResponse PostAnswerComment(CommentRequest request)
        {
            // The answer id is copied into activity-id so the shared comment handler targets the
            // answer itself.
            RestContext.Parameters["activity-id"] = RestContext.Parameters["answer-id"];
            return PostComment(request);
        }


        [RestOperation(Method = "POST", UriTemplate = "/{stream-id}/feeds/{feed-id}/activities/{activity-id}/comments")]
        public CommentResponse PostCommentForFeed(CommentRequest request)
        {
            Guid feedId;

            // The feed id is only validated as a GUID before delegating to the shared comment
            // handler.
            if (Guid.TryParse(RestContext.Parameters["feed-id"], out feedId))
            {
                return PostComment(request);
            }
            Abort.NotFound();
            return null;
        }

        [RestOperation(Method = "DELETE", UriTemplate = "/{stream-id}/activities/{activity-id}/comments/{comment-id}")]
        public DeleteActivityResponse DeleteCommentActivity()
        {
            // The comment id is the activity to delete; the parent activity id in the route is not
            // consulted.
            return deleteActivity("comment-id");
        }

        [RestOperation(Method = "DELETE", UriTemplate = "/{stream-id}/activities/{question-id}/answers/{answer-id}")]
        public DeleteActivityResponse DeleteAnswerActivity()
        {
            // The answer is deleted by its own id; the question id is ignored.
            return deleteActivity("answer-id");
        }

        [RestOperation(Method = "DELETE", UriTemplate = "/{stream-id}/activities/{question-id}/answers/{answer-id}/comments/{comment-id}")]
        public DeleteActivityResponse DeleteAnswerCommentActivity()
        {
            // Nested under an answer, the comment is still deleted by comment-id alone.
            return deleteActivity("comment-id");
        }

        [RestOperation(Method = "DELETE", UriTemplate = "/{stream-id}/feeds/{feed-id}/activities/{activity-id}/comments/{comment-id}")]
        public DeleteActivityResponse DeleteCommentActivityForFeed()
        {
            // The feed-scoped variant still requires feed-id to parse, then deletes by comment-id.
            return deleteActivityForFeedResponse("comment-id");

        }

        [RestOperation(Method = "DELETE", UriTemplate = "/{stream-id}/feeds/{feed-id}/activities/{question-id}/answers/{answer-id}")]
        public DeleteActivityResponse DeleteAnswerActivityForFeed()
        {
            // The feed id must parse, and the answer is deleted by answer-id.
            return deleteActivityForFeedResponse("answer-id");
        }

        [RestOperation(Method = "DELETE", UriTemplate = "/{stream-id}/feeds/{feed-id}/activities/{question-id}/answers/{answer-id}/comments/{comment-id}")]
        public DeleteActivityResponse DeleteAnswerCommentActivityForFeed()
        {
            // The feed id must parse, and the comment under the answer is deleted by comment-id.
            return deleteActivityForFeedResponse("comment-id");

        }
    }
}

// Stand-in for the worker service and the video transcoder, which are not in these files. It
// takes Backend.Scheduler's tasks in the site's own process. An encoding task fetches the
// original through GET streams/videotranscode/{id} as the Pulse Worker system, makes the MP4
// (Debian ffmpeg if installed, else the original bytes) and a JPEG thumbnail, and posts both to
// POST streams/VideoTranscodeResult/{id}, as the transcoder would. A CDN task copies the video's
// or file's versions into the folder of the CdnFolder setting (the stand-in for the CDN's
// storage), records where they are, and makes the video ready.
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web.Configuration;
using Newtonsoft.Json;
using Pulse;
using Pulse.Data;
using Pulse.Services;

namespace Nordetra.Scheduling
{
    public static class Worker
    {
        // The worker's client application, in App_Data/clients.json.
        public const string ClientId = "3f0c8a52-7d1e-4b6a-9e35-2c41d8f0b7a9";

        /// <summary>
        /// Runs the task in the background against the site that scheduled it.
        /// </summary>
        public static void Take(Nordetra.Scheduling.Data.Task task)
        {
            var site = RestOperationContext.Current.BaseUrl.ToString().TrimEnd('/');
            var backend = Backend.Current;
            ThreadPool.QueueUserWorkItem(x =>
            {
                try
                {
                    // Picked up a while after it is scheduled, as by the worker's polling.
                    Thread.Sleep(2000);
                    if (task.Type == (short)TaskType.PostEncode)
                        encode(backend, site, videoOf(backend, task));
                    else
                        upload(backend, task);
                }
                catch (Exception e)
                {
                    Diag.Utility.Trace(TraceEventType.Error, 12003, e, null, "Worker task {0} ({1}) failed.", task.Name, task.Id);
                }
            });
        }

        /// <summary>
        /// The video that the task's activity shares.
        /// </summary>
        static Guid videoOf(Backend backend, Nordetra.Scheduling.Data.Task task)
        {
            return ((ShareVideoActivity)backend.Database.Activities[task.ExtensionIds["ActivityId"]]).VideoId;
        }

        static void encode(Backend backend, string site, Guid videoId)
        {
            var worker = (SystemAccount)backend.Accounts.GetAccount(DatabaseConstants.AccountIds.PulseWorker);
            string token = backend.Access.GetAccessToken(ClientId, worker, true, null).Value;
            string folder = Path.Combine(Path.GetTempPath(), "pulse-worker-" + videoId);
            Directory.CreateDirectory(folder);
            try
            {
                string original = Path.Combine(folder, "original"), mp4 = Path.Combine(folder, "video.mp4"), jpeg = Path.Combine(folder, "thumbnail.jpg");
                using (var client = new WebClient())
                    client.DownloadFile(site + "/videotranscode/" + videoId + "?access_token=" + token, original);
                if (!(run("-i original -c:v libx264 -c:a aac video.mp4", folder) && run("-i video.mp4 -frames:v 1 -vf scale=320:-2 thumbnail.jpg", folder)))
                {
                    File.Copy(original, mp4, true);
                    using (var blank = new Bitmap(320, 240))
                        blank.Save(jpeg, ImageFormat.Jpeg);
                }
                report(site, token, videoId, "InProgress", "FeedImage", jpeg);
                report(site, token, videoId, "Success", "Mp4", mp4);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Runs ffmpeg in the folder; false when it is not installed or fails.
        /// </summary>
        static bool run(string arguments, string folder)
        {
            try
            {
                using (var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", "-y -loglevel error " + arguments) { WorkingDirectory = folder, UseShellExecute = false }))
                {
                    ffmpeg.WaitForExit();
                    return ffmpeg.ExitCode == 0;
                }
            }
            catch (System.ComponentModel.Win32Exception)
            {
                return false;
            }
        }

        static void report(string site, string token, Guid videoId, string status, string format, string file)
        {
            var message = JsonConvert.SerializeObject(new { jobId = videoId, status, format, fileName = Path.GetFileName(file), data = Convert.ToBase64String(File.ReadAllBytes(file)) });
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                client.UploadString(site + "/VideoTranscodeResult/" + videoId + "?access_token=" + token, message);
            }
        }

        /// <summary>
        /// Copies the versions of the task's video or file to the CDN chosen for them, if any.
        /// </summary>
        static void upload(Backend backend, Nordetra.Scheduling.Data.Task task)
        {
            var database = backend.Database;
            Guid fileId;
            bool isFile = task.ExtensionIds.TryGetValue("FileId", out fileId);
            VideoItem video = isFile ? null : database.Videos[videoOf(backend, task)];
            var cdn = backend.Settings.GetCdnConfigs().FirstOrDefault(x => !x.Disabled && (isFile ? x.ForDocument : x.ForVideo));
            if (cdn != null)
            {
                string folder = Environment.ExpandEnvironmentVariables(WebConfigurationManager.AppSettings["CdnFolder"]);
                lock (database.SyncRoot)
                {
                    foreach (var blob in (isFile ? database.FileVersions[fileId] : video.Versions.Values.ToList()).Select(x => database.Blobs[x]))
                    {
                        string key = blob.Id + "/" + Path.GetFileName(blob.Name);
                        Directory.CreateDirectory(Path.Combine(folder, blob.Id.ToString()));
                        File.WriteAllBytes(Path.Combine(folder, key), blob.Data);
                        blob.CdnId = new Guid(cdn.Id);
                        blob.CdnContentKey = key;
                    }
                }
            }
            if (video != null)
                backend.Feeds.UpdateFileProcessingStatus(video.Id, null, FileProcessingStatusType.Ready);
        }
    }
}

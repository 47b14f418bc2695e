using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Pulse.Services.Tests
{
    /// <summary>
    /// Avatars, images, files, videos and link previews.
    /// </summary>
    public class MediaTests : StreamsSiteTests
    {
        public MediaTests(StreamsSite streams) : base(streams)
        {
        }

        internal static byte[] image(int width, int height, ImageFormat format)
        {
            using (var bitmap = new Bitmap(width, height))
            using (var data = new MemoryStream())
            {
                bitmap.Save(data, format);
                return data.ToArray();
            }
        }

        static string size(Reply reply)
        {
            using (var image = Image.FromStream(new MemoryStream(reply.Data)))
                return image.Width + "x" + image.Height;
        }

        internal static Reply upload(Site site, string stream, string name, string type, string text, string cookie)
        {
            return site.Send("POST", stream + "/files", Encoding.UTF8.GetBytes(text), type, cookie, "File-Name: " + name);
        }

        string privatePage(string name)
        {
            return created(post("streams/pages", "{\"name\":\"" + name + "\",\"security\":{\"accountAccess\":[{\"id\":\"" + id(_user) + "\",\"role\":\"Author\"}]}}", _user));
        }

        [Fact]
        public void AvatarsAreSetByTheirOwnersAndServedResized()
        {
            string user = "streams/" + id(_user), page = created(post("streams/pages", "{\"name\":\"Logo page\"}", _user));
            string system = created(post("streams/systems", "{\"name\":\"Logo system\"}", _admin));
            post("streams/my/activities", "{\"text\":\"Logos\",\"tags\":[\"logos\"]}", _user);
            string tag = ((string)get("streams/search/tags?p=logos", _user)["tags"].Single()["url"]).Substring(Base.Length);
            Func<string, string, int> set = (path, cookie) => _site.Send("POST", path + "/avatar", image(200, 100, ImageFormat.Png), "image/png", cookie).Status;
            Assert.Equal(200, set("streams/my", _user));
            var avatar = _site.Send("GET", user + "/avatar?size=50", (byte[])null, null, _other);

            Assert.Equal("image/png 50x25", avatar.Header("Content-Type") + " " + size(avatar));
            Assert.Equal(304, _site.Send("GET", user + "/avatar?size=50", (byte[])null, null, _other, "If-None-Match: " + avatar.Header("ETag")).Status);
            Assert.Equal("\"" + Guid.Empty + "\"", _site.Send("GET", "streams/" + id(_admin) + "/avatar", cookie: _other).Header("ETag"));
            Assert.Equal(new[] { 403, 403, 200, 403, 200, 200 }, new[] { set(user, _other), set(page, _other), set(page, _user), set(system, _user), set(system, _admin), set(tag, _user) });
            Assert.Equal("200x100", size(_site.Send("GET", page + "/avatar", cookie: _other)));
            Assert.Equal(415, _site.Send("POST", "streams/my/avatar", Encoding.UTF8.GetBytes("not an image"), "text/plain", _user).Status);
        }

        [Fact]
        public void ImagesAreStoredAndServedResizedOrAsDownloads()
        {
            var stored = _site.Send("POST", "streams/my/images", image(400, 300, ImageFormat.Jpeg), "image/jpeg", _user);
            string path = created(stored);
            string hidden = created(_site.Send("POST", privatePage("Photo vault") + "/images", image(40, 30, ImageFormat.Jpeg), "image/jpeg", _user));
            var download = _site.Send("GET", path + "?download=true", cookie: _other);

            Assert.Equal(new[] { "400x300", "100x75", "120x90", "60x45" }, new[] { "", "?size=100", "?maxWidth=120", "?maxHeight=60" }.Select(x => size(_site.Send("GET", path + x, cookie: _other))));
            Assert.Contains("The maximum size allowed for an image rescale is 2048.", _site.Send("GET", path + "?maxWidth=3000", cookie: _other).Body);
            Assert.Equal("attachment; filename=image.png 400x300", download.Header("content-disposition") + " " + size(download));
            Assert.Equal(415, _site.Send("POST", "streams/my/images", Encoding.UTF8.GetBytes("not an image"), "image/jpeg", _user).Status);
            Assert.Equal(new[] { 200, 403, 200 }, new[] { _site.Send("GET", path).Status, _site.Send("GET", hidden).Status, _site.Send("GET", hidden, cookie: _user).Status });
            Assert.Equal(_site.Send("GET", "streams/my/images/" + Guid.NewGuid(), cookie: _other).Data, _site.Send("GET", "streams/my/images/" + hidden.Split('/').Last(), cookie: _other).Data);
        }

        [Fact]
        public void FilesAreVersionedByNameAndServedAsAttachments()
        {
            string path = created(upload(_site, "streams/my", "report.txt", "text/plain", "First", _user));
            var first = _site.Send("GET", path, cookie: _other);
            string again = created(upload(_site, "streams/my", "report.txt", "text/plain", "Second", _user));
            string json = created(upload(_site, "streams/my", "data.json", "application/json", "{\"a\":1}", _user));
            var read = _site.Send("GET", path + "?version=1", cookie: _other);

            Assert.Equal("302 " + Base + path + "?version=1", first.Status + " " + first.Header("Location"));
            Assert.Equal(path, again);
            Assert.NotEqual(path.Split('/').Last(), created(upload(_site, privatePage("Reports"), "report.txt", "text/plain", "Private", _user)).Split('/').Last());
            Assert.Equal(Base + path + "?version=2", _site.Send("GET", path, cookie: _other).Header("Location"));
            Assert.Equal("First attachment; filename=\"report.txt\"", read.Body + " " + read.Header("Content-Disposition"));
            Assert.Equal("Second", _site.Send("GET", path + "?version=2", cookie: _other).Body);
            Assert.Equal("{\"a\":1}", _site.Send("GET", json + "?version=1", cookie: _other).Body);
            Assert.Contains("The File-Name header was not specified", _site.Send("POST", "streams/my/files", Encoding.UTF8.GetBytes("x"), "text/plain", _user).Body);
            Assert.Contains("The Content-Type header was not specified", _site.Send("POST", "streams/my/files", Encoding.UTF8.GetBytes("x"), null, _user, "File-Name: x.txt").Body);
        }

        [Fact]
        public void AFileIsReadByThoseWhoMaySeeItsPostOrMessage()
        {
            string page = privatePage("File vault");
            string plan = created(upload(_site, page, "plan.txt", "text/plain", "The plan", _user));
            created(post(page + "/activities", "{\"text\":\"Our plan\",\"link\":\"" + Base + plan + "\"}", _user));
            string memo = created(upload(_site, "streams/my", "memo.txt", "text/plain", "The memo", _user));
            var sent = JObject.Parse(post("streams/my/messages", "{\"to\":[\"" + Base + "streams/" + id(_other) + "\"],\"attachments\":[\"" + Base + memo + "\"]}", _user).Body);
            string attachment = ((string)get("streams/my/messages/" + sent["id"], _other)["messages"].Last()["attachments"][0]["url"]).Substring(Base.Length);
            Func<string, string, int> status = (path, cookie) => _site.Send("GET", path + "?version=1", cookie: cookie).Status;

            Assert.Equal(new[] { 200, 403, 403 }, new[] { status(plan, _user), status(plan, _other), status("streams/" + id(_other) + "/files/" + plan.Split('/').Last(), _other) });
            Assert.Equal(new[] { 200, 403 }, new[] { status(attachment, _other), status(attachment, null) });
        }

        [Fact]
        public void VideosAreEncodedByTheTranscoderAndServedInRanges()
        {
            var clip = Enumerable.Range(0, 1000).Select(x => (byte)x).ToArray();
            var encoded = clip.Reverse().ToArray();
            string path = created(_site.Send("POST", "streams/my/videos", clip, "video/mp4", _user, "File-Name: clip.mp4")), video = path.Split('/').Last();
            string shared = created(post("streams/my/activities", "{\"text\":\"Clip\",\"link\":\"" + Base + path + "\"}", _user)), activity = shared.Split('/').Last();
            var beforeEncoding = _site.Send("GET", path, cookie: _other);
            Assert.Equal(200, post(path + "/ScheduleFileProcessing", "{\"activityId\":\"" + activity + "\",\"processingStatus\":0}", _user).Status);
            string processing = _site.VideoState(video), token = "?access_token=" + _site.WorkerToken();
            var original = _site.Send("GET", "streams/videotranscode/" + video + token);
            Func<string, string, byte[], string, int> report = (status, format, data, cookie) => _site.Send("POST", "streams/VideoTranscodeResult/" + video + (cookie == null ? token : ""),
                Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { jobId = video, status, format, fileName = "out", data = Convert.ToBase64String(data) })), "application/json", cookie).Status;
            report("InProgress", "FeedImage", image(64, 48, ImageFormat.Jpeg), null);
            report("Success", "Mp4", encoded, null);
            var range = _site.Send("GET", path, (byte[])null, null, _other, "Range: bytes=0-99");

            Assert.Equal("Processing False", processing);
            Assert.Equal("clip.mp4", (string)get(shared, _other)["activity"]["caption"]);
            Assert.Equal(clip, beforeEncoding.Data);
            Assert.Equal(clip, original.Data);
            Assert.Equal("Ready True", _site.VideoState(video));
            Assert.Equal("206 bytes 0-99/1000 video/mp4", range.Status + " " + range.Header("Content-Range") + " " + range.Header("Content-Type"));
            Assert.Equal(encoded.Take(100), range.Data);
            Assert.Equal(encoded.Skip(500), _site.Send("GET", path, (byte[])null, null, _other, "Range: bytes=-500").Data);
            Assert.Equal(encoded.Skip(990), _site.Send("GET", path, (byte[])null, null, _other, "Range: bytes=990-5000").Data);
            Assert.Equal(404, _site.Send("GET", "streams/my/videos/" + Guid.NewGuid(), cookie: _other).Status);
            Assert.Equal(415, _site.Send("POST", "streams/my/videos", clip, "video/quicktime", _user, "File-Name: clip.mov").Status);
            Assert.Equal(new[] { 401, 401 }, new[] { _site.Send("GET", "streams/videotranscode/" + video, cookie: _user).Status, report("Success", "Mp4", clip, _user) });
        }

        [Fact]
        public void LinkPreviewsReadTheOpenGraphTagsElseThePage()
        {
            var logo = image(30, 20, ImageFormat.Png);
            using (var pages = new PageServer(new Dictionary<string, byte[]>
            {
                { "/og.html", Encoding.UTF8.GetBytes("<html><head><title>Plain</title><meta property=\"og:title\" content=\"Widgets &amp; more\" /><meta property=\"og:description\" content=\"All &lt;b&gt;about&lt;/b&gt; http://widgets.example/info\" /><meta property=\"og:image\" content=\"/logo.png\" /></head></html>") },
                { "/plain.html", Encoding.UTF8.GetBytes("<html><head><title>Just a page</title><meta name=\"description\" content=\"Nothing special\"></head><body><img src=\"logo.png\"></body></html>") },
                { "/logo.png", logo }
            }))
            {
                Func<string, string> preview = body =>
                {
                    var link = JObject.Parse(post("streams/links/metadata", body, _user).Body);
                    return string.Join("|", link["title"], link["description"], string.Join(" ", link["thumbnails"] ?? new JArray()));
                };
                string shared = created(post("streams/my/activities", "{\"text\":\"Look\",\"link\":\"" + pages.Url + "og.html\",\"picture\":\"" + pages.Url + "logo.png\"}", _user));
                var thumbnail = _site.Send("GET", ((string)get(shared, _other)["activity"]["picture"]).Substring(Base.Length));

                Assert.Equal("Widgets & more|All about <a href=\"http://widgets.example/info\">http://widgets.example/info</a>|" + pages.Url + "logo.png", preview("{\"text\":\"see " + pages.Url + "og.html\"}"));
                Assert.Equal("Just a page|Nothing special|" + pages.Url + "logo.png", preview("{\"url\":\"" + pages.Url + "plain.html\"}"));
                Assert.Equal("||", preview("{\"url\":\"" + pages.Url + "missing.html\"}"));
                Assert.Equal(logo, thumbnail.Data);
                Assert.Equal(404, _site.Send("GET", "streams/" + id(_user) + "/thumbnails/" + created(_site.Send("POST", "streams/my/images", logo, "image/png", _user)).Split('/').Last()).Status);
            }
        }
    }

    /// <summary>
    /// Web pages and pictures on a free port of 127.0.0.1, by path.
    /// </summary>
    sealed class PageServer : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        public readonly string Url;

        public PageServer(Dictionary<string, byte[]> files)
        {
            var port = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            port.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var context = _listener.GetContext();
                    byte[] body;
                    if (files.TryGetValue(context.Request.Url.AbsolutePath, out body))
                    {
                        context.Response.ContentType = body[0] == '<' ? "text/html" : "image/png";
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    }
                    else
                        context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }

    /// <summary>
    /// Files on a CDN chosen for documents.
    /// </summary>
    public class CdnTests : IClassFixture<SignedInSite>
    {
        const string Key = "-----BEGIN RSA PRIVATE KEY-----\nMIICXQIBAAKBgQDV8IpE2LA+WpCGukpR2UOQgCHyvsAt9XyBDEnd37xrwLSPAmU3\nnmrcHVzfaDGFLSxqVYhcxHbta8juJbWIoTTR56XyPj+6hS5t0aS1z89JIxSiGMdN\n8HbOmhcJuOMDH8IVA2896hAiSL3UsoMigYnFEnv8celpGNU81xkyvKP1iwIDAQAB\nAoGAUwpAwSRSlIFWo9TfUBHC1e3GP5Cmy7ADmZuJeGOFoVV1QCUv4HzPAY0sJVMu\nFYFJQiTc/xULDHDP1xAv/E6GT1VwVryqljZEePtzCOTUn6ciNHmFykGgdP152y6e\nXzdQlI+Jc/3+6gP1W+AojeStUV1bUrWhzjndO+XGgGzaRCECQQD2KAqZ4g4lt8DC\n1/VR9hq1gMmYR5SkrKY4y2Y3hDTsDl/LRqIUVKR6hGyXIZfYEDUFamodI8qujQvu\npAotqT6jAkEA3n6wJAplxxKHnycza5PbmzpSt9OOeIu3Z+ODYJZb0j9QBI1KYo3x\nbbMeWFKGrz09lRpEFiFhg1iTvk6Sfs9j+QJBAPPGbdE9vPL/imerxaiYyJStaXhk\nk0GONcOTM7SROnP4PEgsuEDYHlezI3N8cksoqcmmPFaFZqj8yC9axzW3IW8CQB5R\nIOsoR4oCqlwzWTxVX10da1wFBarDTvBm/eXRVx2k5uBX6ETZloYeHApo5FVIgPWq\nKJDjZ4ggL7GEv01sMPECQQDtNn6Nq387avWQTd3G3jfLAt+ja/ZlFR3IobhXMt9x\nE8WXGdLfqZiKkSW93zS81famRaNWtIBI5LLA03q1MNXi\n-----END RSA PRIVATE KEY-----";
        readonly Site _site;
        readonly string _admin;

        public CdnTests(SignedInSite signedIn)
        {
            _site = signedIn.Site;
            _admin = signedIn.Cookie;
        }

        [Fact]
        public void FilesOnTheDocumentCdnAreServedThroughSignedUrls()
        {
            _site.PostJson("configuration/cdn", "{\"cdnConfig\":{\"type\":\"aws\",\"name\":\"Docs\",\"cloudFrontDomainName\":\"d1.cloudfront.example\",\"cloudFrontKeyPairId\":\"APKTEST\",\"cloudFrontPrivateKey\":\"" + Key + "\",\"cloudFrontLinkExpiration\":\"1 hours\"}}", _admin);
            string cdn = (string)JObject.Parse(_site.Send("GET", "configuration/cdn", accept: "application/json", cookie: _admin).Body)["cdnconfigsettings"].Single()["id"];
            _site.PostJson("configuration/cdn-setfiletype", "{\"documentcdnid\":\"" + cdn + "\"}", _admin);
            string path = MediaTests.upload(_site, "streams/my", "notes.txt", "text/plain", "Notes", _admin).Header("Location").Substring(StreamsSiteTests.Base.Length);
            Reply read = null;
            for (int i = 0; i < 100 && (read == null || read.Status != 302); i++, Thread.Sleep(100))
                read = _site.Send("GET", path + "?version=1", cookie: _admin);

            Assert.Matches(@"^https://d1\.cloudfront\.example/[0-9a-f-]{36}/notes\.txt\?Expires=\d+&Signature=[\w~-]{172}&Key-Pair-Id=APKTEST$", read.Header("Location"));
        }
    }
}

/*
 * Hosts the web site in a separate ASP.NET application domain and drives it with hand-built
 * requests, so tests reach it without a network listener. Site prepares a temporary site folder
 * and the environment, creates a Host inside the new domain, and forwards calls to it through
 * remoting. Host turns each call into a Request, runs it through HttpRuntime and gathers what the
 * Request captured into a serializable Reply, or reads the backend's state directly for checks.
 * StubServer and MailSink start helper Python servers from the repository's stubs folder on a free
 * loopback port and kill them on Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using Pulse.Data;

namespace Pulse.Services.Tests
{
    /// <summary>
    /// The site of web/ hosted in its own application domain, as fastcgi-mono-server4 hosts it, so a
    /// request runs through Global.asax, the modules, forms authentication and the listeners.
    /// Each Site starts with fresh in-memory data.
    /// </summary>
    public class Site
    {
        /// <summary>
        /// Put into PULSE_ADMIN_USER and PULSE_ADMIN_PASSWORD for the hosted site; tests sign in
        /// with the same pair.
        /// </summary>
        public const string AdminUser = "admin", AdminPassword = "test-password";

        /// <summary>
        /// Lock shared by all Site instances, so only one application domain is created at a time.
        /// </summary>
        static readonly object creating = new object();
        readonly Host _host;

        /// <summary>
        /// The folder of the repository.
        /// </summary>
        public readonly string Root;

        public Site()
        {
            // Environment variables are set in this process before the domain is created, so the
            // hosted site, which runs in the same process, can read them.
            Environment.SetEnvironmentVariable("PULSE_ADMIN_USER", AdminUser);
            Environment.SetEnvironmentVariable("PULSE_ADMIN_PASSWORD", AdminPassword);
            // All sites share this one run folder under the temp path; its cache and cdn
            // subfolders are made if missing.
            string run = Path.Combine(Path.GetTempPath(), "pulse-tests");
            Directory.CreateDirectory(Path.Combine(run, "cache"));
            Directory.CreateDirectory(Path.Combine(run, "cdn"));
            Environment.SetEnvironmentVariable("PULSE_RUN_DIR", run);
            // Mono's FileSystemWatcher keeps an inotify instance per watcher, and no site's domain is unloaded.
            Environment.SetEnvironmentVariable("MONO_MANAGED_WATCHER", "disabled");
            // Starts at the folder of the test assembly and walks up one parent at a time until a
            // folder holding web/Global.asax is found; that folder is the repository root.
            string bin = Path.GetDirectoryName(new Uri(typeof(Site).Assembly.CodeBase).LocalPath), web = bin;
            while (!File.Exists(Path.Combine(web, "web", "Global.asax")))
                web = Path.GetDirectoryName(web);
            // Each site gets a fresh folder with a GUID name, so sites made in one run never share
            // files; only the listed files are copied from web, not the whole folder.
            string site = Path.Combine(Path.GetTempPath(), "pulse-site-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(site, "bin"));
            Directory.CreateDirectory(Path.Combine(site, "App_Data"));
            foreach (var file in new[] { "Global.asax", "web.config", "App_Data/clients.json", "App_Data/directory.json" })
                File.Copy(Path.Combine(web, "web", file), Path.Combine(site, file));
            Root = web;
            // All DLLs next to the tests, including this assembly, go into the site's bin, because
            // CreateApplicationHost loads the Host type from there in the new domain.
            foreach (var file in Directory.GetFiles(bin, "*.dll"))
                File.Copy(file, Path.Combine(site, "bin", Path.GetFileName(file)));
            // Mono's remoting may fail when application domains are made at once.
            lock (creating)
                _host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/services/public", site);
        }

        /// <summary>
        /// Host encodes the text body as UTF-8; accept, when given, becomes an Accept header.
        /// </summary>
        public Reply Send(string method, string path, string contentType = null, string body = null, string accept = null, string cookie = null)
        {
            return _host.Send(method, path, contentType, body, accept, cookie);
        }

        /// <summary>
        /// Sends the bytes with the content type and further headers ("Name: value").
        /// </summary>
        public Reply Send(string method, string path, byte[] body, string contentType, string cookie, params string[] headers)
        {
            return _host.Send(method, path, body, contentType, cookie, headers);
        }

        public Reply PostJson(string path, string json, string cookie = null)
        {
            // Posts JSON and asks for JSON back, so errors come as JSON objects.
            return Send("POST", path, "application/json", json, "application/json", cookie);
        }

        /// <summary>
        /// What the first-run setup leaves in the configured database.
        /// </summary>
        public string DescribeSetup()
        {
            return _host.DescribeSetup();
        }

        /// <summary>
        /// What the site has written to its output (the trace) so far.
        /// </summary>
        public string Output
        {
            // Reads the writer that Host installed as the hosted domain's Console output.
            get { return _host.Output.ToString(); }
        }

        public string QueueConnectionString
        {
            get { return _host.QueueConnectionString; }
        }

        /// <summary>
        /// A value of the stored settings, as text.
        /// </summary>
        public string Setting(string name)
        {
            return _host.Setting(name);
        }

        /// <summary>
        /// The name of the tag's parent tag, or null.
        /// </summary>
        public string TagParent(string name)
        {
            return _host.TagParent(name);
        }

        /// <summary>
        /// The default language of the user whose login name is given.
        /// </summary>
        public string Language(string userName)
        {
            return _host.Language(userName);
        }

        /// <summary>
        /// Links the group to a directory group, as the directory synchronization does.
        /// </summary>
        public void LinkGroup(string groupId)
        {
            _host.LinkGroup(groupId);
        }

        /// <summary>
        /// A token of the Pulse Worker system, which the transcoder uses.
        /// </summary>
        public string WorkerToken()
        {
            return _host.WorkerToken();
        }

        /// <summary>
        /// The video's processing status, and whether it has a thumbnail.
        /// </summary>
        public string VideoState(string videoId)
        {
            return _host.VideoState(videoId);
        }
    }

    /// <summary>
    /// Serializable, so it is copied by value from the site's domain back to the tests.
    /// </summary>
    [Serializable]
    public class Reply
    {
        public int Status;
        public string Body;
        /// <summary>
        /// Raw response bytes; Body holds the same bytes decoded as UTF-8, so binary replies such
        /// as certificates must be read from Data.
        /// </summary>
        public byte[] Data;
        /// <summary>
        /// Each entry is "Name: value", as Request records them.
        /// </summary>
        public List<string> Headers = new List<string>();

        public string Header(string name)
        {
            return Headers.Where(x => x.StartsWith(name + ": ", StringComparison.OrdinalIgnoreCase)).Select(x => x.Substring(name.Length + 2)).FirstOrDefault();
        }

        /// <summary>
        /// The forms cookie the reply sets, as a Cookie request header.
        /// </summary>
        public string Cookie
        {
            get
            {
                // Takes the first Set-Cookie header for .ASPXAUTH, drops the 12-character
                // "Set-Cookie: " prefix and keeps the text up to the first ';'. For example,
                // "Set-Cookie: .ASPXAUTH=AB12; path=/" gives ".ASPXAUTH=AB12".
                var cookie = Headers.Where(x => x.StartsWith("Set-Cookie: .ASPXAUTH=")).Select(x => x.Substring(12).Split(';')[0]).FirstOrDefault();
                // A cookie set to an empty value clears it, so it counts as no cookie.
                return cookie == ".ASPXAUTH=" ? null : cookie;
            }
        }
    }

    /// <summary>
    /// Created by CreateApplicationHost inside the site's domain; being a MarshalByRefObject, it is
    /// reached by Site through a proxy. Each call runs in that domain, where Backend.Current and
    /// PulseConfiguration.Current belong to this site.
    /// </summary>
    public class Host : MarshalByRefObject
    {
        public readonly StringWriter Output = new StringWriter();

        public Host()
        {
            // Redirects the domain's Console output into Output; the synchronized wrapper lets
            // request threads write while a test reads.
            Console.SetOut(TextWriter.Synchronized(Output));
        }

        public string QueueConnectionString
        {
            get { return PulseConfiguration.Current.QueueConnectionString; }
        }

        public string Setting(string name)
        {
            // Looks up the named public property of Settings by reflection. Convert.ToString turns
            // a null value into an empty string, and an unknown name throws because GetProperty
            // returns null.
            return Convert.ToString(typeof(Settings).GetProperty(name).GetValue(Backend.Current.Settings.GetSettings()));
        }

        public string TagParent(string name)
        {
            var parent = Backend.Current.Feeds.GetListByName(name).ParentId;
            // ParentId is nullable; null means the tag has no parent.
            return parent == null ? null : Backend.Current.Feeds.GetList(parent.Value).Name;
        }

        public string Language(string userName)
        {
            // Finds the user by login name through the local account provider, across any
            // authentication provider.
            var account = (UserAccount)Backend.Current.Accounts.GetLinkedAccount(DatabaseConstants.ExternalSystems.AccountProviderName, userName, DatabaseConstants.AuthenticationProviders.Any);
            return account.Settings.DefaultLanguage;
        }

        public string WorkerToken()
        {
            return Backend.Current.Access.GetAccessToken(Nordetra.Scheduling.Worker.ClientId, Backend.Current.Accounts.GetAccount(DatabaseConstants.AccountIds.PulseWorker), true, null).Value;
        }

        public string VideoState(string videoId)
        {
            // Reads Database's Videos field, public or not, by reflection as a dictionary keyed by
            // the video's Guid.
            var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public;
            var video = ((System.Collections.IDictionary)typeof(Database).GetField("Videos", flags).GetValue(Backend.Current.Database))[new Guid(videoId)];
            // Gives the status text, a space, and True when a thumbnail image id is set.
            return video.GetType().GetField("Status").GetValue(video) + " " + (video.GetType().GetField("ThumbImageId").GetValue(video) != null);
        }

        public void LinkGroup(string groupId)
        {
            Backend.Current.Accounts.SetExternalSystemLinksForGroup(new Guid(groupId),
                new List<Nordetra.Identity.Synchronization.ExternalSystemLink> { new Nordetra.Identity.Synchronization.ExternalSystemLink(DatabaseConstants.ExternalSystems.AccountProviderId, groupId, DatabaseConstants.AuthenticationProviders.Internal) });
        }

        public override object InitializeLifetimeService()
        {
            // A null lease keeps the remoting proxy alive as long as the domain, so a long test
            // run doesn't lose its Host.
            return null;
        }

        public Reply Send(string method, string path, string contentType, string body, string accept, string cookie)
        {
            // Encodes a text body as UTF-8 and turns accept into the one-entry list of extra
            // headers.
            return Send(method, path, body == null ? null : Encoding.UTF8.GetBytes(body), contentType, cookie, accept == null ? new string[0] : new[] { "Accept: " + accept });
        }

        public Reply Send(string method, string path, byte[] body, string contentType, string cookie, string[] headers)
        {
            // Splits at the first '?' only. For example, "streams/x/certificate?password=s3cret"
            // gives page "streams/x/certificate" and query "password=s3cret"; without a '?' the
            // query is empty.
            var parts = path.Split(new[] { '?' }, 2);
            var request = new Request(parts[0], parts.Length > 1 ? parts[1] : "", method, contentType, body, cookie, headers);
            HttpRuntime.ProcessRequest(request);
            // ProcessRequest may finish the request on another thread, so the reply is read only
            // after EndOfRequest sets Done.
            request.Done.WaitOne();
            request.Reply.Data = request.Output.ToArray();
            request.Reply.Body = Encoding.UTF8.GetString(request.Reply.Data);
            return request.Reply;
        }

        public string DescribeSetup()
        {
            var backend = Backend.Current;
            var settings = backend.Settings.GetSettings();
            var worker = (SystemAccount)backend.Accounts.GetAccount(DatabaseConstants.AccountIds.PulseWorker);
            bool admin = backend.Accounts.IsInGroup(backend.Accounts.GetAccount(DatabaseConstants.AccountIds.PulseAdmin), backend.Accounts.GetGroup(DatabaseConstants.GroupIds.Administrators));
            var certificate = backend.Accounts.GetRootCertificate();
            // Builds the single line tests compare with. The keys part is True only when the
            // public key XML holds <Modulus> and the private key XML holds <D>.
            return string.Format("site {0}; certificate {1} {2}; admin {3}; worker {4} {5}; keys {6}", settings.SiteUrl, certificate.Subject,
                certificate.HasPrivateKey, admin, worker.Name, worker.FeedId == DatabaseConstants.SystemIds.PulseWorker,
                settings.AuthenticationKey.Contains("<Modulus>") && settings.AuthenticationPrivateKey.Contains("<D>"));
        }
    }

    /// <summary>
    /// A SimpleWorkerRequest that takes the request from its fields and captures the response in
    /// Output, Reply and Done instead of writing it out.
    /// </summary>
    class Request : SimpleWorkerRequest
    {
        readonly string _method, _contentType, _cookie;
        readonly string[] _headers;
        readonly byte[] _body;
        /// <summary>
        /// Response body bytes; the base class's writer is TextWriter.Null, because
        /// SendResponseFromMemory writes here instead.
        /// </summary>
        public readonly MemoryStream Output = new MemoryStream();
        public readonly Reply Reply = new Reply();
        public readonly ManualResetEvent Done = new ManualResetEvent(false);

        public Request(string page, string query, string method, string contentType, byte[] body, string cookie, string[] headers)
            : base(page, query, TextWriter.Null)
        {
            _method = method;
            _contentType = contentType;
            _body = body;
            _cookie = cookie;
            _headers = headers;
        }

        string header(string name)
        {
            // Same lookup as Reply.Header, over the extra request headers.
            return _headers.Where(x => x.StartsWith(name + ": ", StringComparison.OrdinalIgnoreCase)).Select(x => x.Substring(name.Length + 2)).FirstOrDefault();
        }

        public override string GetHttpVerbName() { return _method; }
        public override string GetServerName() { return "127.0.0.1"; }
        public override int GetLocalPort() { return 8080; }

        /// <summary>
        /// Host, Content-Type, Content-Length and Cookie come from the fields; any other known
        /// header, such as Accept, is looked up by its standard name among the extra headers.
        /// </summary>
        public override string GetKnownRequestHeader(int index)
        {
            switch (index)
            {
                case HeaderHost: return "127.0.0.1:8080";
                case HeaderContentType: return _contentType;
                // With no body, no Content-Length header is sent.
                case HeaderContentLength: return _body == null ? null : _body.Length.ToString();
                case HeaderCookie: return _cookie;
            }
            return header(GetKnownRequestHeaderName(index));
        }

        public override string GetUnknownRequestHeader(string name) { return header(name); }
        /// <summary>
        /// Extra headers whose names ASP.NET doesn't treat as known headers, each split into a name
        /// and value pair.
        /// </summary>
        public override string[][] GetUnknownRequestHeaders() { return _headers.Select(x => x.Split(new[] { ": " }, 2, StringSplitOptions.None)).Where(x => GetKnownRequestHeaderIndex(x[0]) < 0).ToArray(); }

        /// <summary>
        /// The whole body is handed over at once and reported as complete, so ASP.NET never asks to
        /// read more of it.
        /// </summary>
        public override byte[] GetPreloadedEntityBody() { return _body; }
        public override int GetPreloadedEntityBodyLength() { return _body == null ? 0 : _body.Length; }
        public override int GetTotalEntityBodyLength() { return GetPreloadedEntityBodyLength(); }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }
        /// <summary>
        /// Only the code is kept; the description is dropped.
        /// </summary>
        public override void SendStatus(int statusCode, string statusDescription) { Reply.Status = statusCode; }
        public override void SendKnownResponseHeader(int index, string value) { Reply.Headers.Add(GetKnownResponseHeaderName(index) + ": " + value); }
        public override void SendUnknownResponseHeader(string name, string value) { Reply.Headers.Add(name + ": " + value); }
        public override void SendResponseFromMemory(byte[] data, int length) { Output.Write(data, 0, length); }
        /// <summary>
        /// Tells Host.Send that the response is complete.
        /// </summary>
        public override void EndOfRequest() { Done.Set(); }
    }
}

namespace Pulse.Services.Tests
{
    /// <summary>
    /// A stand-in server of stubs/, started with python3 on a free port of 127.0.0.1.
    /// </summary>
    public class StubServer : IDisposable
    {
        readonly System.Diagnostics.Process _process;
        public readonly int Port;

        public StubServer(string root, string script, params string[] arguments)
        {
            // Binding to port 0 lets the system choose a free port; the listener is stopped again
            // so the script can bind that port.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            Port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The port is the script's first argument; the script path and each extra argument are
            // quoted.
            _process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("python3",
                "\"" + Path.Combine(root, "stubs", script) + "\" " + Port + string.Concat(arguments.Select(x => " \"" + x + "\""))) { UseShellExecute = false });
            // Polls up to 300 times, 100 ms apart (about 30 seconds), until a connection succeeds;
            // after the last failed attempt the constructor returns without throwing.
            for (int i = 0; i < 300; i++)
            {
                try
                {
                    new System.Net.Sockets.TcpClient("127.0.0.1", Port).Close();
                    return;
                }
                catch (System.Net.Sockets.SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            _process.Kill();
        }
    }

    /// <summary>
    /// The SMTP sink of stubs/, and the messages it has received.
    /// </summary>
    public class MailSink : StubServer
    {
        readonly string _folder;

        /// <summary>
        /// Each sink gets its own new folder under the temp path; the private constructor lets the
        /// one folder name go both to the script and into _folder.
        /// </summary>
        public MailSink(string root) : this(root, Path.Combine(Path.GetTempPath(), "pulse-mail-" + Guid.NewGuid().ToString("N")))
        {
        }

        MailSink(string root, string folder) : base(root, "smtp-sink.py", folder)
        {
            _folder = folder;
        }

        /// <summary>
        /// The messages in the order they came.
        /// </summary>
        public string[] Messages
        {
            get
            {
                // Files are ordered by the integer before the first '-' in their names, so "10-…"
                // follows "9-…" instead of sorting as text. If the folder doesn't exist yet, there
                // are no messages.
                return Directory.Exists(_folder)
                    ? Directory.GetFiles(_folder).OrderBy(x => int.Parse(Path.GetFileName(x).Split('-')[0])).Select(File.ReadAllText).ToArray()
                    : new string[0];
            }
        }
    }
}

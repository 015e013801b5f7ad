/*
 * Gives every test a shared base and a local HTTP server. UpdaterTest sets up a new Global.Config,
 * the Log handler and a temp Folder under a random company name, and its Dispose removes that
 * company's registry keys and the folder. LocalServer listens on a free loopback port and answers
 * each request through the respond function it is given. It records every request before it
 * answers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using ValvaTec.Updater;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValvaTec.Tests
{
    /// <summary>
    /// Starts each test from a fresh Global.Config under a company name of its own, with analytics
    /// going to a recording web client, and removes that company's keys and folders afterwards.
    /// </summary>
    public abstract class UpdaterTest : IDisposable
    {
        /// <summary>
        /// "VtTest" plus 8 hex digits from a new GUID, so registry keys and folders are not shared
        /// between tests.
        /// </summary>
        protected readonly string Company = "VtTest" + Guid.NewGuid().ToString("N").Substring(0, 8);
        protected readonly RecordingWebClient MixPanel = new RecordingWebClient();
        protected readonly List<string> Logged = new List<string>();
        protected readonly string Folder;

        protected UpdaterTest()
        {
            Folder = Path.Combine(Path.GetTempPath(), Company);
            Directory.CreateDirectory(Folder);
            // Global.Config and Log are static, so this constructor resets them for each test, and
            // the assembly attribute above keeps tests from running at once.
            Global.Config = new UpdaterConfig { RegistryCompanyName = Company, InstallCompanyFolder = Company };
            Global.Config.MixPanelConfig.WebClientFactory = MixPanel;
            Log.LogFile = null;
            Log.LogLevel = Log.Level.Error | Log.Level.Warning;
            // The pipeline can log from a background thread, so adds are locked.
            Log.LogHandler = (level, context, message) =>
            {
                lock (Logged)
                    Logged.Add(level + " " + context + " " + message);
            };
        }

        public virtual void Dispose()
        {
            Log.LogHandler = null;
            // The false argument lets Dispose go on when a test wrote no key under that hive.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\" + Company, false);
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\" + Company, false);
            Directory.Delete(Folder, true);
        }

        protected string WriteScript(string name, string body)
        {
            var path = Path.Combine(Folder, name);
            // Adds a shell shebang so the script can run directly once chmod makes it executable.
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            MakeExecutable(path);
            return path;
        }

        protected static void MakeExecutable(string path)
        {
            // Waits for chmod to finish, so the file can be run as soon as this returns.
            using (var chmod = System.Diagnostics.Process.Start("chmod", "+x \"" + path + "\""))
                chmod.WaitForExit();
        }
    }

    /// <summary>
    /// An HTTP server on 127.0.0.1 that answers each request through respond and records it.
    /// </summary>
    public sealed class LocalServer : IDisposable
    {
        public class Request
        {
            public string Url;
            public WebHeaderCollection Headers = new WebHeaderCollection();
            public string Body;
        }

        private readonly HttpListener _listener = new HttpListener();
        public readonly List<Request> Requests = new List<Request>();
        public readonly string Url;

        public LocalServer(Func<string, Tuple<int, byte[]>> respond)
        {
            // Port 0 makes the system pick a free port. The probe reads it and stops, and the
            // HttpListener then takes it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(() => Serve(respond));
        }

        private async Task Serve(Func<string, Tuple<int, byte[]>> respond)
        {
            // Serves one request at a time, until the listener is closed.
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    // GetContextAsync fails once Dispose closes the listener, and returning here
                    // ends the loop.
                    return;
                }
                var request = new Request { Url = context.Request.RawUrl };
                request.Headers.Add(context.Request.Headers);
                using (var reader = new StreamReader(context.Request.InputStream))
                    request.Body = reader.ReadToEnd();
                // The request is stored before the answer goes out, so a client that has its
                // answer can already find its request in Requests.
                lock (Requests)
                    Requests.Add(request);
                // respond gets RawUrl, the path and query without scheme or host, such as
                // /check?version=….
                var answer = respond(context.Request.RawUrl);
                context.Response.StatusCode = answer.Item1;
                context.Response.OutputStream.Write(answer.Item2, 0, answer.Item2.Length);
                // Closing the response completes it, so the client's request returns.
                context.Response.Close();
            }
        }

        public static Tuple<int, byte[]> Answer(int status, string body) => Tuple.Create(status, Encoding.UTF8.GetBytes(body));

        public void Dispose() => _listener.Close();
    }
}

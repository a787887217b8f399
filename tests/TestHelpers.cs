/*
 * Resets and queries the Postgres test database through the service's own BootStrapper and
 * QContext, and waits on conditions with a timeout. It also runs the built service as a child
 * process with captured output, and serves HTTP on a free loopback port through a single handler.
 */
using LorraVex.Entities;
using LorraVex.TapIntegration.Config;
using Microsoft.EntityFrameworkCore;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Xunit;

namespace LorraVex.Tests
{
    static class TestDatabase
    {
        public const string ConnectionString = "Host=localhost;Database=taptest;Username=postgres;Password=postgres";
        private static readonly string Folder = Path.GetDirectoryName(typeof(TestDatabase).Assembly.Location);

        /// <summary>
        /// Makes the tables anew from schema.sql and starts the process-wide BootStrapper on them.
        /// </summary>
        public static void Reset(string tapIntegrationVersion = "1")
        {
            BootStrapper.Start(new ServiceConfig { Database = ConnectionString });
            using (var db = BootStrapper.Resolve<QContext>())
            {
                // The drop and the schema script go in one command, so each Reset rebuilds the
                // tables from schema.sql however the last test left them.
                db.Database.ExecuteSqlRaw("DROP TABLE IF EXISTS eigenschappen, tap_integration, taptick_history_v2;"
                    + File.ReadAllText(Path.Combine(Folder, "schema.sql")));
                // There is no WHERE clause, so every row of eigenschappen gets the version, which
                // is passed as a parameter.
                db.Database.ExecuteSqlRaw("UPDATE eigenschappen SET waarde = {0}", tapIntegrationVersion);
            }
        }

        public static T Query<T>(Func<QContext, T> query)
        {
            // Each query uses a fresh context, so results come from the database and not from
            // entities an earlier context tracked.
            using (var db = BootStrapper.Resolve<QContext>())
                return query(db);
        }

        public static void WaitUntil(Func<bool> condition, int seconds = 30)
        {
            var deadline = DateTime.Now.AddSeconds(seconds);
            // The condition is tried before the deadline is checked, so one that is already true
            // returns at once; a false one is retried every 200 ms and fails the test once the
            // time is up.
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, "timed out");
                Thread.Sleep(200);
            }
        }
    }

    /// <summary>
    /// The built TapService.exe in a child process, with service.config written where it reads it.
    /// </summary>
    sealed class ChildProcess : IDisposable
    {
        public static readonly string Exe = typeof(MainController).Assembly.Location;
        /// <summary>
        /// Backslashes become slashes so the paths built from AppData with "/" work under Mono.
        /// </summary>
        public static readonly string AppData = MainController.AppDataPath().Replace('\\', '/');
        public readonly Process Process;
        private readonly StringBuilder output = new StringBuilder();

        public static void WriteConfig(ServiceConfig config)
        {
            Directory.CreateDirectory(AppData);
            using (var file = File.Create(AppData + "/service.config"))
                new XmlSerializer(typeof(ServiceConfig)).Serialize(file, config);
        }

        public static ChildProcess Standalone()
        {
            return new ChildProcess("mono", $"\"{Exe}\" --standalone");
        }

        public ChildProcess(string fileName, string arguments)
        {
            var info = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // MONO_IOMAP=all makes Mono in the child accept backslashes as separators and match
            // file names case-insensitively.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process = Process.Start(info);
            // Output lines arrive on another thread, hence the lock here and in Output; the final
            // event's null Data adds an empty line.
            Process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            Process.BeginOutputReadLine();
        }

        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        public void WaitForOutput(string text)
        {
            TestDatabase.WaitUntil(() => Output.Contains(text));
        }

        public void WaitForExit()
        {
            Assert.True(Process.WaitForExit(30000), "still running");
            // Without a timeout it also waits until the output has been read to its end.
            Process.WaitForExit();
        }

        public void Dispose()
        {
            // Kills a child left running, for example when an assertion failed before it exited.
            if (!Process.HasExited)
                Process.Kill();
        }
    }

    /// <summary>
    /// HTTP server on loopback answering each request with what the handler returns.
    /// </summary>
    sealed class TestHttpServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public string Url { get; }

        public TestHttpServer(Func<HttpListenerRequest, (int status, string body)> handler)
        {
            // Binding port 0 lets the OS choose a free port; the socket is closed at once so
            // HttpListener can take that port.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();

            listener.Prefixes.Add(Url + "/");
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    // GetContext throws once Dispose closes the listener, which ends this task.
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    var (status, body) = handler(context.Request);
                    // The status is set before any body bytes are written, since the headers go
                    // out with the first write.
                    context.Response.StatusCode = status;
                    var data = Encoding.UTF8.GetBytes(body);
                    context.Response.OutputStream.Write(data, 0, data.Length);
                    context.Response.Close();
                }
            });
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}

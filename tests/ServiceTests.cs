/*
 * Runs end-to-end checks on the service. Each test copies the service folder, and usually the
 * server folder, into a new temp directory and launches mono-service on the copied exe with its
 * own event log folder. It then asserts on the logged entry text and on whether port 8081 accepts
 * TCP connections. Eventually and WaitFor poll every 200 ms until a condition holds or their
 * timeout passes. Disposing an Install sends SIGTERM to mono-service if it is still running, then
 * deletes the folder.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Xunit;

namespace WelsaLix.Tests
{
    // Each test runs the built service (stubs/service) under mono-service, as a user does here,
    // against a copy of the stand-in server; they share port 8081, so they run one at a time.
    public class ServiceTests
    {
        [Fact]
        public void StartStartsTheServer()
        {
            using var install = new Install();
            Assert.True(install.WaitFor("DravaNo Server has started"));
            Assert.True(Eventually(ServerAnswers));
        }

        [Fact]
        public void WatchStartsAnExitedServerAgain()
        {
            using var install = new Install();
            Assert.True(install.WaitFor("DravaNo Server has started"));
            // The pid comes from the entry text "has started <digits>". Killing that process makes
            // the server exit without the service asking, so the restart message is awaited for up
            // to 75 seconds instead of the default 10.
            int pid = int.Parse(Regex.Match(install.Log, @"has started (\d+)").Groups[1].Value);
            Process.GetProcessById(pid).Kill();

            Assert.True(install.WaitFor("DravaNo Server is not running, will start it again", 75));
            Assert.True(Eventually(ServerAnswers));
        }

        [Fact]
        public void StopShutsTheServerDown()
        {
            using var install = new Install();
            Assert.True(install.WaitFor("DravaNo Server has started"));
            Assert.True(Eventually(ServerAnswers));
            install.Stop();

            Assert.Contains("Stopping the service", install.Log);
            Assert.Contains("DravaNo Server Java Server Process was closed", install.Log);
            Assert.True(Eventually(() => !ServerAnswers()));
        }

        [Fact]
        public void StartAsksAnOlderServerToShutDownFirst()
        {
            // The older server is launched straight from its bin script before any install exists,
            // so it already holds port 8081 when the service starts.
            var older = Process.Start(Path.Combine(Stubs, "server/distributions/server-1.0.0/bin/server.bat"),
                new[] { "server", Path.Combine(Stubs, "server/serverConfig.yml") });
            Assert.True(Eventually(ServerAnswers));

            using var install = new Install();
            Assert.True(install.WaitFor("DravaNo Server has started"));
            Assert.True(older.WaitForExit(5000));
            string log = install.Log;
            // IndexOf returns -1 when the text is absent, which fails the lower bound of 0; the
            // upper bound requires the close entry to come before the start entry.
            Assert.InRange(log.IndexOf("Process was closed"), 0, log.IndexOf("has started"));
        }

        [Fact]
        public void StartWithoutServerFolderFailsTheService()
        {
            using var install = new Install(withServer: false);
            Assert.True(install.Mono.WaitForExit(10000));
            // The pattern lets any number of whole lines sit between "EntryType: 1" and the
            // failure message.
            Assert.Matches("EntryType: 1\\n(.+\\n)*Failed to start DravaNo Server", install.Log);
        }

        /// <summary>
        /// Walks up four folders from the test output directory, for example
        /// tests/bin/Debug/&lt;framework&gt;/, to reach stubs beside tests.
        /// </summary>
        static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));

        static bool ServerAnswers()
        {
            try
            {
                // Opening and at once disposing a connection is the probe; any SocketException,
                // such as a refused connection, counts as no answer.
                new TcpClient("localhost", 8081).Dispose();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// The condition is checked before any sleep, so an immediate true returns at once; with
        /// the default 10 seconds there are roughly 50 checks.
        /// </summary>
        static bool Eventually(Func<bool> condition, int seconds = 10)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds) return false;
                Thread.Sleep(200);
            }
            return true;
        }

        [DllImport("libc")]
        static extern int kill(int pid, int signal);

        /// <summary>A temporary install folder: service/ with the built exe, server/ a copy of
        /// stubs/server, and the event log folder, with mono-service started on it.</summary>
        sealed class Install : IDisposable
        {
            readonly string folder = Directory.CreateTempSubdirectory().FullName;
            public readonly Process Mono;

            public Install(bool withServer = true)
            {
                Process.Start("cp", new[] { "-r", Path.Combine(Stubs, "service"), folder }).WaitForExit();
                if (withServer) Process.Start("cp", new[] { "-r", Path.Combine(Stubs, "server"), folder }).WaitForExit();

                // --no-daemon keeps mono-service in the foreground, so Mono.Id is the process Stop
                // signals and HasExited tracks the service.
                var start = new ProcessStartInfo("mono-service", new[] { "--no-daemon", "-l:" + Path.Combine(folder, "lock"), Path.Combine(folder, "service/WelsaLix.exe") });
                start.Environment["MONO_IOMAP"] = "all";
                // The local: type writes one file per entry under folder/eventlog, which is what
                // Log reads.
                start.Environment["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(folder, "eventlog");
                Mono = Process.Start(start);
            }

            // The event log's entries, one file each, in the order they were written.
            public string Log => string.Join("\n\n", Directory.GetFiles(Path.Combine(folder, "eventlog"), "*.log", SearchOption.AllDirectories)
                .OrderBy(file => int.Parse(Path.GetFileNameWithoutExtension(file)))
                .Select(File.ReadAllText));

            /// <summary>
            /// The folder check comes first because Directory.GetFiles throws until the service has
            /// written its first entry.
            /// </summary>
            public bool WaitFor(string text, int seconds = 10) =>
                Eventually(() => Directory.Exists(Path.Combine(folder, "eventlog")) && Log.Contains(text), seconds);

            public void Stop()
            {
                // Signal 15 is SIGTERM, which the Stop test expects to produce "Stopping the
                // service".
                kill(Mono.Id, 15);
                Mono.WaitForExit(10000);
            }

            public void Dispose()
            {
                // Skips Stop when mono-service has already exited, as after a failed start.
                if (!Mono.HasExited) Stop();
                Directory.Delete(folder, true);
            }
        }
    }
}

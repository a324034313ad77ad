/*
 * Runs as a Windows service that starts a server from a batch script and restarts it whenever it
 * exits. OnStart first sends a shutdown request to any server already answering on the local admin
 * endpoint. It then launches the versioned batch file and only after that creates the sixty-second
 * timer. Each timer tick checks the shared process field and runs the same start path again once
 * that process has exited. OnStop disposes the timer before asking the server to shut down, and
 * every step is written to its own event log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.ServiceProcess;
using System.Timers;

namespace WelsaLix
{
    public class Service : ServiceBase
    {
        private const string Source = "WelsaLixWatchDog";
        private const string Log = "WelsaLixLog";
        /// <summary>
        /// Given in seconds; OnStart multiplies it by 1000 because Timer.Interval is in
        /// milliseconds, so 60 becomes 60000.
        /// </summary>
        private const int Interval = 60;

        private static readonly string ServerVersion = GetServerVersion();

        private static string GetServerVersion()
        {
            Version version = Assembly.GetEntryAssembly().GetName().Version;

            return $"{version.Major}.{version.Minor}.{version.Build}";
        }

        private Process _serverProcess;
        private Timer _timer;
        private System.ComponentModel.IContainer components;
        private EventLog eventLog;

        public Service()
        {
            InitializeComponent();
            InitializeEventLog();
        }

        private void InitializeEventLog()
        {
            eventLog = new EventLog();

            // The source is created under Log only the first time; later constructions reuse the
            // registration.
            if (!EventLog.SourceExists(Source)) 
            {
                EventLog.CreateEventSource(Source, Log);
            }

            eventLog.Source = Source;
            eventLog.Log = Log;
        }

        protected override void OnStart(string[] args)
        {
            eventLog.WriteEntry("Starting the service");

            try
            {
                StartDravaNoServer();
            }
            catch (Exception e)
            {
                // The exception is rethrown so the service fails to start, and the timer below is
                // never created.
                eventLog.WriteEntry($"Failed to start DravaNo Server\n{e.Message}", EventLogEntryType.Error);
                throw;
            }

            // OnStop disposes the timer, so a stopped server is not started again.
            _timer = new Timer
            {
                Interval = Interval * 1000
            };

            _timer.Elapsed += OnTimer;
            _timer.Start();
        }

        protected override void OnStop()
        {
            try
            {
                _timer.Dispose();
                eventLog.WriteEntry("Stopping the service");
                // kill dravano server's java process
                CloseDravaNoServerJavaProcess();
            }
            catch (Exception e)
            {
                eventLog.WriteEntry($"Failed to stop the DravaNo service.\n{e.Message}", EventLogEntryType.Error);
                throw;
            }
        }

        private void CloseDravaNoServerJavaProcess()
        {
            // shutdown through http
            try
            {
                WebRequest webRequest = WebRequest.Create("http://localhost:8081/admin/api/power?shutdown=true");
                webRequest.Method = "POST";
                // Reaching this line means the server accepted the POST; the code does not wait
                // for the server's process to exit.
                webRequest.GetResponse().Close();

                eventLog.WriteEntry("DravaNo Server Java Server Process was closed");
            }
            catch (WebException e) when (e.Status == WebExceptionStatus.ConnectFailure)
            {
                // Only a refused connection means no server is running; any other failure goes to
                // the caller, so a start does not go on while an older server may hold the port.
                eventLog.WriteEntry("There is no DravaNo Server running...");
            }
        }

        private void StartDravaNoServer()
        {
            eventLog.WriteEntry("Starting DravaNo Server", EventLogEntryType.Information);

            // kill any existing java server processes
            CloseDravaNoServerJavaProcess();

            var executingAssemblyLocation = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            // The server folder sits beside the executable's directory, so an executable in
            // C:\app\bin gives C:\app\server.
            var dravaNoServerFolder = Path.GetFullPath(Path.Combine(executingAssemblyLocation, @"..\server"));

            var serverBatchLocation = Path.GetFullPath(Path.Combine(dravaNoServerFolder, $@"distributions\server-{ServerVersion}\bin\server.bat"));
            var serverYamlLocation = Path.GetFullPath(Path.Combine(dravaNoServerFolder, @"serverConfig.yml"));

            // WorkingDirectory is left unset, so the launched batch file starts in this folder.
            Environment.CurrentDirectory = dravaNoServerFolder;

            ProcessStartInfo processStartInfo = new ProcessStartInfo()
            {
                FileName = serverBatchLocation,
                Arguments = $"server \"{serverYamlLocation}\""
            };

            eventLog.WriteEntry(Environment.CurrentDirectory, EventLogEntryType.Information);
            eventLog.WriteEntry(processStartInfo.FileName, EventLogEntryType.Information);
            eventLog.WriteEntry(processStartInfo.Arguments, EventLogEntryType.Information);

            // Releases only the handle held for the previous launch; the process it pointed to is
            // not touched.
            _serverProcess?.Dispose();
            _serverProcess = new Process
            {
                StartInfo = processStartInfo
            };

            // Start returning false becomes an exception, so OnStart and OnTimer log it and
            // rethrow.
            if (!_serverProcess.Start())
            {
                throw new Exception("Failed to start DravaNo Server");
            }

            eventLog.WriteEntry($"DravaNo Server has started {_serverProcess.Id}", EventLogEntryType.Information);
        }

        private void OnTimer(object sender, ElapsedEventArgs args)
        {
            try
            {
                // While the process from the last launch is still running, the tick does nothing
                // else. This check reads _serverProcess, which OnStart always sets before it
                // starts the timer.
                if (!_serverProcess.HasExited)
                {
                    return;
                }
            }
            catch (Exception e)
            {
                eventLog.WriteEntry($"Failed to monitor DravaNo Server\n{e.Message}", EventLogEntryType.Error);
                throw;
            }

            try
            {
                eventLog.WriteEntry("DravaNo Server is not running, will start it again", EventLogEntryType.Warning);
                // A restart first sends the shutdown request again, then replaces _serverProcess
                // with the new launch.
                StartDravaNoServer();
            }
            catch (Exception e)
            {
                eventLog.WriteEntry($"Failed to start DravaNo Server\n{e.Message}", EventLogEntryType.Error);
                throw;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                // Only the container is disposed here; the timer and process are released in
                // OnStop and StartDravaNoServer.
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The constructor calls InitializeEventLog right after this, and it replaces this event
        /// log with one bound to Source and Log.
        /// </summary>
        private void InitializeComponent()
        {
            this.eventLog = new EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.eventLog)).BeginInit();

            this.ServiceName = "Service";
            ((System.ComponentModel.ISupportInitialize)(this.eventLog)).EndInit();
        }
    }
}

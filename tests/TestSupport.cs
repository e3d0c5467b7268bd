/*
 * Provides shared setup for the tests. It creates a temporary folder for each run, holding the
 * repository folder and the generated configuration files, and offers helpers to place files in
 * the repository and to run the example program under mono. The static constructor points
 * BRARIVAN_CONFIG at a Local configuration, which Open relies on, and each child process gets its
 * own configuration through the same variable. ExampleServer wraps a long-running serve process,
 * collects its output on background threads and waits for text markers in it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BrariVan.Core.Credential;
using BrariVan.Core.FileStorage;

namespace BrariVan.Core.FileStorage.Tests
{
    /// <summary>
    /// Configurations for this process (an in-process deployment over a temporary repository) and for
    /// the example program run as a child process.
    /// </summary>
    internal static class TestSupport
    {
        public const string Repository = "repo";
        /// <summary>
        /// A new GUID for each run keeps runs apart, and every test file and configuration lives
        /// under this folder.
        /// </summary>
        public static readonly string TempFolder = Path.Combine(Path.GetTempPath(), "filestorage-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string RepositoryFolder = Path.Combine(TempFolder, "repo");
        public static readonly string ExamplePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FileStorageExample.exe");

        /// <summary>
        /// Runs before the first use of any static field or method here, so BRARIVAN_CONFIG is set
        /// before Open reaches FileStorageFactory; reading the const Repository alone does not run
        /// it.
        /// </summary>
        static TestSupport()
        {
            Directory.CreateDirectory(RepositoryFolder);
            Environment.SetEnvironmentVariable("BRARIVAN_CONFIG", WriteConfiguration("Local"));
        }

        /// <summary>
        /// A FileStorage as this process's configuration deploys it.
        /// </summary>
        public static FileStorage Open()
        {
            return FileStorageFactory.GetInstance(new SecurityCredentials("tester"));
        }

        /// <summary>
        /// A folder of its own in the repository, for one test.
        /// </summary>
        public static string NewFolder()
        {
            // Returns t followed by 32 hex digits, relative to the repository folder; the folder
            // is not created here.
            return "t" + Guid.NewGuid().ToString("N");
        }

        public static string Full(string path)
        {
            return Path.Combine(RepositoryFolder, path);
        }

        public static void Write(string path, string text)
        {
            // Creates the parent folders first, so a nested path can be written in a single call.
            Directory.CreateDirectory(Path.GetDirectoryName(Full(path)));
            File.WriteAllText(Full(path), text);
        }

        public static string WriteConfiguration(string instanceType, string strategy = "Singleton", string interceptor = "",
            int port = 9470, string channel = "tcp", string singletonClass = "SingletonInstanceCreationStrategy")
        {
            // Each call writes a new file, so the server and client configurations never overwrite
            // each other.
            string path = Path.Combine(TempFolder, Guid.NewGuid().ToString("N") + ".config");
            string strategyFormat = "<Parameter Name=\"{0}InstanceCreationStrategy\" Class=\"BrariVan.Framework.Component.{1}, BrariVan.Framework.Stubs\" />";
            File.WriteAllText(path, "<Configuration><Component Name=\"FileStorage\">" +
                "<DeploymentSpec InstanceType=\"" + instanceType + "\" InstanceCreationStrategy=\"" + strategy + "\"" +
                " ImplementationClass=\"BrariVan.Core.FileStorage.FileStorageImpl.FileStorageImpl, BrariVan.Core.FileStorage.FileStorageImpl\"" +
                " InterceptorClass=\"" + interceptor + "\" RemotingHost=\"127.0.0.1\" RemotingPort=\"" + port + "\"" +
                " RemotingName=\"FileStorageTest\" RemotingChannel=\"" + channel + "\" />" +
                "<Parameter Name=\"" + Repository + "\" Value=\"" + RepositoryFolder + "\" />" +
                "</Component><Framework>" +
                String.Format(strategyFormat, "Singleton", singletonClass) +
                String.Format(strategyFormat, "AlwaysCreate", "AlwaysCreateInstanceCreationStrategy") +
                "</Framework></Configuration>");
            return path;
        }

        public static int FreePort()
        {
            // Port 0 makes the system pick a free loopback port, and the listener is stopped so
            // the server can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Starts the example program with the given configuration, standard streams redirected.
        /// </summary>
        public static Process StartExample(string configuration, params string[] args)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", "\"" + ExamplePath + "\" " + String.Join(" ", args));
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            // Set only in the child's environment, where it overrides the value inherited from
            // this process.
            startInfo.EnvironmentVariables["BRARIVAN_CONFIG"] = configuration;
            return Process.Start(startInfo);
        }

        /// <summary>
        /// Runs the example program to its end; returns its exit code, standard output and standard error.
        /// </summary>
        public static Tuple<int, string, string> RunExample(string configuration, params string[] args)
        {
            using (Process process = StartExample(configuration, args))
            {
                // Closing standard input gives the child the end of its input at once.
                process.StandardInput.Close();
                // Standard error is read asynchronously while standard output is read to its end,
                // so neither pipe can fill up and stall the child while the other is being read.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return Tuple.Create(process.ExitCode, output, error.Result);
            }
        }
    }

    /// <summary>
    /// The example's serve command in a child process, started and ready.
    /// </summary>
    internal sealed class ExampleServer : IDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _output = new StringBuilder();
        private readonly StringBuilder _error = new StringBuilder();

        public ExampleServer(string configuration)
        {
            _process = TestSupport.StartExample(configuration, "serve");
            // The handlers run on other threads, so every access to the buffers takes the lock; a
            // null Data at the end of the stream adds an empty line.
            _process.OutputDataReceived += (sender, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.ErrorDataReceived += (sender, e) => { lock (_error) _error.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            // Blocks until standard error shows the started message, and fails after 30 seconds or
            // if the process exits first.
            WaitFor(() => Error, "*** Successfully started FileStorage Service");
        }

        public string Output
        {
            get { lock (_output) return _output.ToString(); }
        }

        public string Error
        {
            get { lock (_error) return _error.ToString(); }
        }

        /// <summary>
        /// Sends a command; status is answered once every command before it is done.
        /// </summary>
        public void Send(string command)
        {
            _process.StandardInput.WriteLine(command);
        }

        public string Status()
        {
            // Only output written after this point is searched, so an earlier status reply can't
            // satisfy the wait.
            int before = Output.Length;
            Send("status");
            // ImplementationAssemblyVersion= is taken as the marker that the status reply has been
            // fully written.
            WaitFor(() => Output.Substring(before), "ImplementationAssemblyVersion=");
            return Output.Substring(before);
        }

        /// <summary>
        /// Sends stop and waits for the process to end; returns its exit code.
        /// </summary>
        public int Stop()
        {
            Send("stop");
            // The timed wait fails the test after 20 seconds; the untimed wait that follows also
            // waits for the asynchronous readers to finish, so Error holds the final lines.
            Xunit.Assert.True(_process.WaitForExit(20000), "the server did not stop");
            _process.WaitForExit();
            return _process.ExitCode;
        }

        public void Dispose()
        {
            // Kills a server that a test left running, for example after a failed assertion.
            if (!_process.HasExited)
            {
                _process.Kill();
            }
            _process.Dispose();
        }

        private void WaitFor(Func<string> text, string expected)
        {
            // Polls every 50 ms, counting elapsed time from the sleeps rather than measuring it.
            for (int waited = 0; !text().Contains(expected); waited += 50)
            {
                // Fails with the server's standard error once 30000 ms of sleeps have passed or
                // the process has exited.
                Xunit.Assert.True(waited < 30000 && !_process.HasExited, "no '" + expected + "' from the server: " + Error);
                Thread.Sleep(50);
            }
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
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
        public static readonly string TempFolder = Path.Combine(Path.GetTempPath(), "filestorage-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string RepositoryFolder = Path.Combine(TempFolder, "repo");
        public static readonly string ExamplePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FileStorageExample.exe");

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
            return "t" + Guid.NewGuid().ToString("N");
        }

        public static string Full(string path)
        {
            return Path.Combine(RepositoryFolder, path);
        }

        public static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Full(path)));
            File.WriteAllText(Full(path), text);
        }

        public static string WriteConfiguration(string instanceType, string strategy = "Singleton", string interceptor = "",
            int port = 9470, string channel = "tcp", string singletonClass = "SingletonInstanceCreationStrategy")
        {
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
                process.StandardInput.Close();
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return Tuple.Create(process.ExitCode, output, error.Result);
            }
        }
    }
}

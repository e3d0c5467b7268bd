/*
 * Runs the example program's serve command as a child process on a port chosen by
 * TestSupport.FreePort, then drives it from separate client processes and from an in-process
 * FileStorageRemote. Each test writes one configuration for the server with InstanceType Local.
 * Where a client process is used, it writes a second one with InstanceType Remote on the same port
 * and channel, so both sides meet on 127.0.0.1. ExampleServer blocks in its constructor until the
 * service reports it has started, and its Dispose kills the process if a test leaves it running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BrariVan.Core.Credential;
using BrariVan.Core.FileStorage.FileStorageImpl;
using Xunit;

namespace BrariVan.Core.FileStorage.Tests
{
    /// <summary>
    /// The FileStorage service served by the example's serve command in a child process, on a free
    /// loopback port, and used from other processes and from this one.
    /// </summary>
    public class RemoteTests
    {
        private const string Repo = TestSupport.Repository;

        [Fact]
        public void TheExampleClientWorksThroughTheServedExampleUntilItStops()
        {
            int port = TestSupport.FreePort();
            string client = TestSupport.WriteConfiguration("Remote", port: port);
            string f = TestSupport.NewFolder();
            string local = Path.Combine(TestSupport.TempFolder, f + ".txt");
            File.WriteAllText(local, "over remoting");

            // The server's configuration is Local, so it works on the repository folder itself,
            // while the client reaches it through the port.
            using (ExampleServer server = new ExampleServer(TestSupport.WriteConfiguration("Local", port: port)))
            {
                string status = server.Status();
                Assert.Contains("IsRunning=True", status);
                Assert.Contains("Uri=tcp://" + Environment.MachineName + ":" + port + "/FileStorageTest", status);

                // Trace: a.txt is created, copied into b and c, renamed to z.txt, then b and
                // c/a.txt are deleted, so the folder ends with the emptied c and z.txt.
                Assert.Equal(0, TestSupport.RunExample(client, "create", Repo, f + "/a.txt", local).Item1);
                Assert.Equal("over remoting", TestSupport.RunExample(client, "get", Repo, f + "/a.txt").Item2);
                Assert.Equal(0, TestSupport.RunExample(client, "copy", Repo, f + "/a.txt", f + "/b", f + "/c").Item1);
                Assert.Equal(0, TestSupport.RunExample(client, "rename", Repo, f + "/a.txt", "z.txt").Item1);
                Assert.Equal(0, TestSupport.RunExample(client, "delete", Repo, f + "/b", f + "/c/a.txt").Item1);
                string[] entries = Array.ConvertAll(Directory.GetFileSystemEntries(TestSupport.Full(f)), Path.GetFileName);
                Array.Sort(entries);
                Assert.Equal(new[] { "c", "z.txt" }, entries);

                // Stop returns only after the process has exited and its output has been read, so
                // the stop message is already in Error.
                Assert.Equal(0, server.Stop());
                Assert.Contains("*** Stopped FileStorage Service.", server.Error);
            }

            // The server is gone by now, so the client is expected to exit with code 1 and print
            // the contact error on standard error.
            Tuple<int, string, string> run = TestSupport.RunExample(client, "get", Repo, f + "/z.txt");
            Assert.Equal(1, run.Item1);
            Assert.Contains("FileStorageException: ComponentInitializationError: Could not contact FileStorage Service at tcp://127.0.0.1:" + port + "/FileStorageTest", run.Item3);
        }

        [Fact]
        public void ARemoteWrapperGetsTheServersErrorsInformationAndItsOwnObserverCalls()
        {
            int port = TestSupport.FreePort();
            string path = TestSupport.NewFolder() + "/a.txt";
            TestSupport.Write(path, "a");
            using (new ExampleServer(TestSupport.WriteConfiguration("Local", port: port)))
            using (FileStorage remote = new FileStorageRemote { Host = "127.0.0.1", Port = port })
            {
                remote.OnInit(new SecurityCredentials("tester"));
                RecordingObserver observer = new RecordingObserver();
                // The observer is set after OnInit, so the recorded list holds only the two calls
                // of the Get below.
                remote.Observer = observer;

                Assert.Equal((byte) 'a', Assert.Single(remote.Get(Repo, path).RawBytes));
                Assert.Equal(new List<string> { "PreGet " + Repo + " " + path, "PostGet " + Repo + " " + path }, observer.Calls);
                // Errors raised in the server arrive here as the same exception types
                // RepositoryRuleTests expects from an in-process FileStorage.
                Assert.Throws<FileContentNotFoundException>(() => remote.Get(Repo, path + ".missing"));
                Assert.Throws<RepositoryUnauthorizedAccessException>(() => remote.Delete(Repo, "../" + path));
                Assert.Throws<FileStorageConfigurationException>(() => remote.Get("unknown", path));

                // The wrapper reports its own instance type, Remote, together with the
                // implementation class of the served instance.
                Assert.Equal("Remote", remote.GetInstanceInformation().InstanceType);
                Assert.Equal("BrariVan.Core.FileStorage.FileStorageImpl.FileStorageImpl, BrariVan.Core.FileStorage.FileStorageImpl",
                    remote.GetInstanceInformation().ImplementationClassName);
                Assert.True(remote.IsRunning);
            }
        }

        [Fact]
        public void TheHttpChannelServesTheExampleClient()
        {
            int port = TestSupport.FreePort();
            string path = TestSupport.NewFolder() + "/a.txt";
            TestSupport.Write(path, "over http");
            // Both configurations name the http channel, and the status is then expected to show
            // an http URI instead of tcp.
            using (ExampleServer server = new ExampleServer(TestSupport.WriteConfiguration("Local", port: port, channel: "http")))
            {
                Tuple<int, string, string> run = TestSupport.RunExample(TestSupport.WriteConfiguration("Remote", port: port, channel: "http"), "get", Repo, path);
                Assert.Equal("over http", run.Item2);
                Assert.Contains("Uri=http://", server.Status());
            }
        }
    }
}

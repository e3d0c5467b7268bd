/*
 * These tests check the hooks and deployment wiring around FileStorage. RecordingObserver captures
 * every Pre and Post call, and TracingInterceptor is named in a child process's configuration.
 * Other tests read the instance information, reach the implementation through private fields, or
 * start the example program and servers with configurations they write. InterceptorHelper resolves
 * the interceptor type once per process and caches it in static fields, so a different
 * InterceptorClass only takes effect in a new process. That is why those cases run through
 * RunExample instead of TestSupport.Open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BrariVan.Core.FileStorage.FileStorageImpl;
using BrariVan.Framework.Component;
using BrariVan.Framework.ErrorHandling;
using Xunit;

namespace BrariVan.Core.FileStorage.Tests
{
    /// <summary>
    /// Records every observer call as "Name repository arguments"; throws on the call named FailOn.
    /// </summary>
    internal sealed class RecordingObserver : AbstractFileStorageObserver
    {
        /// <summary>
        /// Each entry is the name, repository and arguments joined by spaces, for example
        /// "PreCreate repo path 3", where 3 is the content length in bytes.
        /// </summary>
        public readonly List<string> Calls = new List<string>();
        /// <summary>
        /// It is compared with the whole recorded call string; while it is null no call can equal
        /// it, so nothing throws.
        /// </summary>
        public string FailOn;

        private void Record(string name, string repositoryName, params object[] arguments)
        {
            // The collection overloads below first join their paths with commas, so a list appears
            // as one argument such as "a,b".
            string call = name + " " + repositoryName + " " + String.Join(" ", arguments);
            Calls.Add(call);
            // The call is added before the throw, so the failing Pre still shows up in Calls.
            if (call == FailOn)
            {
                throw new InvalidOperationException(call);
            }
        }

        public override void PreGet(string repositoryName, string path) { Record("PreGet", repositoryName, path); }
        public override void PostGet(string repositoryName, string path) { Record("PostGet", repositoryName, path); }
        /// <summary>
        /// The content is recorded only by its byte length, not its bytes.
        /// </summary>
        public override void PreCreate(FileContent fileContent, string repositoryName, string path) { Record("PreCreate", repositoryName, path, fileContent.RawBytes.Length); }
        public override void PostCreate(FileContent fileContent, string repositoryName, string path) { Record("PostCreate", repositoryName, path, fileContent.RawBytes.Length); }
        public override void PreDelete(string repositoryName, string path) { Record("PreDelete", repositoryName, path); }
        public override void PostDelete(string repositoryName, string path) { Record("PostDelete", repositoryName, path); }
        public override void PreDelete(string repositoryName, ICollection<string> paths) { Record("PreDelete", repositoryName, String.Join(",", paths)); }
        public override void PostDelete(string repositoryName, ICollection<string> paths) { Record("PostDelete", repositoryName, String.Join(",", paths)); }
        public override void PreCopy(string repositoryName, string sourcePath, string destinationPath) { Record("PreCopy", repositoryName, sourcePath, destinationPath); }
        public override void PostCopy(string repositoryName, string sourcePath, string destinationPath) { Record("PostCopy", repositoryName, sourcePath, destinationPath); }
        public override void PreCopy(string repositoryName, string sourcePath, ICollection<string> destinationPaths) { Record("PreCopy", repositoryName, sourcePath, String.Join(",", destinationPaths)); }
        public override void PostCopy(string repositoryName, string sourcePath, ICollection<string> destinationPaths) { Record("PostCopy", repositoryName, sourcePath, String.Join(",", destinationPaths)); }
        public override void PreRename(string repositoryName, string sourcePath, string destinationName) { Record("PreRename", repositoryName, sourcePath, destinationName); }
        public override void PostRename(string repositoryName, string sourcePath, string destinationName) { Record("PostRename", repositoryName, sourcePath, destinationName); }
    }

    /// <summary>
    /// Named by the InterceptorClass of a child process's configuration.
    /// </summary>
    public class TracingInterceptor : FileStorageInterceptor
    {
        public override FileContent Get(string repositoryName, string path)
        {
            // The child process's standard error is expected to contain this line, which proves
            // the configured interceptor handled the Get.
            Console.Error.WriteLine("TracingInterceptor.Get " + repositoryName + " " + path);
            return base.Get(repositoryName, path);
        }
    }

    public class ObserverAndDeploymentTests
    {
        private const string Repo = TestSupport.Repository;

        [Fact]
        public void TheObserverIsCalledBeforeAndAfterEachOperationWithItsArguments()
        {
            string f = TestSupport.NewFolder();
            RecordingObserver observer = new RecordingObserver();
            using (FileStorage fileStorage = TestSupport.Open())
            {
                fileStorage.Observer = observer;
                // Afterwards only d is left: a is renamed to e and then deleted, and b and c go in
                // one list delete.
                fileStorage.Create(new FileContent(new byte[3]), Repo, f + "/a");
                fileStorage.Get(Repo, f + "/a");
                fileStorage.Copy(Repo, f + "/a", f + "/b");
                fileStorage.Copy(Repo, f + "/a", new List<string> { f + "/c", f + "/d" });
                fileStorage.Rename(Repo, f + "/a", "e");
                fileStorage.Delete(Repo, f + "/e");
                fileStorage.Delete(Repo, new List<string> { f + "/b", f + "/c" });
            }
            // This pads the repository with spaces the same way Record joins name, repository and
            // arguments.
            string r = " " + Repo + " ";
            string[] expected =
            {
                "Create" + r + f + "/a 3", "Get" + r + f + "/a", "Copy" + r + f + "/a " + f + "/b",
                "Copy" + r + f + "/a " + f + "/c," + f + "/d", "Rename" + r + f + "/a e", "Delete" + r + f + "/e",
                "Delete" + r + f + "/b," + f + "/c"
            };
            // Each operation must give exactly one Pre followed by its Post, in call order, with
            // no other calls in between.
            List<string> calls = new List<string>();
            foreach (string call in expected)
            {
                calls.Add("Pre" + call);
                calls.Add("Post" + call);
            }
            Assert.Equal(calls, observer.Calls);
            Assert.Equal(new[] { "d" }, Array.ConvertAll(Directory.GetFileSystemEntries(TestSupport.Full(f)), Path.GetFileName));
        }

        [Fact]
        public void AThrowingPreStopsTheOperationAndAFailedOperationSkipsItsPost()
        {
            string path = TestSupport.NewFolder() + "/a.txt";
            // The matched string ends in 1, the length of the one-byte content, so only this
            // PreCreate throws.
            RecordingObserver observer = new RecordingObserver { FailOn = "PreCreate " + Repo + " " + path + " 1" };
            using (FileStorage fileStorage = TestSupport.Open())
            {
                fileStorage.Observer = observer;
                // The observer's InvalidOperationException reaches the caller as the inner
                // exception of a BaseException.
                BaseException e = Assert.ThrowsAny<BaseException>(() => fileStorage.Create(new FileContent(new byte[1]), Repo, path));
                Assert.IsType<InvalidOperationException>(e.InnerException);
                Assert.False(File.Exists(TestSupport.Full(path)));

                // The file was never created, so this Get fails. PreGet is recorded but PostGet is
                // not, and PostCreate was never reached either.
                Assert.ThrowsAny<BaseException>(() => fileStorage.Get(Repo, path));
            }
            Assert.Equal(new[] { observer.FailOn, "PreGet " + Repo + " " + path }, observer.Calls);
        }

        [Fact]
        public void ALocalWrapperReportsItsInstanceAndIsRunning()
        {
            using (FileStorage fileStorage = TestSupport.Open())
            {
                InstanceInformation information = fileStorage.GetInstanceInformation();
                Assert.Equal("Local", information.InstanceType);
                // The tcp URI is expected to combine the machine name with port 9470 and the name
                // FileStorageTest from the test configuration.
                Assert.Equal("tcp://" + Environment.MachineName + ":9470/FileStorageTest", information.Uri);
                Assert.Equal("BrariVan.Core.FileStorage.FileStorageImpl.FileStorageImpl, BrariVan.Core.FileStorage.FileStorageImpl", information.ImplementationClassName);
                // It is compared with the version of FileStorageLocal's own assembly, so it holds
                // whatever version the build carries.
                Assert.Equal(typeof(FileStorageLocal).Assembly.GetName().Version.ToString(), information.ImplementationAssemblyVersion);
                Assert.True(fileStorage.IsRunning);
            }
        }

        [Fact]
        public void AConfiguredInterceptorTakesEveryCallAndOneThatDoesNotLoadFailsInitialisation()
        {
            string path = TestSupport.NewFolder() + "/a.txt";
            TestSupport.Write(path, "through the interceptor");
            // An assembly-qualified name lets Type.GetType in InterceptorHelper find a type
            // outside its own assembly.
            string configured = TestSupport.WriteConfiguration("Local", interceptor: typeof(TracingInterceptor).AssemblyQualifiedName);
            // The tuple is read as exit code, standard output and standard error.
            Tuple<int, string, string> run = TestSupport.RunExample(configured, "get", Repo, path);
            Assert.Equal(0, run.Item1);
            Assert.Equal("through the interceptor", run.Item2);
            Assert.Contains("TracingInterceptor.Get " + Repo + " " + path, run.Item3);

            // This name does not resolve, so Type.GetType returns null. InterceptorHelper then
            // throws a ComponentInitializationError naming the type, and the child exits with 1.
            run = TestSupport.RunExample(TestSupport.WriteConfiguration("Local", interceptor: "No.Such.Interceptor, Nowhere"), "get", Repo, path);
            Assert.Equal(1, run.Item1);
            Assert.Contains("FileStorageException: ComponentInitializationError: Service Interceptor type: No.Such.Interceptor, Nowhere", run.Item3);
        }

        [Fact]
        public void OnlyTheSingletonStrategyIsReinitialised()
        {
            // Each server gets its own free port so both can run at once; the second one is
            // configured with the AlwaysCreate strategy.
            using (ExampleServer singleton = new ExampleServer(TestSupport.WriteConfiguration("Local", port: TestSupport.FreePort())))
            using (ExampleServer alwaysCreate = new ExampleServer(TestSupport.WriteConfiguration("Local", "AlwaysCreate", port: TestSupport.FreePort())))
            {
                foreach (ExampleServer server in new[] { singleton, alwaysCreate })
                {
                    server.Send("reinit");
                    server.Status();
                }
                Assert.Contains("Reinitializing FileStorage Service...", singleton.Error);
                Assert.DoesNotContain("Reinitializing", alwaysCreate.Error);
            }
        }

        [Fact]
        public void EveryWrapperStampsTheConfiguredStrategyOnItsImplementation()
        {
            const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
            using (FileStorage first = TestSupport.Open())
            using (FileStorage second = TestSupport.Open())
            {
                foreach (FileStorage fileStorage in new[] { first, second })
                {
                    // This walks private state by reflection: the _interceptor field of the local
                    // wrapper, its SecureDelegator, and that object's impl field. Renaming any of
                    // these breaks the test.
                    FileStorageInterceptor interceptor = (FileStorageInterceptor) typeof(FileStorageLocal).GetField("_interceptor", Private).GetValue(fileStorage);
                    object secure = interceptor.SecureDelegator;
                    object implementation = secure.GetType().GetField("impl", Private).GetValue(secure);
                    // Both wrappers are opened from the same test configuration, and each
                    // implementation must carry Singleton.
                    Assert.Equal(InstanceCreationStrategyType.Singleton, implementation.GetType().GetProperty("CreationStrategyType").GetValue(implementation));
                }
            }
        }

        [Fact]
        public void AStrategyClassThatDoesNotLoadFailsInitialisation()
        {
            // The strategy class name cannot be loaded, and the expected error names
            // FileStorageLocal rather than the strategy.
            string configuration = TestSupport.WriteConfiguration("Local", singletonClass: "NoSuchStrategy");
            Tuple<int, string, string> run = TestSupport.RunExample(configuration, "get", Repo, "a.txt");
            Assert.Equal(1, run.Item1);
            Assert.Contains("FileStorageException: ComponentInitializationError: FileStorageLocal", run.Item3);
        }
    }
}

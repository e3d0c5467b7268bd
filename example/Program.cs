/*
 * Runs one FileStorage command from the command line, or hosts the FileStorage service. Main
 * checks the argument count for each command, registers a binary-formatted HTTP client channel,
 * gets a FileStorage from FileStorageFactory with null credentials and hands it to Run, which
 * turns the arguments into one call. Serve starts FileStorageServer on a second thread and reads
 * control commands from standard input until stop or the end of input, then stops the server and
 * waits for that thread. The exit code is 0 on success, 1 on any exception and 2 on bad usage.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Threading;
using BrariVan.Core.FileStorage;
using BrariVan.Core.FileStorage.FileStorageImpl;

namespace FileStorageExample
{
    /// <summary>
    /// Does one FileStorage operation per run, through the FileStorage that the configuration names,
    /// or serves the FileStorage service until told to stop.
    /// </summary>
    internal static class Program
    {
        private const string Usage =
            "usage: FileStorageExample get REPOSITORY PATH\n" +
            "       FileStorageExample create REPOSITORY PATH LOCALFILE\n" +
            "       FileStorageExample delete REPOSITORY PATH...\n" +
            "       FileStorageExample copy REPOSITORY SOURCE FOLDER...\n" +
            "       FileStorageExample rename REPOSITORY SOURCE NEWNAME\n" +
            "       FileStorageExample serve     (then status, reinit or stop on standard input)";

        private static int Main(string[] args)
        {
            string command = args.Length > 0 ? args[0] : "";
            // Serve given any further argument falls through, is not in the command list below,
            // and gets the usage text.
            if (command == "serve" && args.Length == 1)
            {
                return Serve();
            }
            // The counts include the command itself: get and delete need command, repository and
            // path (3), while create, copy and rename need a fourth argument.
            int minimum = command == "get" || command == "delete" ? 3 : 4;
            // Only delete and copy accept extra trailing paths; for example, "rename r a b c" has
            // 5 > 4 arguments and gets the usage text with exit code 2.
            bool several = command == "delete" || command == "copy";
            if (!new[] { "get", "create", "delete", "copy", "rename" }.Contains(command) ||
                args.Length < minimum || (!several && args.Length > minimum))
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            try
            {
                // The service's http channel takes the binary formatter only, and Mono's default
                // http client channel speaks SOAP.
                ChannelServices.RegisterChannel(new HttpClientChannel(new Hashtable(), new BinaryClientFormatterSinkProvider()), false);
                using (FileStorage fileStorage = FileStorageFactory.GetInstance(null))
                {
                    Run(fileStorage, command, args);
                }
                return 0;
            }
            catch (Exception ex)
            {
                // Any failure, whether from configuration, remoting or the operation itself,
                // becomes one line on standard error and exit code 1.
                Console.Error.WriteLine(ex.GetType().Name + ": " + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Starts the FileStorage service on a thread of its own, which Start holds until Stop, and
        /// answers the commands on standard input; stop, or the end of input, stops it.
        /// </summary>
        private static int Serve()
        {
            FileStorageServer server = new FileStorageServer();
            // With server mode on, Start blocks its own thread by joining itself, so the service
            // keeps running until Stop aborts that thread.
            server.EnableServerMode = true;
            Thread serverThread = new Thread(server.Start);
            serverThread.Start();

            string line;
            // The input is trimmed, so " stop " also ends the loop, and a null line at the end of
            // input ends it too.
            while ((line = Console.ReadLine()) != null && line.Trim() != "stop")
            {
                try
                {
                    switch (line.Trim())
                    {
                        case "status":
                            Console.WriteLine("IsRunning=" + server.IsRunning);
                            Console.WriteLine(server.GetInstanceInformation());
                            break;
                        case "reinit":
                            server.Reinitialize(null);
                            break;
                        default:
                            Console.Error.WriteLine("commands: status, reinit, stop");
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.GetType().Name + ": " + ex.Message);
                }
            }
            // Stop aborts the blocked server thread, and Join then waits until that thread has
            // left Start.
            server.Stop();
            serverThread.Join();
            return 0;
        }

        private static void Run(FileStorage fileStorage, string command, string[] args)
        {
            string repositoryName = args[1];
            switch (command)
            {
                case "get":
                    // The bytes go to the raw standard output stream, so binary content passes
                    // through without text encoding.
                    byte[] bytes = fileStorage.Get(repositoryName, args[2]).RawBytes;
                    using (Stream output = Console.OpenStandardOutput())
                    {
                        output.Write(bytes, 0, bytes.Length);
                    }
                    break;
                case "create":
                    fileStorage.Create(new FileContent(File.ReadAllBytes(args[3])), repositoryName, args[2]);
                    break;
                case "delete":
                    // One path uses the single-path overload; two or more go as a list, so "delete
                    // r a b" calls Delete(r, [a, b]).
                    if (args.Length == 3)
                    {
                        fileStorage.Delete(repositoryName, args[2]);
                    }
                    else
                    {
                        fileStorage.Delete(repositoryName, args.Skip(2).ToList());
                    }
                    break;
                case "copy":
                    // args[2] is the source, and every argument from args[3] on is a destination.
                    if (args.Length == 4)
                    {
                        fileStorage.Copy(repositoryName, args[2], args[3]);
                    }
                    else
                    {
                        fileStorage.Copy(repositoryName, args[2], args.Skip(3).ToList());
                    }
                    break;
                case "rename":
                    fileStorage.Rename(repositoryName, args[2], args[3]);
                    break;
            }
        }
    }
}

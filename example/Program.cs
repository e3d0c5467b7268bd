using System;
using System.IO;
using System.Linq;
using BrariVan.Core.FileStorage;

namespace FileStorageExample
{
    /// <summary>
    /// Does one FileStorage operation per run, through the FileStorage that the configuration names.
    /// </summary>
    internal static class Program
    {
        private const string Usage =
            "usage: FileStorageExample get REPOSITORY PATH\n" +
            "       FileStorageExample create REPOSITORY PATH LOCALFILE\n" +
            "       FileStorageExample delete REPOSITORY PATH...\n" +
            "       FileStorageExample copy REPOSITORY SOURCE FOLDER...\n" +
            "       FileStorageExample rename REPOSITORY SOURCE NEWNAME";

        private static int Main(string[] args)
        {
            string command = args.Length > 0 ? args[0] : "";
            int minimum = command == "get" || command == "delete" ? 3 : 4;
            bool several = command == "delete" || command == "copy";
            if (!new[] { "get", "create", "delete", "copy", "rename" }.Contains(command) ||
                args.Length < minimum || (!several && args.Length > minimum))
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            try
            {
                using (FileStorage fileStorage = FileStorageFactory.GetInstance(null))
                {
                    Run(fileStorage, command, args);
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.GetType().Name + ": " + ex.Message);
                return 1;
            }
        }

        private static void Run(FileStorage fileStorage, string command, string[] args)
        {
            string repositoryName = args[1];
            switch (command)
            {
                case "get":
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

/*
 * Deletes build output and per-user or source-control files under a root folder, then prints
 * totals and waits for a key. Main sets the root from a single argument or the application's
 * startup path, copies the name tables into lists, and passes the root to CleanFolder. CleanFolder
 * walks the tree depth-first, deleting matching files and folders, recursing into the rest and
 * returning a CleanCount that each parent adds to its own. The static depth counter is shared by
 * every recursive call and sets how far each printed line is indented.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace CleanSweep
{
    /// <summary>
    /// Holds the tallies for one folder and everything below it. A new value starts with all four
    /// counts at zero.
    /// </summary>
    internal struct CleanCount
    {
        public int Files,
                    Folders,
                    FileFailures,
                    FolderFailures;

        public CleanCount(int files, int folders, int fileFailures, int folderFailures)
        {
            Files = files;
            Folders = folders;
            FileFailures = fileFailures;
            FolderFailures = folderFailures;
        }

        /// <summary>
        /// Adds the counts field by field so a parent can fold in a child's result. For example,
        /// (2,1,0,0) plus (3,0,1,0) gives (5,1,1,0).
        /// </summary>
        public static CleanCount operator +(CleanCount a, CleanCount b)
        {
            return new CleanCount(a.Files + b.Files, a.Folders + b.Folders, a.FileFailures + b.FileFailures, a.FolderFailures + b.FolderFailures);
        }
    }

    class Program
    {
        // Directories to delete
        private static string[] DELETE_FOLDERS = {
                                                "bin",
                                                "obj",
                                                "Debug",
                                                "Release",
                                                "TempPE",
                                                "ADS_CE_5.0 (ARMV4I)"
        };
        
        // Files to delete
        private static string[] DELETE_FILES = { };

        // Extensions to delete
        private static string[] DELETE_EXTENSIONS = {
                                                        ".suo",
                                                        ".user",
                                                        ".scc",
                                                        ".vssscc",
                                                        ".vspscc",
                                                        ".pdb",
                                                        ".ncb",
                                                        ".vco",
                                                        ".vcl",
                                                        ".vcb",
                                                        ".aps",
        };
        
        // Output formatting
        private static int depth = -1;
        /// <summary>
        /// The indent is charsperindent times depth, so the root at depth 0 prints with no indent
        /// and its children at depth 1 print with two spaces.
        /// </summary>
        private static char indentchar = ' ';
        private static int charsperindent = 2;

        // Data
        private static List<string> fileList;
        /// <summary>
        /// These lists are filled in Main and must be set before CleanFolder runs.
        /// </summary>
        private static List<string> folderList;
        private static List<string> extensionList;
        /// <summary>
        /// CleanFolder also uses this to trim the root prefix from each printed path.
        /// </summary>
        private static string root;

        // Program entry point
        static void Main(string[] args)
        {
            // Parse command line
            if (args.Length > 0)
                ParseCommandLine(args);
            else
                root = System.Windows.Forms.Application.StartupPath;
            
            // Matches use List.Contains with default string equality, which is case-sensitive, so
            // "BIN" or ".PDB" would not match.
            fileList = new List<string>(DELETE_FILES);
            folderList = new List<string>(DELETE_FOLDERS);
            extensionList = new List<string>(DELETE_EXTENSIONS);
            
            // Check if initial folder exists
            Console.WriteLine(string.Format("Cleaning folder: '{0}'...", root));

            if (!Directory.Exists(root))
                Console.WriteLine(string.Format("Target folder '{0}' not found", root));
            else
            {
                // Search specified folder for files and recurse
                CleanCount count = CleanFolder(root);
                
                // Display stats
                Console.WriteLine("Final stats\r\n-----------");
                Console.WriteLine("Deleted {0} files\r\nDeleted {1} folders\r\nFailed to delete {2} files\r\nFailed to delete {3} folders",
                                      count.Files, count.Folders, count.FileFailures, count.FolderFailures);
            }
                        
            Console.WriteLine("Press any key to exit...");
            // Waiting for a key keeps the console window open so the stats can be read.
            Console.ReadKey();
        }

        /// <summary>
        /// Only exactly one argument is taken as the root.
        /// </summary>
        private static void ParseCommandLine(string[] args)
        {
            // Check for valid number of commands
            if (args.Length == 1)
                root = args[0];
        }

        // Recurse through the directory structure for files/folders to delete 
        private static CleanCount CleanFolder(string folderPath)
        {
            // Depth starts at -1, so the first call, for the root, runs at depth 0.
            depth++;
            // Every path here starts with the root, which prints as "..".
            Console.WriteLine(string.Format("{0}{1}", new string(indentchar, charsperindent * depth), ".." + folderPath.Substring(root.Length)));

            CleanCount count = new CleanCount();

            // Process Files
            string[] files = Directory.GetFiles(folderPath);
            string fileName;

            // All files are handled before any subfolder, so the per-folder output lists deletions
            // first.
            foreach (string file in files)
            {
                fileName = Path.GetFileName(file);

                // Check if file is in list
                if (fileList.Contains(fileName))
                {
                    try
                    {
                        File.Delete(file);
                        count.Files++;
                        // The extra +1 pushes deleted entries one space past the indent, so they
                        // sit under their folder. At depth 1 that gives three spaces.
                        Console.WriteLine(string.Format("{0}[{1} deleted]", new string(indentchar, charsperindent * depth + 1), fileName));
                    }
                    catch { count.FileFailures++; }
                }
                // or has known extension
                else if (extensionList.Contains(Path.GetExtension(file)))
                {
                    // Path.GetExtension keeps the leading dot and takes only the last extension,
                    // so "App.csproj.user" yields ".user" and matches.
                    try
                    {
                        File.Delete(file);
                        count.Files++;
                        Console.WriteLine(string.Format("{0}[{1} deleted]", new string(indentchar, charsperindent * depth + 1), fileName));
                    }
                    catch { count.FileFailures++; }
                }
            }

            // Process Folders
            string[] folders = Directory.GetDirectories(folderPath);

            // A folder whose name is listed is removed whole without recursing. Any other folder
            // is recursed into and its counts are added here.
            foreach (string folder in folders)
            {
                fileName = Path.GetFileName(folder);

                // Check if folder is in list
                if (folderList.Contains(fileName))
                {
                    try
                    {
                        // The recursive delete removes all contents but counts as one folder,
                        // however many files were inside.
                        Directory.Delete(folder, true);
                        count.Folders++;
                        Console.WriteLine(string.Format("{0}[{1} deleted]", new string(indentchar, charsperindent * depth + 1), fileName));
                    }
                    catch { count.FolderFailures++; }
                }
                // Recurse into folder
                else
                    count += CleanFolder(folder);
                
                // Delete empty folders
                if (Directory.Exists(folder) && Directory.GetFiles(folder).Length == 0 && Directory.GetDirectories(folder).Length == 0)
                {
                    // This runs after the branch above, so a folder emptied by the recursive call,
                    // or one that was already empty, is also removed. The Directory.Exists check
                    // skips folders the first branch already deleted.
                    try
                    {
                        Directory.Delete(folder, true);
                        count.Folders++;
                        Console.WriteLine(string.Format("{0}[{1} deleted]", new string(indentchar, charsperindent * depth + 1), fileName));
                    }
                    catch { count.FolderFailures++; }
                }
            }

            // Restoring depth before returning keeps sibling folders at the same indentation.
            depth--;
            return count;
        }
    }
}

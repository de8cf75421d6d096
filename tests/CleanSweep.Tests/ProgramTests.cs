/*
 * Checks the CleanSweep program from outside by running its executable under Mono against
 * throwaway folder trees and asserting on its console output and on what is left on disk. xUnit
 * builds a fresh instance for each test, so every test gets its own temp folder from the
 * constructor, which Dispose then deletes recursively. Each test builds a tree with Make, starts
 * the program with Run, and checks the closing totals with AssertStats. The failure test relies on
 * the Linux chattr tool, so it needs a system where chattr is available.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace CleanSweep.Tests
{
    public class ProgramTests : IDisposable
    {
        private readonly string temp;

        public ProgramTests()
        {
            // A new GUID per instance keeps parallel or repeated tests from sharing files.
            temp = Path.Combine(Path.GetTempPath(), "CleanSweep.Tests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
        }

        public void Dispose()
        {
            Directory.Delete(temp, true);
        }

        // Makes each file with its folders under the temp folder; a name ending in '/' is a folder.
        private void Make(params string[] paths)
        {
            foreach (string path in paths)
            {
                string full = Path.Combine(temp, path);
                Directory.CreateDirectory(path.EndsWith("/") ? full : Path.GetDirectoryName(full));
                if (!path.EndsWith("/"))
                    File.WriteAllText(full, "x");
            }
        }

        // Starts the program under Mono in the temp folder and returns its lines with the '\r' trimmed.
        private string[] Run(string exe, params string[] args)
        {
            // Standard input is redirected only so it can be closed at once, leaving the program's
            // closing "Press any key" prompt nothing to wait on.
            ProcessStartInfo start = new ProcessStartInfo("mono") { WorkingDirectory = temp, RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(exe);
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            using (Process process = Process.Start(start))
            {
                process.StandardInput.Close();
                // Output is read to the end before waiting, so a full pipe cannot stall the child
                // while the test waits for it.
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(0, process.ExitCode);
                // Blank lines are dropped, so expected output never lists empty lines.
                return output.Split('\n').Select(line => line.TrimEnd('\r')).Where(line => line != "").ToArray();
            }
        }

        /// <summary>
        /// The program is expected to be copied next to the test assembly.
        /// </summary>
        private static readonly string Exe = Path.Combine(AppContext.BaseDirectory, "CleanSweep.exe");

        private static void AssertStats(string[] lines, int files, int folders, int fileFailures, int folderFailures)
        {
            string[] expected = {
                                    "Final stats",
                                    "-----------",
                                    string.Format("Deleted {0} files", files),
                                    string.Format("Deleted {0} folders", folders),
                                    string.Format("Failed to delete {0} files", fileFailures),
                                    string.Format("Failed to delete {0} folders", folderFailures),
                                    "Press any key to exit..."
            };
            // Only the last seven lines are compared; if the output is shorter, Skip gets a
            // negative count, skips nothing, and the lengths then differ.
            Assert.Equal(expected, lines.Skip(lines.Length - expected.Length));
        }

        [Fact]
        public void CleansNamedFolder()
        {
            // Expected totals: files x.pdb and App.csproj.user, folders bin, obj and empty; the
            // contents of deleted folders are not counted separately.
            Make("proj/bin/a.dll", "proj/x.pdb", "proj/src/Program.cs", "proj/src/App.csproj.user", "proj/src/obj/o", "proj/proj/keep.txt", "proj/empty/");

            string[] lines = Run(Exe, "proj");

            Assert.Equal("Cleaning folder: 'proj'...", lines[0]);
            Assert.Equal("..", lines[1]);
            // Only the leading root prints as "..", not the inner folder of the same name.
            Assert.Contains("  ../proj", lines);
            Assert.Contains("   [obj deleted]", lines);
            Assert.Contains(" [x.pdb deleted]", lines);
            AssertStats(lines, 2, 3, 0, 0);
            string[] left = Directory.GetFileSystemEntries(Path.Combine(temp, "proj"), "*", SearchOption.AllDirectories)
                                     .Select(path => Path.GetRelativePath(temp, path)).OrderBy(path => path, StringComparer.Ordinal).ToArray();
            Assert.Equal(new[] { "proj/proj", "proj/proj/keep.txt", "proj/src", "proj/src/Program.cs" }, left);
        }

        [Fact]
        public void CleansOwnFolderWithoutArgument()
        {
            Make("own/obj/o", "own/x.pdb", "own/keep.cs");
            // With no argument, the program is expected to clean its own folder, and the banner
            // shows that folder's full path.
            string exe = Path.Combine(temp, "own", "CleanSweep.exe");
            File.Copy(Exe, exe);

            string[] lines = Run(exe);

            Assert.Equal(string.Format("Cleaning folder: '{0}'...", Path.Combine(temp, "own")), lines[0]);
            // Only x.pdb and obj go; the copied executable and keep.cs must stay.
            AssertStats(lines, 1, 1, 0, 0);
            Assert.True(File.Exists(exe));
            Assert.True(File.Exists(Path.Combine(temp, "own", "keep.cs")));
        }

        [Fact]
        public void ReportsMissingFolder()
        {
            string[] lines = Run(Exe, "missing");

            Assert.Equal(new[] { "Cleaning folder: 'missing'...", "Target folder 'missing' not found", "Press any key to exit..." }, lines);
        }

        [Fact]
        public void CountsFailuresAndGoesOn()
        {
            Make("proj/locked.suo", "proj/bin/held", "proj/x.pdb", "proj/stuck/");
            string[] locked = { Path.Combine(temp, "proj/locked.suo"), Path.Combine(temp, "proj/bin/held"), Path.Combine(temp, "proj/stuck") };
            // An immutable file can't be deleted, and its parent bin can't be removed; the
            // immutable stuck folder can't be removed either, giving 1 file failure and 2 folder
            // failures.
            Chattr("+i", locked);
            try
            {
                string[] lines = Run(Exe, "proj");

                AssertStats(lines, 1, 0, 1, 2);
                Assert.False(File.Exists(Path.Combine(temp, "proj/x.pdb")));
                Assert.True(File.Exists(locked[0]));
            }
            finally
            {
                // Flags must be cleared here, before Dispose, or the recursive delete of the temp
                // folder would fail.
                Chattr("-i", locked);
            }
        }

        private static void Chattr(string flag, string[] paths)
        {
            using (Process process = Process.Start("chattr", new[] { flag }.Concat(paths)))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }
    }
}

/*
 * Calls MainApp's private static helpers by name through reflection and checks them on fixed
 * inputs. The inputs cover device error text, command-line parsing, maker links, size formatting,
 * process listing, the big-file scan, tool output and temp cleanup. Process tests run real
 * children through sh, and file tests build real files and symbolic links in fresh scratch folders
 * removed in finally blocks. CleanupTests joins the Environment collection because it sets TMPDIR.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Deckhand.Tests
{
    // The rules under the driver scan, vendor pages, startup and toolbox jobs.
    public class JobRulesTests
    {
        [Fact]
        public void CmErrorDesc_NamesAKnownCodeAndShowsAnUnlistedOne()
        {
            Assert.Equal("NO DRIVER (code 28)", Internals.Call<string>("CmErrorDesc", 28));
            Assert.Equal("problem (code 19)", Internals.Call<string>("CmErrorDesc", 19));
        }

        [Fact]
        public void ExtractExePath_FindsTheProgramInACommandLine()
        {
            Assert.Equal(@"C:\Program Files\App\app.exe", Internals.Call<string>("ExtractExePath", "\"C:\\Program Files\\App\\app.exe\" --tray"));
            // An unquoted path with spaces still comes back whole up to ".exe", so the split is
            // not simply at the first space. A line with no ".exe", like the rundll32 one, gives
            // its first word.
            Assert.Equal(@"C:\Program Files\App\app.exe", Internals.Call<string>("ExtractExePath", @"C:\Program Files\App\app.exe /min"));
            Assert.Equal("rundll32", Internals.Call<string>("ExtractExePath", "rundll32 shell32.dll,Control_RunDLL"));
            Assert.Null(Internals.Call<string>("ExtractExePath", "\"\" /x"));
            // Wrapped in an array because a bare null would bind as the whole params array instead
            // of as one null argument.
            Assert.Null(Internals.Call<string>("ExtractExePath", new object[] { null }));
        }

        [Fact]
        public void VendorSupportUrl_MatchesMakersButNotStrayLetters()
        {
            Assert.Equal("https://www.asus.com/support/", Internals.Call<string>("VendorSupportUrl", "ASUSTeK COMPUTER INC."));
            Assert.Equal("https://support.hp.com", Internals.Call<string>("VendorSupportUrl", "HP"));
            Assert.Equal("https://support.hp.com", Internals.Call<string>("VendorSupportUrl", "Hewlett-Packard"));
            // A maker name buried inside another word must not match: "Shpock" contains the
            // two-letter maker and still gives null.
            Assert.Null(Internals.Call<string>("VendorSupportUrl", "Shpock Systems"));
            Assert.Null(Internals.Call<string>("VendorSupportUrl", "Supermicro"));
        }

        [Fact]
        public void FmtSize_StepsFromKilobytesToGigabytes()
        {
            // FmtSize follows the current culture, so the test pins the invariant one to get "."
            // as the decimal point. 1610612736 is 1.5 × 1024³ and shows two decimals; 5242880 is 5
            // × 1024² and shows one; 3000 / 1024 ≈ 2.93 rounds to "3 KB" with none.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            Assert.Equal("1.50 GB", Internals.Call<string>("FmtSize", 1610612736L));
            Assert.Equal("5.0 MB", Internals.Call<string>("FmtSize", 5242880L));
            Assert.Equal("3 KB", Internals.Call<string>("FmtSize", 3000L));
        }

        [Fact]
        public void ExecuteTool_TopProcessesReportsProcessLines()
        {
            var log = new Lines();
            Internals.Call<object>("ExecuteTool", "procesy", log, new Lines());

            // The last line is the "Heavy use" summary. Each line before it must be a
            // right-aligned size, two spaces and a process name, 1 to 15 of them.
            var rows = log.Take(log.Count - 1).ToList();
            Assert.InRange(rows.Count, 1, 15);
            Assert.All(rows, l => Assert.Matches(@"^ +[\d.,]+ (KB|MB|GB)  \S", l));
            Assert.StartsWith("Heavy use", log.Last());
        }

        [Fact]
        public void ScanBigFiles_CollectsOnlyLargeFilesAndDoesNotFollowLinks()
        {
            string dir = Internals.NewScratchDir(), outside = Internals.NewScratchDir();
            try
            {
                Directory.CreateDirectory(Path.Combine(dir, "sub"));
                string big = Path.Combine(dir, "sub", "big.iso");
                // The 51 MB file must be found and the 49 MB file must not, so the size limit lies
                // between them. The 60 MB file is reachable only through the link and must not be
                // found either.
                using (var f = File.Create(big)) f.SetLength(51L * 1024 * 1024);
                using (var f = File.Create(Path.Combine(dir, "small.bin"))) f.SetLength(49L * 1024 * 1024);
                using (var f = File.Create(Path.Combine(outside, "linked.iso"))) f.SetLength(60L * 1024 * 1024);
                Directory.CreateSymbolicLink(Path.Combine(dir, "link"), outside);

                var found = new List<FileInfo>();
                Internals.Call<object>("ScanBigFiles", dir, found);

                Assert.Equal(big, Assert.Single(found).FullName);
            }
            finally
            {
                Directory.Delete(dir, true);
                Directory.Delete(outside, true);
            }
        }

        [Fact]
        public void ToolProc_DropsProgressBarsAndReportsTheExitCode()
        {
            var log = new Lines();
            Internals.Call<object>("ToolProc", "sh", "-c \"echo '[=====     ] 45.0%'; echo 'Scan finished.'; echo x; exit 3\"", log, null);

            // The progress-bar line and the one-letter "x" line are both absent; kept lines are
            // indented two spaces, and the exit code closes the log.
            Assert.Equal(new[] { "  Scan finished.", "  (exit code: 3)" }, log);
        }

        [Fact]
        public async Task RunProcessAndToolProc_FinishWhenTheChildWritesMuchToItsErrorStream()
        {
            // 200 KB of stderr is more than a pipe buffer holds, so an unread stderr stalls the child.
            const string args = "-c \"yes err | head -c 200000 >&2; echo done\"";
            var log = new Lines();
            int code = -1;
            string output = null;
            var run = Task.Run(() =>
            {
                output = Internals.Call<string>("RunProcess", "sh", args, null, code);
                Internals.Call<object>("ToolProc", "sh", args, log, null);
            });

            // If run has not finished within 30 seconds, WhenAny returns the delay and the
            // assertion fails instead of blocking the test run. The await that follows rethrows
            // any exception thrown inside the task.
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(30)))); // else the child stalled
            await run;
            Assert.Equal("done", output.Trim());
            Assert.Contains("  done", log);
            Assert.Contains("  err", log);
        }
    }

    [Collection("Environment")]
    public class CleanupTests
    {
        [Fact]
        public void CleanCategories_EmptiesTheUserTempFolderWithoutFollowingLinks()
        {
            string temp = Internals.NewScratchDir(), outside = Internals.NewScratchDir();
            try
            {
                File.WriteAllText(Path.Combine(temp, "setup.log"), new string('a', 3000));
                string ro = Path.Combine(temp, "locked.tmp");
                File.WriteAllText(ro, new string('b', 500));
                File.SetAttributes(ro, FileAttributes.ReadOnly);
                Directory.CreateDirectory(Path.Combine(temp, "unpacked"));
                File.WriteAllText(Path.Combine(temp, "unpacked", "part.cab"), new string('c', 7000));
                File.WriteAllText(Path.Combine(outside, "keep.txt"), "keep");
                Directory.CreateSymbolicLink(Path.Combine(temp, "link"), outside);

                long bytes = 0, count = 0;
                // Invoke copies by-reference results back into the array it was given, so the
                // measured byte count is read from args[1] afterwards; the 4-byte file behind the
                // link is not in it.
                var args = new object[] { temp, bytes, count };
                Internals.Call<object>("MeasureDir", args);
                Assert.Equal(10500L, (long)args[1]);

                long freed;
                using (new EnvScope().Set("TMPDIR", temp))
                    freed = Internals.Call<long>("CleanCategories", new List<string> { "temp_user" }, new Lines());

                // Cleaning frees exactly the 3000 + 500 + 7000 = 10500 bytes MeasureDir found,
                // read-only file included, and empties the temp folder while keeping the folder
                // itself.
                Assert.Equal((long)args[1], freed);
                Assert.True(Directory.Exists(temp));
                Assert.Empty(Directory.EnumerateFileSystemEntries(temp));
                Assert.True(File.Exists(Path.Combine(outside, "keep.txt")));
            }
            finally
            {
                Directory.Delete(temp, true);
                Directory.Delete(outside, true);
            }
        }
    }
}

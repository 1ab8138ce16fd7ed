/*
 * Measures and deletes temporary and cache files in fixed categories, and lists startup entries so
 * their enabled flag can be flipped. Each UI handler shows a busy state, runs the scan or change
 * on a background task, logs the outcome, and then rescans so the list matches the disk or
 * registry. Cleanup categories are identified by string keys. ScanCleanable and CleanCategories
 * each resolve the folders for a key on their own, so the two must stay in step. Startup state
 * comes from binary values under StartupApproved, where an even first byte, or no value at all,
 * counts as enabled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;

namespace Deckhand
{
    public partial class MainApp
    {
        // ====================================================================
        // CLEANUP ENGINE
        // ====================================================================
        private async Task RunCleanCalc()
        {
            Busy(true, "Calculating what can be safely cleaned...");
            try
            {
                // Measuring walks whole folder trees, so it runs off the UI thread and only the
                // finished list is applied here.
                var rows = await Task.Run(() => ScanCleanable());
                // preserve checkbox state across rescans
                var prev = _cleanRows.ToDictionary(r => r.Key, r => r.Checked);
                // A row found in the previous scan keeps the user's tick. New rows keep the
                // defaults set by ScanCleanable, which ticks every category except the Recycle
                // Bin.
                foreach (var r in rows) if (prev.ContainsKey(r.Key)) r.Checked = prev[r.Key];
                _cleanRows = rows;
                _lvClean.ItemsSource = _cleanRows;
                _tabHdr4.Text = "CLEANUP (" + FmtSize(rows.Sum(r => r.Bytes)) + ")";
                Log("Cleanable (all categories): " + FmtSize(rows.Sum(r => r.Bytes)) + ".");
            }
            catch (Exception ex) { Log("Calculation ERROR: " + ex.Message); }
            // Reached after both success and a logged exception, so the busy state is cleared
            // either way.
            Busy(false);
        }

        private async Task RunCleanRun()
        {
            // Only ticked rows are cleaned, and their keys are what CleanCategories matches on.
            var sel = _cleanRows.Where(r => r.Checked).ToList();
            if (sel.Count == 0)
            {
                MessageBox.Show("Select at least one category.", "DECKHAND", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            string list = string.Join("\n", sel.Select(r => "  • " + r.Name + "  (" + r.SizeStr + ")"));
            if (MessageBox.Show("Clean the following categories?\n\n" + list +
                "\n\nOnly temporary files and caches are removed. Files locked by running programs will be skipped.",
                "DECKHAND - confirm", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            Busy(true, "Cleaning...");
            try
            {
                // Progress is created on the UI thread, so status reports raised inside the
                // background task are posted back to that thread before SetStatus runs.
                var progress = new Progress<string>(SetStatus);
                long freed = await Task.Run(() => CleanCategories(sel.Select(r => r.Key).ToList(), progress));
                Log("Done. Space recovered: " + FmtSize(freed) + ".");
            }
            catch (Exception ex) { Log("Cleanup ERROR: " + ex.Message); }
            Busy(false);
            // Called after Busy(false) because RunCleanCalc sets its own busy state. The rescan
            // replaces the sizes shown with what is left after cleaning.
            await RunCleanCalc();
        }

        /// <summary>
        /// Uses binary units. For example, 1,500,000 bytes is below 0x40000000 (1 GB) but at least
        /// 0x100000, so it prints as 1.4 MB. Anything under 1 MB prints in whole KB, so 500 bytes
        /// shows as "0 KB".
        /// </summary>
        private static string FmtSize(long b)
        {
            if (b >= 0x40000000) return (b / 1073741824.0).ToString("N2") + " GB";
            if (b >= 0x100000) return (b / 1048576.0).ToString("N1") + " MB";
            return (b / 1024.0).ToString("N0") + " KB";
        }

        /// <summary>
        /// Lazy iterator, so each caller (scan and clean) re-reads the profile folders at the
        /// moment it enumerates. Only cache subfolders that currently exist are yielded.
        /// </summary>
        static IEnumerable<string> BrowserCacheDirs()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string[] chromiumRoots = {
                Path.Combine(local, @"Google\Chrome\User Data"),
                Path.Combine(local, @"Microsoft\Edge\User Data")
            };
            foreach (var root in chromiumRoots)
            {
                if (!Directory.Exists(root)) continue;
                // The Default profile is always tried, and extra profiles match the "Profile *"
                // folder pattern. If listing fails, only Default is checked.
                var profiles = new List<string> { Path.Combine(root, "Default") };
                try { profiles.AddRange(Directory.GetDirectories(root, "Profile *")); } catch { }
                foreach (var prof in profiles)
                    foreach (var sub in new[] { "Cache", "Code Cache", "GPUCache" })
                    {
                        var p = Path.Combine(prof, sub);
                        if (Directory.Exists(p)) yield return p;
                    }
            }
            string ff = Path.Combine(local, @"Mozilla\Firefox\Profiles");
            if (Directory.Exists(ff))
            {
                string[] profs;
                // An unreadable profiles folder yields nothing for this browser rather than
                // aborting the whole enumeration.
                try { profs = Directory.GetDirectories(ff); } catch { profs = new string[0]; }
                foreach (var prof in profs)
                {
                    string c = Path.Combine(prof, "cache2");
                    if (Directory.Exists(c)) yield return c;
                }
            }
        }

        /// <summary>
        /// Reports true when the attributes cannot be read. Callers then treat the path as a link
        /// and do not descend into it.
        /// </summary>
        static bool IsReparsePoint(string path)
        {
            try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
            catch { return true; }
        }

        /// <summary>
        /// Adds into the caller's running totals, so errors part way through leave partial sums
        /// instead of failing the category.
        /// </summary>
        static void MeasureDir(string dir, ref long bytes, ref long count)
        {
            try
            {
                foreach (string f in Directory.EnumerateFiles(dir))
                {
                    try { bytes += new FileInfo(f).Length; count++; } catch { }
                }
                foreach (string sub in Directory.EnumerateDirectories(dir))
                {
                    // Skipping links keeps the walk inside the real tree and avoids loops through
                    // junctions.
                    if (IsReparsePoint(sub)) continue;
                    MeasureDir(sub, ref bytes, ref count);
                }
            }
            catch { }
        }

        static List<CleanRow> ScanCleanable()
        {
            var rows = new List<CleanRow>();
            // Measures every existing folder for one category and appends a ticked row. A category
            // whose folders are all missing still appears with 0 bytes.
            Action<string, string, string, string[]> add = (key, name, desc, dirs) =>
            {
                long b = 0, c = 0;
                foreach (var d in dirs) if (Directory.Exists(d)) MeasureDir(d, ref b, ref c);
                rows.Add(new CleanRow { Checked = true, Key = key, Name = name, Desc = desc,
                    Bytes = b, SizeStr = FmtSize(b), Count = c.ToString("N0") });
            };

            add("temp_user", "User temporary files", @"%TEMP% - leftovers from installers and programs",
                new[] { Path.GetTempPath() });
            add("temp_win", "System temporary files", @"C:\Windows\Temp",
                new[] { Environment.GetEnvironmentVariable("SystemRoot") + @"\Temp" });

            // cbSize has to be filled before the call. A null root queries the bins on all drives.
            var rb = new SHQUERYRBINFO { cbSize = Marshal.SizeOf(typeof(SHQUERYRBINFO)) };
            long rbBytes = 0, rbCount = 0;
            // A return of 0 means success. On failure the row still appears, showing zero size and
            // count.
            if (SHQueryRecycleBin(null, ref rb) == 0) { rbBytes = rb.i64Size; rbCount = rb.i64NumItems; }
            // Added unticked because emptying the bin cannot be undone.
            rows.Add(new CleanRow { Checked = false, Key = "kosz", Name = "Recycle Bin",
                Desc = "Emptying the bin - deleted files are gone for good",
                Bytes = rbBytes, SizeStr = FmtSize(rbBytes), Count = rbCount.ToString("N0") });

            add("wu", "Downloaded Windows Update packages",
                @"Already-installed update packages - Windows re-downloads them if needed",
                new[] { Environment.GetEnvironmentVariable("SystemRoot") + @"\SoftwareDistribution\Download" });

            string thumbDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\Windows\Explorer");
            long tb = 0, tc = 0;
            try
            {
                // Only top-level thumbcache database files are counted, matching what the
                // thumbnail cleanup deletes.
                foreach (var f in Directory.EnumerateFiles(thumbDir, "thumbcache_*.db"))
                    try { tb += new FileInfo(f).Length; tc++; } catch { }
            }
            catch { }
            rows.Add(new CleanRow { Checked = true, Key = "thumbs", Name = "Explorer thumbnails",
                Desc = "Thumbnail cache - rebuilds itself", Bytes = tb, SizeStr = FmtSize(tb), Count = tc.ToString("N0") });

            add("browsers", "Browser caches", "Chrome / Edge / Firefox - cache only; passwords, history and bookmarks are NOT touched",
                BrowserCacheDirs().ToArray());

            return rows;
        }

        static long CleanDirContents(string dir, IProgress<string> status)
        {
            // Links are refused at the root as well, so a junctioned temp or cache folder is never
            // emptied through the link.
            if (!Directory.Exists(dir) || IsReparsePoint(dir)) return 0;
            // deleteSelf is false here so the category folder itself stays in place and only its
            // contents go.
            return CleanDirTree(dir, false);
        }

        static long CleanDirTree(string dir, bool deleteSelf)
        {
            long freed = 0;
            try
            {
                foreach (string f in Directory.EnumerateFiles(dir))
                {
                    try
                    {
                        long size = new FileInfo(f).Length;
                        // Clearing attributes lets read-only or hidden files be deleted. Only
                        // files that were actually deleted add to the total.
                        File.SetAttributes(f, FileAttributes.Normal);
                        File.Delete(f);
                        freed += size;
                    }
                    catch { } // locked by a running program -> skip
                }
                foreach (string sub in Directory.GetDirectories(dir))
                {
                    // A linked subfolder is never recursed into. Only a non-recursive delete of
                    // the entry itself is tried.
                    if (IsReparsePoint(sub)) { try { Directory.Delete(sub, false); } catch { } continue; }
                    freed += CleanDirTree(sub, true);
                }
                // Runs after files and subfolders are processed. It fails quietly if a locked file
                // is still inside, leaving the folder.
                if (deleteSelf) { try { Directory.Delete(dir, false); } catch { } }
            }
            catch { }
            return freed;
        }

        /// <summary>
        /// Each key is checked independently, so duplicate keys do no extra work and unknown keys
        /// are ignored. The result is the sum of bytes actually deleted per category.
        /// </summary>
        static long CleanCategories(List<string> keys, IProgress<string> status)
        {
            long freed = 0;
            string sysroot = Environment.GetEnvironmentVariable("SystemRoot");
            if (keys.Contains("temp_user")) { status.Report("Cleaning user temporary files..."); freed += CleanDirContents(Path.GetTempPath(), status); }
            if (keys.Contains("temp_win")) { status.Report("Cleaning system temporary files..."); freed += CleanDirContents(sysroot + @"\Temp", status); }
            if (keys.Contains("wu")) { status.Report("Cleaning downloaded Windows Update packages..."); freed += CleanDirContents(sysroot + @"\SoftwareDistribution\Download", status); }
            if (keys.Contains("thumbs"))
            {
                status.Report("Cleaning thumbnails...");
                string td = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\Windows\Explorer");
                try { foreach (var f in Directory.EnumerateFiles(td, "thumbcache_*.db")) { try { long s = new FileInfo(f).Length; File.Delete(f); freed += s; } catch { } } }
                catch { }
            }
            if (keys.Contains("browsers")) { status.Report("Cleaning browser caches..."); foreach (var d in BrowserCacheDirs()) freed += CleanDirContents(d, status); }
            if (keys.Contains("kosz"))
            {
                status.Report("Emptying the Recycle Bin...");
                var rb = new SHQUERYRBINFO { cbSize = Marshal.SizeOf(typeof(SHQUERYRBINFO)) };
                // The bin's size is read before emptying, because there is nothing left to measure
                // afterwards.
                if (SHQueryRecycleBin(null, ref rb) == 0) freed += rb.i64Size;
                SHEmptyRecycleBin(IntPtr.Zero, null, 0x0001u | 0x0002u | 0x0004u); // no confirmation / no UI / no sound
            }
            return freed;
        }

        // ====================================================================
        // STARTUP ENGINE
        // The enabled/disabled flag is the first byte of a 12-byte value
        // under StartupApproved (03 = disabled, 02 = enabled) - the same
        // mechanism Task Manager uses, and fully reversible.
        // ====================================================================
        private async Task RunStartScan()
        {
            Busy(true, "Collecting startup entries...");
            try
            {
                // The collection runs on a worker thread, and the result replaces the list
                // wholesale. Unlike cleanup, no selection state is carried over.
                var rows = await Task.Run(() => ScanStartup());
                _startRows = rows;
                _lvStart.ItemsSource = _startRows;
                _tabHdr5.Text = "STARTUP (" + rows.Count + ")";
                Log("Startup: " + rows.Count + " entries (registry, folders, scheduled tasks; built-in Microsoft tasks excluded).");
            }
            catch (Exception ex) { Log("Startup ERROR: " + ex.Message); }
            Busy(false);
        }

        private async Task ToggleSelectedStart()
        {
            var r = _lvStart.SelectedItem as StartRow;
            if (r == null) { MessageBox.Show("Select an entry on the list.", "DECKHAND", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            // The new state is the inverse of what the last scan showed for the row.
            bool target = !r.Enabled;
            Busy(true, (target ? "Enabling: " : "Disabling: ") + r.Name + "...");
            try
            {
                await Task.Run(() => SetStartupEnabled(r, target));
                Log((target ? "Enabled: " : "Disabled: ") + r.Name + " (reversible - the same mechanism Task Manager uses).");
            }
            catch (Exception ex) { Log("Toggle ERROR: " + ex.Message); }
            Busy(false);
            // Rescan so the row reflects the value now stored in the registry.
            await RunStartScan();
        }

        private void OpenSelectedStart()
        {
            var r = _lvStart.SelectedItem as StartRow;
            if (r == null) return;
            try
            {
                // Folder entries hold a real file path in RawPath. Registry entries hold a command
                // line, which has to be parsed down to its executable.
                string target = r.Kind.StartsWith("folder") ? r.RawPath : ExtractExePath(r.Command);
                // Quotes are stripped and variables such as %ProgramFiles% are expanded before any
                // existence check.
                if (target != null) target = Environment.ExpandEnvironmentVariables(target.Replace("\"", "").Trim());
                // Selects the file in Explorer when it exists, otherwise opens its parent folder
                // if that exists, otherwise only logs.
                if (!string.IsNullOrEmpty(target) && File.Exists(target))
                    Process.Start("explorer.exe", "/select,\"" + target + "\"");
                else if (!string.IsNullOrEmpty(target) && Directory.Exists(Path.GetDirectoryName(target) ?? ""))
                    Process.Start("explorer.exe", "\"" + Path.GetDirectoryName(target) + "\"");
                else Log("Could not resolve the file location for: " + r.Name);
            }
            catch (Exception ex) { Log("Open ERROR: " + ex.Message); }
        }

        /// <summary>
        /// For a quoted command such as "C:\Apps\a.exe" -min, it returns C:\Apps\a.exe. An unquoted
        /// C:\Apps\a.exe /s is cut just after ".exe". A command without ".exe" returns its first
        /// space-separated word. An empty pair of quotes returns null.
        /// </summary>
        static string ExtractExePath(string command)
        {
            if (string.IsNullOrEmpty(command)) return null;
            command = command.Trim();
            if (command.StartsWith("\""))
            {
                int end = command.IndexOf('"', 1);
                return end > 1 ? command.Substring(1, end - 1) : null;
            }
            int p = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            // p > 0 rather than p >= 0, so a command starting with ".exe" falls through to the
            // first-word split.
            return p > 0 ? command.Substring(0, p + 4) : command.Split(' ')[0];
        }

        const string ApprovedBase = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

        static bool ReadApproved(RegistryKey hive, string subkey, string valueName)
        {
            using (RegistryKey k = hive.OpenSubKey(ApprovedBase + subkey))
            {
                byte[] d = k != null ? k.GetValue(valueName) as byte[] : null;
                // A missing key, a missing value or an empty value all read as enabled. Otherwise
                // the parity of the first byte decides, so 02 means enabled and 03 means disabled.
                return d == null || d.Length == 0 || (d[0] % 2 == 0);
            }
        }

        static void WriteApproved(RegistryKey hive, string subkey, string valueName, bool enabled)
        {
            // CreateSubKey opens the key, or makes it when it does not exist yet, so the first
            // toggle of an entry also works.
            using (RegistryKey k = hive.CreateSubKey(ApprovedBase + subkey))
            {
                byte[] d = new byte[12];
                d[0] = (byte)(enabled ? 0x02 : 0x03);
                // Disabling stores the current time as a FILETIME in bytes 4 to 11. Enabling
                // leaves those bytes zero.
                if (!enabled) Array.Copy(BitConverter.GetBytes(DateTime.Now.ToFileTime()), 0, d, 4, 8);
                k.SetValue(valueName, d, RegistryValueKind.Binary);
            }
        }

        static void CollectRunKey(RegistryKey hive, string runPath, string approvedSub, string kind, string label, List<StartRow> rows)
        {
            using (RegistryKey k = hive.OpenSubKey(runPath))
            {
                if (k == null) return;
                foreach (string n in k.GetValueNames())
                {
                    // The unnamed default value is skipped, since it has no name to look up in
                    // StartupApproved.
                    if (string.IsNullOrEmpty(n)) continue;
                    bool en = ReadApproved(hive, approvedSub, n);
                    // RawPath holds the value name, the same name the approved flag was read
                    // under.
                    rows.Add(new StartRow { Name = n, Command = Convert.ToString(k.GetValue(n)), Source = label,
                        Kind = kind, RawPath = n, Enabled = en, State = en ? "ENABLED" : "DISABLED",
                        StateColor = en ? "#2B8A3E" : "#C92A2A" });
                }
            }
        }

        static void CollectStartupFolder(string dir, RegistryKey hive, string kind, string label, List<StartRow> rows)
        {
            if (!Directory.Exists(dir)) return;
            foreach (string f in Directory.GetFiles(dir))
            {
                string fn = Path.GetFileName(f);
                // The folder's desktop.ini settings file is not a startup item.
                if (fn.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                // The flag is looked up by file name with its extension, while the row shows the
                // name without it.
                bool en = ReadApproved(hive, "StartupFolder", fn);
                rows.Add(new StartRow { Name = Path.GetFileNameWithoutExtension(f), Command = f, Source = label,
                    Kind = kind, RawPath = f, Enabled = en, State = en ? "ENABLED" : "DISABLED",
                    StateColor = en ? "#2B8A3E" : "#C92A2A" });
            }
        }
    }
}

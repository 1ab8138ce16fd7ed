/*
 * Runs the diagnostic and repair tools picked by a string key, finds the local hardware's vendor
 * support pages, and checks and applies application updates through winget. ExecuteTool switches
 * on the key and reports results through two progress sinks: one for log lines and one for a
 * status line. ShowVendorPages runs DetectVendorLinks off the UI thread and builds a dialog from
 * the rows it returns. SearchAppUpdates feeds the raw winget text into ParseWingetUpgrades, which
 * builds rows from fixed column offsets, and UpgradeApp streams one package's upgrade through
 * RunProcess. The PackApps and Tools tables hold static data, and every key in Tools has a
 * matching case in ExecuteTool.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading.Tasks;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Management;

namespace Deckhand
{
    public partial class MainApp
    {
        // ---- toolbox handlers ----
        // Every tool here is read-only or purely repairs the system - nothing is deleted.

        static void ExecuteTool(string key, IProgress<string> log, IProgress<string> status)
        {
            // Resolved once per call, but only the battery and system report cases use it, as the
            // folder where their output files are written.
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            switch (key)
            {
                case "dyski":
                    // HealthStatus per physical disk + S.M.A.R.T. reliability counters
                    ToolProc("powershell.exe", "-NoProfile -Command \"Get-PhysicalDisk | Select-Object FriendlyName, MediaType, BusType, HealthStatus, @{n='SizeGB';e={[math]::Round($_.Size/1GB)}} | Format-Table -AutoSize | Out-String -Width 200; try { Get-PhysicalDisk | Get-StorageReliabilityCounter -ErrorAction Stop | Select-Object DeviceId, Temperature, Wear, ReadErrorsTotal, WriteErrorsTotal | Format-Table -AutoSize | Out-String -Width 200 } catch { 'Reliability counters unavailable on this system.' }\"", log);
                    log.Report("HealthStatus other than Healthy, or growing read/write errors = back up your data and plan a replacement.");
                    break;

                // DISM must come first: it repairs the component store, and SFC takes its
                // replacement copies of system files from that store.
                case "naprawa":
                    status.Report("DISM is repairing the component store (this can take a while)...");
                    ToolProc("DISM.exe", "/Online /Cleanup-Image /RestoreHealth", log);
                    status.Report("SFC is verifying system files...");
                    // sfc writes its output as UTF-16
                    ToolProc("sfc.exe", "/scannow", log, Encoding.Unicode);
                    log.Report("Repair finished - details above. If SFC fixed files, a restart is a good idea.");
                    break;

                case "siec":
                    ToolProc("ipconfig.exe", "/flushdns", log);
                    // The Winsock reset runs after the DNS flush, and the closing message says the
                    // change only fully applies after a restart.
                    ToolProc("netsh.exe", "winsock reset", log);
                    log.Report("Network reset done. Changes fully apply after a restart.");
                    break;

                // Each target gets four echo requests with a 3000 ms timeout each, so a target
                // that never answers can take about 12 seconds.
                case "ping":
                    string[] targets = { "1.1.1.1", "8.8.8.8", "microsoft.com" };
                    foreach (var t in targets)
                    {
                        // A new Ping is created and disposed for each target, so no state carries
                        // over from one target to the next.
                        var ping = new Ping();
                        var times = new List<long>();
                        int lost = 0;
                        for (int i = 0; i < 4; i++)
                        {
                            try
                            {
                                // A non-success reply and a thrown exception (such as a name that
                                // fails to resolve) both count as a lost packet, so lost plus the
                                // number of times always equals 4.
                                var r = ping.Send(t, 3000);
                                if (r.Status == IPStatus.Success) times.Add(r.RoundtripTime);
                                else lost++;
                            }
                            catch { lost++; }
                        }
                        ping.Dispose();
                        // Worked example: replies of 12, 15 and 14 ms plus one timeout give an
                        // average of 13.67, which rounds to 14, then min 12, max 15 and loss 1/4.
                        // With no replies at all, the else branch avoids calling Average on an
                        // empty list, which would throw.
                        if (times.Count > 0) log.Report("  " + t + ": avg " + Math.Round(times.Average()) + " ms (min " + times.Min() + ", max " + times.Max() + "), loss " + lost + "/4");
                        else log.Report("  " + t + ": no reply (loss 4/4)");
                    }
                    log.Report("Below ~30 ms = very good; packet loss on a healthy connection should be 0.");
                    break;

                case "bateria":
                    // A fixed file name on the Desktop, so each run writes to the same path.
                    string brep = Path.Combine(desktop, "battery-report.html");
                    ToolProc("powercfg.exe", "/batteryreport /output \"" + brep + "\"", log);
                    // The existence of the file is the only success test. Per the message in the
                    // else branch, powercfg produces no report on a machine without a battery.
                    if (File.Exists(brep))
                    {
                        log.Report("Report saved: " + brep);
                        // UseShellExecute opens the HTML file with whatever program is associated
                        // with .html.
                        Process.Start(new ProcessStartInfo(brep) { UseShellExecute = true });
                    }
                    else log.Report("No report - this machine probably has no battery (this tool is for laptops).");
                    break;

                case "raport":
                    string srep = Path.Combine(desktop, "system-report.txt");
                    // stdout is redirected so systeminfo's text can be written straight to the
                    // report file without a console window.
                    var psi = new ProcessStartInfo("systeminfo.exe") { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
                    // ReadToEnd comes before WaitForExit, so the child can never block on a full
                    // stdout pipe while the parent waits for it to exit. WriteAllText replaces any
                    // earlier report at the same path.
                    using (Process proc = Process.Start(psi)) { File.WriteAllText(srep, proc.StandardOutput.ReadToEnd()); proc.WaitForExit(); }
                    log.Report("Report saved: " + srep);
                    Process.Start(new ProcessStartInfo(srep) { UseShellExecute = true });
                    break;

                case "pliki":
                    status.Report("Scanning your profile (this can take a moment)...");
                    var big = new List<FileInfo>();
                    // The scan is recursive from the profile root and collects only files above
                    // the size threshold that ScanBigFiles applies. This list is then sorted and
                    // cut to 20 entries.
                    ScanBigFiles(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), big);
                    // Only the 20 largest are printed, even when the scan collected more.
                    foreach (var f in big.OrderByDescending(f => f.Length).Take(20))
                        log.Report("  " + FmtSize(f.Length).PadLeft(10) + "  " + f.FullName);
                    log.Report("This is a preview only - DECKHAND deletes nothing here. Remove what you do not need manually.");
                    break;

                case "explorer":
                    // The forced kill ends every explorer.exe instance. Starting it again through
                    // the shell brings back the desktop and taskbar.
                    ToolProc("taskkill.exe", "/f /im explorer.exe", log);
                    Process.Start(new ProcessStartInfo("explorer.exe") { UseShellExecute = true });
                    log.Report("Explorer restarted.");
                    break;

                // Reading WorkingSet64 can throw for processes that have exited or that deny
                // access, so those are mapped to null and filtered out. Example: three processes
                // with one name using 200, 150 and 50 MB become a single 400 MB row marked
                // "(processes: 3)".
                case "procesy":
                    // working set per process, grouped by name - what actually eats RAM
                    var procs = Process.GetProcesses()
                        .Select(p => { try { return new { Name = p.ProcessName, Ram = p.WorkingSet64 }; } catch { return null; } })
                        .Where(x => x != null)
                        .GroupBy(x => x.Name)
                        .Select(g => new { Name = g.Key, Ram = g.Sum(x => x.Ram), Count = g.Count() })
                        .OrderByDescending(x => x.Ram)
                        .Take(15);
                    // Sizes are padded to 10 characters so the names line up in one column.
                    foreach (var p in procs)
                        log.Report("  " + FmtSize(p.Ram).PadLeft(10) + "  " + p.Name + (p.Count > 1 ? " (processes: " + p.Count + ")" : ""));
                    log.Report("Heavy use by a browser or a game is normal - unknown names at the top are the suspicious ones.");
                    break;

                // Level 1 and 2 are critical and error entries from the last day, capped at 12.
                // With ErrorAction Stop, a query that throws (including one that matches nothing)
                // prints the catch text instead of a table.
                case "bledy":
                    // recent critical/error entries from the System log
                    ToolProc("powershell.exe", "-NoProfile -Command \"try { Get-WinEvent -FilterHashtable @{LogName='System'; Level=1,2; StartTime=(Get-Date).AddDays(-1)} -MaxEvents 12 -ErrorAction Stop | Select-Object TimeCreated, ProviderName, Id | Format-Table -AutoSize | Out-String -Width 200 } catch { 'No critical errors in the last 24 hours - a good sign.' }\"", log);
                    log.Report("A repeating ProviderName points to the culprit - e.g. disk = a drive, DriverFrameworks = a driver.");
                    break;

                case "foldery":
                    // sizes of the direct subfolders of the profile
                    status.Report("Measuring profile folders (this can take a moment)...");
                    string prof = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    var dirs = new List<Tuple<string, long>>();
                    // A single try wraps the whole loop. If listing the profile, or measuring one
                    // folder, throws, the loop stops there, and the folders already measured are
                    // still reported below.
                    try
                    {
                        foreach (var d in Directory.GetDirectories(prof))
                        {
                            // Reparse points are skipped so that linked folders are not measured
                            // or followed.
                            if (IsReparsePoint(d)) continue;
                            long bytes = 0; long cnt = 0;
                            // MeasureDir adds into the two ref counters, and only the byte total
                            // is kept for ranking.
                            MeasureDir(d, ref bytes, ref cnt);
                            dirs.Add(Tuple.Create(d, bytes));
                        }
                    }
                    catch { }
                    // The 12 largest direct subfolders, sorted by total bytes, largest first.
                    foreach (var d in dirs.OrderByDescending(x => x.Item2).Take(12))
                        log.Report("  " + FmtSize(d.Item2).PadLeft(10) + "  " + d.Item1);
                    log.Report("This is a measurement only - DECKHAND deletes nothing here.");
                    break;
            }
        }

        /// <summary>
        /// Recursively appends to top every file over 50 MiB (52,428,800 bytes) under dir,
        /// depth-first. The list is shared across all the recursive calls and is never sorted or
        /// trimmed here.
        /// </summary>
        static void ScanBigFiles(string dir, List<FileInfo> top)
        {
            try
            {
                // EnumerateFiles is lazy, so an access error can come up partway through. The
                // outer catch then abandons the rest of this folder, including its subfolders.
                foreach (var path in Directory.EnumerateFiles(dir))
                {
                    try
                    {
                        var f = new FileInfo(path);
                        // The inner catch only skips the one file whose FileInfo or Length fails,
                        // and the scan of the folder goes on.
                        if (f.Length > 50L * 1024 * 1024) top.Add(f);
                    }
                    catch { } // AV / no access - skip silently
                }
                foreach (var sd in Directory.EnumerateDirectories(dir))
                {
                    // Skipping reparse points keeps the recursion from following links into other
                    // trees, or looping back into a folder it is already inside.
                    if (IsReparsePoint(sd)) continue;
                    ScanBigFiles(sd, top);
                }
            }
            catch { }
        }

        // ---- out-of-date drivers: official vendor pages, detected hardware ----
        // The hardware is detected via local WMI and the vendor's official
        // driver/support page is opened in the browser; nothing is downloaded.

        async Task ShowVendorPages()
        {
            // Busy(true) is set before the await and cleared right after it, on both the success
            // and the error path, so the indicator is never left on.
            Busy(true, "Detecting hardware...");
            List<Tuple<string, string, string>> links = null;
            // WMI queries can be slow, so detection runs on the thread pool. An exception leaves
            // links null, which the check below treats the same as an empty result.
            try { links = await Task.Run(() => DetectVendorLinks()); }
            catch (Exception ex) { Log("Hardware detection ERROR: " + ex.Message); }
            Busy(false);

            // The dialog is only built when at least one vendor page was matched.
            if (links == null || links.Count == 0)
            {
                Log("Could not match any hardware vendors.");
                return;
            }

            // The text colours and sizes are set inline, while the window itself takes the owner's
            // resources further down.
            var sp = new StackPanel { Margin = new Thickness(22) };
            sp.Children.Add(new TextBlock
            {
                Text = "The freshest GPU and chipset drivers always live at the vendor - often newer than the Microsoft Update catalog. "
                    + "These are the official pages for your detected hardware. DECKHAND downloads nothing from them - it opens them in your browser.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)new BrushConverter().ConvertFromString("#6E695F"),
                FontSize = 12.5,
                Margin = new Thickness(0, 0, 0, 16)
            });
            // Each tuple becomes one row: a label, a detail line and a button that opens its URL.
            foreach (var t in links)
            {
                var row = new DockPanel { Margin = new Thickness(0, 5, 0, 5) };
                var btn = new Button { Content = "OPEN", Padding = new Thickness(14, 6, 14, 6), FontSize = 11 };
                // The URL is copied into a local inside the loop, so each button's handler keeps
                // the link from its own row.
                string url = t.Item3;
                // A failure to launch the browser is swallowed, so clicking the button never
                // raises an error into the dialog.
                btn.Click += (s, e) => { try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { } };
                // The button is docked right and added before the text stack, so the stack, as the
                // last child, fills the space that is left.
                DockPanel.SetDock(btn, Dock.Right);
                row.Children.Add(btn);
                var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                stack.Children.Add(new TextBlock { Text = t.Item1, FontWeight = FontWeights.SemiBold, Foreground = (Brush)new BrushConverter().ConvertFromString("#201E1A"), FontSize = 13 });
                stack.Children.Add(new TextBlock { Text = t.Item2, Foreground = (Brush)new BrushConverter().ConvertFromString("#9B958A"), FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis });
                row.Children.Add(stack);
                sp.Children.Add(row);
            }

            // Reusing the owner's resource dictionary gives the dialog the same styles as the main
            // window, and Owner with CenterOwner places it over that window.
            var win = new Window
            {
                Title = "DECKHAND - official vendor pages",
                Owner = Window,
                Width = 660,
                SizeToContent = SizeToContent.Height,
                Background = (Brush)new BrushConverter().ConvertFromString("#F6F5F1"),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Content = sp,
                Resources = Window.Resources
            };
            // ShowDialog is modal, so this method's task does not finish until the user closes the
            // dialog.
            win.ShowDialog();
        }

        // ---- hardware detection: local WMI only, no network, no admin ----

        static List<Tuple<string, string, string>> DetectVendorLinks()
        {
            // Every query below sits in its own try, so if one WMI class fails, the other sources
            // are still checked.
            var links = new List<Tuple<string, string, string>>(); // label, detail, url
            Action<string, string, string> add = (label, detail, url) =>
            {
                // The URL is the key for removing duplicates: the first row added for a URL keeps
                // its label, and later matches for the same page are dropped. Because graphics
                // cards are queried first, a vendor that makes both the GPU and the CPU shows only
                // the graphics row, and the same rule drops a "Computer:" row when the board
                // maker's row already has that page.
                if (!links.Any(x => x.Item3 == url)) links.Add(Tuple.Create(label, detail, url));
            };

            // GPU drivers - always live at the manufacturer, newer than Windows Update
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController"))
                {
                    foreach (ManagementObject o in s.Get())
                    {
                        string name = o["Name"] as string ?? "";
                        // The if/else chain stops at the first vendor substring found in the
                        // adapter name, and adapters that match none of them add nothing.
                        if (name.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0)
                            add("NVIDIA graphics card", name, "https://www.nvidia.com/en-us/drivers/");
                        else if (name.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Radeon", StringComparison.OrdinalIgnoreCase) >= 0)
                            add("AMD graphics card", name, "https://www.amd.com/en/support");
                        else if (name.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0)
                            add("Intel graphics", name, "https://www.intel.com/content/www/us/en/support/detect.html");
                    }
                }
            }
            catch { }

            // CPU/chipset - manufacturer chipset team's detect page
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT Name, Manufacturer FROM Win32_Processor"))
                {
                    foreach (ManagementObject o in s.Get())
                    {
                        string mfr = o["Manufacturer"] as string ?? "";
                        string cpu = o["Name"] as string ?? "";
                        // The branch is chosen by the Manufacturer property, not the marketing
                        // name, and the trimmed CPU name is only shown as the detail line.
                        if (mfr.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0)
                            add("Intel CPU and chipset", cpu.Trim(), "https://www.intel.com/content/www/us/en/support/detect.html");
                        else if (mfr.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0)
                            add("AMD CPU and chipset", cpu.Trim(), "https://www.amd.com/en/support");
                    }
                }
            }
            catch { }

            // Motherboard / computer vendor support page
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT Manufacturer, Product FROM Win32_BaseBoard"))
                {
                    foreach (ManagementObject o in s.Get())
                    {
                        string mfr = o["Manufacturer"] as string ?? "";
                        string board = o["Product"] as string ?? "";
                        // VendorSupportUrl returns null for makers it does not list, and those
                        // boards are left out rather than given a guessed link.
                        string u = VendorSupportUrl(mfr);
                        if (u != null) add("Motherboard: " + mfr.Trim(), board, u);
                    }
                }
            }
            catch { }
            // The system maker is checked as well as the board maker, since on prebuilt machines
            // the two can differ.
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT Manufacturer, Model FROM Win32_ComputerSystem"))
                {
                    foreach (ManagementObject o in s.Get())
                    {
                        string mfr = o["Manufacturer"] as string ?? "";
                        string model = o["Model"] as string ?? "";
                        string u = VendorSupportUrl(mfr);
                        if (u != null) add("Computer: " + mfr.Trim(), model, u);
                    }
                }
            }
            catch { }

            return links;
        }

        /// <summary>
        /// Matches a lowercased manufacturer string against a fixed list in order, and returns the
        /// first hit's support page, or null.
        /// </summary>
        static string VendorSupportUrl(string manufacturer)
        {
            // A null manufacturer becomes an empty string, which matches nothing and returns null.
            string m = (manufacturer ?? "").ToLowerInvariant();
            if (m.Contains("asus"))                        return "https://www.asus.com/support/";
            if (m.Contains("msi") || m.Contains("micro-star")) return "https://www.msi.com/support";
            if (m.Contains("gigabyte"))                    return "https://www.gigabyte.com/Support";
            if (m.Contains("asrock"))                      return "https://www.asrock.com/support/";
            if (m.Contains("dell"))                        return "https://www.dell.com/support";
            // "hp" has to be the whole string or its first word. A plain Contains("hp") would also
            // match any other name that merely contains those two letters.
            if (m.Contains("hewlett") || m == "hp" || m.StartsWith("hp ")) return "https://support.hp.com";
            if (m.Contains("lenovo"))                      return "https://support.lenovo.com";
            if (m.Contains("acer"))                        return "https://www.acer.com/support";
            return null;   // unknown vendor (Supermicro, ...) - no guessed link
        }

        // Runs a tool with UTF-8 output, passing each stdout line to onLine;
        // returns the whole stdout.
        static string RunProcess(string file, string args, Action<string> onLine, out int exitCode)
        {
            // Both streams are forced to UTF-8 and the console window is hidden. stderr is
            // redirected only so that it can be drained, and its text is never collected or
            // returned.
            var psi = new ProcessStartInfo(file, args)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            var all = new StringBuilder();
            using (Process p = Process.Start(psi))
            {
                // stderr is drained in the background, so a child that writes much to it cannot
                // fill that pipe and stall before closing stdout.
                p.BeginErrorReadLine();
                string line;
                // stdout is read line by line until it closes, so onLine sees each line as it
                // arrives instead of after the process exits.
                while ((line = p.StandardOutput.ReadLine()) != null)
                {
                    all.AppendLine(line);
                    if (onLine != null) onLine(line);
                }
                // WaitForExit comes after stdout reaches its end, so ExitCode is only read once
                // the process has finished.
                p.WaitForExit();
                exitCode = p.ExitCode;
            }
            // The lines are joined with the platform newline, whatever line endings the child
            // wrote.
            return all.ToString();
        }

        // ---- application updates (winget) ----

        // Parses "winget upgrade --include-unknown" output. Columns sit at fixed
        // offsets, computed from the header - Cut() works on character positions.
        public static List<AppRow> ParseWingetUpgrades(string output)
        {
            var list = new List<AppRow>();
            // Stripping carriage returns first means a split on newlines works for both CRLF and
            // LF output.
            string[] lines = output.Replace("\r", "").Split('\n');
            for (int h = 0; h < lines.Length; h++)
            {
                string header = lines[h];
                // The header line is found by the " Id " column label with its spaces around it.
                // After idx++, idx points at the I, for example " Id " found at 5 makes the Id
                // column start at 6, so Name takes characters 0 to 5.
                int idx = header.IndexOf(" Id ", StringComparison.Ordinal);
                if (idx < 0) continue;
                idx++;
                // Each column start is found by the first of the given label spellings that
                // appears in the header, so the parse works with those alternate header texts too.
                int iVer = IndexOfAny(header, "Version", "Wersja");
                int iAvail = IndexOfAny(header, "Available", "Dostępna", "Dostepna");
                int iSrc = IndexOfAny(header, "Source", "Źródło", "Zrodlo");
                // Without Version and Available columns there is nothing to parse. The Source
                // column is optional, and rows then simply have an empty Source.
                if (iVer < 0 || iAvail < 0) continue;

                // The outer loop keeps scanning after a table ends, so a later header in the same
                // output starts another table, and its rows are added to the same list.
                for (int k = h + 1; k < lines.Length; k++) // skip the dash separator
                {
                    string line = lines[k];
                    if (line.TrimStart().StartsWith("-")) continue;
                    // A blank line, or a line that is too short to reach the Available column
                    // (such as a summary footer), ends the current table. This check is also why
                    // the Cut calls below never receive a start past the end of the line.
                    if (line.Trim().Length == 0 || line.Length < iAvail + 1) break;

                    string name = Cut(line, 0, idx);
                    string id = Cut(line, idx, iVer);
                    string cur = Cut(line, iVer, iAvail);
                    // Without a Source column, Available runs to the end of the line.
                    string avail = Cut(line, iAvail, (iSrc > 0 ? iSrc : line.Length));
                    string src = iSrc > 0 ? Cut(line, iSrc, line.Length) : "";

                    // Rows with no Id or no available version are dropped.
                    if (id.Length == 0 || avail.Length == 0) continue;
                    // Only ids that start with a letter or digit and then contain only letters,
                    // digits and . + _ - are kept. This is the same pattern UpgradeApp checks
                    // again before putting the id into a command line.
                    if (!Regex.IsMatch(id, "^[A-Za-z0-9][A-Za-z0-9.+_-]*$")) continue;

                    list.Add(new AppRow { Checked = true, Name = name, Id = id, Current = cur, Available = avail, Source = src });
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the position of the first needle, taken in the order given, that occurs anywhere
        /// in s, with an ordinal comparison, or -1 if none occurs.
        /// </summary>
        static int IndexOfAny(string s, params string[] needles)
        {
            foreach (var n in needles)
            {
                int i = s.IndexOf(n, StringComparison.Ordinal);
                if (i >= 0) return i;
            }
            return -1;
        }

        /// <summary>
        /// Returns the trimmed slice [start, end) of line. A start past the end gives an empty
        /// string, and end is clamped to the line length, so a short row gives a shorter or empty
        /// field instead of throwing.
        /// </summary>
        static string Cut(string line, int start, int end)
        {
            if (start >= line.Length) return "";
            if (end > line.Length) end = line.Length;
            return line.Substring(start, end - start).Trim();
        }

        /// <summary>
        /// The exit code is ignored here; only the parsed stdout matters, so a failed run just
        /// returns fewer or no rows.
        /// </summary>
        static List<AppRow> SearchAppUpdates()
        {
            int code;
            // The agreement and non-interactive flags keep winget from stopping to wait for a
            // prompt while its output is redirected.
            string output = RunProcess("winget.exe", "upgrade --include-unknown --accept-source-agreements --disable-interactivity", null, out code);
            return ParseWingetUpgrades(output);
        }

        static bool UpgradeApp(AppRow app, IProgress<string> log)
        {
            // The id is inserted into the argument string without quoting, so any id outside the
            // allowed pattern is refused before a process is started.
            if (!Regex.IsMatch(app.Id ?? "", "^[A-Za-z0-9][A-Za-z0-9.+_-]*$"))
            {
                log.Report("SKIPPED (invalid package id): " + app.Name);
                return false;
            }
            log.Report("winget: updating " + app.Name + " (" + app.Id + ") " + app.Current + " -> " + app.Available + "...");
            int code;
            // --exact with --id restricts the upgrade to exactly that package id, and --silent
            // asks the installer not to show its own UI.
            RunProcess("winget.exe",
                "upgrade --id " + app.Id + " --exact --silent --accept-package-agreements --accept-source-agreements --disable-interactivity",
                line =>
                {
                    string t = line.Trim();
                    // Drops progress noise: lines of 3 characters or fewer, lines with block
                    // progress-bar glyphs, and lines made only of spinner characters, dots and
                    // spaces. For example "\ " or "...." is skipped, while the remaining lines are
                    // cut to 160 characters.
                    if (t.Length > 3 && !t.Contains("█") && !t.Contains("▒")
                        && !t.All(c => "-\\|/ .".Contains(c)))
                        log.Report("  " + (t.Length > 160 ? t.Substring(0, 160) : t));
                }, out code);
            // Success is judged only by winget's exit code, 0 meaning OK. Any other code is shown
            // in the log line and makes the method return false.
            bool ok = code == 0;
            log.Report(ok ? "OK: " + app.Name : "FAILED (code " + code + "): " + app.Name);
            return ok;
        }

        // ---- pack: curated app set ----
        // Curated winget package ids, grouped by category.

        static readonly List<PackRow> PackApps = new List<PackRow>
        {
            // Browsers
            new PackRow { Cat = "Browsers", Name = "Google Chrome", Id = "Google.Chrome", AltIds = "Google.Chrome.EXE", Desc = "The world's most popular browser" },
            new PackRow { Cat = "Browsers", Name = "Mozilla Firefox", Id = "Mozilla.Firefox", Desc = "The independent browser from Mozilla" },
            new PackRow { Cat = "Browsers", Name = "Brave", Id = "Brave.Brave", Desc = "Browser with built-in ad blocking" },
            new PackRow { Cat = "Browsers", Name = "Opera", Id = "Opera.Opera", Desc = "Browser with a free VPN and battery saver" },
            // Communication
            new PackRow { Cat = "Communication", Name = "Discord", Id = "Discord.Discord", Desc = "Voice and text chat - gaming and communities" },
            new PackRow { Cat = "Communication", Name = "Telegram", Id = "Telegram.TelegramDesktop", Desc = "Fast messenger with channels" },
            new PackRow { Cat = "Communication", Name = "Zoom", Id = "Zoom.Zoom", Desc = "Video conferencing" },
            new PackRow { Cat = "Communication", Name = "Thunderbird", Id = "Mozilla.Thunderbird", Desc = "Mozilla's email client" },
            // Media
            new PackRow { Cat = "Media", Name = "VLC", Id = "VideoLAN.VLC", Desc = "The player that opens every video and audio file" },
            new PackRow { Cat = "Media", Name = "Spotify", Id = "Spotify.Spotify", Desc = "Music streaming" },
            new PackRow { Cat = "Media", Name = "OBS Studio", Id = "OBSProject.OBSStudio", Desc = "Screen recording and streaming" },
            new PackRow { Cat = "Media", Name = "Audacity", Id = "Audacity.Audacity", Desc = "Audio editor" },
            // Graphics
            new PackRow { Cat = "Graphics", Name = "GIMP", Id = "GIMP.GIMP", Desc = "Free image editor (the Photoshop alternative)" },
            new PackRow { Cat = "Graphics", Name = "IrfanView", Id = "IrfanSkiljan.IrfanView", Desc = "Lightning-fast image viewer" },
            new PackRow { Cat = "Graphics", Name = "ShareX", Id = "ShareX.ShareX", Desc = "Screenshots and GIF recording" },
            // Utilities
            new PackRow { Cat = "Utilities", Name = "7-Zip", Id = "7zip.7zip", Desc = "Archiver - ZIP, RAR, 7z" },
            new PackRow { Cat = "Utilities", Name = "Notepad++", Id = "Notepad++.Notepad++", Desc = "Lightweight text and code editor" },
            new PackRow { Cat = "Utilities", Name = "Everything", Id = "voidtools.Everything", Desc = "Instant file search (better than the built-in one)" },
            new PackRow { Cat = "Utilities", Name = "qBittorrent", Id = "qBittorrent.qBittorrent", Desc = "Ad-free torrent client" },
            // Office & PDF
            new PackRow { Cat = "Office", Name = "LibreOffice", Id = "TheDocumentFoundation.LibreOffice", Desc = "Free office suite (Word, Excel, PowerPoint)" },
            new PackRow { Cat = "Office", Name = "Adobe Acrobat Reader", Id = "Adobe.Acrobat.Reader.64-bit", AltIds = "Adobe.Acrobat.Reader.32-bit", Desc = "The standard PDF reader" },
            new PackRow { Cat = "Office", Name = "Sumatra PDF", Id = "SumatraPDF.SumatraPDF", Desc = "The lightest PDF reader - opens instantly" },
            // Development
            new PackRow { Cat = "Development", Name = "Visual Studio Code", Id = "Microsoft.VisualStudioCode", Desc = "The most popular code editor" },
            new PackRow { Cat = "Development", Name = "Git", Id = "Git.Git", Desc = "Version control system" },
            // Gaming
            new PackRow { Cat = "Gaming", Name = "Steam", Id = "Valve.Steam", Desc = "The biggest PC gaming platform" },
            new PackRow { Cat = "Gaming", Name = "Epic Games", Id = "EpicGames.EpicGamesLauncher", Desc = "Epic's store - a free game every week" }
        };

        // ---- tools and diagnostics ----
        // Tool inventory - each Key is handled in ExecuteTool.

        static readonly List<ToolRow> Tools = new List<ToolRow>
        {
            new ToolRow { Key = "dyski", Name = "Drive health", Desc = "S.M.A.R.T. status, wear and temperature - a warning before a drive dies", Cmd = "Get-PhysicalDisk + Get-StorageReliabilityCounter" },
            new ToolRow { Key = "naprawa", Name = "Repair system files", Desc = "DISM repairs the component store, then SFC verifies Windows files. Takes 10-30 minutes", Cmd = "DISM /Online /Cleanup-Image /RestoreHealth + sfc /scannow" },
            new ToolRow { Key = "siec", Name = "Network reset", Desc = "Flushes the DNS cache and resets the Winsock stack - the classic \"internet is broken\" fix", Cmd = "ipconfig /flushdns + netsh winsock reset" },
            new ToolRow { Key = "ping", Name = "Connection test", Desc = "Latency and packet loss to 1.1.1.1, 8.8.8.8 and microsoft.com", Cmd = "ping x4 to three targets (built-in)" },
            new ToolRow { Key = "bateria", Name = "Battery report", Desc = "Detailed battery wear report saved to your Desktop (laptops)", Cmd = "powercfg /batteryreport" },
            new ToolRow { Key = "raport", Name = "System report", Desc = "Full system information saved to a text file on your Desktop", Cmd = "systeminfo" },
            new ToolRow { Key = "pliki", Name = "Largest files", Desc = "The 20 largest files in your profile - see what eats your disk", Cmd = "user profile scan (built-in)" },
            new ToolRow { Key = "explorer", Name = "Restart Explorer", Desc = "Fixes a frozen taskbar and windows without rebooting", Cmd = "taskkill /f /im explorer.exe + start explorer" },
            new ToolRow { Key = "procesy", Name = "Top processes", Desc = "What eats your memory right now - a snapshot of the 15 heaviest processes", Cmd = "process list by memory (built-in)" },
            new ToolRow { Key = "bledy", Name = "Recent system errors", Desc = "Critical entries from the System event log, last 24 hours", Cmd = "Get-WinEvent LogName=System, Level 1-2" },
            new ToolRow { Key = "foldery", Name = "Largest folders", Desc = "Which folders in your profile take the most space", Cmd = "user profile scan (built-in)" }
        };
    }
}

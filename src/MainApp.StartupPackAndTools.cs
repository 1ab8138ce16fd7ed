/*
 * Gathers autorun entries from the Run registry keys, both Startup folders and Task Scheduler, and
 * switches one on or off through WriteApproved or the task's Enabled flag. For the starter pack,
 * it asks winget which apps are installed, marks the matching PackApps rows, installs the checked
 * ones one at a time, then rescans. It also runs the selected tool on a worker thread and sends
 * filtered output to the log. Long jobs are wrapped in Busy(true)/Busy(false), and Progress
 * objects created on the UI thread carry Log and SetStatus calls back to it.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;

namespace Deckhand
{
    public partial class MainApp
    {
        // ============================================================ STARTUP
        // Sources of autorun:
        //   - Run-key autoruns under HKCU and HKLM (including the 32-bit WOW6432Node view)
        //   - per-user Startup-folder autoruns
        //   - machine-wide Startup-folder autoruns
        //   - Task Scheduler tasks
        private static List<StartRow> ScanStartup()
        {
            // Each collector appends to this shared list, so the order of the calls below does not
            // matter; the final sort sets the display order.
            var list = new List<StartRow>();

            // per-user Run autoruns (HKCU)
            CollectRunKey(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Run",
                          "Run", "reg-cu", "Registry (user)", list);
            // machine-wide Run autoruns (HKLM)
            CollectRunKey(Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Run",
                          "Run", "reg-lm", "Registry (machine)", list);
            // machine-wide 32-bit Run autoruns (WOW6432Node)
            CollectRunKey(Registry.LocalMachine, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run",
                          "Run32", "reg-lm32", "Registry (machine, 32-bit)", list);

            // per-user Startup folder
            CollectStartupFolder(Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                                 Registry.CurrentUser, "folder-user", "Startup folder (user)", list);
            // machine-wide Startup folder
            CollectStartupFolder(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup),
                                 Registry.LocalMachine, "folder-common", "Startup folder (common)", list);

            // Task Scheduler tasks
            try
            {
                // Task Scheduler is reached by late-bound COM; if the ProgID is not registered,
                // GetTypeFromProgID returns null and CreateInstance throws, which the catch
                // absorbs.
                dynamic service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"));
                service.Connect();
                CollectTasks(service.GetFolder(@"\"), list);
            }
            catch (Exception)
            {
                // Task Scheduler COM unavailable - registry and folder sources still work.
            }

            // Rows are grouped by Source, then ordered by Name ignoring case.
            return list.OrderBy(r => r.Source).ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static void SetStartupEnabled(StartRow r, bool enabled)
        {
            // Kind strings must match those passed to the collectors in ScanStartup; a kind not
            // listed here falls through and changes nothing.
            switch (r.Kind)
            {
                case "reg-cu":   WriteApproved(Registry.CurrentUser,  "Run",   r.RawPath, enabled); break;
                case "reg-lm":   WriteApproved(Registry.LocalMachine, "Run",   r.RawPath, enabled); break;
                case "reg-lm32": WriteApproved(Registry.LocalMachine, "Run32", r.RawPath, enabled); break;
                // Startup-folder entries are keyed by file name alone, so the folder part of
                // RawPath is dropped.
                case "folder-user":   WriteApproved(Registry.CurrentUser,  "StartupFolder", Path.GetFileName(r.RawPath), enabled); break;
                case "folder-common": WriteApproved(Registry.LocalMachine, "StartupFolder", Path.GetFileName(r.RawPath), enabled); break;
                case "task":
                    {
                        dynamic service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"));
                        service.Connect();
                        // RawPath holds the full task path, for example "\Vendor\Updater": slash
                        // is 7, the folder is "\Vendor" and the task is "Updater". A root task
                        // such as "\Updater" gives slash 0 and an empty folder, which the next
                        // line maps to "\".
                        int slash = r.RawPath.LastIndexOf('\\');
                        string folderPath = r.RawPath.Substring(0, slash);
                        if (folderPath.Length == 0) folderPath = @"\";
                        dynamic folder = service.GetFolder(folderPath);
                        dynamic task = folder.GetTask(r.RawPath.Substring(slash + 1));
                        // This block has no try/catch, so COM errors such as missing rights
                        // propagate to the caller.
                        task.Enabled = enabled;
                        break;
                    }
            }
        }

        // ====================================================== STARTER PACK
        private async Task RunPackScan()
        {
            Busy(true, "Checking what is already installed (winget list)...");
            try
            {
                // The winget call runs off the UI thread; a Win32Exception from it is reported as
                // winget being absent.
                var installed = await Task.Run(() => ListInstalledIds());
                foreach (PackRow p in PackApps)
                {
                    // The set holds lower-cased ids, so both sides are lower-cased for a
                    // case-insensitive match.
                    bool inst = installed.Contains(p.Id.ToLowerInvariant());
                    if (!inst && !string.IsNullOrEmpty(p.AltIds))
                        inst = p.AltIds.Split('|').Any(a => installed.Contains(a.Trim().ToLowerInvariant()));
                    p.State = inst ? "INSTALLED" : "";
                    p.StateColor = inst ? "#2B8A3E" : "#9B958A";
                    // Installed apps are unchecked so RunPackInstall will not pick them.
                    if (inst) p.Checked = false;     // nothing to install
                }
                // The list view is redrawn so the new State and StateColor values appear.
                _lvPack.Items.Refresh();
                int have = PackApps.Count(p => p.State == "INSTALLED");
                _tabHdr7.Text = "STARTER PACK (" + have + "/" + PackApps.Count + ")";
                Log("Starter pack: " + have + " of " + PackApps.Count + " recommended apps already installed.");
            }
            catch (Win32Exception)
            { Log("winget is not available - the starter pack needs the \"App Installer\" from the Microsoft Store."); }
            catch (Exception ex) { Log("Starter pack ERROR: " + ex.Message); }
            Busy(false);
        }

        // winget list prints a table whose column positions are stable inside one run:
        //   Name | Id | Version | ... - we cut the Id column out by its header position
        private static HashSet<string> ListInstalledIds()
        {
            int code;
            // No line callback is given, so the whole output comes back as one string.
            string output = RunProcess("winget.exe", "list --accept-source-agreements --disable-interactivity", null, out code);
            var set = new HashSet<string>();
            string[] lines = output.Replace("\r", "").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                // The header row is found by " Id " with spaces around it; the +1 moves idStart
                // past the leading space onto the "I".
                int idStart = lines[i].IndexOf(" Id ", StringComparison.Ordinal);
                if (idStart < 0) continue;
                idStart += 1;
                // The version header is matched in English or Polish; the Id column runs from
                // idStart up to where this word starts.
                int verStart = IndexOfAny(lines[i], "Version", "Wersja");
                if (verStart < 0) continue;
                for (int j = i + 1; j < lines.Length; j++)
                {
                    string ln = lines[j];
                    // The dashed separator row under the header is skipped, not taken as a
                    // package.
                    if (ln.TrimStart().StartsWith("-")) continue;          // separator under header
                    if (ln.Trim().Length == 0) break;                       // end of the table
                    // Rows too short to reach the Id column are skipped.
                    if (ln.Length < idStart + 1) continue;
                    // The end is capped at the row length. For example, with the header "Name  Id
                    // Version", idStart is 6 and verStart is 11, so characters 6 to 10 are taken
                    // from each row.
                    string id = Cut(ln, idStart, Math.Min(verStart, ln.Length));
                    if (id.Length > 0) set.Add(id.ToLowerInvariant());
                }
                // Only the first table found is read; later header-like lines are ignored.
                break;
            }
            return set;
        }

        private async Task RunPackInstall()
        {
            // Rows still checked but already marked INSTALLED are left out.
            List<PackRow> sel = PackApps.Where(p => p.Checked && p.State != "INSTALLED").ToList();
            if (sel.Count == 0)
            {
                MessageBox.Show("Select at least one app you do not have yet.", "DECKHAND",
                                MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            string list = string.Join("\n", sel.Select(p => "  • " + p.Name + "  (" + p.Id + ")"));
            if (MessageBox.Show("Install " + sel.Count + " apps?\n\n" + list +
                "\n\nInstallers come from the official Microsoft winget repository, " +
                "each verified against its checksum.",
                "DECKHAND - confirm", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            Busy(true, "Installing the pack...");
            // Created on the UI thread, this Progress posts each Log call back there, even when
            // InstallPackApp reports from a worker thread.
            var prog = new Progress<string>(Log);
            int ok = 0, fail = 0;
            try
            {
                foreach (PackRow p in sel)
                {
                    // ok + fail + 1 is the position of the current app, for example "(3/5)" after
                    // two finished.
                    SetStatus("Installing: " + p.Name + " (" + (ok + fail + 1) + "/" + sel.Count + ")...");
                    // Installs are awaited one after another, never in parallel.
                    bool good = await Task.Run(() => InstallPackApp(p, prog));
                    if (good) ok++; else fail++;
                }
                Log("Starter pack: " + ok + " installed, " + fail + " failed.");
            }
            catch (Exception ex) { Log("Starter pack ERROR: " + ex.Message); }
            // Busy is cleared before the rescan because RunPackScan sets and clears it itself.
            Busy(false);
            await RunPackScan();               // refresh the INSTALLED markers
        }

        // one silent winget install, output streamed to the log
        private static bool InstallPackApp(PackRow p, IProgress<string> log)
        {
            // The id is pasted into the winget command line. The pattern requires a leading letter
            // or digit and allows no spaces, so an id cannot begin with '-' and act as an option,
            // and cannot split into extra arguments.
            if (!Regex.IsMatch(p.Id ?? "", @"^[A-Za-z0-9][A-Za-z0-9.+_-]*$"))
            {
                log.Report("SKIPPED (invalid id): " + p.Name);
                return false;
            }
            log.Report("winget: installing " + p.Name + " (" + p.Id + ")...");
            int code;
            RunProcess("winget.exe",
                "install --id " + p.Id + " --exact --silent " +
                "--accept-package-agreements --accept-source-agreements --disable-interactivity",
                line =>
                {
                    string t = line.Trim();
                    // Very short fragments are dropped.
                    if (t.Length <= 3) return;
                    if (t.Contains("█") || t.Contains("▒")) return;          // download progress bars
                    // Lines made only of spinner characters such as "-\|/" are dropped.
                    if (t.All(c => "-\\|/ .".IndexOf(c) >= 0)) return;      // spinner frames
                    // Kept lines are cut to 160 characters.
                    log.Report("  " + (t.Length > 160 ? t.Substring(0, 160) : t));
                }, out code);
            // Only exit code 0 counts as success; any other code is logged with the failure.
            bool good = (code == 0);
            log.Report(good ? "OK: " + p.Name : "FAILED (code " + code + "): " + p.Name);
            return good;
        }

        private async Task RunSelectedTool()
        {
            ToolRow t = _lvTools.SelectedItem as ToolRow;
            if (t == null)
            {
                MessageBox.Show("Select a tool on the list.", "DECKHAND", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // These three tools ask for confirmation and show the exact command first; the others
            // start at once.
            if (t.Key == "siec" || t.Key == "naprawa" || t.Key == "explorer")
            {
                if (MessageBox.Show("Run: " + t.Name + "?\n\nThis will execute exactly:\n" + t.Cmd,
                    "DECKHAND - confirm", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
            }
            Busy(true, t.Name + "...");
            Log("TOOL: " + t.Name + "  [" + t.Cmd + "]");
            var prog = new Progress<string>(Log);
            // A second Progress routes status-bar updates from ExecuteTool to the UI thread.
            var statusP = new Progress<string>(SetStatus);
            try { await Task.Run(() => ExecuteTool(t.Key, prog, statusP)); }
            catch (Exception ex) { Log("Tool ERROR: " + ex.Message); }
            Busy(false);
        }

        // runs an external tool and streams its (filtered) output to the log
        private static void ToolProc(string file, string args, IProgress<string> log, Encoding enc = null)
        {
            // Standard output defaults to UTF-8 unless the caller passes another encoding; stderr
            // keeps the process default.
            var psi = new ProcessStartInfo(file, args)
            {
                RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, CreateNoWindow = true,
                StandardOutputEncoding = enc ?? Encoding.UTF8
            };
            using (Process p = Process.Start(psi))
            {
                // stderr is read on its own as lines arrive, so a tool that writes much to it
                // cannot fill that pipe and stall; its lines go to the log too.
                p.ErrorDataReceived += (s, e) => { if (e.Data != null && e.Data.Trim().Length > 1) log.Report("  " + e.Data.Trim()); };
                p.BeginErrorReadLine();
                string ln;
                // Standard output is read on this thread, line by line, until the tool closes it.
                while ((ln = p.StandardOutput.ReadLine()) != null)
                {
                    string t = ln.Trim();
                    if (t.Length <= 1) continue;
                    // Lines built only of brackets, '=', digits, '.', '%' and spaces, such as
                    // "[====   40.0%   ]", are dropped; other lines are cut to 180 characters.
                    if (!t.All(c => "[= ]%.0123456789".IndexOf(c) >= 0)) // drop DISM progress bars
                        log.Report("  " + (t.Length > 180 ? t.Substring(0, 180) : t));
                }
                // The parameterless WaitForExit also waits for the async stderr reader to drain,
                // so no stderr lines arrive after the exit-code line.
                p.WaitForExit();
                log.Report("  (exit code: " + p.ExitCode + ")");
            }
        }
    }
}

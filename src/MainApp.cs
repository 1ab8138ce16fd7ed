/*
 * Builds the main window from parsed XAML, binds its named controls to fields, and wires buttons
 * and tab changes to asynchronous actions that scan installed drivers through WMI, search and
 * install driver and app updates, and export a driver backup with pnputil. Each action follows the
 * same pattern. It raises the busy counter, runs the slow work in a Task.Run body, and then, back
 * on the UI thread after the await, replaces one of the row lists wholesale and rebinds its
 * ListView. Progress<string> objects created on the UI thread route log and status text from
 * background work back to the UI. When a screenshot path is given, the window loads data for one
 * tab, renders itself to a PNG and closes, instead of waiting for the user.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Deckhand
{
    public partial class MainApp
    {
        /// <summary>
        /// Results of the last scan, with problem devices first; the filter builds its subsets from
        /// this list and never changes it.
        /// </summary>
        private List<DriverRow> _allDrivers = new List<DriverRow>();
        /// <summary>
        /// Replaced wholesale by each driver search. The Checked flags on these rows decide what
        /// RunInstall sends to InstallDrivers.
        /// </summary>
        private List<UpdateRow> _updateRows = new List<UpdateRow>();
        /// <summary>
        /// Replaced by each winget query, including the one RunInstall runs after installing, so
        /// Checked marks on app rows do not survive an install.
        /// </summary>
        private List<AppRow> _appRows = new List<AppRow>();
        private List<CleanRow> _cleanRows = new List<CleanRow>();
        private List<StartRow> _startRows = new List<StartRow>();

        public Window Window { get; private set; }
        /// <summary>
        /// Number of the 37 required element names that FindName resolved. Any missing name lowers
        /// it below 37.
        /// </summary>
        public int ControlCount { get; private set; }

        /// <summary>
        /// Non-null switches the Loaded handler into screenshot mode; null means a normal
        /// interactive session.
        /// </summary>
        private string _shotPath;
        /// <summary>
        /// Tab index selected before the screenshot. Values 3, 4 and 6 also trigger that tab's data
        /// load first.
        /// </summary>
        private int _shotTab;
        /// <summary>
        /// Count of actions in progress. Busy keeps the buttons disabled until it returns to zero,
        /// so parallel actions do not re-enable them early.
        /// </summary>
        private int _busyCount;
        /// <summary>
        /// Each flag marks a tab whose data has already been loaded once, so selecting that tab
        /// again does not reload it.
        /// </summary>
        private bool _cleanLoaded, _startLoaded, _packLoaded;

        private TextBlock _txtCounts, _txtStatus, _tabHdr1, _tabHdr2, _tabHdr3, _tabHdr4, _tabHdr5, _tabHdr6, _tabHdr7;
        private Button _btnScan, _btnSearch, _btnInstall, _btnBackup, _btnCheckAll, _btnCheckNone, _btnCleanCalc, _btnCleanRun,
            _btnStartToggle, _btnStartRefresh, _btnStartOpen, _btnVendors, _btnToolRun, _btnPackInstall, _btnPackRefresh;
        private CheckBox _chkRestore;
        private TabControl _tabs;
        private TextBox _txtFilter, _txtLog;
        private ListView _lvDrivers, _lvUpdates, _lvApps, _lvClean, _lvStart, _lvTools, _lvPack;
        private StackPanel _pnlNoUpdates;
        private System.Windows.Shapes.Ellipse _dotBusy;

        /// <summary>
        /// The XAML must define every name cast below with a matching type. A missing name gives
        /// null, and the event wiring after it then throws.
        /// </summary>
        public MainApp(string shotPath, int shotTab)
        {
            _shotPath = shotPath;
            _shotTab = shotTab;

            Window = (Window)XamlReader.Parse(Xaml);

            var need = new[] { "txtCounts", "btnScan", "btnSearch", "btnInstall", "btnBackup", "chkRestore", "tabs",
                               "txtFilter", "lvDrivers", "lvUpdates", "lvApps", "lvClean", "lvStart", "pnlNoUpdates",
                               "btnCheckAll", "btnCheckNone", "btnCleanCalc", "btnCleanRun", "btnStartToggle",
                               "btnStartRefresh", "btnStartOpen", "btnVendors", "lvTools", "btnToolRun",
                               "lvPack", "btnPackInstall", "btnPackRefresh",
                               "txtLog", "txtStatus", "dotBusy", "tabHdr1", "tabHdr2", "tabHdr3", "tabHdr4",
                               "tabHdr5", "tabHdr6", "tabHdr7" };
            // Counts the names that resolve before any cast is made, so the result can be checked
            // even if later lines fail.
            ControlCount = need.Select(n => Window.FindName(n)).Count(o => o != null);

            _txtCounts = (TextBlock)Window.FindName("txtCounts");
            _btnScan = (Button)Window.FindName("btnScan");
            _btnSearch = (Button)Window.FindName("btnSearch");
            _btnInstall = (Button)Window.FindName("btnInstall");
            _btnBackup = (Button)Window.FindName("btnBackup");
            _btnCheckAll = (Button)Window.FindName("btnCheckAll");
            _btnCheckNone = (Button)Window.FindName("btnCheckNone");
            _chkRestore = (CheckBox)Window.FindName("chkRestore");
            _tabs = (TabControl)Window.FindName("tabs");
            _txtFilter = (TextBox)Window.FindName("txtFilter");
            _txtLog = (TextBox)Window.FindName("txtLog");
            _lvDrivers = (ListView)Window.FindName("lvDrivers");
            _lvUpdates = (ListView)Window.FindName("lvUpdates");
            _lvApps = (ListView)Window.FindName("lvApps");
            _pnlNoUpdates = (StackPanel)Window.FindName("pnlNoUpdates");
            _txtStatus = (TextBlock)Window.FindName("txtStatus");
            _dotBusy = (System.Windows.Shapes.Ellipse)Window.FindName("dotBusy");
            _tabHdr1 = (TextBlock)Window.FindName("tabHdr1");
            _tabHdr2 = (TextBlock)Window.FindName("tabHdr2");
            _tabHdr3 = (TextBlock)Window.FindName("tabHdr3");
            _tabHdr4 = (TextBlock)Window.FindName("tabHdr4");
            _tabHdr5 = (TextBlock)Window.FindName("tabHdr5");
            _lvClean = (ListView)Window.FindName("lvClean");
            _lvStart = (ListView)Window.FindName("lvStart");
            _btnCleanCalc = (Button)Window.FindName("btnCleanCalc");
            _btnCleanRun = (Button)Window.FindName("btnCleanRun");
            _btnStartToggle = (Button)Window.FindName("btnStartToggle");
            _btnStartRefresh = (Button)Window.FindName("btnStartRefresh");
            _btnStartOpen = (Button)Window.FindName("btnStartOpen");
            _btnVendors = (Button)Window.FindName("btnVendors");
            _lvTools = (ListView)Window.FindName("lvTools");
            _btnToolRun = (Button)Window.FindName("btnToolRun");
            _tabHdr6 = (TextBlock)Window.FindName("tabHdr6");
            _lvTools.ItemsSource = Tools;
            _btnToolRun.Click += async (s, e) => await RunSelectedTool();
            _lvTools.MouseDoubleClick += async (s, e) => await RunSelectedTool();

            _lvPack = (ListView)Window.FindName("lvPack");
            _btnPackInstall = (Button)Window.FindName("btnPackInstall");
            _btnPackRefresh = (Button)Window.FindName("btnPackRefresh");
            _tabHdr7 = (TextBlock)Window.FindName("tabHdr7");
            _lvPack.ItemsSource = PackApps;
            _btnPackInstall.Click += async (s, e) => await RunPackInstall();
            _btnPackRefresh.Click += async (s, e) => await RunPackScan();

            _btnScan.Click += async (s, e) => await RunScan();
            _btnSearch.Click += async (s, e) => await RunSearchAll();
            _btnInstall.Click += async (s, e) => await RunInstall();
            _btnBackup.Click += async (s, e) => await RunBackup();
            _btnCheckAll.Click += (s, e) => SetAllChecked(true);
            _btnCheckNone.Click += (s, e) => SetAllChecked(false);
            _txtFilter.TextChanged += (s, e) => ApplyFilter();
            _btnCleanCalc.Click += async (s, e) => await RunCleanCalc();
            _btnCleanRun.Click += async (s, e) => await RunCleanRun();
            _btnStartToggle.Click += async (s, e) => await ToggleSelectedStart();
            _btnStartRefresh.Click += async (s, e) => await RunStartScan();
            _btnStartOpen.Click += (s, e) => OpenSelectedStart();
            _btnVendors.Click += async (s, e) => await ShowVendorPages();
            // The toggle button's label reflects the selected startup row. It reads ENABLE only
            // for a selected disabled row and DISABLE in every other case, including when nothing
            // is selected.
            _lvStart.SelectionChanged += (s, e) =>
            {
                var sel = _lvStart.SelectedItem as StartRow;
                _btnStartToggle.Content = (sel != null && !sel.Enabled) ? "ENABLE" : "DISABLE";
            };
            _tabs.SelectionChanged += async (s, e) =>
            {
                // SelectionChanged is a routed event that bubbles up from the ListViews inside the
                // tabs. Only changes raised by the TabControl itself may trigger tab loading.
                if (!ReferenceEquals(e.OriginalSource, _tabs)) return;
                // The flag is set before the await, so switching away and back while the load is
                // still running does not start a second load.
                if (_tabs.SelectedIndex == 3 && !_cleanLoaded) { _cleanLoaded = true; await RunCleanCalc(); }
                if (_tabs.SelectedIndex == 4 && !_startLoaded) { _startLoaded = true; await RunStartScan(); }
                if (_tabs.SelectedIndex == 6 && !_packLoaded) { _packLoaded = true; await RunPackScan(); }
            };

            Window.Loaded += async (s, e) =>
            {
                Log("DECKHAND 1.0 ready. Drivers: Microsoft Update (WHQL). Apps and starter pack: winget. Plus cleanup, startup and toolbox.");
                if (_shotPath != null)
                {
                    // Driver scan and winget query run together. Busy counts both, so the buttons
                    // stay disabled until the slower one ends.
                    await Task.WhenAll(RunScan(), RunSearchApps());
                    if (_shotTab == 3) { _cleanLoaded = true; await RunCleanCalc(); }
                    if (_shotTab == 4) { _startLoaded = true; await RunStartScan(); }
                    if (_shotTab == 6) { _packLoaded = true; await RunPackScan(); }
                    // The tab is selected only after its data is loaded, so the capture shows
                    // filled lists.
                    _tabs.SelectedIndex = _shotTab;
                    // The pause gives WPF time to lay out and render the newly selected tab before
                    // it is captured.
                    await Task.Delay(700);
                    CaptureShot();
                    Window.Close();
                }
                else
                {
                    // Interactive start loads only the local driver list; update searches wait for
                    // the user.
                    await RunScan();
                }
            };
        }

        // ---------------- UI helpers ----------------
        private void Log(string msg)
        {
            // The log uses the local clock in 24-hour HH:mm:ss form, one CRLF-terminated line per
            // message, and scrolls so the newest line stays visible.
            _txtLog.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + msg + "\r\n");
            _txtLog.ScrollToEnd();
        }

        private void SetStatus(string s) { _txtStatus.Text = s; }

        private void Busy(bool on, string status = null)
        {
            // The counter is clamped at zero, so an extra Busy(false) cannot make the next
            // Busy(true) leave the buttons enabled.
            _busyCount += on ? 1 : -1;
            if (_busyCount < 0) _busyCount = 0;
            bool busy = _busyCount > 0;
            // Only these eight buttons follow the busy state. Example: RunSearchAll takes the
            // count 0→1→2, the first finished search brings it to 1 (still disabled), and the
            // second brings it to 0.
            foreach (var b in new[] { _btnScan, _btnSearch, _btnInstall, _btnBackup, _btnCleanCalc, _btnCleanRun, _btnStartToggle, _btnStartRefresh })
                b.IsEnabled = !busy;
            _dotBusy.Fill = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter()
                .ConvertFromString(busy ? "#E8590C" : "#2B8A3E");
            // A status passed with Busy(true) is shown. When the count reaches zero it is replaced
            // by "Ready." below.
            if (status != null) SetStatus(status);
            if (!busy)
            {
                SetStatus("Ready.");
                // After the last action ends, INSTALL is enabled only if either update list has
                // rows, whether or not any are checked.
                _btnInstall.IsEnabled = (_updateRows.Count > 0 || _appRows.Count > 0);
            }
        }

        private void UpdateCounts()
        {
            // Only the first three tab headers carry counts and are updated here.
            _txtCounts.Text = _allDrivers.Count + " drivers • " + _updateRows.Count + " driver updates • " + _appRows.Count + " app updates";
            _tabHdr1.Text = "INSTALLED (" + _allDrivers.Count + ")";
            _tabHdr2.Text = "DRIVERS (" + _updateRows.Count + ")";
            _tabHdr3.Text = "APPS (" + _appRows.Count + ")";
        }

        private void SetAllChecked(bool v)
        {
            // Tab 2 is the APPS tab. From any other tab, including INSTALLED, the driver update
            // rows are changed.
            if (_tabs.SelectedIndex == 2)
            {
                foreach (var r in _appRows) r.Checked = v;
                // Refresh redraws the list so the changed Checked values appear in the checkboxes.
                _lvApps.Items.Refresh();
                return;
            }
            foreach (var r in _updateRows) r.Checked = v;
            _lvUpdates.Items.Refresh();
        }

        private void ApplyFilter()
        {
            // The match is a case-insensitive substring test on device, class or maker, with null
            // fields treated as empty. Example: "intel" matches Maker "Intel Corporation", and
            // "problem" matches every flagged device through its class.
            string f = _txtFilter.Text.Trim();
            // An empty or all-space filter rebinds the full list itself rather than a copy.
            _lvDrivers.ItemsSource = string.IsNullOrEmpty(f) ? _allDrivers
                : _allDrivers.Where(d =>
                    (d.Device ?? "").IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (d.Cls ?? "").IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (d.Maker ?? "").IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        }

        private void CaptureShot()
        {
            var el = (FrameworkElement)Window.Content;
            // The window content is rendered at the window's actual size, truncated to whole
            // pixels, at 96 DPI.
            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(
                (int)Window.ActualWidth, (int)Window.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(el);
            var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
            // File.Create overwrites any existing file at the path.
            using (var fs = File.Create(_shotPath)) enc.Save(fs);
        }

        // ---------------- Actions ----------------
        private async Task RunScan()
        {
            Busy(true, "Scanning installed drivers...");
            try
            {
                // Only the WMI query runs off the UI thread. The list assignments after the await
                // run back on the UI thread.
                var rows = await Task.Run(() => ScanDrivers());
                _allDrivers = rows;
                _lvDrivers.ItemsSource = _allDrivers;
                UpdateCounts();
                // ScanDrivers marks devices with problems by the class "PROBLEM". They are
                // subtracted so the log counts only real driver entries.
                int troubled = rows.Count(r => r.Cls == "PROBLEM");
                Log("Scan finished: " + (rows.Count - troubled) + " drivers.");
                if (troubled > 0)
                    Log("NOTE: " + troubled + " devices with problems (top of the list) - click CHECK FOR UPDATES, Microsoft Update often has drivers for them.");
            }
            catch (Exception ex) { Log("Scan ERROR: " + ex.Message); }
            Busy(false);
        }

        private async Task RunSearchAll()
        {
            Log("Checking drivers (Microsoft Update) and apps (winget) in parallel...");
            // Both searches run at once. Each catches its own errors, so one failing does not stop
            // the other.
            await Task.WhenAll(RunSearchDrivers(), RunSearchApps());
        }

        private async Task RunSearchDrivers()
        {
            Busy(true, "Searching the Microsoft Update catalog - this can take a few minutes...");
            try
            {
                // This Progress is created on the UI thread, so Log calls made from the background
                // search are posted back to it.
                var progress = new Progress<string>(Log);
                var rows = await Task.Run(() => SearchDriverUpdates(progress));
                _updateRows = rows;
                _lvUpdates.ItemsSource = _updateRows;
                _pnlNoUpdates.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                UpdateCounts();
                Log("Driver updates available: " + rows.Count + ".");
                // From the INSTALLED tab, the view jumps to DRIVERS when updates were found, and
                // otherwise to APPS. From any other tab the user's choice is kept.
                if (_tabs.SelectedIndex == 0) _tabs.SelectedIndex = rows.Count > 0 ? 1 : 2;
            }
            catch (Exception ex)
            {
                Log("Microsoft Update ERROR: " + ex.Message);
            }
            Busy(false);
        }

        private async Task RunSearchApps()
        {
            Busy(true, "Asking winget for app updates...");
            try
            {
                var rows = await Task.Run(() => SearchAppUpdates());
                _appRows = rows;
                _lvApps.ItemsSource = _appRows;
                UpdateCounts();
                Log("App updates available: " + rows.Count + ".");
            }
            catch (System.ComponentModel.Win32Exception)
            {
                Log("winget is not available on this machine - the APPS tab will not work.");
                Log("Fix: install the free \"App Installer\" from the Microsoft Store and restart DECKHAND.");
            }
            catch (Exception ex)
            {
                Log("winget ERROR: " + ex.Message);
            }
            Busy(false);
        }

        private async Task RunInstall()
        {
            // The checked rows are copied before the confirmation dialog, so the install uses
            // exactly the list the user confirmed.
            var drivers = _updateRows.Where(r => r.Checked).ToList();
            var apps = _appRows.Where(r => r.Checked).ToList();
            if (drivers.Count == 0 && apps.Count == 0)
            {
                MessageBox.Show("Select at least one item on the DRIVERS or APPS tab.", "DECKHAND",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var sb = new StringBuilder();
            if (drivers.Count > 0)
            {
                sb.AppendLine("Drivers (" + drivers.Count + "):");
                foreach (var d in drivers) sb.AppendLine("  • " + d.Title);
            }
            if (apps.Count > 0)
            {
                sb.AppendLine("Apps (" + apps.Count + "):");
                foreach (var a in apps) sb.AppendLine("  • " + a.Name + "  " + a.Current + " -> " + a.Available);
            }
            sb.AppendLine();
            sb.Append("Sources: the Microsoft Update catalog and the winget repository.");
            if (MessageBox.Show(sb.ToString(), "DECKHAND - confirm", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            Busy(true, "Preparing installation...");
            bool reboot = false;
            try
            {
                var progress = new Progress<string>(Log);
                var statusProgress = new Progress<string>(SetStatus);
                // Drivers are installed before apps. An exception during drivers skips the app
                // loop but keeps the reboot flag from any finished driver step.
                if (drivers.Count > 0)
                {
                    // _chkRestore is read here on the UI thread, before the work is sent to the
                    // thread pool. The returned tuple holds succeeded, failed, and whether a
                    // reboot is needed.
                    bool restore = _chkRestore.IsChecked == true;
                    var r = await Task.Run(() => InstallDrivers(drivers.Select(d => d.UpdateID).ToList(), restore, progress, statusProgress));
                    Log("Drivers: " + r.Item1 + " OK, " + r.Item2 + " failed.");
                    reboot = r.Item3;
                }
                if (apps.Count > 0)
                {
                    int ok = 0, fail = 0;
                    foreach (var a in apps)
                    {
                        // The position shown counts finished apps plus one. Example: with 3 apps
                        // and the first one done, it shows "(2/3)".
                        SetStatus("Updating: " + a.Name + " (" + (ok + fail + 1) + "/" + apps.Count + ")...");
                        // Apps are upgraded one at a time, each in its own Task.Run. A false
                        // result counts as a failure and does not stop the loop.
                        if (await Task.Run(() => UpgradeApp(a, progress))) ok++; else fail++;
                    }
                    Log("Apps: " + ok + " OK, " + fail + " failed.");
                }
            }
            catch (Exception ex) { Log("Install ERROR: " + ex.Message); }
            // The counter is released before RunSearchApps, which raises and releases it again
            // itself. Only the app list is queried again; the driver update list keeps its old
            // rows.
            Busy(false);
            await RunSearchApps();
            if (reboot)
            {
                if (MessageBox.Show("Driver installation requires a restart. Restart now?", "DECKHAND",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 15 /c \"DECKHAND: restart after driver installation\"") { CreateNoWindow = true, UseShellExecute = false });
                else
                    Log("Restart postponed - do not forget about it.");
            }
        }

        private async Task RunBackup()
        {
            var dlg = new System.Windows.Forms.FolderBrowserDialog();
            dlg.Description = "Choose a folder for the full driver backup";
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
            // The folder name carries the current date, so backups made on the same day share one
            // folder. CreateDirectory leaves an existing folder as it is.
            string folder = Path.Combine(dlg.SelectedPath, "DECKHAND-backup-" + DateTime.Now.ToString("yyyy-MM-dd"));
            Busy(true, "Exporting all drivers (pnputil)...");
            Log("Backing up to: " + folder);
            try
            {
                int count = await Task.Run(() =>
                {
                    Directory.CreateDirectory(folder);
                    int code;
                    // The star asks pnputil to export every driver package, not a single one.
                    var o = RunProcess("pnputil.exe", "/export-driver * \"" + folder + "\"", null, out code);
                    // A non-zero exit code means the export failed and is logged as an error. The
                    // count is the number of oemNN.inf names in pnputil's output, not files on disk.
                    if (code != 0) throw new Exception("pnputil failed with exit code " + code + ".");
                    return Regex.Matches(o, "oem\\d+\\.inf").Count;
                });
                Log("Backup done: " + count + " drivers in " + folder);
            }
            catch (Exception ex) { Log("Backup ERROR: " + ex.Message); }
            Busy(false);
        }

        // ---------------- Local driver scan (Win32_PnPSignedDriver) ----------------
        private static List<DriverRow> ScanDrivers()
        {
            var rows = new List<DriverRow>();
            // Entries are de-duplicated by name and version, so several devices with the same name
            // and driver version appear once. The same name with two versions gives two rows.
            var seen = new HashSet<string>();
            using (var searcher = new ManagementObjectSearcher(
                "SELECT DeviceName, DeviceClass, Manufacturer, DriverVersion, DriverDate FROM Win32_PnPSignedDriver"))
            {
                foreach (ManagementObject mo in searcher.Get())
                {
                    string name = mo["DeviceName"] as string;
                    string ver = mo["DriverVersion"] as string;
                    // Entries without a device name or driver version are skipped entirely.
                    if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(ver)) continue;
                    string key = name + "|" + ver;
                    if (!seen.Add(key)) continue;
                    // These defaults stay in place when the date is missing or cannot be parsed:
                    // empty date, empty age and the neutral colour.
                    string datestr = "", age = "", color = "#6E695F";
                    var drv = mo["DriverDate"] as string;
                    if (!string.IsNullOrEmpty(drv))
                    {
                        try
                        {
                            // DriverDate is a WMI datetime string, which
                            // ManagementDateTimeConverter turns into a DateTime.
                            var dt = ManagementDateTimeConverter.ToDateTime(drv);
                            datestr = dt.ToString("yyyy-MM-dd");
                            // Dates in or before the threshold year show "-" as the age and keep
                            // the neutral colour.
                            if (dt.Year > 2007)
                            {
                                // Age is measured in years of 365.25 days. Example: a date 1169
                                // days ago gives 3.2 yrs, which is at least 2 but under 5, so it
                                // gets the middle colour.
                                double years = (DateTime.Now - dt).TotalDays / 365.25;
                                age = years.ToString("N1") + " yrs";
                                color = years >= 5 ? "#C92A2A" : (years >= 2 ? "#E8590C" : "#2B8A3E");
                            }
                            else age = "-";
                        }
                        catch { }
                    }
                    rows.Add(new DriverRow
                    {
                        Device = name,
                        Cls = mo["DeviceClass"] as string,
                        Maker = mo["Manufacturer"] as string,
                        Version = ver,
                        DateStr = datestr,
                        Age = age,
                        AgeColor = color
                    });
                }
            }
            // Drivers are sorted by device name, ignoring case. Problem devices are not sorted and
            // stay in WMI order.
            var sorted = rows.OrderBy(r => r.Device, StringComparer.OrdinalIgnoreCase).ToList();
            // Devices with problems (yellow bang) can have NO installed driver - flag them so they are
            // found at update time (Microsoft Update often supplies the missing driver).
            var probs = new List<DriverRow>();
            try
            {
                // Only devices whose ConfigManagerErrorCode is non-zero are read. Each becomes a
                // row whose Age column holds the problem description.
                using (var sp = new ManagementObjectSearcher(
                    "SELECT Name, DeviceID, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0"))
                {
                    foreach (ManagementObject mo in sp.Get())
                    {
                        int code = Convert.ToInt32(mo["ConfigManagerErrorCode"]);
                        // Codes 22 and 45 are skipped and never listed.
                        if (code == 22 || code == 45) continue;
                        string nm = mo["Name"] as string;
                        // An unnamed device falls back to its DeviceID, and then to a fixed label.
                        if (string.IsNullOrEmpty(nm)) nm = mo["DeviceID"] as string ?? "Unknown device";
                        probs.Add(new DriverRow
                        {
                            Device = nm,
                            Cls = "PROBLEM",
                            Maker = "",
                            Version = "",
                            DateStr = "",
                            Age = CmErrorDesc(code),
                            AgeColor = "#C92A2A"
                        });
                    }
                }
            }
            catch { }
            // Problem rows come first, which is why the scan log says they are at the top of the
            // list.
            return probs.Concat(sorted).ToList();
        }

        private static string CmErrorDesc(int code)
        {
            // Known codes get a short label that includes the number. Any other code falls back to
            // a generic label, for example 99 gives "problem (code 99)".
            switch (code)
            {
                case 28: return "NO DRIVER (code 28)";
                case 31: return "not working properly (code 31)";
                case 43: return "reported a failure (code 43)";
                case 10: return "cannot start (code 10)";
                case 1: return "misconfigured (code 1)";
                case 12: return "resource conflict (code 12)";
                default: return "problem (code " + code + ")";
            }
        }
    }
}

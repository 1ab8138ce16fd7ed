/*
 * Installs chosen driver updates through the Windows Update Agent COM API, optionally after making
 * a system restore point. If a restore point is requested, the method sets the restore point
 * frequency registry value to zero and creates the point through WMI. It then puts the old value
 * back, or deletes it, in a finally block, and reports any failure only as a warning. Next it
 * searches for driver updates that are not installed and not hidden, keeps those whose UpdateID is
 * in ids, and accepts their EULAs. It downloads and installs them as one collection and tallies
 * the result of each update. Headline steps go to status and details go to log.
 */
using System;
using System.Collections.Generic;
using System.Management;
using Microsoft.Win32;

namespace Deckhand
{
    public partial class MainApp
    {
        // Download and install the selected drivers via the Windows Update API.
        // Returns: number installed, number failed, reboot-required.
        private static Tuple<int, int, bool> InstallDrivers(List<string> ids, bool restorePoint,
            IProgress<string> log, IProgress<string> status)
        {
            // A restore point failure never stops the driver install, because the catch below
            // turns it into a log warning.
            if (restorePoint)
            {
                status.Report("Creating a system restore point...");
                // Stays null when the value did not exist, so the finally block deletes it instead
                // of writing it back.
                object origFreq = null;
                try
                {
                    // Lift the once-per-24-hours restore point throttle for this call.
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(
                        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore", true))
                    {
                        if (k != null)
                        {
                            origFreq = k.GetValue("SystemRestorePointCreationFrequency");
                            k.SetValue("SystemRestorePointCreationFrequency", 0, RegistryValueKind.DWord);
                        }
                    }
                    ManagementClass sr = new ManagementClass(
                        new ManagementScope(@"\\.\root\default"),
                        new ManagementPath("SystemRestore"), null);
                    // The drive path is the SystemDrive variable plus a backslash, so "C:" becomes
                    // "C:\".
                    try { sr.InvokeMethod("Enable", new object[] { Environment.GetEnvironmentVariable("SystemDrive") + "\\" }); } catch { } // already enabled is fine
                    // 12 is the settings-change restore point type and 100 marks the start of a
                    // system change. A non-zero return value means no restore point was made.
                    object rc = sr.InvokeMethod("CreateRestorePoint", new object[] { "DECKHAND - before driver installation", 12u, 100u });
                    // This throw lands in the catch below, so a failed restore point is logged and
                    // installation still goes ahead.
                    if (Convert.ToUInt32(rc) != 0) throw new Exception("CreateRestorePoint returned " + rc + ".");
                    log.Report("Restore point created.");
                }
                catch (Exception ex)
                {
                    log.Report("WARNING: restore point failed: " + ex.Message);
                }
                finally
                {
                    try
                    {
                        using (RegistryKey k2 = Registry.LocalMachine.OpenSubKey(
                            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore", true))
                        {
                            if (k2 != null)
                            {
                                // Passing false means a value that is already missing raises no
                                // error.
                                if (origFreq == null) k2.DeleteValue("SystemRestorePointCreationFrequency", false);
                                else k2.SetValue("SystemRestorePointCreationFrequency", origFreq);
                            }
                        }
                    }
                    catch { }
                }
            }

            status.Report("Fetching the selected drivers...");
            // One session creates the searcher, the downloader and the installer, so they all act
            // on the same update objects.
            dynamic session = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.Session"));
            dynamic searcher = session.CreateUpdateSearcher();

            // Search the Microsoft Update service instead of the default one.
            try
            {
                dynamic sm = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.ServiceManager"));
                // If this block throws, the searcher keeps its default server selection.
                sm.AddService2("7971f918-a847-4430-9279-4a52d1efe18d", 7, "");
                searcher.ServerSelection = 3; // ssOthers
                searcher.ServiceID = "7971f918-a847-4430-9279-4a52d1efe18d";
            }
            catch { } // offline or catalog unavailable: fall back to the Windows Update service

            // Exceptions from Search, Download and Install are not caught here and go to the
            // caller.
            dynamic found = searcher.Search("IsInstalled=0 and IsHidden=0 and Type='Driver'");

            dynamic coll = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.UpdateColl"));
            int foundCount = found.Updates.Count;
            for (int i = 0; i < foundCount; i++)
            {
                dynamic u = found.Updates.Item(i);
                // List.Contains matches ids exactly as strings; ids that match nothing in the
                // search are silently skipped.
                if (!ids.Contains((string)u.Identity.UpdateID)) continue;
                if (!(bool)u.EulaAccepted) u.AcceptEula();
                coll.Add(u);
            }
            // An empty collection throws instead of returning zero counts.
            if ((int)coll.Count == 0) throw new Exception("Selected updates not found (they may have been installed already).");

            status.Report("Downloading " + (int)coll.Count + " packages from Microsoft servers...");
            dynamic dl = session.CreateUpdateDownloader();
            dl.Updates = coll;
            dl.Download();
            log.Report("Downloaded " + (int)coll.Count + " packages.");

            status.Report("Installing drivers...");
            dynamic inst = session.CreateUpdateInstaller();
            inst.Updates = coll;
            dynamic result = inst.Install();

            int ok = 0, fail = 0;
            // Result i pairs with coll.Item(i), so each outcome is logged under the right title,
            // and any code other than 2 counts as a failure.
            for (int i = 0; i < (int)coll.Count; i++)
            {
                int rc = (int)result.GetUpdateResult(i).ResultCode; // 2=succeeded
                if (rc == 2) { ok++; log.Report("OK: " + (string)coll.Item(i).Title); }
                else { fail++; log.Report("FAILED (code " + rc + "): " + (string)coll.Item(i).Title); }
            }
            // RebootRequired comes from the installation as a whole, not from any one update.
            return Tuple.Create(ok, fail, (bool)result.RebootRequired);
        }
    }
}

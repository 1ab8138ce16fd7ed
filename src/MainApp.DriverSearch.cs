/*
 * Lists driver updates from the Windows Update Agent COM API that are neither installed nor
 * hidden, returning each as a pre-checked UpdateRow. CreateSearcher builds the searcher and tries
 * to point it at Microsoft Update, keeping the default catalog if that fails. SearchDriverUpdates
 * runs the query and copies the fields. Status messages go to the optional log.
 */
using System;
using System.Collections.Generic;

namespace Deckhand
{
    public partial class MainApp
    {
        // ===== Windows Update catalog: Microsoft Update (opt-in) =====
        private static object CreateSearcher(IProgress<string> log)
        {
            // Microsoft Update (7971f918-...) is a superset of Windows Update. Opt in so the search
            // covers driver updates delivered via Microsoft Update instead of only plain Windows Update.
            dynamic session = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.Session"));
            dynamic searcher = session.CreateUpdateSearcher();
            try
            {
                dynamic sm = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.ServiceManager"));
                sm.AddService2("7971f918-a847-4430-9279-4a52d1efe18d", 7, "");
                searcher.ServerSelection = 3; // ssOthers - use the registered (Microsoft Update) service
                searcher.ServiceID = "7971f918-a847-4430-9279-4a52d1efe18d";
                if (log != null) log.Report("Catalog: full Microsoft Update (not just Windows Update).");
            }
            catch
            {
                // Any failure in the opt-in is swallowed, and the searcher is still returned and
                // used.
                if (log != null) log.Report("Catalog: Windows Update (Microsoft Update opt-in failed).");
            }
            return searcher;
        }

        private static List<UpdateRow> SearchDriverUpdates(IProgress<string> log)
        {
            dynamic searcher = CreateSearcher(log);
            dynamic result = searcher.Search("IsInstalled=0 and IsHidden=0 and Type='Driver'");
            var list = new List<UpdateRow>();
            int count = result.Updates.Count;
            for (int i = 0; i < count; i++)
            {
                dynamic u = result.Updates.Item(i);
                // Title and UpdateID are not guarded, so an exception here ends the whole search.
                var row = new UpdateRow { Checked = true, Title = (string)u.Title, UpdateID = (string)u.Identity.UpdateID };
                // Each optional field has its own try, so a failure blanks only that column.
                try { row.Maker = (string)u.DriverManufacturer; } catch { row.Maker = ""; }
                try { row.DateStr = ((DateTime)u.DriverVerDate).ToString("yyyy-MM-dd"); } catch { row.DateStr = ""; }
                // For example, 5242880 bytes gives "5.0 MB"; zero gives an empty string.
                try { double mb = Convert.ToDouble(u.MaxDownloadSize) / 1048576.0; row.Size = mb > 0 ? mb.ToString("N1") + " MB" : ""; } catch { row.Size = ""; }
                list.Add(row);
            }
            return list;
        }
    }
}

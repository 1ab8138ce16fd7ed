/*
 * Parses the private Xaml constant as plain XML and checks it against the names MainApp's code
 * expects. The set of x:Name values must equal the list exactly, and each tab, in document order,
 * must hold its listed header, list and key controls.
 */
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Deckhand;
using Xunit;

namespace Deckhand.Tests
{
    public class WindowTests
    {
        static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

        [Fact]
        public void Xaml_HoldsEveryControlTheConstructorWiresInTheTabTheCodeSwitchesTo()
        {
            // A const is a static literal field, so reflection with Static | NonPublic finds it
            // and GetValue returns the markup text.
            var xaml = (string)typeof(MainApp).GetField("Xaml", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var window = XDocument.Parse(xaml).Root;
            var names = window.Descendants().Select(e => (string)e.Attribute(X + "Name")).Where(n => n != null).ToList();
            string[] need = { "txtCounts", "btnScan", "btnSearch", "btnInstall", "btnBackup", "chkRestore", "tabs",
                "txtFilter", "lvDrivers", "lvUpdates", "lvApps", "lvClean", "lvStart", "pnlNoUpdates",
                "btnCheckAll", "btnCheckNone", "btnCleanCalc", "btnCleanRun", "btnStartToggle",
                "btnStartRefresh", "btnStartOpen", "btnVendors", "lvTools", "btnToolRun",
                "lvPack", "btnPackInstall", "btnPackRefresh",
                "txtLog", "txtStatus", "dotBusy", "tabHdr1", "tabHdr2", "tabHdr3", "tabHdr4",
                "tabHdr5", "tabHdr6", "tabHdr7" };
            // Both sides are sorted and compared whole, so a missing, extra or duplicated name
            // fails the test.
            Assert.Equal(need.OrderBy(n => n), names.OrderBy(n => n));

            var tabs = window.Descendants().Where(e => e.Name.LocalName == "TabItem").ToList();
            string[][] inTab =
            {
                new[] { "tabHdr1", "lvDrivers", "txtFilter" }, new[] { "tabHdr2", "lvUpdates", "pnlNoUpdates" },
                new[] { "tabHdr3", "lvApps" }, new[] { "tabHdr4", "lvClean", "btnCleanCalc" },
                new[] { "tabHdr5", "lvStart", "btnStartToggle" }, new[] { "tabHdr6", "lvTools", "btnToolRun" },
                new[] { "tabHdr7", "lvPack", "btnPackInstall" }
            };
            Assert.Equal(inTab.Length, tabs.Count);
            // Subset only requires the listed names; a tab may hold more controls than these.
            for (int i = 0; i < tabs.Count; i++)
                Assert.Subset(tabs[i].Descendants().Select(e => (string)e.Attribute(X + "Name")).ToHashSet(), inTab[i].ToHashSet());
        }
    }
}

/*
 * Checks MainApp.ParseWingetUpgrades against hand-built tables laid out like winget's upgrade
 * listing. The first test reads a full table with header, dash line and footer. The second shows
 * that the same column positions still parse under Polish titles and that a missing Source column
 * lets Available run to the line end. It also shows that a row with a bad id is skipped and that a
 * short line ends the table.
 */
using System;
using Deckhand;
using Xunit;

namespace Deckhand.Tests
{
    public class AppUpdateTests
    {
        // One line of a winget table, each column padded to the same width as the header's.
        internal static string Row(string name, string id, string version, string available, string source)
        {
            // Columns start at 0, 17, 41, 54 and 65 (widths 17, 24, 13, 11). TrimEnd removes the
            // padding, so an empty last column leaves the line ending right after Available. A
            // value longer than its width, like "121.0.1 beta" at 12 characters against 11, pushes
            // the rest of the line right.
            return string.Format("{0,-17}{1,-24}{2,-13}{3,-11}{4}", name, id, version, available, source).TrimEnd();
        }

        [Fact]
        public void ParseWingetUpgrades_ReadsEachUpgradableApp()
        {
            string output = string.Join("\r\n", new[]
            {
                Row("Name", "Id", "Version", "Available", "Source"),
                new string('-', 70),
                Row("Mozilla Firefox", "Mozilla.Firefox", "120.0", "121.0.1", "winget"),
                Row("7-Zip 23.01", "7zip.7zip", "23.01", "24.08", "winget"),
                "2 upgrades available.",
                ""
            });

            var rows = MainApp.ParseWingetUpgrades(output);

            Assert.Equal(2, rows.Count);
            Assert.Equal("Mozilla Firefox", rows[0].Name);
            Assert.Equal("Mozilla.Firefox", rows[0].Id);
            Assert.Equal("120.0", rows[0].Current);
            Assert.Equal("121.0.1", rows[0].Available);
            Assert.Equal("7zip.7zip", rows[1].Id);
            Assert.Equal("23.01", rows[1].Current);
            Assert.Equal("24.08", rows[1].Available);
        }

        [Fact]
        public void ParseWingetUpgrades_FollowsTheHeaderAndDropsWhatItCannotUse()
        {
            // Polish column titles
            var polish = MainApp.ParseWingetUpgrades(string.Join("\n", new[]
            {
                Row("Nazwa", "Id", "Wersja", "Dostępna", "Źródło"),
                new string('-', 70),
                Row("Mozilla Firefox", "Mozilla.Firefox", "120.0", "121.0.1", "winget")
            }));
            Assert.Equal("Mozilla.Firefox", Assert.Single(polish).Id);
            Assert.Equal("121.0.1", polish[0].Available);
            Assert.Equal("winget", polish[0].Source);

            // No Source column: Available runs to the end of the line.
            var noSource = MainApp.ParseWingetUpgrades(string.Join("\n", new[]
            {
                Row("Name", "Id", "Version", "Available", ""),
                Row("Mozilla Firefox", "Mozilla.Firefox", "120.0", "121.0.1 beta", "")
            }));
            // That table has no dash line at all, and Source comes back as an empty string, not
            // null.
            Assert.Equal("121.0.1 beta", Assert.Single(noSource).Available);
            Assert.Equal("", noSource[0].Source);

            // A row whose id fails the pattern is dropped; a line too short to reach Available
            // ends the table.
            var rows = MainApp.ParseWingetUpgrades(string.Join("\n", new[]
            {
                Row("Name", "Id", "Version", "Available", "Source"),
                Row("Evil", "Evil;calc.exe", "1.0", "2.0", "winget"),
                Row("7-Zip", "7zip.7zip", "23.01", "24.08", "winget"),
                "1 upgrade available.",
                Row("Git", "Git.Git", "2.40.0", "2.47.1", "winget")
            }));
            // The footer "1 upgrade available." is 20 characters, short of column 54, so the row
            // after it is never read.
            Assert.Equal("7zip.7zip", Assert.Single(rows).Id);
        }
    }
}

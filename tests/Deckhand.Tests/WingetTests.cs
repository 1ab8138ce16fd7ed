/*
 * Runs the winget-based jobs against a stub. The constructor writes the four-package state below
 * to a fresh scratch file, puts the repository's stubs folder first on PATH so winget resolves to
 * the stub, and points WINGET_STATE at the file. xUnit builds a new instance for each test, so
 * every test starts from the same four packages. Dispose puts PATH and WINGET_STATE back and
 * deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Deckhand;
using Xunit;

namespace Deckhand.Tests
{
    // The app-update, app-install and starter-pack jobs, with stubs/winget.exe first on PATH.
    [Collection("Environment")]
    public class WingetTests : IDisposable
    {
        // id, name, installed version (empty: not installed), available version
        const string Packages =
            "Mozilla.Firefox\tMozilla Firefox\t120.0\t121.0.1\n" +
            "7zip.7zip\t7-Zip\t23.01\t23.01\n" +
            "VideoLAN.VLC\tVLC media player\t3.0.18\t3.0.20\n" +
            "Git.Git\tGit\t\t2.47.1\n";

        private readonly EnvScope _env = new EnvScope();
        private readonly string _dir = Internals.NewScratchDir();

        public WingetTests()
        {
            string state = Path.Combine(_dir, "winget-state.txt");
            File.WriteAllText(state, Packages);
            _env.Set("PATH", Internals.RepoDir("stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"))
                .Set("WINGET_STATE", state);
        }

        public void Dispose()
        {
            _env.Dispose();
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void SearchAppUpdates_ListsTheInstalledAppsThatHaveAnUpgrade()
        {
            var rows = Internals.Call<List<AppRow>>("SearchAppUpdates");

            // The second package is left out because its installed and available versions match,
            // and the fourth because it has no installed version.
            Assert.Equal(new[] { "Mozilla.Firefox", "VideoLAN.VLC" }, rows.Select(r => r.Id));
            Assert.Equal("120.0", rows[0].Current);
            Assert.Equal("121.0.1", rows[0].Available);
            Assert.Equal("3.0.18", rows[1].Current);
            Assert.Equal("3.0.20", rows[1].Available);
        }

        [Fact]
        public void UpgradeApp_UpgradesTheAppAndRefusesABadId()
        {
            var vlc = Internals.Call<List<AppRow>>("SearchAppUpdates").Single(r => r.Id == "VideoLAN.VLC");
            var log = new Lines();

            Assert.True(Internals.Call<bool>("UpgradeApp", vlc, log));
            Assert.DoesNotContain(Internals.Call<List<AppRow>>("SearchAppUpdates"), r => r.Id == "VideoLAN.VLC");
            Assert.Contains("  Successfully installed", log);
            // After the upgrade, that package no longer appears among the upgrades, and no
            // full-block (U+2588) characters reach the log.
            Assert.DoesNotContain(log, l => l.Contains("\u2588"));

            var bad = new AppRow { Name = "Firefox", Id = "Mozilla.Firefox --force", Current = "120.0", Available = "121.0.1" };
            // An id carrying a space and an option is refused: the call returns false, and the
            // first package is still upgradable afterwards.
            Assert.False(Internals.Call<bool>("UpgradeApp", bad, new Lines()));
            Assert.Contains(Internals.Call<List<AppRow>>("SearchAppUpdates"), r => r.Id == "Mozilla.Firefox");
        }

        [Fact]
        public void StarterPack_ListsInstalledIdsAndInstallsAMissingApp()
        {
            var before = Internals.Call<HashSet<string>>("ListInstalledIds");
            // Ids come back lower-cased, and the fourth package, with no installed version, is
            // missing from the set.
            Assert.Equal(new[] { "7zip.7zip", "mozilla.firefox", "videolan.vlc" }, before.OrderBy(i => i));

            var git = new PackRow { Name = "Git", Id = "Git.Git" };
            Assert.True(Internals.Call<bool>("InstallPackApp", git, new Lines()));
            Assert.Contains("git.git", Internals.Call<HashSet<string>>("ListInstalledIds"));

            var unknown = new PackRow { Name = "Nothing", Id = "No.Such.App" };
            var log = new Lines();
            Assert.False(Internals.Call<bool>("InstallPackApp", unknown, log));
            // The stub's failure surfaces as a false result and a log line starting "FAILED (code
            // 1)".
            Assert.Contains(log, l => l.StartsWith("FAILED (code 1)"));
        }
    }
}

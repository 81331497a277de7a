/*
 * Tests the launcher's install-side code against real per-user state and a scratch folder: saving
 * game options, reading resolutions, the multi-host registry values, wiping and finishing an
 * install, checking install folders, and uninstalling. Each test gets its own TempFolder. The
 * constructor notes whether two registry keys already existed, so Dispose deletes only the ones a
 * test created. Dispose always drops the Apps entry and State.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace DrasaTra.Tests
{
    /// <summary>Options, install and uninstall, which all write per-user state; each test puts it back.</summary>
    public sealed class InstallTests : IDisposable
    {
        /// <summary>
        /// Per-user keys these tests may write; the flags below record whether each existed before
        /// the test, so cleanup never removes a key the machine already had.
        /// </summary>
        private const string ClientKey = @"SOFTWARE\Webzen\Mu2\Config";
        private const string MultiKey = @"Software\DrasaTra\Multi";
        private readonly TempFolder _folder = new TempFolder();
        /// <summary>
        /// Field initializers run when each test's instance is built, before the test body writes
        /// anything.
        /// </summary>
        private readonly bool _hadClientKey = Exists(ClientKey);
        private readonly bool _hadMultiKey = Exists(MultiKey);

        private static bool Exists(string key)
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key))
                return k != null;
        }

        public void Dispose()
        {
            if (!_hadClientKey) Registry.CurrentUser.DeleteSubKeyTree(ClientKey, false);
            if (!_hadMultiKey) Registry.CurrentUser.DeleteSubKeyTree(MultiKey, false);
            // Deleted unconditionally with throwOnMissingSubKey false, since only the Finish and
            // Uninstall tests create it and a missing key must not fail cleanup.
            Registry.CurrentUser.DeleteSubKeyTree(Uninstaller.AppsKey, false);
            State.Clear();
            _folder.Dispose();
        }

        [Fact]
        public void OptionsSurviveSaveThenLoad()
        {
            var saved = new GameOptions.Snapshot { WindowMode = false, Music = true, Sound = false, Language = "Por", DivineLanguage = "pt" };
            GameOptions.Save(saved, new ResolutionEntry { Index = 14, Width = 1920, Height = 1080 });

            GameOptions.Snapshot loaded = GameOptions.Load();
            Assert.Equal(14, loaded.ResolutionIndex);
            Assert.False(loaded.WindowMode);
            Assert.True(loaded.Music);
            Assert.False(loaded.Sound);
            Assert.Equal("Por", loaded.Language);
            Assert.Equal("pt", loaded.DivineLanguage);

            // Back to automatic: the old language stays stored, but the flag makes Load skip it.
            saved.DivineLanguage = "";
            // A null resolution is saved, yet the index 14 saved earlier is still read back below.
            GameOptions.Save(saved, null);
            Assert.Equal("", GameOptions.Load().DivineLanguage);
            Assert.Equal(14, GameOptions.Load().ResolutionIndex);
        }

        [Fact]
        public void ResolutionsComeFromTheGameOrTheFallback()
        {
            // Three entries. The first keeps index 7. The second has no index and comes out as 1.
            // The third, whose name has no dimensions, is left out. Names are spaced and get a
            // reduced ratio: 1920/1080 divided by 120 gives 16:9, and 1280/1024 divided by 256
            // gives 5:4.
            _folder.Write("Data/Resolutions.xml",
                "<Resolution name=\"1920 x 1080\" index=\"7\"/><Resolution name=\"1280x1024\"/><Resolution name=\"larga\" index=\"2\"/>");

            var list = GameOptions.LoadResolutions(_folder.Path);
            Assert.Equal(new[] { 7, 1 }, list.Select(r => r.Index));
            Assert.Equal("1920 x 1080 (16:9)", list[0].Name);
            Assert.Equal("1280 x 1024 (5:4)", list[1].Name);

            // Malformed XML and an empty folder path both give the full built-in Fallback list.
            _folder.Write("Data/Resolutions.xml", "<Resolution name=\"800x600\" <quebrado");
            Assert.Equal(GameOptions.Fallback.Length, GameOptions.LoadResolutions(_folder.Path).Count);
            Assert.Equal(GameOptions.Fallback.Length, GameOptions.LoadResolutions("").Count);
        }

        [Fact]
        public void MultiHostFollowsTheWindowMode()
        {
            // Seeds a window width so the test can see it removed.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(MultiKey))
                key.SetValue("WinW", 800);

            // With false, per the asserts below, WinW is deleted and Maximized and Borderless are
            // set to 1.
            GameOptions.ApplyToMultiHost(false);

            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(MultiKey))
            {
                Assert.Null(key.GetValue("WinW"));
                Assert.Equal(1, key.GetValue("Maximized"));
                Assert.Equal(1, key.GetValue("Borderless"));
            }
        }

        [Fact]
        public void WipeGameRemovesTheGameButKeepsOtherRootFiles()
        {
            _folder.Write("x64/dvn.exe", "cliente");
            _folder.Write("Data/a.bin", "dados");
            _folder.Write("bass.dll", "som");
            _folder.Write("notas do jogador.txt", "minhas notas");
            // The list does not name x64, yet the asserts expect it gone. The player's notes file
            // is not named either and must stay.
            FileList list = FileList.Parse("#\nbass.dll|DEADBEEF|3\nData/a.bin|DEADBEEF|5\n", "https://cdn.example/l.txt");

            Installer.WipeGame(_folder.Path, list);

            Assert.False(Directory.Exists(Path.Combine(_folder.Path, "x64")));
            Assert.False(Directory.Exists(Path.Combine(_folder.Path, "Data")));
            Assert.False(_folder.Has("bass.dll"));
            Assert.True(_folder.Has("notas do jogador.txt"));
        }

        [Fact]
        public void FinishCopiesTheLauncherAndRegistersTheUninstaller()
        {
            string installed = Installer.Finish(_folder.Path, false);

            string expected = Path.Combine(_folder.Path, Path.GetFileName(AppPaths.ExecutablePath));
            Assert.Equal(expected, installed);
            // Equal length shows that the running executable itself was copied into the folder.
            Assert.Equal(new FileInfo(AppPaths.ExecutablePath).Length, new FileInfo(installed).Length);
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Uninstaller.AppsKey))
            {
                Assert.Equal("\"" + expected + "\" /desinstalar", key.GetValue("UninstallString"));
                Assert.Equal(_folder.Path, key.GetValue("InstallLocation"));
            }
        }

        [Fact]
        public void RejectionReasonRefusesRelativeAndRootFoldersAndProbesWithoutTrace()
        {
            // Relative, empty and drive-root paths each get a reason; null means the folder is
            // accepted.
            Assert.NotNull(Game.RejectionReason("jogo"));
            Assert.NotNull(Game.RejectionReason(""));
            Assert.NotNull(Game.RejectionReason(Path.GetPathRoot(_folder.Path)));

            // A folder that does not exist yet is accepted, and checking it must not create it or
            // its parent.
            string fresh = Path.Combine(_folder.Path, "novo", "DrasaTra") + Path.DirectorySeparatorChar;
            Assert.Null(Game.RejectionReason(fresh));
            Assert.False(Directory.Exists(Path.Combine(_folder.Path, "novo")));
            Assert.Null(Game.RejectionReason(_folder.Path));
            // Checking an existing folder leaves it empty.
            Assert.Empty(Directory.EnumerateFileSystemEntries(_folder.Path));
        }

        [Fact]
        public void UninstallLeavesOnlyThePlayersFilesAndDropsTheAppsEntry()
        {
            _folder.Write("x64/dvn.exe", "cliente");
            _folder.Write("Data/Local/config.ini", "opcoes");
            _folder.Write("Data/a.bin", "dados");
            // This is not the running executable, so Remove deletes it like any other file.
            _folder.Write("launcher.exe", "launcher");
            Uninstaller.Register(_folder.Path);
            // Set so the test can see State.Clear reset it to empty.
            State.InstalledVersion = "2026.12.14.1000";

            Uninstaller.Uninstall(_folder.Path);

            // Data/Local/config.ini is the only file left, kept by the protected-path check, so
            // its parent folders stay too.
            Assert.Equal(new[] { Path.Combine(_folder.Path, "Data", "Local", "config.ini") },
                Directory.EnumerateFiles(_folder.Path, "*", SearchOption.AllDirectories));
            // x64 is emptied and deleted, leaving Data as the only top-level folder.
            Assert.Equal(new[] { Path.Combine(_folder.Path, "Data") }, Directory.EnumerateDirectories(_folder.Path));
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Uninstaller.AppsKey))
                Assert.Null(key);
            Assert.Equal("", State.InstalledVersion);
        }

        [Fact]
        public void UninstallRefusesWhileTheGameRunsFromTheFolder()
        {
            // A real process started from the folder's client path, which is what IsRunning looks for.
            string client = Path.Combine(_folder.Path, "x64", "dvn.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(client));
            // Copies the system's sleep program under the client's name so a real process runs
            // from that path; this needs a Unix-like test host.
            File.Copy("/bin/sleep", client);
            using (Process game = Process.Start(new ProcessStartInfo(client, "30") { UseShellExecute = false }))
            {
                try
                {
                    // The refusal comes before any deletion, as the client file still being there
                    // shows.
                    Assert.Throws<LauncherException>(() => Uninstaller.Uninstall(_folder.Path));
                    Assert.True(File.Exists(client));
                }
                finally
                {
                    // Killed in finally so the 30-second process never outlives a failed assertion
                    // while TempFolder.Dispose deletes the folder.
                    game.Kill();
                    game.WaitForExit();
                }
            }
        }
    }
}

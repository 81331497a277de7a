/*
 * Drives Updater and Net end to end against a TestServer and a TempFolder game directory. Publish
 * serves a signed file list under game/. Check runs a fresh Updater on a list URL. The tests
 * assert what is flagged outdated or removable, what ApplyAsync writes and deletes, and what State
 * records. State is cleared before and after each test, because the installed version and per-file
 * keys it holds change how a fast check compares files.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace DrasaTra.Tests
{
    public sealed class UpdaterTests : IDisposable
    {
        private const string Version = "2026.12.14.1000";
        private readonly TestServer _server = new TestServer();
        private readonly TempFolder _game = new TempFolder();

        public UpdaterTests()
        {
            State.Clear();
        }

        public void Dispose()
        {
            State.Clear();
            _server.Dispose();
            _game.Dispose();
        }

        private static byte[] Bytes(string text)
        {
            return new UTF8Encoding(false).GetBytes(text);
        }

        /// <summary>
        /// Builds one entry line as path|CRC|size, optionally followed by the lowercase hex SHA-256
        /// of the content.
        /// </summary>
        private static string Line(string path, byte[] content, bool withSha = false)
        {
            string line = path + "|" + Crc32.OfBytes(content) + "|" + content.Length;
            if (withSha)
            {
                using (var sha = SHA256.Create())
                    line += "|" + BitConverter.ToString(sha.ComputeHash(content)).Replace("-", "").ToLowerInvariant();
            }
            return line + "\n";
        }

        /// <summary>Serves the files under game/ and the signed list beside them; returns the list's URL.</summary>
        private string Publish(string version, params string[] entries)
        {
            // Entries go after the # line that ends the header, and the list is served at
            // game/filelist.txt, so entry paths resolve under game/.
            string text = "DRASATRA-FILELIST\nversion=" + version + "\ntitle=Teste\n"
                + "objects=" + _server.Url + "objects/\n#\n" + string.Concat(entries);
            return _server.Put("game/filelist.txt", Signer.Sign(text));
        }

        private Task<CheckResult> Check(string url, CheckMode mode)
        {
            // A fresh Updater each call, so a check depends only on the folder, the list and
            // State.
            return new Updater(_game.Path, null).CheckAsync(url, mode, CancellationToken.None);
        }

        [Fact]
        public async Task UpdateDownloadsRemovesAndSparesProtectedFiles()
        {
            byte[] client = Bytes("cliente novo");
            byte[] music = Bytes("musica do reino");
            _server.Put("game/x64/dvn.exe", client);
            // objects= is plain http here, which SafeUrlOrNull refuses, so this file must come
            // from the list's own folder, and still pass its SHA-256.
            _server.Put("game/Data/music.bin", music);
            _game.Write("old.dll", "velho");
            _game.Write("config.ini", "opcoes do jogador");
            _game.Write("ScreenShots/shot.jpg", "foto");
            // config.ini is listed with the server's content but is protected, so it is neither
            // outdated nor overwritten. The delete of ScreenShots/shot.jpg is overridden by
            // protection, so only old.dll is removable.
            string url = Publish(Version,
                Line("x64/dvn.exe", client),
                Line("Data/music.bin", music, withSha: true),
                Line("config.ini", Bytes("opcoes do servidor")),
                "!old.dll\n", "!ScreenShots/shot.jpg\n");

            var updater = new Updater(_game.Path, null);
            CheckResult check = await updater.CheckAsync(url, CheckMode.Fast, CancellationToken.None);
            // Not in list order: Data/music.bin comes before x64/dvn.exe.
            Assert.Equal(new[] { "Data/music.bin", "x64/dvn.exe" }, check.Outdated.Select(e => e.Path));
            Assert.Equal(new[] { "old.dll" }, check.Removable.Select(e => e.Path));

            Assert.False(await updater.ApplyAsync(check, CancellationToken.None));

            Assert.Equal("cliente novo", _game.Read("x64/dvn.exe"));
            Assert.Equal("musica do reino", _game.Read("Data/music.bin"));
            Assert.False(_game.Has("old.dll"));
            Assert.Equal("opcoes do jogador", _game.Read("config.ini"));
            Assert.True(_game.Has("ScreenShots/shot.jpg"));

            // A second check of the same list finds nothing to do, showing that State recorded the
            // version and each file's key.
            CheckResult again = await Check(url, CheckMode.Fast);
            Assert.Empty(again.Outdated);
            Assert.Empty(again.Removable);
            Assert.Equal(Version, State.InstalledVersion);
            // For each path the snapshot stores the key State derives from its list entry;
            // x64/dvn.exe is entry 0.
            Assert.Equal(State.InstalledKey(check.List.Entries[0]), State.InstalledFiles(Version)["x64/dvn.exe"]);
        }

        [Fact]
        public async Task RefusesUnsignedTamperedAndOlderLists()
        {
            byte[] client = Bytes("cliente");
            // One signed body reused for both the tampered list and the older-version case.
            string signed = Signer.Sign("version=" + Version + "\n#\n" + Line("x64/dvn.exe", client));

            string unsigned = _server.Put("game/unsigned.txt", "version=" + Version + "\n#\n" + Line("x64/dvn.exe", client));
            await Assert.ThrowsAsync<LauncherException>(() => Check(unsigned, CheckMode.Fast));

            // Raises the size field from 7 to 8 after signing, so the text no longer matches its
            // signature.
            string tampered = _server.Put("game/tampered.txt", signed.Replace("|" + client.Length, "|" + (client.Length + 1)));
            await Assert.ThrowsAsync<LauncherException>(() => Check(tampered, CheckMode.Fast));

            string good = _server.Put("game/good.txt", signed);
            // An installed version later than the list's, so an otherwise valid, signed list is
            // refused as older.
            State.InstalledVersion = "2026.12.15.0000";
            var older = await Assert.ThrowsAsync<LauncherException>(() => Check(good, CheckMode.Fast));
            Assert.Contains("mais antiga", older.Message);
        }

        [Fact]
        public async Task FullCheckFindsSameSizeChangeThatFastPasses()
        {
            // Both contents are 10 bytes, so size alone cannot tell them apart.
            byte[] served = Bytes("conteudo A");
            _game.Write("Data/item.bin", "conteudo B");
            string url = Publish(Version, Line("Data/item.bin", served));
            // With this version marked installed, the fast check accepts the matching size; the
            // full check looks at content and flags the file.
            State.InstalledVersion = Version;

            Assert.Empty((await Check(url, CheckMode.Fast)).Outdated);
            Assert.Single((await Check(url, CheckMode.Full)).Outdated);
        }

        [Fact]
        public async Task NewVersionChecksChangedEntriesByCrcThroughTheSnapshot()
        {
            byte[] first = Bytes("versao um");
            _server.Put("game/Data/item.bin", first);
            string url = Publish(Version, Line("Data/item.bin", first));
            var updater = new Updater(_game.Path, null);
            // Applying records the first file's key in the snapshot under the first version.
            await updater.ApplyAsync(await updater.CheckAsync(url, CheckMode.Fast, CancellationToken.None), CancellationToken.None);

            // Same size, other content: only the snapshot's key tells a fast check to look closer.
            byte[] second = Bytes("versao 2!");
            // Both versions of the content are 9 bytes, so only the key stored for the earlier
            // version tells the fast check this file changed.
            url = Publish("2026.12.15.1000", Line("Data/item.bin", second));
            Assert.Single((await Check(url, CheckMode.Fast)).Outdated);
        }

        [Fact]
        public async Task CorruptDownloadFailsAndLeavesNoFile()
        {
            // Served and listed contents are both 14 bytes, so the size passes and only the CRC
            // check catches the difference.
            _server.Put("game/Data/item.bin", Bytes("bytes trocados"));
            string url = Publish(Version, Line("Data/item.bin", Bytes("bytes esperado")));
            var updater = new Updater(_game.Path, null);
            CheckResult check = await updater.CheckAsync(url, CheckMode.Fast, CancellationToken.None);

            var error = await Assert.ThrowsAsync<LauncherException>(() => updater.ApplyAsync(check, CancellationToken.None));
            Assert.Contains("CRC", error.Message);
            // Either Data was never created or it holds no file: the bad download leaves nothing
            // behind.
            Assert.False(Directory.Exists(Path.Combine(_game.Path, "Data"))
                && Directory.EnumerateFiles(Path.Combine(_game.Path, "Data")).Any());
            // A failed apply leaves the installed version unset.
            Assert.Equal("", State.InstalledVersion);
        }

        [Fact]
        public async Task NetRefusesOversizedTextMissingFilesAndLongerBodies()
        {
            // One byte over the text limit is refused.
            string big = _server.Put("big.txt", new byte[Config.MaxTextBytes + 1]);
            await Assert.ThrowsAsync<LauncherException>(() => Net.GetTextAsync(big, "Teste", CancellationToken.None));

            var missing = await Assert.ThrowsAsync<LauncherException>(
                () => Net.GetTextAsync(_server.Url + "nada.txt", "Noticias", CancellationToken.None));
            // The error names the label the caller passed and the HTTP status.
            Assert.Contains("Noticias", missing.Message);
            Assert.Contains("404", missing.Message);

            string target = Path.Combine(_game.Path, "sub", "file.bin");
            // With and without Content-Length, a 100-byte body is refused against an expected 50.
            foreach (bool chunked in new[] { false, true })
            {
                string url = _server.Put("long" + chunked + ".bin", new byte[100], chunked);
                await Assert.ThrowsAsync<LauncherException>(
                    () => Net.DownloadAsync(url, target, 50, null, CancellationToken.None, true));
            }
            // A chunked 10-byte body ends short of the expected 50; with no Content-Length, only
            // the byte count reveals it.
            string shortUrl = _server.Put("short.bin", new byte[10], true);
            await Assert.ThrowsAsync<LauncherException>(
                () => Net.DownloadAsync(shortUrl, target, 50, null, CancellationToken.None, true));
        }
    }
}

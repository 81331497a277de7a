/*
 * Checks the text parsers the launcher relies on: the file list format, version comparison,
 * game-relative path rules, the remote config file and the news feed. Each test feeds crafted text
 * and asserts which parts are kept, normalized, replaced by defaults or dropped.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace DrasaTra.Tests
{
    public sealed class ParserTests
    {
        private const string Source = "https://cdn.example/a/filelist.txt";
        /// <summary>
        /// A 64-character hex digest in mixed case; the parsed entry is expected to hold it
        /// lowercased.
        /// </summary>
        private const string Sha = "ABCDEF0123456789abcdef0123456789ABCDEF0123456789abcdef0123456789";

        [Fact]
        public void FileListParsesHeaderEntriesAndSkipsWhatItCannotTrust()
        {
            // The header uses an uppercase VERSION key, and one history line has an empty version.
            // The entries cover each rejection: a parent-relative path, a non-hex CRC, a size
            // above the 32-bit unsigned range (2^32 + 1) and a line with no size. A malformed hash
            // only drops the hash, and a leading ! marks a delete.
            FileList list = FileList.Parse(
                "DRASATRA-FILELIST\r\nVERSION=2026.12.14.1000\r\ntitle=Nova\r\nhist=2026.12.01.0000|Antiga\r\nhist=|sem versao\r\n"
                + "base=http://inseguro.example/\r\n#\r\n"
                + "Data\\a.bin|deadbeef|10|" + Sha + "\r\n"
                + "b.bin|DEADBEEF|5|nao-e-hash\r\n"
                + "../fora.bin|DEADBEEF|1\r\n"
                + "c.bin|XYZ|1\r\n"
                + "d.bin|DEADBEEF|4294967297\r\n"
                + "e.bin|DEADBEEF\r\n"
                + "# comentario\r\n"
                + "!old.dll\r\n", Source);

            Assert.Equal("2026.12.14.1000", list.Version);
            Assert.Equal("Nova", list.Title);
            // Only one history entry survives; the one with an empty version is dropped.
            Assert.Equal("2026.12.01.0000", list.History.Single().Key);
            // An insecure base is dropped for the list's own folder.
            Assert.Equal("https://cdn.example/a/", list.BaseUrl);
            // The backslash in Data\a.bin becomes a slash, and b.bin is kept despite its bad hash.
            Assert.Equal(new[] { "Data/a.bin", "b.bin", "old.dll" }, list.Entries.Select(e => e.Path));
            Assert.Equal("DEADBEEF", list.Entries[0].Crc);
            Assert.Equal(Sha.ToLowerInvariant(), list.Entries[0].Sha256);
            Assert.Null(list.Entries[1].Sha256);
            Assert.True(list.Entries[2].Delete);
            // 10 + 5 from the two download entries; the delete entry adds nothing.
            Assert.Equal(15, list.TotalBytes);
        }

        [Fact]
        public void FileListRefusesEmptyListsAndListsWithoutFiles()
        {
            Assert.Throws<LauncherException>(() => FileList.Parse("", Source));
            // Its only entry has a non-hex CRC and is rejected, so this list counts as having no
            // files even with a valid header.
            Assert.Throws<LauncherException>(() => FileList.Parse("version=2026.12.14.1000\n#\nc.bin|XYZ|1\n", Source));
        }

        [Fact]
        public void UrlOfUsesTheObjectStoreOnlyForHashedEntries()
        {
            // The entry names hold a space and a #, to check escaping below.
            FileList list = FileList.Parse("objects=https://cdn.example/objects\n#\na b/c#d.bin|DEADBEEF|1|" + Sha + "\nx y.bin|DEADBEEF|1\n", Source);

            // The hashed entry is fetched from the object store by its lowercase digest, not by
            // its path.
            Assert.Equal("https://cdn.example/objects/" + Sha.ToLowerInvariant(), list.UrlOf(list.Entries[0]));
            // The unhashed entry falls back to the list's own folder, with the space
            // percent-encoded.
            Assert.Equal("https://cdn.example/a/x%20y.bin", list.UrlOf(list.Entries[1]));
            // With no object store the hashed entry is fetched by path, and # becomes %23 so it is
            // not read as a URL fragment.
            list.ObjectsUrl = "";
            Assert.Equal("https://cdn.example/a/a%20b/c%23d.bin", list.UrlOf(list.Entries[0]));
        }

        [Fact]
        public void IsOlderThanComparesOnlyWellFormedVersions()
        {
            // Only when both sides have the four dotted fields is anything compared. Equal, newer,
            // malformed or empty inputs all return false.
            Assert.True(FileList.IsOlderThan("2026.01.31.2359", "2026.02.01.0000"));
            Assert.False(FileList.IsOlderThan("2026.02.01.0000", "2026.02.01.0000"));
            Assert.False(FileList.IsOlderThan("2027.01.01.0000", "2026.02.01.0000"));
            Assert.False(FileList.IsOlderThan("1.0", "2026.02.01.0000"));
            Assert.False(FileList.IsOlderThan("", "2026.02.01.0000"));
            Assert.False(FileList.IsOlderThan("2026.01.01.0000", ""));
        }

        [Fact]
        public void SafePathRefusesAnythingThatCouldLeaveTheGameFolder()
        {
            // Surrounding spaces and a ./ prefix are stripped, and backslashes become slashes.
            Assert.Equal("Data/a.bin", SafePath.NormalizeOrNull(" ./Data\\a.bin "));
            // NULL is not a reserved device name, unlike the NUL used in the list below.
            Assert.Equal("Data/NULL.ozj", SafePath.NormalizeOrNull("Data/NULL.ozj"));
            // Rejected: empty, rooted, drive-relative, UNC, parent segments, empty segments, a
            // trailing slash, an alternate data stream, a wildcard, a trailing dot, a segment
            // ending in a space, reserved device names even with an extension, and a 241-character
            // name.
            foreach (string bad in new[] { "", "/etc/x", "C:x", "\\\\server\\x", "a/../b", "a//b", "a/", "file.txt:ads",
                "a*b", "name.", "dir /b", "CON", "Data/nul.txt", "LPT9.log", new string('a', 241) })
            {
                Assert.Null(SafePath.NormalizeOrNull(bad));
            }

            string root = Path.Combine(Path.GetTempPath(), "Game");
            Assert.Equal(Path.Combine(root, "Data", "a.bin"), SafePath.ResolveInside(root, "Data/a.bin"));
            // Leaving the root throws rather than returning null. Game2 begins with the same
            // letters as Game, so the check must compare whole folder names.
            Assert.Throws<LauncherException>(() => SafePath.ResolveInside(root, "../Game2/a.bin"));

            // Protection is matched from the game root. A top-level config.ini and anything in
            // screenshots are protected. The same name under Data, or a folder that only starts
            // with ScreenShots, is not.
            Assert.True(SafePath.IsProtected("config.ini"));
            Assert.True(SafePath.IsProtected("screenshots/a.jpg"));
            Assert.False(SafePath.IsProtected("ScreenShotsX/a.jpg"));
            Assert.False(SafePath.IsProtected("Data/config.ini"));
        }

        [Fact]
        public void RemoteConfigKeepsFallbacksForBadValues()
        {
            // An empty title, an http list URL and a site value that is not a URL all fall back.
            // Status is lowercased. An unknown key, an empty key, a line with no = and the comment
            // are all skipped.
            RemoteConfig config = RemoteConfig.Parse(
                "# launcher\n[geral]\nTITLE = \nstatus=MAINTENANCE\nlista=http://inseguro.example/l.txt\n"
                + "news=https://drasatra.example/n.txt\nsite=nao e url\ndesconhecida=1\n=x\nsem igual\n"
                + "hero=" + new string('h', 400) + "\n");

            Assert.Equal("DrasaTra", config.Title);
            Assert.Equal("maintenance", config.Status);
            Assert.Equal(Config.FallbackFileListUrl, config.FileListUrl);
            Assert.Equal("https://drasatra.example/n.txt", config.NewsUrl);
            Assert.Equal(Config.FallbackSiteUrl, config.SiteUrl);
            // 400 characters go in and 300 come out: long hero text is cut, not rejected.
            Assert.Equal(300, config.HeroCopy.Length);
        }

        [Fact]
        public void ReadNewsKeepsTitledItemsAfterHeadersWithSafeLinks()
        {
            // A title before any [item] is ignored. The first item's javascript link is blanked
            // while its https image is kept. The capitalized [ITEM] still opens an item but has no
            // title.
            string text = "title=antes do item\n[item]\ntitle=Primeira\nlink=javascript:alert(1)\nimage=https://x.example/i.png\n"
                + "[ITEM]\ntext=sem titulo\n";
            // Adds 14 titled items, 16 headers in all. The limit of 12 stops after N9: Primeira,
            // the untitled one, then N0 through N9.
            for (int i = 0; i < 14; i++) text += "[item]\ntitle=N" + i + "\n";

            var news = TextFormat.ReadNews(text);

            Assert.Equal("Primeira", news[0].Title);
            Assert.Equal("", news[0].Link);
            Assert.Equal("https://x.example/i.png", news[0].Image);
            // 12 headers are read and the untitled one is dropped after.
            Assert.Equal(11, news.Count);
            Assert.Equal("N9", news.Last().Title);
        }
    }
}

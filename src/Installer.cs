using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace DrasaTra
{
    /// <summary>
    /// The real installer: the launcher IS the installer. The player runs it, clicks Install, and
    /// ends up with a working game and an entry in Programs.
    /// </summary>
    internal static class Installer
    {
        /// <summary>
        /// The self-install copy (into the game folder, before the first patch) passes this so that
        /// copy waits for its parent to FINISH. Without it the handoff races: the copy can win the
        /// single-instance mutex before the parent exits, so it never shows a window — the update
        /// appears to "close and never come back".
        /// </summary>
        public const string WaitArg = "/aguardar";

        /// <summary>Start Menu entry. Its presence is also the "official install" marker the uninstaller checks.</summary>
        public const string ShortcutName = "DrasaTra";
        public const string PublisherFolder = "DrasaTra Games";
        public const string GameFolderName = "DrasaTra";

        /// <summary>
        /// <c>&lt;system drive&gt;\DrasaTra Games\DrasaTra</c> — on the SYSTEM drive, never the
        /// drive root itself.
        /// </summary>
        public static string DefaultFolder()
        {
            string drive;
            // The root of the Windows system directory, such as "C:\". "C:\" is used only if that
            // lookup fails.
            try { drive = Path.GetPathRoot(Environment.SystemDirectory); }
            catch { drive = null; }
            if (string.IsNullOrEmpty(drive)) drive = "C:\\";
            return Path.Combine(drive, PublisherFolder, GameFolderName);
        }

        /// <summary>
        /// An existing install on ANY fixed drive, or <c>null</c>. A second copy next to an
        /// existing install only confuses players, so the wizard adopts wherever the game already is.
        /// </summary>
        public static string FindExistingInstall()
        {
            // The default folder is checked first, so it wins if several candidates hold a game.
            // The first folder that looks like a game folder is returned.
            List<string> roots = new List<string> { DefaultFolder() };
            try
            {
                foreach (DriveInfo d in DriveInfo.GetDrives())
                {
                    // Drives that are not ready are skipped, so reading them cannot throw or
                    // stall.
                    if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                    string root = d.RootDirectory.FullName;
                    roots.Add(Path.Combine(root, PublisherFolder, GameFolderName));
                    roots.Add(Path.Combine(root, GameFolderName));
                    roots.Add(Path.Combine(root, "Games", GameFolderName));
                }
            }
            catch { }

            foreach (string candidate in roots)
            {
                try
                {
                    if (Game.LooksLikeGameFolder(candidate)) return candidate;
                }
                catch { }
            }
            return null;
        }

        public static long FreeSpace(string folder)
        {
            try
            {
                // -1 means the free space is unknown (invalid path or unreadable drive), not that
                // the disk is full.
                DriveInfo info = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder)));
                return info.AvailableFreeSpace;
            }
            catch { return -1; }
        }

        /// <summary>True when this process is already running out of the chosen folder — never copy onto ourselves.</summary>
        public static bool RunsFrom(string folder)
        {
            if (string.IsNullOrEmpty(folder)) return false;
            try
            {
                // The trailing backslash stops "C:\Game2\x.exe" from counting as running from
                // "C:\Game".
                string dir = Path.GetFullPath(folder).TrimEnd('\\') + "\\";
                return AppPaths.ExecutablePath.StartsWith(dir, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// The launcher's own exe already sitting in the game folder, or <c>null</c>. Hopping to
        /// THIS copy keeps every future patch as a replace-in-place.
        /// </summary>
        public static string InstalledLauncher(string folder)
        {
            if (string.IsNullOrEmpty(folder)) return null;
            string p = Path.Combine(folder, Path.GetFileName(AppPaths.ExecutablePath));
            return File.Exists(p) ? p : null;
        }

        /// <summary>
        /// Copies the launcher into the folder (unless it already runs from there), creates the
        /// shortcuts and registers the uninstaller. Returns the launcher path to use.
        /// </summary>
        public static string Finish(string folder, bool desktopShortcut = true)
        {
            string installed = Path.Combine(folder, Path.GetFileName(AppPaths.ExecutablePath));
            // Never overwrites an existing copy. If the copy fails, the shortcuts point at the
            // running exe instead.
            if (!File.Exists(installed) && !RunsFrom(folder))
            {
                try { File.Copy(AppPaths.ExecutablePath, installed, false); }
                catch { installed = AppPaths.ExecutablePath; }
            }

            // The Desktop icon only makes sense for a first-time install. A reinstall that is merely
            // repairing or moving the game shouldn't silently garnish the player's whole Desktop
            // with duplicate shortcuts.
            if (desktopShortcut)
                CreateShortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), installed, folder);
            CreateShortcut(Environment.GetFolderPath(Environment.SpecialFolder.Programs), installed, folder);

            Uninstaller.Register(folder);
            return installed;
        }

        /// <summary>
        /// Hands the work over to that copy and shuts this one. It runs with /aguardar and waits for
        /// us to finish before it self-updates and launches the game, so everything stays
        /// synchronous and we just exit.
        ///
        /// There is deliberately NO fallback that launches the game from here: if the hand-off
        /// reported failure while the child still started, the game would open twice.
        /// </summary>
        public static bool HandOff(string launcher)
        {
            if (string.IsNullOrEmpty(launcher) || !File.Exists(launcher)) return false;
            // Refreshed before starting, so the child is at least as new as this build.
            RefreshInstalled(launcher);

            try
            {
                // The mutex is released before the child starts, so the child can take it. WaitArg
                // makes the child wait for this process to exit.
                App.ReleaseSingleInstance();
                Process.Start(new ProcessStartInfo(launcher, WaitArg)
                {
                    WorkingDirectory = Path.GetDirectoryName(launcher),
                    UseShellExecute = false
                });
                // True means only that Process.Start did not throw. It says nothing about how the
                // child fares.
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Total bytes of the game itself for the first-run confirmation, so the disk space it
        /// takes is said before players hand it over.
        /// </summary>
        public static long GameSize(string folder)
        {
            long total = 0;
            // Only the game directories are counted. Root-level files are not included.
            foreach (string dir in GameDirs)
            {
                try
                {
                    DirectoryInfo d = new DirectoryInfo(Path.Combine(folder, dir));
                    if (!d.Exists) continue;
                    foreach (FileInfo f in d.EnumerateFiles("*", SearchOption.AllDirectories))
                        total += f.Length;
                }
                catch { }
            }
            return total;
        }

        /// <summary>
        /// Removes the previous install so a reinstall is a GENUINE clear-up, not a copy over the
        /// top: the game's own folders go entirely, plus the root-level files the list declares.
        /// Other files in the root stay.
        /// </summary>
        public static void WipeGame(string folder, FileList list)
        {
            // Refuses to delete while the game is running from this folder, since its files would
            // be locked.
            if (Game.IsRunning(folder))
                throw new LauncherException("O DrasaTra está aberto nessa pasta. Feche o jogo antes de reinstalar.");

            foreach (string dir in GameDirs)
            {
                string full = Path.Combine(folder, dir);
                if (!Directory.Exists(full)) continue;
                // The first directory that cannot be deleted aborts with its name. Directories
                // earlier in GameDirs are already gone.
                try { Directory.Delete(full, true); }
                catch (Exception ex)
                { throw new LauncherException("Não consegui apagar a instalação antiga (" + dir + "): " + ex.Message); }
            }

            // The root's game files are single names (bass.dll, Main.exe, ...); the running
            // launcher itself is never deleted.
            foreach (FileEntry e in list.Entries)
            {
                // Only root-level names are deleted here. Entries with a '/' are skipped.
                if (e.Path.IndexOf('/') >= 0) continue;
                string p = Path.Combine(folder, e.Path);
                // Compared as full paths, so the running launcher is never deleted even when the
                // list names it.
                if (string.Equals(Path.GetFullPath(p), AppPaths.ExecutablePath, StringComparison.OrdinalIgnoreCase)) continue;
                // Root files that cannot be deleted are left in place without an error.
                try { if (File.Exists(p)) File.Delete(p); } catch { }
            }
        }

        static readonly string[] GameDirs = { "Data", "x64", "x86" };

        /// <summary>
        /// Overwrites the installed launcher with this one when the installed copy is an older build.
        /// </summary>
        public static void RefreshInstalled(string launcher)
        {
            try
            {
                if (string.IsNullOrEmpty(launcher) || !File.Exists(launcher)) return;
                // An unreadable version counts as 0.0. An unreadable installed copy gets
                // overwritten, but this exe never overwrites when its own version is unreadable.
                if (BuildOf(launcher) >= BuildOf(AppPaths.ExecutablePath)) return;
                File.Copy(AppPaths.ExecutablePath, launcher, true);
            }
            catch { }
        }

        internal static Version BuildOf(string exe)
        {
            try { return new Version(FileVersionInfo.GetVersionInfo(exe).FileVersion); }
            catch { return new Version(0, 0); }
        }

        /// <summary>
        /// Creates <paramref name="where"/>\DrasaTra.lnk through the shell's WScript.Shell COM API.
        /// No shortcut library needs to be shipped — WScript.Shell is part of Windows. Failure is
        /// silent on purpose: a missing icon must not abandon an otherwise good install.
        /// </summary>
        static void CreateShortcut(string where, string target, string workDir)
        {
            if (string.IsNullOrEmpty(where)) return;
            try
            {
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                if (t == null) return;
                object shell = Activator.CreateInstance(t);
                object link = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell,
                    new object[] { Path.Combine(where, ShortcutName + ".lnk") });
                Type lt = link.GetType();
                lt.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { target });
                lt.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { workDir });
                // ",0" selects the first icon inside the target exe.
                lt.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { target + ",0" });
                lt.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { "DrasaTra Launcher" });
                lt.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, link, null);
            }
            catch { }
        }
    }
}

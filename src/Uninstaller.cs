using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace DrasaTra
{
    /// <summary>The Windows Apps entry, and undoing what Installer.Finish and the updates put on the machine.</summary>
    internal static class Uninstaller
    {
        public const string AppsKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Installer.ShortcutName;

        /// <summary>Registers the launcher in folder as the uninstaller. A failure never abandons the install.</summary>
        public static void Register(string folder)
        {
            try
            {
                string launcher = Path.Combine(folder, Path.GetFileName(AppPaths.ExecutablePath));
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(AppsKey))
                {
                    key.SetValue("DisplayName", Installer.ShortcutName);
                    key.SetValue("Publisher", Installer.PublisherFolder);
                    key.SetValue("InstallLocation", folder);
                    key.SetValue("DisplayIcon", launcher);
                    key.SetValue("UninstallString", "\"" + launcher + "\" /desinstalar");
                }
            }
            catch { }
        }

        /// <summary>Where Installer.Finish puts a shortcut, or null when this system has no such folder.</summary>
        public static string ShortcutPath(Environment.SpecialFolder where)
        {
            string dir = Environment.GetFolderPath(where);
            return string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, Installer.ShortcutName + ".lnk");
        }

        /// <summary>
        /// Removes the game from <paramref name="folder"/>, keeping the player's config files and
        /// screenshots (Config.ProtectedPaths); the running launcher goes right after this process
        /// exits. The shortcuts, the Apps entry and the launcher's state go only once every file
        /// did, so a failed uninstall can be run again from Windows.
        /// </summary>
        public static void Uninstall(string folder)
        {
            if (Game.IsRunning(folder))
                throw new LauncherException("O DrasaTra está aberto. Feche o jogo antes de desinstalar.");

            string root = Path.GetFullPath(folder);
            int failed = Remove(root, "");
            if (failed > 0)
            {
                throw new LauncherException(failed + " arquivo(s) não puderam ser apagados. "
                    + "Feche o que estiver usando a pasta e tente de novo.");
            }

            foreach (var where in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs })
            {
                string link = ShortcutPath(where);
                try { if (link != null && File.Exists(link)) File.Delete(link); } catch { }
            }
            Registry.CurrentUser.DeleteSubKeyTree(AppsKey, false);
            State.Clear();

            if (!Installer.RunsFrom(root))
            {
                try { Directory.Delete(root); } catch { /* protected files are left in it */ }
                return;
            }

            // Windows keeps the running exe locked: a cmd waits for this process to exit, then
            // deletes it and the folder, which rd removes only when nothing else is left.
            string exe = AppPaths.ExecutablePath;
            if (exe.IndexOf('"') >= 0 || exe.IndexOf('%') >= 0 || root.IndexOf('"') >= 0 || root.IndexOf('%') >= 0)
                return;
            string arguments = "/c ping 127.0.0.1 -n 3 >nul & del /f /q \"" + exe + "\" >nul & rd \"" + root + "\" >nul";
            Process.Start(new ProcessStartInfo("cmd.exe", arguments)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                WorkingDirectory = Path.GetTempPath()
            });
        }

        /// <summary>Deletes what is under dir but the protected paths and the running launcher; returns how many files stayed against our will.</summary>
        private static int Remove(string dir, string relative)
        {
            int failed = 0;
            foreach (string file in Directory.GetFiles(dir))
            {
                if (SafePath.IsProtected(relative + Path.GetFileName(file))) continue;
                if (string.Equals(file, AppPaths.ExecutablePath, StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Delete(file);
                }
                catch { failed++; }
            }
            foreach (string sub in Directory.GetDirectories(dir))
            {
                string rel = relative + Path.GetFileName(sub);
                if (SafePath.IsProtected(rel)) continue;
                // A junction is removed as a link; what it points at is not the game's.
                if ((File.GetAttributes(sub) & FileAttributes.ReparsePoint) == 0)
                    failed += Remove(sub, rel + "/");
                // Left in place when it still holds a protected file.
                try { Directory.Delete(sub); } catch { }
            }
            return failed;
        }
    }
}

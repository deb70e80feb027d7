using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Microsoft.Win32;

namespace SkySetup
{
    /// <summary>The choices on the welcome page.</summary>
    public sealed class InstallOptions
    {
        public string Dir;
        public bool DesktopShortcut = true;
        public bool StartMenuShortcut = true;
        public bool AssociateProject = true;
        /// <summary>Adds "Edit with ZalreRio" to the context menu of video files.</summary>
        public bool OpenWithVideos = true;
    }

    /// <summary>
    /// Per-user install (no admin rights): everything goes under the user's folders and HKCU. The
    /// uninstall entry records the folder, so a later run updates in place and the uninstaller
    /// knows what to remove.
    /// </summary>
    public static class Installer
    {
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZalreRio";
        const string Classes = @"Software\Classes\";
        const string ProgId = "ZalreRio.Project";
        const string Verb = "ZalreRio";
        /// <summary>The setup program's copy lives in this subfolder and is left for last on uninstall.</summary>
        const string UninstallDir = "uninstall";
        // The video types the editor imports.
        static readonly string[] VideoExt = { ".mp4", ".mov", ".mkv", ".avi", ".webm", ".m4v", ".mts", ".m2ts", ".mxf", ".wmv", ".flv", ".mpg", ".mpeg", ".3gp", ".ts", ".vob", ".ogv" };

        public static string DefaultDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ZalreRio"); }
        }

        static string DesktopLink
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ZalreRio.lnk"); }
        }

        static string StartMenuLink
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "ZalreRio.lnk"); }
        }

        /// <summary>The folder of an earlier install, from its uninstall entry, or null.</summary>
        public static string InstalledDir()
        {
            using (var k = Registry.CurrentUser.OpenSubKey(UninstallKey))
            {
                var dir = k == null ? null : k.GetValue("InstallLocation") as string;
                return string.IsNullOrEmpty(dir) ? null : dir;
            }
        }

        /// <summary>
        /// Unpacks the embedded payload.zip into o.Dir (overwriting an earlier version), copies this
        /// setup program in as the uninstaller, writes the uninstall entry, then applies the
        /// shortcut and file-type choices. report gets a fraction from 0 to 1 and a status line.
        /// </summary>
        public static void Install(InstallOptions o, Action<double, string> report)
        {
            string exe = Path.Combine(o.Dir, "ZalreRio.exe");
            // Uninstall removes the whole folder, so only a new or empty folder or an earlier
            // install is taken, or one an install that failed began (its uninstaller goes in first).
            if (Directory.Exists(o.Dir) && Directory.GetFileSystemEntries(o.Dir).Length > 0 && !File.Exists(exe)
                && !Directory.Exists(Path.Combine(o.Dir, UninstallDir)))
                throw new InvalidOperationException("The folder " + o.Dir + " holds other files. Choose an empty or new folder for ZalreRio.");
            report(0, "Adding the uninstaller…");
            string uninstaller = CopySetup(Path.Combine(o.Dir, UninstallDir));
            report(0, "Unpacking files…");
            using (var s = typeof(Installer).Assembly.GetManifestResourceStream("payload.zip"))
            {
                if (s == null) throw new InvalidOperationException("This setup holds no payload.zip. Build it again with SkySetup/payload.zip in place (see README).");
                using (var zip = new ZipArchive(s, ZipArchiveMode.Read))
                {
                    long total = 1, done = 0;
                    foreach (var e in zip.Entries) total += e.Length;
                    foreach (var e in zip.Entries)
                    {
                        string path = Path.Combine(o.Dir, e.FullName);
                        // Entries ending in a slash are folders.
                        if (e.Name.Length == 0) { Directory.CreateDirectory(path); continue; }
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        e.ExtractToFile(path, true);
                        done += e.Length;
                        report(0.85 * done / total, "Unpacking " + e.FullName);
                    }
                }
            }
            if (!File.Exists(exe)) throw new InvalidOperationException("payload.zip has no ZalreRio.exe at its root.");

            using (var k = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                k.SetValue("DisplayName", "ZalreRio");
                k.SetValue("InstallLocation", o.Dir);
                k.SetValue("UninstallString", "\"" + uninstaller + "\" --uninstall");
            }

            report(0.92, "Creating shortcuts…");
            if (o.DesktopShortcut) Shortcut(DesktopLink, exe, o.Dir); else File.Delete(DesktopLink);
            if (o.StartMenuShortcut) Shortcut(StartMenuLink, exe, o.Dir); else File.Delete(StartMenuLink);

            report(0.96, "Registering file types…");
            string open = "\"" + exe + "\" \"%1\"";
            if (o.AssociateProject)
            {
                SetKey(Classes + ".skyedit", null, ProgId);
                SetKey(Classes + ProgId, null, "ZalreRio project");
                SetKey(Classes + ProgId + @"\DefaultIcon", null, exe + ",0");
                SetKey(Classes + ProgId + @"\shell\open\command", null, open);
            }
            else RemoveProjectType();
            foreach (var ext in VideoExt)
            {
                string verb = Classes + @"SystemFileAssociations\" + ext + @"\shell\" + Verb;
                if (o.OpenWithVideos)
                {
                    SetKey(verb, null, "Edit with ZalreRio");
                    SetKey(verb, "Icon", exe);
                    SetKey(verb + @"\command", null, open);
                }
                else Registry.CurrentUser.DeleteSubKeyTree(verb, false);
            }
            report(1, "Done");
        }

        /// <summary>
        /// Removes the installed files, the shortcuts, the file types and the uninstall entry. The
        /// running uninstaller cannot delete itself, so the install folder (with the uninstall
        /// subfolder) is removed by a command started when this process exits.
        /// </summary>
        public static void Uninstall(Action<double, string> report)
        {
            string dir = InstalledDir();
            if (dir == null) throw new InvalidOperationException("ZalreRio is not installed for this user.");
            report(0, "Removing files…");
            if (Directory.Exists(dir))
            {
                // Files in use (ZalreRio still running) throw here, before anything else is removed.
                var entries = Directory.GetFileSystemEntries(dir);
                for (int i = 0; i < entries.Length; i++)
                {
                    if (Directory.Exists(entries[i]))
                    {
                        if (!string.Equals(Path.GetFileName(entries[i]), UninstallDir, StringComparison.OrdinalIgnoreCase))
                            Directory.Delete(entries[i], true);
                    }
                    else File.Delete(entries[i]);
                    report(0.8 * (i + 1) / entries.Length, "Removing " + Path.GetFileName(entries[i]));
                }
            }

            report(0.85, "Removing shortcuts…");
            File.Delete(DesktopLink);
            File.Delete(StartMenuLink);

            report(0.9, "Removing file types…");
            RemoveProjectType();
            foreach (var ext in VideoExt)
                Registry.CurrentUser.DeleteSubKeyTree(Classes + @"SystemFileAssociations\" + ext + @"\shell\" + Verb, false);
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);

            // Started as this process exits: timeout gives it time to end, then rmdir takes the
            // folder and the uninstaller in it. Through the shell, so cmd gets its own (hidden)
            // console, which timeout needs.
            AppDomain.CurrentDomain.ProcessExit += (_, __) => Process.Start(new ProcessStartInfo("cmd.exe",
                "/c timeout /t 3 /nobreak >nul & rmdir /s /q \"" + dir + "\"")
            { UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = Path.GetTempPath() });
            report(1, "Done");
        }

        /// <summary>
        /// Copies this setup program into dir and returns the exe to run: a single-file exe alone,
        /// or the exe with its SkySetup.dll, runtimeconfig and deps beside it.
        /// </summary>
        static string CopySetup(string dir)
        {
            Directory.CreateDirectory(dir);
            string exe = Environment.ProcessPath;
            string dll = typeof(Installer).Assembly.Location;
            var files = string.IsNullOrEmpty(dll) ? new[] { exe }
                : Directory.GetFiles(Path.GetDirectoryName(dll), Path.GetFileNameWithoutExtension(dll) + ".*");
            foreach (var f in files) File.Copy(f, Path.Combine(dir, Path.GetFileName(f)), true);
            return Path.Combine(dir, Path.GetFileName(exe));
        }

        /// <summary>A .lnk through the shell's own WScript.Shell object.</summary>
        static void Shortcut(string lnk, string target, string workDir)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(lnk));
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            dynamic s = shell.CreateShortcut(lnk);
            s.TargetPath = target;
            s.WorkingDirectory = workDir;
            s.IconLocation = target + ",0";
            s.Save();
        }

        static void SetKey(string key, string name, string value)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(key)) k.SetValue(name ?? "", value);
        }

        static void RemoveProjectType()
        {
            Registry.CurrentUser.DeleteSubKeyTree(Classes + ".skyedit", false);
            Registry.CurrentUser.DeleteSubKeyTree(Classes + ProgId, false);
        }
    }
}

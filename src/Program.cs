/*
 * Uninstalls the app from Windows. Main reads a silent flag, asks for confirmation and stops if
 * the executable's folder looks like a source tree. If the folder is under Program Files and the
 * process is not elevated, it relaunches itself with the "runas" verb and exits. Otherwise
 * Uninstall kills running app processes, deletes shortcuts and removes the uninstall registry
 * entries. It then writes and starts a temporary batch file that deletes the install folder after
 * this process has exited.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.Principal;

internal static class Program {
    /// <summary>
    /// Used as the process name to kill, the Start Menu folder name and the registry subkey name,
    /// so all three must match what the installer created.
    /// </summary>
    private const string AppName = "StepSync";
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\StepSync";

    [STAThread]
    private static void Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // Any argument equal to /S or /silent, in any letter case, suppresses every dialog; all
        // other arguments are ignored.
        bool silent = false;
        foreach (string a in args) {
            if (string.Equals(a, "/S", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(a, "/silent", StringComparison.OrdinalIgnoreCase)) {
                silent = true;
            }
        }

        // The target folder is wherever the running executable sits; the base directory is the
        // fallback when that path yields null or empty.
        string installDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        if (string.IsNullOrEmpty(installDir)) {
            installDir = AppDomain.CurrentDomain.BaseDirectory;
        }

        if (!silent) {
            DialogResult ans = MessageBox.Show(
                "StepSync bu bilgisayardan kaldirilsin mi?\n\nKurulum klasoru ve kisayollar silinir. Lisans kaydi da silinir.",
                "StepSync Kaldir",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (ans != DialogResult.Yes) {
                return;
            }
        }

        // This check runs before the elevation step, so a source folder never triggers an
        // elevation prompt.
        if (LooksLikeDevFolder(installDir)) {
            if (!silent) {
                MessageBox.Show(
                    "Bu klasor gelistirme/proje klasoru gibi gorunuyor (ornek: Masaustu\\StepSync).\n\nProje dosyalarini silmemek icin kaldirma iptal edildi.\nKurulu programi kaldirmak icin Program Files\\StepSync altindaki Uninstall.exe kullanin.",
                    "StepSync Kaldir",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
            return;
        }

        // The elevated copy gets the same silent flag and does the actual work; this instance
        // always returns without uninstalling. Declining the elevation prompt makes Process.Start
        // throw, which leads to the warning (not in a silent run) and exit code 1.
        if (NeedsAdmin(installDir) && !IsElevated()) {
            try {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = Assembly.GetExecutingAssembly().Location;
                // Only the silent flag is forwarded, because the elevated copy works out
                // installDir again from its own location.
                psi.Arguments = silent ? "/S" : "";
                psi.UseShellExecute = true;
                psi.Verb = "runas";
                Process.Start(psi);
            } catch {
                if (!silent) {
                    MessageBox.Show("Kaldirmak icin yonetici izni gerekli.", "StepSync Kaldir", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                Environment.Exit(1);
            }
            return;
        }

        try {
            // Each cleanup step inside Uninstall swallows its own errors, so this catch mostly
            // sees failures from writing or starting the batch file.
            Uninstall(installDir);
            if (!silent) {
                MessageBox.Show("StepSync kaldirildi.", "StepSync Kaldir", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        } catch (Exception ex) {
            if (!silent) {
                MessageBox.Show("Kaldirma tamamlanamadi:\n" + ex.Message, "StepSync Kaldir", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            Environment.Exit(1);
        }
    }

    /// <summary>
    /// Any exception makes the result false, so a path that cannot be resolved does not block the
    /// uninstall.
    /// </summary>
    private static bool LooksLikeDevFolder(string dir) {
        try {
            if (string.IsNullOrEmpty(dir)) {
                return false;
            }
            // Trailing separators are trimmed before one is appended for the prefix test. With
            // desktop C:\Home\Desktop, C:\Home\Desktop\StepSync matches, but C:\Home\DesktopOld
            // does not.
            string full = Path.GetFullPath(dir).TrimEnd('\\', '/');
            string desktop = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)).TrimEnd('\\', '/');
            if (full.StartsWith(desktop + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(full, desktop, StringComparison.OrdinalIgnoreCase)) {
                return true;
            }
            if (File.Exists(Path.Combine(dir, "Build-Setup.bat"))) {
                return true;
            }
            if (File.Exists(Path.Combine(dir, "Bump-Version.ps1"))) {
                return true;
            }
            if (Directory.Exists(Path.Combine(dir, "installer")) &&
                File.Exists(Path.Combine(dir, "StepSync.ps1")) &&
                File.Exists(Path.Combine(dir, "StepSyncLauncher.cs"))) {
                return true;
            }
        } catch { }
        return false;
    }

    /// <summary>
    /// Uses the same prefix comparison against both Program Files folders. If resolving a path
    /// throws, the result is false, and the uninstall runs in the current process without
    /// elevation.
    /// </summary>
    private static bool NeedsAdmin(string installDir) {
        try {
            string full = Path.GetFullPath(installDir).TrimEnd('\\', '/');
            string pf = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)).TrimEnd('\\', '/');
            string pf86 = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)).TrimEnd('\\', '/');
            return full.StartsWith(pf + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(full, pf, StringComparison.OrdinalIgnoreCase) ||
                   full.StartsWith(pf86 + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(full, pf86, StringComparison.OrdinalIgnoreCase);
        } catch {
            return false;
        }
    }

    private static bool IsElevated() {
        try {
            using (WindowsIdentity id = WindowsIdentity.GetCurrent()) {
                WindowsPrincipal p = new WindowsPrincipal(id);
                // Under UAC, an administrator account running without elevation has a filtered
                // token, so this returns false and Main relaunches.
                return p.IsInRole(WindowsBuiltInRole.Administrator);
            }
        } catch {
            return false;
        }
    }

    private static void Uninstall(string installDir) {
        // Stop running StepSync
        try {
            foreach (Process p in Process.GetProcessesByName(AppName)) {
                try { p.Kill(); } catch { }
            }
            // The pause gives killed processes time to exit and release their files before
            // anything is deleted.
            System.Threading.Thread.Sleep(500);
        } catch { }

        // Shortcuts
        string desktopLink = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "StepSync.lnk");
        TryDelete(desktopLink);

        string startMenuDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName);
        TryDelete(Path.Combine(startMenuDir, "StepSync.lnk"));
        TryDelete(Path.Combine(startMenuDir, "StepSync Kaldir.lnk"));
        try {
            // The Start Menu folder is removed only when it is fully empty, so any other files
            // left in it keep it in place.
            if (Directory.Exists(startMenuDir) && Directory.GetFiles(startMenuDir).Length == 0 && Directory.GetDirectories(startMenuDir).Length == 0) {
                Directory.Delete(startMenuDir);
            }
        } catch { }

        // Registry (Uninstall)
        try {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", true)) {
                if (k != null) {
                    // Passing false means a missing subkey is not an error. Both hives are tried
                    // because the entry may exist in either, and writing to LocalMachine fails
                    // without elevation.
                    k.DeleteSubKeyTree(AppName, false);
                }
            }
        } catch { }
        try {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", true)) {
                if (k != null) {
                    k.DeleteSubKeyTree(AppName, false);
                }
            }
        } catch { }

        // Remove install folder via helper batch (folder cannot delete itself while Uninstall.exe runs)
        string tempBat = Path.Combine(Path.GetTempPath(), "StepSync-uninstall-" + Guid.NewGuid().ToString("N") + ".cmd");
        // Quotes are stripped so the path cannot close the quoted rmdir argument. Percent signs
        // are doubled so cmd does not expand them as variables; for example, C:\A%B becomes
        // C:\A%%B.
        string safeDir = installDir.Replace("\"", "").Replace("%", "%%");
        string bat =
            "@echo off\r\n" +
            "timeout /t 2 /nobreak >nul\r\n" +
            "rmdir /s /q \"" + safeDir + "\"\r\n" +
            "del /f /q \"%~f0\"\r\n";
        File.WriteAllText(tempBat, bat);

        ProcessStartInfo cmd = new ProcessStartInfo();
        cmd.FileName = tempBat;
        cmd.UseShellExecute = true;
        cmd.WindowStyle = ProcessWindowStyle.Hidden;
        cmd.CreateNoWindow = true;
        // The batch process is not awaited, so Main can return and release the install folder
        // while the script is still waiting.
        Process.Start(cmd);
    }

    private static void TryDelete(string path) {
        // Missing files are skipped and any delete error is ignored, so one leftover shortcut does
        // not stop the rest of the cleanup.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}

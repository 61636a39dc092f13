/*
 * Runs the built uninstaller end to end as a child process and checks what it leaves behind. The
 * constructor seeds a fresh root folder with shortcut files and two registry keys per hive, and
 * Dispose deletes that root, so no state carries between tests. Install chooses the folder the
 * uninstaller runs from, Start launches it with the environment pointed into the root, and Finish
 * waits for its exit code. The tests then assert which shortcuts, keys and generated batch files
 * remain, and Press sends keys to the dialog when no silent flag is passed.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Each test runs the built Uninstall.exe under Mono as its own process, with HOME (and so the
// Desktop), TMPDIR, MONO_REGISTRY_PATH and the working directory (the Start Menu stand-in) in a
// throwaway folder. The test command gives it an X display.
public class UninstallTests : IDisposable {
    /// <summary>
    /// Goes four levels up from the test output folder and reuses the name of that folder's parent,
    /// so the exe is taken from the matching subfolder under src/bin.
    /// </summary>
    private static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin",
        new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net48/Uninstall.exe"));
    /// <summary>
    /// Mono's file-backed registry stores each key as a folder holding values.xml, so this relative
    /// path leads to the uninstall entries inside a hive folder.
    /// </summary>
    private const string UninstallKey = "software/microsoft/windows/currentversion/uninstall";

    private readonly string root = Directory.CreateTempSubdirectory("uninstall-test-").FullName;
    private string Home => Path.Combine(root, "home");
    private string DesktopLink => Path.Combine(Home, "Desktop", "StepSync.lnk");
    private string Tmp => Path.Combine(root, "tmp");
    private string StartMenu => Path.Combine(root, "startmenu", "StepSync");
    /// <summary>
    /// The current-user hive sits under HOME and the local-machine hive under MONO_REGISTRY_PATH,
    /// so both must match the environment that Start sets.
    /// </summary>
    private string[] Hives => new[] {
        Path.Combine(Home, ".mono/registry/CurrentUser", UninstallKey),
        Path.Combine(root, "registry/LocalMachine", UninstallKey)
    };
    /// <summary>
    /// Helper scripts are found by name pattern in TMPDIR, so tests can assert that there is
    /// exactly one or none.
    /// </summary>
    private string[] Batches => Directory.GetFiles(Tmp, "StepSync-uninstall-*.cmd");

    public UninstallTests() {
        Directory.CreateDirectory(Path.GetDirectoryName(DesktopLink));
        Directory.CreateDirectory(Tmp);
        Directory.CreateDirectory(StartMenu);
        File.WriteAllText(DesktopLink, "");
        File.WriteAllText(Path.Combine(StartMenu, "StepSync.lnk"), "");
        File.WriteAllText(Path.Combine(StartMenu, "StepSync Kaldir.lnk"), "");
        foreach (string hive in Hives) {
            // The "other" key must survive every run, which proves only the app's own entry is
            // deleted.
            foreach (string key in new[] { "stepsync", "other" }) {
                Directory.CreateDirectory(Path.Combine(hive, key));
                File.WriteAllText(Path.Combine(hive, key, "values.xml"),
                    "<values><value name=\"DisplayName\" type=\"string\">" + key + "</value></values>");
            }
        }
    }

    public void Dispose() {
        Directory.Delete(root, true);
    }

    private string Install(string dir) {
        Directory.CreateDirectory(dir);
        File.Copy(Exe, Path.Combine(dir, "Uninstall.exe"));
        return dir;
    }

    private Process Start(string installDir, string flag, string tmp = null) {
        ProcessStartInfo psi = new ProcessStartInfo("mono");
        psi.ArgumentList.Add(Path.Combine(installDir, "Uninstall.exe"));
        if (flag != null) {
            psi.ArgumentList.Add(flag);
        }
        // The uninstaller runs from the parent of the seeded shortcut folder, so it finds that
        // folder relative to its working directory.
        psi.WorkingDirectory = Path.GetDirectoryName(StartMenu);
        psi.Environment["HOME"] = Home;
        // A test can pass its own tmp, such as a folder that does not exist, to make writing the
        // batch fail.
        psi.Environment["TMPDIR"] = tmp ?? Tmp;
        psi.Environment["MONO_REGISTRY_PATH"] = Path.Combine(root, "registry");
        return Process.Start(psi);
    }

    private static int Finish(Process p) {
        // The process is killed before the assert so that a hung dialog does not outlive the test.
        bool exited = p.WaitForExit(30000);
        if (!exited) {
            p.Kill();
        }
        Assert.True(exited, "Uninstall.exe did not exit by itself");
        return p.ExitCode;
    }

    // Focuses the uninstaller's dialog and presses a key, as a user at the desktop would.
    private static void Press(string key) {
        // The --sync options make xdotool wait until the dialog is visible, and the 20-second
        // limit stops a missing window from blocking the test.
        using (Process x = Process.Start("xdotool", "search --sync --onlyvisible --name \"StepSync Kaldir\" windowfocus --sync key " + key)) {
            if (!x.WaitForExit(20000)) {
                x.Kill();
            }
        }
    }

    private void AssertUntouched(string installDir) {
        Assert.True(File.Exists(DesktopLink));
        Assert.True(File.Exists(Path.Combine(StartMenu, "StepSync.lnk")));
        Assert.True(File.Exists(Path.Combine(StartMenu, "StepSync Kaldir.lnk")));
        foreach (string hive in Hives) {
            Assert.True(Directory.Exists(Path.Combine(hive, "stepsync")));
        }
        Assert.True(File.Exists(Path.Combine(installDir, "Uninstall.exe")));
        Assert.Empty(Batches);
    }

    // Under Mono the helper batch cannot be started, so the exit code is not checked here.
    [Theory]
    [InlineData("/S")]
    [InlineData("/silent")]
    public void SilentUninstallRemovesEverythingAndHandsTheFolderToTheBatch(string flag) {
        string inst = Install(Path.Combine(root, "inst"));
        string app = Path.Combine(root, "StepSync");
        // A copy of sleep with the app's name acts as a running instance, and 60 seconds outlasts
        // the uninstall, so it only exits early if it is stopped.
        File.Copy("/bin/sleep", app);
        using (Process running = Process.Start(app, "60")) {
            try {
                Finish(Start(inst, flag));
                Assert.True(running.WaitForExit(5000), "the running StepSync was not stopped");
            } finally {
                if (!running.HasExited) {
                    running.Kill();
                }
            }
        }
        Assert.False(File.Exists(DesktopLink));
        Assert.False(Directory.Exists(StartMenu));
        foreach (string hive in Hives) {
            Assert.False(Directory.Exists(Path.Combine(hive, "stepsync")));
            Assert.True(Directory.Exists(Path.Combine(hive, "other")));
        }
        // Exactly one batch must exist, and it must remove the install folder by its quoted full
        // path.
        Assert.Contains("rmdir /s /q \"" + inst + "\"", File.ReadAllLines(Assert.Single(Batches)));
    }

    [Fact]
    public void StartMenuFolderWithOtherContentIsKept() {
        string other = Path.Combine(StartMenu, "Other.txt");
        File.WriteAllText(other, "");
        Finish(Start(Install(Path.Combine(root, "inst")), "/S"));
        Assert.False(File.Exists(Path.Combine(StartMenu, "StepSync.lnk")));
        Assert.False(File.Exists(Path.Combine(StartMenu, "StepSync Kaldir.lnk")));
        Assert.True(File.Exists(other));
    }

    /// <summary>
    /// Files are space-separated and names ending in "/" become folders, so "installer/
    /// StepSync.ps1" alone is accepted but adding the .cs file is refused. A refusal still exits
    /// with 0.
    /// </summary>
    [Theory]
    [InlineData("home/Desktop/StepSync", "", true)]
    [InlineData("home/Desktop", "", true)]
    [InlineData("inst", "Build-Setup.bat", true)]
    [InlineData("inst", "Bump-Version.ps1", true)]
    [InlineData("inst", "installer/ StepSync.ps1 StepSyncLauncher.cs", true)]
    [InlineData("home/Desktop2", "", false)]
    [InlineData("inst", "installer/ StepSync.ps1", false)]
    public void DevelopmentFolderIsRefused(string dir, string files, bool refused) {
        string inst = Install(Path.Combine(root, dir));
        foreach (string f in files.Split(' ', StringSplitOptions.RemoveEmptyEntries)) {
            if (f.EndsWith("/")) {
                Directory.CreateDirectory(Path.Combine(inst, f));
            } else {
                File.WriteAllText(Path.Combine(inst, f), "");
            }
        }
        int code = Finish(Start(inst, "/S"));
        if (refused) {
            Assert.Equal(0, code);
            AssertUntouched(inst);
        } else {
            Assert.False(File.Exists(DesktopLink));
            Assert.Single(Batches);
        }
    }

    [Fact]
    public void BatchDoublesPercentAndDropsQuotesInTheFolderName() {
        // The folder name a%TEMP%"b must appear in the batch as a%%TEMP%%b, with the percents
        // doubled and the quote dropped.
        string inst = Install(Path.Combine(root, "a%TEMP%\"b"));
        Finish(Start(inst, "/S"));
        Assert.Contains("rmdir /s /q \"" + root + "/a%%TEMP%%b\"", File.ReadAllLines(Assert.Single(Batches)));
    }

    [Fact]
    public void SilentFailureExitsWithOneAndShowsNoDialog() {
        // TMPDIR points at a missing folder, so writing the batch fails. The desktop link is still
        // gone, which shows shortcuts are removed before that step.
        Assert.Equal(1, Finish(Start(Install(Path.Combine(root, "inst")), "/S", Path.Combine(root, "missing"))));
        Assert.False(File.Exists(DesktopLink));
    }

    [Fact]
    public void ConfirmationEscapeDeclinesAndReturnAccepts() {
        string inst = Install(Path.Combine(root, "inst"));
        Process p = Start(inst, null);
        // Escape on the first run declines, so the uninstaller exits with 0 and leaves everything
        // in place.
        Press("Escape");
        Assert.Equal(0, Finish(p));
        AssertUntouched(inst);

        p = Start(inst, null);
        Press("Return");
        // Mono cannot start the helper batch, so an error box follows; Return dismisses it.
        for (int i = 0; i < 10 && !p.WaitForExit(1000); i++) {
            Press("Return");
        }
        Finish(p);
        Assert.False(File.Exists(DesktopLink));
    }
}

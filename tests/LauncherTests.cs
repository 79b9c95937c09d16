/*
 * Runs the built launcher under mono as a child process and checks what it prints, what it
 * extracts and how it behaves when the start fails. Each test gets its own data folder, which
 * Dispose deletes afterwards. Start builds the process with that folder as XDG_DATA_HOME. Run then
 * waits for a clean exit and returns the output. Extracted files are compared byte for byte with
 * the repository and stubs copies.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Each test runs the built launcher as the README's start command does: with mono, MONO_IOMAP=all,
// and a new XDG_DATA_HOME, which Mono gives the launcher as LocalAppData.
public sealed class LauncherTests : IDisposable
{
    /// <summary>
    /// Resolved once per test run, before any test uses Root or Stubs.
    /// </summary>
    private static readonly string Root = FindRoot();
    private static readonly string Stubs = Path.Combine(Root, "stubs");

    /// <summary>
    /// xUnit builds a new instance for each test, so no test sees another's extracted files.
    /// </summary>
    private readonly string dataHome = Directory.CreateTempSubdirectory().FullName;

    private string RuntimeRoot => Path.Combine(dataHome, "SultanSaveBridge", "Runtime", "1.0.0");

    public void Dispose() => Directory.Delete(dataHome, true);

    [Fact]
    public void LaunchExtractsRuntimeAndStartsScriptInIt()
    {
        string output = Run(Stubs);

        Assert.Equal(
            $"powershell.exe -NoLogo -NoProfile -ExecutionPolicy Bypass -STA -File {RuntimeRoot}/SultanSaveBridge.ps1 (in {RuntimeRoot})",
            output.Trim());
        string[] extracted = Directory.GetFiles(RuntimeRoot, "*", SearchOption.AllDirectories);
        // The 14 covers every file extracted anywhere below the runtime folder, including
        // subfolders.
        Assert.Equal(14, extracted.Length);
        foreach (string file in extracted)
        {
            string relative = Path.GetRelativePath(RuntimeRoot, file);
            // Files under platform-tools come from the stubs folder, and all others from the
            // repository root.
            string source = Path.Combine(relative.StartsWith("platform-tools/") ? Stubs : Root, relative);
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(file));
        }
    }

    [Fact]
    public void RelaunchRewritesOnlyChangedFiles()
    {
        Run(Stubs);
        string changed = Path.Combine(RuntimeRoot, "platform-tools", "adb.exe");
        string unchanged = Path.Combine(RuntimeRoot, "VERSION");
        File.WriteAllText(changed, "changed");
        var unchangedTime = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // A known old timestamp lets the second run show whether it rewrote this file.
        File.SetLastWriteTimeUtc(unchanged, unchangedTime);

        Run(Stubs);

        Assert.Equal(File.ReadAllBytes(Path.Combine(Stubs, "platform-tools", "adb.exe")), File.ReadAllBytes(changed));
        // An unchanged write time means the relaunch skipped the identical file.
        Assert.Equal(unchangedTime, File.GetLastWriteTimeUtc(unchanged));
        // No temporary files matching that pattern may be left behind after the rewrite.
        Assert.Empty(Directory.GetFiles(RuntimeRoot, "*.tmp-*", SearchOption.AllDirectories));
    }

    [Fact]
    public void FailedStartShowsErrorDialog()
    {
        // The temp folder holds no PowerShell stand-in, so the launcher shows its error dialog.
        using Process launcher = Start(dataHome);
        // xdotool waits until a window with this title appears, and timeout gives up after 60
        // seconds with a nonzero exit.
        using (Process search = Process.Start("timeout", "60 xdotool search --sync --name \"Sultan Save Bridge\"")!)
        {
            search.WaitForExit();
            Assert.Equal(0, search.ExitCode);
        }
        // A dialog that has just appeared may not take keys yet, so Return is pressed until it closes.
        for (int i = 0; i < 60 && !launcher.WaitForExit(500); i++)
        {
            Process.Start("xdotool", "key Return")!.WaitForExit();
        }

        // The loop allows up to 60 waits of 500 ms each.
        Assert.True(launcher.HasExited);
        Assert.Equal(0, launcher.ExitCode);
        Assert.DoesNotContain("powershell.exe", launcher.StandardOutput.ReadToEnd());
    }

    private string Run(string folder)
    {
        using Process launcher = Start(folder);
        // The stand-in inherits the output, so this reads until it is done too.
        string output = launcher.StandardOutput.ReadToEnd();
        // Reading to the end first avoids a deadlock on a full output pipe.
        launcher.WaitForExit();
        Assert.Equal(0, launcher.ExitCode);
        return output;
    }

    private Process Start(string folder)
    {
        // On a Unix file system the backslashes stay in the file name, and the link points to the
        // slash-separated path. It is created once and kept between runs.
        string link = Path.Combine(Stubs, @"WindowsPowerShell\v1.0\powershell.exe");
        if (!File.Exists(link))
        {
            File.CreateSymbolicLink(link, "WindowsPowerShell/v1.0/powershell.exe");
        }

        var info = new ProcessStartInfo("mono", Path.Combine(Root, "src", "bin", "Debug", "net48", "SultanSaveBridge.exe"))
        {
            WorkingDirectory = folder,
            RedirectStandardOutput = true,
        };
        info.Environment["MONO_IOMAP"] = "all";
        info.Environment["XDG_DATA_HOME"] = dataHome;
        return Process.Start(info)!;
    }

    private static string FindRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "SultanSaveBridge.ps1")))
        {
            directory = directory.Parent!;
        }
        return directory.FullName;
    }
}

/*
 * Runs Cleanup.Main against a temporary data folder that holds an empty Kaldir.exe under
 * Programs/SelveLix; each test instance gets its own folder, made in the constructor and deleted
 * in Dispose. The tests check three things: the file goes after the process named by the argument
 * ends, the folder goes only when it is empty, and a missing or non-numeric argument removes
 * nothing.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>
/// Calls Cleanup.Main as the uninstaller starts it, with LocalApplicationData (XDG_DATA_HOME here)
/// pointed at a temporary folder.
/// </summary>
public class CleanupTests : IDisposable
{
    /// <summary>
    /// The GUID suffix gives each test instance its own folder, because xUnit creates one instance
    /// per test.
    /// </summary>
    readonly string data = Path.Combine(Path.GetTempPath(), "selvelix-cleanup-" + Guid.NewGuid().ToString("N"));
    readonly string appFolder, uninstaller;

    public CleanupTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        appFolder = Path.Combine(data, "Programs", "SelveLix");
        uninstaller = Path.Combine(appFolder, "Kaldir.exe");
        Directory.CreateDirectory(appFolder);
        File.WriteAllText(uninstaller, "");
    }

    public void Dispose() { if (Directory.Exists(data)) Directory.Delete(data, true); }

    static string ExitedProcessId()
    {
        // Waiting for exit means the returned id names a process that has already ended.
        using (Process p = Process.Start("true")) { p.WaitForExit(); return p.Id.ToString(); }
    }

    [Fact]
    public void WaitsForTheUninstallerThenRemovesItAndTheEmptyFolder()
    {
        using (Process uninstallerProcess = Process.Start("sleep", "1"))
        {
            // sleep 1 is still running when Main is called, so the next assertion shows that Main
            // returned only after that process exited.
            Cleanup.Main(new[] { uninstallerProcess.Id.ToString() });
            Assert.True(uninstallerProcess.HasExited);
        }
        Assert.False(File.Exists(uninstaller));
        Assert.False(Directory.Exists(appFolder));
    }

    [Fact]
    public void FolderStaysWhileAnotherFileRemains()
    {
        string other = Path.Combine(appFolder, "notlar.txt");
        File.WriteAllText(other, "");
        Cleanup.Main(new[] { ExitedProcessId() });
        Assert.False(File.Exists(uninstaller));
        Assert.True(File.Exists(other));
    }

    [Fact]
    public void MissingOrNonNumericArgumentDeletesNothing()
    {
        Cleanup.Main(new string[0]);
        // The file must survive both the empty call and the word argument.
        Cleanup.Main(new[] { "Kaldir" });
        Assert.True(File.Exists(uninstaller));
    }
}

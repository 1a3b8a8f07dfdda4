/*
 * Waits for the process whose id is the sole argument to exit, then deletes an executable under
 * the user's local application data and removes its folder if empty, retrying while files stay
 * locked.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

public static class Cleanup
{
    public static void Main(string[] args)
    {
        try
        {
            if (args.Length != 1 || !int.TryParse(args[0], out int processId)) return;
            try
            {
                // If no process has this id, an ArgumentException is caught and deletion proceeds
                // anyway.
                Process.GetProcessById(processId).WaitForExit();
            }
            catch (ArgumentException)
            {
            }

            string appFolder = Path.GetFullPath(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs",
                "SelveLix"));
            string executablePath = Path.Combine(appFolder, "Kaldir.exe");

            // Up to 20 attempts 250 ms apart give about five seconds for locks to clear after the
            // process exits.
            for (int attempt = 0; attempt < 20; attempt++)
            {
                try
                {
                    if (File.Exists(executablePath)) File.Delete(executablePath);
                    // Only an empty folder is deleted, so any remaining files keep it in place.
                    if (Directory.Exists(appFolder) && Directory.GetFileSystemEntries(appFolder).Length == 0)
                        Directory.Delete(appFolder);
                    break;
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    Thread.Sleep(250);
                }
            }
        }
        catch
        {
        }
    }
}

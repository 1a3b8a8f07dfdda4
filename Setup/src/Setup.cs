/*
 * Installs or removes a per-user desktop application from resources embedded in this assembly,
 * either through a small WPF window or, with test arguments, without UI into a scratch folder.
 * Main parses arguments in Init and takes a session-wide mutex so only one setup instance runs. It
 * then either calls Install or Uninstall directly and writes a result file, or hands control to
 * Run, whose button runs the same methods on a worker thread. Install unpacks an embedded zip into
 * a staging folder, swaps it into place with a backup kept for rollback, and then adds shortcuts
 * and a registry entry; Uninstall reverses those steps.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading.Tasks;

public class Setup
{
    /// <summary>
    /// Written as DisplayVersion in the uninstall registry entry.
    /// </summary>
    private const string Version = "1.3.0";
    /// <summary>
    /// Per-user key under HKCU, written by Install and checked and deleted by Uninstall, in both
    /// cases only outside test mode.
    /// </summary>
    private const string RegistryKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SelveLix";
    /// <summary>
    /// Held for the whole process lifetime; mutexOwned tells the finally block whether ReleaseMutex
    /// may be called, since releasing a mutex this thread does not own throws.
    /// </summary>
    private static Mutex setupMutex;
    private static bool mutexOwned;

    /// <summary>
    /// Folder that holds appDir and its staging and backup siblings; SafeRemove refuses any path
    /// outside it.
    /// </summary>
    private string parent;
    private string appDir;
    private string desktop;
    private string menu;
    private string testRoot;
    private bool uninstall;
    private bool testing;
    /// <summary>
    /// Stays null in test mode, which turns Report into a no-op.
    /// </summary>
    private Window window;
    private TextBlock info;
    private Button action;
    private ProgressBar progress;

    /// <summary>
    /// WPF and the COM shell objects used for shortcuts need a single-threaded apartment.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        Setup setup = new Setup();
        try
        {
            // If Init throws, the outer catch shows the message and sets exit code 1; setupMutex
            // is still null then, so the finally block skips it.
            setup.Init(args);

            // The Local\ prefix scopes the name to the current logon session; mutexOwned is false
            // when another instance created it first.
            setupMutex = new Mutex(true, @"Local\SelveLix.Setup", out mutexOwned);
            if (!mutexOwned)
            {
                MessageBox.Show("Bir kurulum veya kaldırma işlemi zaten açık.", "SelveLix");
                return;
            }

            if (setup.testing)
            {
                try
                {
                    if (setup.uninstall) setup.Uninstall();
                    else setup.Install();
                    // Test mode reports success as PASS in install-result.txt or
                    // uninstall-result.txt under the test root, and failure as the full exception
                    // in setup-error.txt with exit code 1.
                    File.WriteAllText(Path.Combine(setup.testRoot, setup.uninstall ? "uninstall-result.txt" : "install-result.txt"), "PASS");
                }
                catch (Exception e)
                {
                    File.WriteAllText(Path.Combine(setup.testRoot, "setup-error.txt"), e.ToString());
                    Environment.ExitCode = 1;
                }
                return;
            }

            setup.Run();
        }
        catch (Exception e)
        {
            MessageBox.Show(e.Message, "SelveLix Kurulum", MessageBoxButton.OK, MessageBoxImage.Error);
            Environment.ExitCode = 1;
        }
        finally
        {
            if (setupMutex != null)
            {
                if (mutexOwned) setupMutex.ReleaseMutex();
                setupMutex.Dispose();
            }
        }
    }
    private void Init(string[] args)
    {
        // Test mode needs exactly three arguments: --test-root, a path, then --install-test or
        // --uninstall-test; any other argument list falls through to normal mode.
        testing = (args.Length == 3 && args[0] == "--test-root" &&
                  (args[2] == "--install-test" || args[2] == "--uninstall-test"));

        if (testing)
        {
            testRoot = Path.GetFullPath(args[1]);
            // A drive root such as C:\ equals its own path root and is rejected, so the test
            // install, staging and backup folders never sit directly on a drive root.
            if (testRoot == Path.GetPathRoot(testRoot)) throw new Exception("Test yolu kök dizin olamaz.");
            Directory.CreateDirectory(testRoot);
            parent = testRoot;
            desktop = Path.Combine(testRoot, "desktop");
            menu = Path.Combine(testRoot, "startmenu");
            uninstall = args[2] == "--uninstall-test";
        }
        else
        {
            parent = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");
            desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            menu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "SelveLix");
            // The same program acts as uninstaller when its own file is named Kaldir.exe, compared
            // case-insensitively.
            uninstall = string.Equals(Path.GetFileName(Assembly.GetExecutingAssembly().Location), "Kaldir.exe", StringComparison.OrdinalIgnoreCase);
        }

        appDir = Path.Combine(parent, testing ? "SelveLix-test-install" : "SelveLix");

        if (!Environment.Is64BitOperatingSystem) throw new Exception("Bu sürüm 64 bit Windows gerektirir.");
    }
    /// <summary>
    /// Detects a running application through its named mutex: TryOpenExisting succeeds only while
    /// some process still holds it, and the opened handle is disposed before throwing.
    /// </summary>
    private void EnsureClosed()
    {
        Mutex m;
        if (Mutex.TryOpenExisting(@"Local\SelveLix.Desktop", out m))
        {
            m.Dispose();
            throw new Exception("SelveLix açık. Lütfen uygulamayı kapatıp tekrar deneyin.");
        }
    }
    /// <summary>
    /// Deletes recursively only a path that resolves inside parent and is appDir itself or a stage
    /// or backup folder; with parent C:\P, C:\P\SelveLix-stage-ab passes, while C:\P2\x fails the
    /// prefix test because of the trailing separator. A folder that does not exist is left alone.
    /// </summary>
    private void SafeRemove(string path)
    {
        string full = Path.GetFullPath(path);
        string parentPrefix = Path.GetFullPath(parent) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(parentPrefix, StringComparison.OrdinalIgnoreCase))
            throw new Exception("Güvenli kurulum yolu doğrulanamadı.");

        string name = Path.GetFileName(full);
        bool safe = (full == Path.GetFullPath(appDir) ||
                     name.StartsWith("SelveLix-stage-", StringComparison.Ordinal) ||
                     name.StartsWith("SelveLix-backup-", StringComparison.Ordinal));

        if (!safe) throw new Exception("Beklenmeyen kurulum klasörü.");
        if (Directory.Exists(full)) Directory.Delete(full, true);
    }

    private void Report(string message, double value)
    {
        if (window == null) return;
        // Install and Uninstall run on a Task.Run worker, so updates are marshalled to the UI
        // thread; Invoke waits until they are applied.
        window.Dispatcher.Invoke((System.Action)delegate
        {
            info.Text = message;
            progress.Value = value;
        });
    }
    private void Install()
    {
        EnsureClosed();
        Directory.CreateDirectory(parent);

        // Fresh GUIDs in N format (32 hex digits, no hyphens) keep each run's folders unique and
        // match the prefixes SafeRemove accepts.
        string staging = Path.Combine(parent, "SelveLix-stage-" + Guid.NewGuid().ToString("N"));
        string backup = Path.Combine(parent, "SelveLix-backup-" + Guid.NewGuid().ToString("N"));
        // These flags record how far the install got, so the catch undoes only the steps that
        // completed.
        bool movedExisting = false;
        bool installed = false;

        try
        {
            Directory.CreateDirectory(staging);
            Report("Uygulama dosyaları hazırlanıyor…", 5);

            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SelveLix.Payload"))
            {
                // A missing resource yields a null stream, reported here before anything outside
                // staging is touched.
                if (stream == null) throw new Exception("Kurulum dosyaları bulunamadı.");

                using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
                {
                    int done = 0;
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // Each entry is resolved and must stay under staging; a name like ../x
                        // resolves outside it and aborts the whole install.
                        string target = Path.GetFullPath(Path.Combine(staging, entry.FullName));
                        if (!target.StartsWith(Path.GetFullPath(staging) + Path.DirectorySeparatorChar,
                            StringComparison.OrdinalIgnoreCase))
                            throw new Exception("Geçersiz paket dosyası.");

                        // Zip entries ending in a slash are directory entries and carry no data.
                        if (entry.FullName.EndsWith("/"))
                        {
                            Directory.CreateDirectory(target);
                        }
                        else
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            using (Stream input = entry.Open())
                            using (FileStream output = File.Create(target)) input.CopyTo(output);
                        }

                        // Extraction fills progress from 5 to 75; with 10 entries, the 4th gives 5
                        // + 4 * 70 / 10 = 33.
                        Report("Uygulama dosyaları hazırlanıyor…", 5 + ((++done) * 70.0 / archive.Entries.Count));
                    }
                }
            }

            // Checked before the existing install is moved, so an incomplete package fails with
            // only staging to clean up.
            string[] required = {
                "SelveLix.exe", "SelveLix.exe.config", "native\\libvlc.dll",
                "src\\MainWindow.xaml", "src\\Hero.xaml", "assets\\station.json", "Kaldir.exe"
            };
            foreach (string item in required)
                if (!File.Exists(Path.Combine(staging, item))) throw new Exception("Kurulum paketi eksik: " + item);

            // Checked again because the app may have been started during extraction, and the move
            // below would fail or break it.
            EnsureClosed();
            // The old install is renamed rather than deleted, so it can be restored; staging and
            // backup share parent with appDir, so both moves stay within one folder tree.
            if (Directory.Exists(appDir)) { Directory.Move(appDir, backup); movedExisting = true; }
            Directory.Move(staging, appDir);
            // Set right after the move, so a failure in shortcuts or registry removes the new
            // folder and restores the backup.
            installed = true;

            Report("Masaüstü kısayolu ekleniyor…", 85);
            Directory.CreateDirectory(desktop);
            Directory.CreateDirectory(menu);
            Shortcut(Path.Combine(desktop, "SelveLix.lnk"), Path.Combine(appDir, "SelveLix.exe"));
            Shortcut(Path.Combine(menu, "SelveLix.lnk"), Path.Combine(appDir, "SelveLix.exe"));
            Shortcut(Path.Combine(menu, "SelveLix'yi kaldır.lnk"), Path.Combine(appDir, "Kaldir.exe"));

            if (!testing)
            {
                // Only outside test mode, so test runs leave the user's installed-programs list
                // untouched.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath))
                {
                    key.SetValue("DisplayName", "SelveLix 99.7");
                    key.SetValue("DisplayVersion", Version);
                    key.SetValue("Publisher", "SelveLix");
                    key.SetValue("InstallLocation", appDir);
                    key.SetValue("DisplayIcon", Path.Combine(appDir, "SelveLix.exe"));
                    // Quoted because the install path can contain spaces.
                    key.SetValue("UninstallString", "\"" + Path.Combine(appDir, "Kaldir.exe") + "\"");
                    key.SetValue("URLInfoAbout", "https://www.radyo.example/");
                    key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                }
            }

            // The previous install is deleted only after every other step has succeeded.
            if (movedExisting) SafeRemove(backup);
            Report("Kurulum tamamlandı. Masaüstündeki SelveLix simgesinden açabilirsiniz.", 100);
        }
        catch
        {
            // Rollback runs in order: drop the new app, move the backup back, then delete staging
            // if it was never moved; throw rethrows the original exception.
            if (installed) SafeRemove(appDir);
            if (movedExisting && Directory.Exists(backup)) Directory.Move(backup, appDir);
            if (Directory.Exists(staging)) SafeRemove(staging);
            throw;
        }
    }

    /// <summary>
    /// Creates a .lnk through the WScript.Shell COM object using late binding; working directory
    /// and icon come from appDir, and ",0" selects the first icon in the file.
    /// </summary>
    private void Shortcut(string path, string target)
    {
        Type shellType = Type.GetTypeFromProgID("WScript.Shell");
        dynamic shell = Activator.CreateInstance(shellType);
        dynamic shortcut = shell.CreateShortcut(path);
        try
        {
            shortcut.TargetPath = target;
            shortcut.WorkingDirectory = appDir;
            shortcut.IconLocation = Path.Combine(appDir, "assets", "app.ico") + ",0";
            shortcut.Description = "SelveLix 99.7";
            shortcut.Save();
        }
        finally
        {
            // Both COM objects are released even when Save throws.
            Marshal.FinalReleaseComObject(shortcut);
            Marshal.FinalReleaseComObject(shell);
        }
    }
    /// <summary>
    /// Deletes a shortcut only if its target lies inside appDir, so a link with the same name that
    /// points elsewhere is kept; a missing file is a no-op.
    /// </summary>
    private void RemoveShortcut(string path)
    {
        if (!File.Exists(path)) return;
        Type shellType = Type.GetTypeFromProgID("WScript.Shell");
        dynamic shell = Activator.CreateInstance(shellType);
        dynamic shortcut = shell.CreateShortcut(path);
        string target;
        try
        {
            // The target is read and the COM objects released before any file-system work.
            target = Convert.ToString(shortcut.TargetPath);
        }
        finally
        {
            Marshal.FinalReleaseComObject(shortcut);
            Marshal.FinalReleaseComObject(shell);
        }

        if (Path.GetFullPath(target).StartsWith(Path.GetFullPath(appDir) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase))
            File.Delete(path);
    }

    private void Uninstall()
    {
        EnsureClosed();
        Report("SelveLix kaldırılıyor…", 20);

        RemoveShortcut(Path.Combine(desktop, "SelveLix.lnk"));
        RemoveShortcut(Path.Combine(menu, "SelveLix.lnk"));
        RemoveShortcut(Path.Combine(menu, "SelveLix'yi kaldır.lnk"));
        // The start menu folder is removed only when nothing else is left in it.
        if (Directory.Exists(menu) && Directory.GetFileSystemEntries(menu).Length == 0) Directory.Delete(menu);

        if (!testing)
        {
            // An existing key must record exactly this appDir (ordinal string comparison); a
            // missing key is allowed, and DeleteSubKey with false does not throw when it is
            // absent.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath))
                if (key != null && Convert.ToString(key.GetValue("InstallLocation")) != appDir)
                    throw new Exception("Kurulum yolu doğrulanamadı.");
            Registry.CurrentUser.DeleteSubKey(RegistryKeyPath, false);
        }

        // An uninstaller running from inside appDir cannot delete its own locked executable, so
        // everything except Kaldir.exe is removed now and the rest is left to the cleanup helper.
        if (!testing && Path.GetFullPath(Assembly.GetExecutingAssembly().Location)
            .StartsWith(Path.GetFullPath(appDir) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            foreach (string file in Directory.GetFiles(appDir))
                if (Path.GetFileName(file) != "Kaldir.exe") File.Delete(file);
            foreach (string directory in Directory.GetDirectories(appDir))
            {
                string full = Path.GetFullPath(directory);
                if (!full.StartsWith(Path.GetFullPath(appDir) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new Exception("Geçersiz kaldırma yolu.");
                Directory.Delete(full, true);
            }
            ScheduleUninstallerRemoval();
        }
        else
        {
            // In test mode, or when running from outside appDir, the whole folder is removed at
            // once.
            SafeRemove(appDir);
        }

        Report("SelveLix kaldırıldı. Favorileriniz ve dinleme tercihleriniz korundu.", 100);
    }
    private void ScheduleUninstallerRemoval()
    {
        // The current .exe is still locked while it is running, so remove it only after this process exits.
        string helper = Path.Combine(Path.GetTempPath(), "SelveLix-Cleanup-" + Guid.NewGuid().ToString("N") + ".exe");
        // The helper is extracted to the temp folder under a unique name, and its only argument is
        // this process's id.
        using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream("SelveLix.Cleanup"))
        using (FileStream target = File.Create(helper))
        {
            if (source == null) throw new Exception("Kaldırma yardımcısı bulunamadı.");
            source.CopyTo(target);
        }

        // Started without a window and not waited on, so this process can exit and release its
        // executable.
        Process.Start(new ProcessStartInfo(helper, Process.GetCurrentProcess().Id.ToString())
        {
            UseShellExecute = false, CreateNoWindow = true
        });
    }
    /// <summary>
    /// Builds the window in code and must run on the STA main thread; application.Run blocks until
    /// the window closes.
    /// </summary>
    private void Run()
    {
        Application application = new Application();
        window = new Window();
        window.Title = uninstall ? "SelveLix • Kaldır" : "SelveLix • Kurulum";
        window.Width = 540; window.Height = 430;
        window.ResizeMode = ResizeMode.NoResize;
        window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        window.Background = new SolidColorBrush(Color.FromRgb(0x0C, 0x20, 0x2B));
        window.Foreground = Brushes.White;
        window.FontFamily = new FontFamily("Segoe UI");

        StackPanel panel = new StackPanel(); panel.Margin = new Thickness(32);
        panel.Children.Add(new TextBlock {
            Text = "QUAMETIX 99.7", FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromRgb(0x51, 0xBE, 0xDF)),
            Margin = new Thickness(0,0,0,20)
        });
        panel.Children.Add(new TextBlock {
            Text = uninstall ? "Görüşmek üzere." : "Radyonuz masaüstünüzde.",
            FontSize = 27, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0,0,0,18)
        });
        info = new TextBlock {
            Text = uninstall
                ? "Uygulama ve kısayollar kaldırılacak. Favorileriniz korunacak."
                : "Canlı yayın, program akışı ve favorileriniz.\n\nMasaüstü ve Başlat menüsüne kısayol eklenir. Kurulum bu kullanıcı hesabına yapılır.",
            TextWrapping = TextWrapping.Wrap, FontSize = 14, MinHeight = 105,
            Foreground = new SolidColorBrush(Color.FromRgb(0xB1, 0xCA, 0xD7))
        };
        panel.Children.Add(info);
        progress = new ProgressBar {
            Height = 6, Minimum = 0, Maximum = 100, Margin = new Thickness(0,20,0,20),
            Foreground = new SolidColorBrush(Color.FromRgb(0xE4, 0x16, 0x45))
        };
        panel.Children.Add(progress);
        action = new Button {
            Content = uninstall ? "Kaldır" : "Kur", Padding = new Thickness(25,12,25,12),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Background = new SolidColorBrush(Color.FromRgb(0xE4, 0x16, 0x45)),
            Foreground = Brushes.White, BorderThickness = new Thickness(0)
        };
        panel.Children.Add(action);

        // While the worker runs, closing the window is cancelled.
        bool busy = false;
        window.Closing += delegate(object s, CancelEventArgs e) { if (busy) e.Cancel = true; };
        action.Click += async delegate(object s, RoutedEventArgs e)
        {
            // Progress at 100 marks a finished run, so the next click starts the installed app
            // (install mode only; launch errors are ignored) and closes the window.
            if (progress.Value == 100)
            {
                if (!uninstall) { try { Process.Start(new ProcessStartInfo(Path.Combine(appDir, "SelveLix.exe")) { UseShellExecute = true }); } catch {} }
                window.Close(); return;
            }
            action.IsEnabled = false; busy = true;
            try {
                // Work runs off the UI thread to keep the window responsive; a failure is rethrown
                // at the await back on the UI thread, so info and progress can be set directly,
                // and resetting progress to 0 allows a retry.
                await Task.Run(delegate {
                    if (uninstall) Uninstall(); else Install();
                });
                action.Content = uninstall ? "Tamam" : "Radyoyu aç";
            } catch (Exception ex) { info.Text = ex.Message; progress.Value = 0; }
            finally { busy = false; action.IsEnabled = true; }
        };
        window.Content = panel;
        application.Run(window);
    }
}

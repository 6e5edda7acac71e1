/*
 * Handles the application's startup modes and keeps a single running instance. Two command-line
 * switches each take an output path, export brand artwork and exit before any window or instance
 * lock is set up. In the normal path, an unhandled UI exception shuts the app down with exit code
 * 1. In smoke mode the exception type and stack trace go to a file instead of a message box. A
 * named mutex held until exit stops a second client from starting.
 */
using System;
using System.Linq;
using System.Windows;
using System.Threading;
using Sytalio.Core;

namespace Sytalio.Windows;
public partial class App : System.Windows.Application
{
    Mutex? instance;
    protected override void OnStartup(StartupEventArgs e)
    {
        // Exports are checked before the mutex is taken, so artwork can be exported even while a
        // client is already running.
        if (e.Args.Length == 2 && e.Args[0] == "--export-brand-icon")
        {
            BrandAssets.ExportIcon(e.Args[1]);
            Shutdown();
            return;
        }
        if (e.Args.Length == 2 && e.Args[0] == "--export-mac-brand")
        {
            BrandAssets.ExportMacBrand(e.Args[1]);
            Shutdown();
            return;
        }
        DispatcherUnhandledException += (_, error) =>
        {
            // In smoke mode no dialog can block the run, so the failure is recorded under a smoke
            // folder next to the executable.
            if (e.Args.Contains("--ui-smoke"))
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.Combine(AppContext.BaseDirectory, "smoke"));
                System.IO.File.WriteAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "smoke", "failure.txt"), error.Exception.GetType().Name + "\n" + error.Exception.StackTrace);
                error.Handled = true;
                Shutdown(1);
                return;
            }
            System.Windows.MessageBox.Show("Не удалось запустить Sytalio. Проверьте доступ к папке профилей и целостность архива приложения.", "Sytalio");
            error.Handled = true;
            Shutdown(1);
        };
        // Smoke runs add the process id to the mutex name, so each run gets its own lock and does
        // not clash with a running client or with other smoke runs.
        var name = e.Args.Contains("--ui-smoke") ? "Local\\Sytalio.Windows.Smoke." + Environment.ProcessId : "Local\\Sytalio.Windows.Client";
        instance = new Mutex(true, name, out var owned);
        // If owned is false, another process already holds the client mutex.
        if (!owned)
        {
            System.Windows.MessageBox.Show("Sytalio уже запущен. Откройте его через значок в трее.");
            Shutdown(); return;
        }
        base.OnStartup(e);
    }
    /// <summary>
    /// Disposing the mutex on exit releases the single-instance lock for the next launch.
    /// </summary>
    protected override void OnExit(ExitEventArgs e) { instance?.Dispose(); base.OnExit(e); }
}

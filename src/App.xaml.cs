/*
 * Starts the WPF client as a single instance, builds a generic host that registers the services,
 * view models, views and main window as singletons, and decides whether and how the window is
 * shown. A second launch signals the first through a named event and exits, while a background
 * thread in the first instance waits on that event and restores the window on the UI dispatcher.
 * After the host starts, a handshake that is not awaited asks the service for its status with
 * retries and seeds the dashboard and real-time protection state. Resolve needs Host, so nothing
 * may resolve services before OnStartup builds it.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Zenvalia.AV.UI.Resources;
using Zenvalia.AV.UI.Services;
using Zenvalia.AV.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Zenvalia.AV.UI;

/// <summary>
/// Application lifecycle: client to Service, persistent Host with Singleton services,
/// hosts all ViewModels and Views for instant tab switching.
/// </summary>
public partial class App : System.Windows.Application
{
    /// <summary>
    /// Stays null until OnStartup builds it, and Resolve dereferences it without a check.
    /// </summary>
    public static IHost? Host { get; private set; }

    private bool _runFromTray;
    private static Mutex? _singleInstanceMutex;
    private static EventWaitHandle? _showEvent;
    private const string ShowEventName = @"Global\ZenvaliaAntivirus-E47A45F2-1720-40F1-8442-SHOW";
    private void StartSingleInstanceShowListener()
    {
        try
        {
            // Auto-reset, so each Set from a later launch wakes the listener exactly once; if
            // creation fails, no listener runs and later launches cannot bring this window
            // forward.
            _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        }
        catch
        {
            return;
        }

        var thread = new Thread(() =>
        {
            while (true)
            {
                try
                {
                    // Blocks until another launch sets the event; once OnExit disposes the handle,
                    // the wait throws and the catch ends the loop.
                    if (!(_showEvent?.WaitOne() ?? false)) break;
                    // The window may only be touched on the UI thread, so the restore is queued on
                    // the dispatcher.
                    Current?.Dispatcher.BeginInvoke(ShowMainWindow);
                }
                catch
                {
                    break;
                }
            }
        })
        {
            // A background thread does not keep the process alive after Shutdown.
            IsBackground = true,
            Name = "SingleInstanceShowListener",
        };
        thread.Start();
    }

    public static void ShowMainWindow()
    {
        // An existing window, possibly hidden in the tray, is restored instead of being created
        // again.
        if (Current.MainWindow is MainWindow win)
        {
            win.RestoreFromTray();
            return;
        }

        var w = Resolve<MainWindow>();
        Current.MainWindow = w;
        w.Show();
    }

    public static void QuitApplication()
    {
        if (Current.MainWindow is MainWindow win)
            win.ForceClose();

        Current.Shutdown();
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        // Runs before the mutex is taken, so cleanup does not depend on whether another instance
        // is running.
        if (e.Args.Any(a => string.Equals(a, "--uninstall-cleanup", StringComparison.OrdinalIgnoreCase)))
        {
            TrayManager.UninstallCleanup();
            Shutdown();
            return;
        }

        // Created as initially owned; createdNew is false when another process already holds it.
        _singleInstanceMutex = new Mutex(true, "Global\\ZenvaliaAntivirus-E47A45F2-1720-40F1-8442-SINGLE", out var createdNew);
        if (!createdNew)
        {
            try
            {
                // Wakes the first instance's listener; any failure is ignored because this launch
                // exits either way.
                if (EventWaitHandle.TryOpenExisting(ShowEventName, out var evt))
                {
                    evt.Set();
                    evt.Dispose();
                }
            }
            catch
            {
                // ignore
            }
            _singleInstanceMutex.Dispose();
            _singleInstanceMutex = null;
            Shutdown();
            return;
        }
        StartSingleInstanceShowListener();

        var logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zenvalia Antivirus", "crash.log");
        DispatcherUnhandledException += (_, args) =>
        {
            try { File.AppendAllText(logPath, $"[{DateTime.Now}] Dispatcher: {args.Exception}\n\n"); } catch { }
            try
            {
                MessageBox.Show(string.Format(Strings.Crash_Message, args.Exception.Message),
                    Strings.Crash_Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch { }
            // Marking the exception handled keeps the application running after the error box.
            args.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            try { File.AppendAllText(logPath, $"[{DateTime.Now}] Domain: {args.ExceptionObject}\n\n"); } catch { }
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            try { File.AppendAllText(logPath, $"[{DateTime.Now}] Task: {args.Exception}\n\n"); } catch { }
            // Marks the task exception as observed so it is only logged.
            args.SetObserved();
        };

        // Settings migration and localization happen before any view model is resolved from the
        // host.
        SettingsViewModel.MigrateLegacySettings();
        LocalizationService.Initialize();
        base.OnStartup(e);
        _runFromTray = e.Args.Any(a => string.Equals(a, "--tray", StringComparison.OrdinalIgnoreCase));

        Host = Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder()
            .ConfigureServices((_, services) =>
            {
                services.AddSingleton<ServiceClient>();
                services.AddSingleton<NotificationListener>();
                services.AddSingleton<TrayManager>();
                services.AddSingleton<RtpStateService>();
                services.AddSingleton<TrialManager>();
                services.AddSingleton<SupportInfoService>();

                // ViewModels - singleton for persistent state
                services.AddSingleton<MainViewModel>();
                services.AddSingleton<DashboardViewModel>();
                services.AddSingleton<ScanViewModel>();
                services.AddSingleton<RTPViewModel>();
                services.AddSingleton<ActivationViewModel>();
                services.AddSingleton<QuarantineViewModel>();
                services.AddSingleton<QuarantineDetailViewModel>();
                services.AddSingleton<ScheduleViewModel>();
                services.AddSingleton<UpdatesViewModel>();
                services.AddSingleton<SettingsViewModel>();
                services.AddSingleton<HistoryViewModel>();

                // Views - singleton to preserve instances for instant tab switching
                services.AddSingleton<Views.DashboardView>();
                services.AddSingleton<Views.ScanView>();
                services.AddSingleton<Views.RTPView>();
                services.AddSingleton<Views.ActivationView>();
                services.AddSingleton<Views.QuarantineView>();
                services.AddSingleton<Views.ScheduleView>();
                services.AddSingleton<Views.UpdatesView>();
                services.AddSingleton<Views.SettingsView>();
                services.AddSingleton<Views.HistoryView>();

                // Main window
                services.AddSingleton<MainWindow>();
            })
            .ConfigureLogging(b => b.AddDebug())
            .Build();

        // Singletons are resolved only after the host has started.
        await Host.StartAsync();

        Resolve<NotificationListener>().Start();
        Resolve<TrayManager>().Initialize();
        ThemeService.Apply(Resolve<SettingsViewModel>().SelectedTheme);

        // Not awaited, so the window appears without waiting for the service to answer.
        _ = InitialServiceHandshakeAsync();

        var main = Resolve<MainWindow>();
        MainWindow = main;

        // Takes the argument that follows --scan; for arguments "--tray --scan data", the path is
        // "data", and when --scan is last or absent the result is null and no scan starts.
        var scanAfterLaunch = e.Args.SkipWhile(a => !string.Equals(a, "--scan", StringComparison.OrdinalIgnoreCase))
            .Skip(1)
            .FirstOrDefault();
        // A scan request shows the window even when --tray is also given.
        if (!string.IsNullOrEmpty(scanAfterLaunch))
        {
            main.Show();
            Resolve<MainViewModel>().Navigate("Scan");
            var scanVm = Resolve<ScanViewModel>();
            scanVm.SelectedScanType = "custom";
            // A relative path is resolved against the current directory before the scan starts.
            _ = scanVm.CustomScanCommand.ExecuteAsync(Path.GetFullPath(scanAfterLaunch));
        }
        else if (!_runFromTray)
        {
            main.Show();
        }
    }

    private async Task InitialServiceHandshakeAsync()
    {
        System.Text.Json.Nodes.JsonNode? status = null;
        // Allows three attempts in total: the first runs at once, and the next two follow waits of
        // 400 and 1000 ms. The last failure has no wait after it, and status then stays null.
        int[] delays = [400, 1000];
        var svc = Resolve<ServiceClient>();

        for (var attempt = 0; attempt <= delays.Length; attempt++)
        {
            try
            {
                status = await svc.CallAsync("GetStatus");
                break;
            }
            catch
            {
                if (attempt < delays.Length) await Task.Delay(delays[attempt]);
            }
        }

        // The dashboard receives null when every attempt failed.
        Resolve<DashboardViewModel>().StartWithInitialData(status);

        var rtp = Resolve<RtpStateService>();
        if (status is not null)
        {
            // A missing or non-true rtpEnabled value counts as disabled.
            var serviceRtp = (bool?)status["rtpEnabled"] == true;
            rtp.Enabled = serviceRtp;
            if (!serviceRtp)
                _ = rtp.EnsureEnabledOnStartupAsync();
        }
        else
        {
            // Without any status from the service, enabling protection is still attempted.
            _ = rtp.EnsureEnabledOnStartupAsync();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (Host is not null)
        {
            try { Resolve<TrayManager>().Dispose(); } catch { }
            // OnExit is synchronous, so the stop is awaited by blocking, and the using disposes
            // the host afterwards.
            using (Host) Host.StopAsync().GetAwaiter().GetResult();
        }

        // Only the first instance reaches here with a mutex, because a second launch disposes and
        // nulls it before shutting down.
        _singleInstanceMutex?.ReleaseMutex();
        _singleInstanceMutex?.Dispose();
        _showEvent?.Dispose();

        base.OnExit(e);
    }

    /// <summary>
    /// GetRequiredService throws when T is not registered.
    /// </summary>
    public static T Resolve<T>() where T : notnull
        => Host!.Services.GetRequiredService<T>();
}

/*
 * Starts the desktop application. It takes a single-instance file lock, sets up per-run log files,
 * loads preferences and the theme, then starts Avalonia and picks the first window from the device
 * state. Start chooses between a dome scan and an update search, then opens the update, no-devices
 * or main window; the no-devices window can call Start again to retry or to switch to demo mode.
 * Closing the main window ends the process through Close, which releases devices, flushes the log
 * and cancels the token that keeps the application running.
 */
using Avalonia;
using Avalonia.ReactiveUI;
using Avalonia.Controls;
using System;
using System.IO;
using System.Linq;
using Serilog;
using Serilog.Formatting.Compact;
using SerilogTraceListener;
using ReactiveUI;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Reactive.Concurrency;
using Pellefen.ViewModels;
using Pellefen.Views;
using System.Reflection;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Threading;

namespace Pellefen
{
    internal class Program
    {
        /// <summary>
        /// Set when the lock file is already held by another process; AppMain then shows only a
        /// notice window.
        /// </summary>
        private static bool _AnotherInstanceRunning;

        /// <summary>
        /// Created in AppMain; cancelling it stops app.Run and so ends the UI loop.
        /// </summary>
        private static CancellationTokenSource _MainCancellationTokenSource;
        /// <summary>
        /// Set by a retry so that the next closing of the no-devices window does not exit the
        /// program.
        /// </summary>
        private static bool _Retry;
        private static bool _Demo;

        private static FileStream _LockFile;

        // Initialization code. Don't use any Avalonia, third-party APIs or any
        // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
        // yet and stuff might break.
        [STAThread]
        public static void Main(string[] args)
        {
            _Demo = false;
            // The lock is taken first, and its stream stays open until Main finishes, so it is
            // held for the life of the process.
            _AnotherInstanceRunning = !LockInstance();

            bool doUpdates = false;
            // The -u switch is matched case-insensitively anywhere in the arguments and turns on
            // update handling.
            foreach (string arg in args)
                if (arg.ToLower() == "-u")
                    doUpdates = true;

            GlobalDevices.DoUpdates = doUpdates;

            // This timestamp format sorts by name in time order, which the name ordering below
            // relies on.
            string dateFileName = DateTime.Now.ToString("(yyyy_MM_dd)_(HH_mm_ss)");
            string fileName = "pp2-log_" + dateFileName + ".log";
            // With 40 earlier logs, the 30 newest by name are kept and the 10 oldest are deleted
            // before this run's file is created.
            string path = Path.Combine(GetLogDirectory(), fileName);

            // Each run has its own file, which the sink's retainedFileCountLimit never counts: keep the newest 30 and this run's
            foreach (FileInfo old in new FileInfo(path).Directory.GetFiles("pp2-log_*.log").OrderByDescending(f => f.Name).Skip(30))
                old.Delete();

            // Logs go as rendered compact JSON to this run's file and as plain text to the debug
            // output.
            Log.Logger = new LoggerConfiguration()
                .WriteTo.File(new RenderedCompactJsonFormatter(), path, retainedFileCountLimit: 31)
                .WriteTo.Debug(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                .CreateLogger();

            try
            {
                GlobalPreferences.Start();
                // Only a change of the Theme key reapplies the theme; other keys are ignored here.
                GlobalPreferences.PreferenceChanged += (s, e) =>
                {
                    if (e.Key == "Theme")
                        SetApplicationTheme();
                };

                TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

                LogApplicationInformation();

                RxApp.DefaultExceptionHandler = new LogObservableExceptionHandler();
                SerilogTraceListener.SerilogTraceListener listener = new SerilogTraceListener.SerilogTraceListener();
                // Together with LogToTrace in BuildAvaloniaApp, this routes Avalonia's trace
                // output into Serilog.
                Trace.Listeners.Add(listener);

                // Start blocks until the application stops, after which the finally block releases
                // the lock and flushes the log.
                BuildAvaloniaApp()
                    .Start(AppMain, args);

            }
            catch (Exception ex)
            {
                _LockFile?.Dispose();
                Log.Fatal(ex, "Main catch");
            }
            finally
            {
                _LockFile?.Dispose();
                Log.CloseAndFlush();
            }
        }

        // Avalonia configuration, don't remove; also used by visual designer.
        private static void AppMain(Avalonia.Application app, string[] args)
        {
            // The token is created before any window opens, because Close cancels it from window
            // handlers.
            _MainCancellationTokenSource = new CancellationTokenSource();

            if (_AnotherInstanceRunning)
                OpenAnotherInstanceRunning();
            else
                Start();

            app.Run(_MainCancellationTokenSource.Token);
        }

        private static void Start()
        {
            SetApplicationTheme();
            // Disposes domes from an earlier pass, since Start also runs again on retry and demo.
            GlobalDevices.Dispose();

            // With -u on first launch and no demo, the dome list is still unset, so NoDevices is
            // true and the update search runs instead of a scan; without -u, in demo mode, or once
            // domes are known, a normal scan runs.
            if (_Demo || !GlobalDevices.NoDevices || !GlobalDevices.DoUpdates)
            {
                Log.Information("Starting device search.");
                // Search Pellefen Ports for devices
                GlobalDevices.FindDomes(_Demo);
            }
            else
            {
                GlobalDevices.UpdateSearch();
            }

            // The update window is chosen only when -u was given; otherwise an empty dome list
            // opens the no-devices window.
            if (GlobalDevices.UpdateRequired && GlobalDevices.DoUpdates)
            {

                OpenUpdateWindow();
            }
            else if (GlobalDevices.NoDevices)
            {
                OpenNoDevicesWindow();
            }
            else
            {
                OpenMainWindow();
            }
        }

        private static void SetApplicationTheme()
        {
            // Any value other than Dark selects the light theme.
            if (GlobalPreferences.Get<PellefenTheme>("Theme") == PellefenTheme.Dark)
                GlobalWindows.UseMaterialUIDarkTheme();
            else
                GlobalWindows.UseMaterialUILightTheme();
        }

        private static void OpenAnotherInstanceRunning()
        {
            AnotherInstanceRunningWindow window = new AnotherInstanceRunningWindow();
            // Closing this notice uses the main window handler, so it exits the process.
            window.Closing += MainWindow_Closing;
            window.Show();
        }
        private static void OpenMainWindow()
        {
            MainWindow window = new MainWindow();

            MainViewModel viewModel = new MainViewModel();
            window.DataContext = viewModel;

            window.Closing += MainWindow_Closing;
            window.Show();
        }

        private static void OpenUpdateWindow()
        {
            UpdateWindow window = new UpdateWindow();

            UpdateViewModel viewModel = new UpdateViewModel();
            window.DataContext = viewModel;

            window.Closing += UpdateWindow_Closing;
            window.Show();
        }

        private static void OpenNoDevicesWindow()
        {
            NoDevicesWindow window = new NoDevicesWindow();

            NoDevicesViewModel viewModel = new NoDevicesViewModel
                (
                NoDevicesRetryAction,
                NoDevicesCloseAction,
                NoDevicesDemoAction
                );
            window.DataContext = viewModel;

            window.Closing += NoDevicesWindow_Closing;

            window.Show();

        }

        private static void NoDevicesRetryAction()
        {
            _Retry = true;
            Start();
        }

        private static void NoDevicesCloseAction()
        {
            Close();
        }

        private static void NoDevicesDemoAction()
        {
            _Demo = true;
            Start();
        }


        private static void Close()
        {
            //Cleanup
            GlobalDevices.Dispose();

            //Shutdown
            Log.CloseAndFlush();

            // Cancelling stops app.Run, and the short sleep gives that a moment before
            // Environment.Exit ends the process with code 0.
            _MainCancellationTokenSource?.Cancel();

            System.Threading.Thread.Sleep(100);

            Environment.Exit(0);
        }

        private static void UpdateWindow_Closing(object sender, CancelEventArgs e)
        {
            //Wait for a number of seconds to allow for
            //USB enumeration
            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The pause runs on the UI thread, so the interface is blocked for those 2 s
                // before the rescan.
                Thread.Sleep(2000);
                GlobalDevices.FindDomes();
                if (GlobalDevices.NoDevices)
                    OpenNoDevicesWindow();
                else
                    OpenMainWindow();
            });
        }

        private static void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            Log.Information("MainWindow_Closing");
            Close();
        }

        private static void NoDevicesWindow_Closing(object sender, CancelEventArgs e)
        {
            Log.Information("MainWindow_Closing");
            // After a retry, the next closing of this window is absorbed once and the flag reset;
            // after demo, _Demo stays set, so closing never exits.
            if (_Retry)
            {
                _Retry = false;
                return;
            }
            if (!_Demo)
            {
                Close();
            }
        }

        private static void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            // The exception is only logged and is not marked as observed.
            Log.Fatal(e.Exception, "Task Scheduler Unobserved Task Exception");
        }

        /// <summary>
        /// Avalonia configuration, don't remove; also used by visual designer.
        /// </summary>
        /// <returns></returns>
        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .WithInterFont()
                .LogToTrace()
                .UseReactiveUI();

        /// <summary>
        /// Log Information about the operating environment
        /// </summary>
        private static void LogApplicationInformation()
        {
            Assembly? assembly = Assembly.GetEntryAssembly();
            if (assembly != null)
            {
                Log.Information("Assembly - {@Assembly}", assembly.FullName);
                foreach (AssemblyName? assemblyName in assembly.GetReferencedAssemblies())
                    Log.Information("Referenced Assembly - {@Assembly}", assemblyName.FullName);
            }

            Log.Information("Framework - {@Framework}", RuntimeInformation.FrameworkDescription);
            Log.Information("OS - {@OS}", RuntimeInformation.OSDescription);
            Log.Information("OS Arcitecture - {@OSArcitecture}", RuntimeInformation.OSArchitecture);
            Log.Information("Process Arcitecture - {@ProcessArcitecture}", RuntimeInformation.ProcessArchitecture);
            Log.Information("Runtime Identifier - {@RuntimeIdentifier}", RuntimeInformation.RuntimeIdentifier);
            Log.Information("Process Path - {@ProcessPath}", Path.GetDirectoryName(Environment.ProcessPath));

            Log.Information("Native Dll Search Directory - {@NativeDllDirectory}",
                AppContext.GetData("NATIVE_DLL_SEARCH_DIRECTORIES") as string);
        }

        private static bool LockInstance()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Northwind Domes",
                                         "Pellefen 2");
            Directory.CreateDirectory(folder);
            string lockFile = Path.Combine(folder, ".lock");
            try
            {
                // The file is opened for writing with no sharing, so a second process fails here
                // and gets false; any other open failure also counts as another instance running.
                _LockFile = File.Open(lockFile, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
                return true;
            }
            catch
            {
                return false;
            }


        }


        private static string GetLogDirectory()
        {

            // DoNotVerify returns the documents path even if that folder does not exist yet, and
            // the Logs folder below it is then created.
            var MyDocumentsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments,
                                                Environment.SpecialFolderOption.DoNotVerify);
            string path = Path.Combine(MyDocumentsDirectory, "Northwind Domes", "Pellefen 2", "Logs");
            Directory.CreateDirectory(path);
            return path;
        }

    }
}

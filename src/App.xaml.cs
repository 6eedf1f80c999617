using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using JALLETO.App.Services;
using JALLETO.App.Models;
using JALLETO.App.ViewModels;
using JALLETO.App.Views;

namespace JALLETO.App
{
    public partial class App : Application
    {
        /// <summary>
        /// Async void: the code after each await still runs on the UI thread, and the main window
        /// is created only after a session is resumed or a login succeeds. Faults after the first
        /// await reach the dispatcher handler registered below.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Safety net: catch unhandled exceptions so an unexpected error never
            // kills the whole app silently (which users also read as "everything stopped").
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            // This handler only logs. The runtime still ends the process afterwards, hence the
            // "fatal" label.
            AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
            // Fires when a faulted task nobody awaited is collected. SetObserved in the handler
            // stops it from escalating.
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

            var settingsService = new SettingsService();
            var settings = settingsService.Load();

            // Try to resume the last session first.
            var sessionStore = new SessionStore();
            var session = await TryResumeSessionAsync(sessionStore);

            if (session == null)
            {
                // No (valid) saved session — ask for the user's email.
                var loginWindow = new LoginWindow();
                var loginResult = loginWindow.ShowDialog();

                // A true dialog result without a Result is treated the same as a cancel.
                if (loginResult != true || loginWindow.Result == null)
                {
                    // User closed the login window without signing in.
                    Shutdown();
                    return;
                }

                session = loginWindow.Result;
                // Only the token and email are persisted. Credits and plan are read again from the
                // server on every resume.
                sessionStore.Save(new StoredSession
                {
                    SessionToken = session.SessionToken,
                    Email = session.Email,
                });
            }

            var viewModel = new MainViewModel(settings, settingsService, session, sessionStore);
            var mainWindow = new MainWindow(viewModel);

            // Deal-stage edits on the threads reach disk only through SaveThreads.
            mainWindow.Closed += (_, _) => viewModel.Outreach.SaveThreads();
            // Typed cell edits in the Prospects and Sites grids likewise reach disk here.
            mainWindow.Closed += (_, _) => { viewModel.EmailSender.Prospects.PersistLists(); viewModel.SiteAllocator.Sites.PersistData(); };
            // Closing the main window ends the app even if other windows are still open.
            mainWindow.Closed += (_, _) => Shutdown();
            MainWindow = mainWindow;
            mainWindow.Show();
        }

        /// <summary>
        /// Returns a LicensingSession if a saved token exists AND is still valid on the server.
        /// Returns null if there's no saved session, the token was revoked, or the server is unreachable.
        /// </summary>
        private static async Task<LicensingSession?> TryResumeSessionAsync(SessionStore sessionStore)
        {
            var stored = sessionStore.Load();
            if (stored is null) return null;

            try
            {
                var licensing = new LicensingService("https://welritec.example/licensing");
                var check = await licensing.CheckSessionAsync(stored.SessionToken);

                // A null reply or an invalid token both mean that a login is required.
                if (check is not null && check.Valid)
                {
                    return new LicensingSession(
                        stored.SessionToken,
                        stored.Email,
                        check.CreditsBalance,
                        check.Plan ?? "free"
                    );
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Where crash/fault logs are written: a fixed user-data folder, reachable no matter
        /// how the app was packaged or launched.
        /// </summary>
        private static readonly string LogDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "JALLETO", "logs");

        /// <summary>Last-resort handler: an exception on the UI thread that nothing caught.</summary>
        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            LogException("UI thread", e.Exception);
            MessageBox.Show(
                "WelriTec hit an unexpected error but stayed open:\n\n" + e.Exception.Message +
                "\n\nDetails were saved to the WelriTec logs folder.",
                "WelriTec — Unexpected Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Marking the exception handled keeps the app running after the message box.
            e.Handled = true;
        }

        /// <summary>Logs faults from any thread instead of letting them vanish.</summary>
        private void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception ex) LogException("AppDomain (fatal)", ex);
        }

        private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
        {
            LogException("Background task", e.Exception);
            e.SetObserved();
        }

        private static void LogException(string source, Exception ex)
        {
            try
            {
                Directory.CreateDirectory(LogDir);
                // One file per fault, named to the second. WriteAllText replaces an existing file,
                // so of several faults in the same second only the last is kept.
                var path = Path.Combine(LogDir, $"crash-{DateTime.Now:yyyyMMdd-HHmmss}.log");
                // The "O" format gives a round-trip timestamp with its UTC offset.
                string detail = $"[{DateTime.Now:O}] Source: {source}{Environment.NewLine}{ex}";
                File.WriteAllText(path, detail);
            }
            catch { /* never let logging itself crash the app */ }
        }
    }
}

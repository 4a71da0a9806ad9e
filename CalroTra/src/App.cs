/*
 * Starts the tray client as a single instance and, on a second launch, signals the running copy to
 * show itself and exits. A start during an update schedules a relaunch and quits. Otherwise it
 * installs exception logging, sets up TLS and settings, and tries the saved credential before
 * falling back to the login window. StartSession, SignOut and SessionExpired then swap between the
 * main window and the login window, and `_main` being null is what marks the signed-out state.
 * UpdateWatcher polls the updater's flag file every five seconds and, once it appears, closes the
 * app and leaves a helper that starts it again later.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CalroTra.Core;

namespace CalroTra
{
    /// <summary>
    /// The tray-resident CalroTra application: a tray icon plus the login or main window.
    /// Single-instance.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Held for the whole process lifetime: it is created already owned, and the out flag
        /// reports whether this process created it.
        /// </summary>
        private Mutex _single;
        private EventWaitHandle _showSignal;          // a second launch asks the first to show itself
        private MainWindow _main;
        private Tray _tray;

        public AppSettings Settings { get; private set; }
        public new static App Current => (App)Application.Current;
        public Tray Tray => _tray;
        public DateTime StartedAt { get; } = DateTime.UtcNow;

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Log.Init(AppPaths.Logs);
            Log.Info("start " + AppPaths.Version + " os='" + SystemInfo.OsName() + "' args='" +
                     string.Join(" ", e.Args) + "'");

            // Single instance: a second launch just shows the running window.
            _single = new Mutex(true, "Local\\CalroTra.SingleInstance", out bool first);
            // The name is shared across launches in the session. It is auto-reset, so each Set
            // from a later launch wakes the listener exactly once.
            _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\CalroTra.Show");
            // Runs before settings, tray or handlers exist, so `_tray` is still null here and
            // OnExit relies on its null check.
            if (!first)
            {
                _showSignal.Set();
                Shutdown();
                return;
            }
            // Listener thread: when another instance signals, show our window on the dispatcher.
            var t = new Thread(() =>
            {
                // WaitOne blocks this background thread. ShowMain touches windows, so it is
                // marshalled to the dispatcher rather than called here.
                while (_showSignal.WaitOne())
                    Dispatcher.BeginInvoke(new Action(() => ShowMain()));
            }) { IsBackground = true, Name = "show-signal" };
            t.Start();

            // Marking the exception handled keeps the tray process alive after a UI-thread
            // failure, once it is logged and shown.
            DispatcherUnhandledException += (s, ex) =>
            {
                Log.Error("unhandled", ex.Exception);
                MessageBox.Show("Произошла ошибка: " + ex.Exception.Message +
                                "\n\nПодробности записаны в журнал.", "CalroTra",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                ex.Handled = true;
            };
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, ex) =>
            {
                Log.Error("unobserved", ex.Exception);
                // Marks a faulted task's exception as observed, so it ends up only in the log.
                ex.SetObserved();
            };

            // Checked before TLS, settings or tray are set up, so a start during an install leaves
            // only the relaunch helper behind.
            if (UpdateWatcher.UpdateInProgress())
            {
                Log.Info("update in progress at start — relaunch later");
                UpdateWatcher.ScheduleRelaunch();
                Shutdown();
                return;
            }

            // Must precede any client: MakeClient reads Settings.ServerUrl, and requests rely on
            // the TLS callback.
            Tls.Configure();
            Settings = AppSettings.Load();
            _tray = new Tray(this);
            UpdateWatcher.Start(this);

            // Arguments match exactly and case-sensitively, so "--Tray" is ignored.
            bool startHidden = Array.Exists(e.Args, a => a == "--tray");
            bool openNew = Array.Exists(e.Args, a => a == "--new");

            // Saved credential → try straight away; otherwise the login window.
            StoredCredential cred = SecretStore.Load();
            if (cred != null && string.Equals(cred.Server, Settings.ServerUrl, StringComparison.OrdinalIgnoreCase))
            {
                ZammadClient client = MakeClient(cred);
                try
                {
                    // OnStartup is async void, so no window appears until this call completes or
                    // fails.
                    ZUser me = await client.GetMeAsync();
                    StartSession(client, me, cred, startHidden, openNew);
                }
                catch (ZammadAuthException)
                {
                    // Deleting the rejected credential stops every later start from retrying it.
                    Log.Warn("stored credential rejected — login required");
                    SecretStore.Clear();
                    client.Dispose();
                    ShowLogin();
                }
                catch (ZammadException ex) when (ex.IsTransient)
                {
                    // Offline at startup: start the session anyway with the saved user.
                    Log.Warn("offline at start", ex);
                    // Only the saved id, login and display name are known, so the other user
                    // fields keep their defaults. The client is kept rather than disposed so the
                    // session can work once the server answers.
                    var fallback = new ZUser { Id = cred.UserId, Login = cred.Login, Firstname = cred.DisplayName };
                    StartSession(client, fallback, cred, startHidden, openNew);
                }
            }
            else
                ShowLogin();
        }

        /// <summary>
        /// Kind "token" selects token auth; any other value, null included, uses basic auth with
        /// Login and Secret. With no credential, the client gets no authentication set.
        /// </summary>
        public ZammadClient MakeClient(StoredCredential cred = null)
        {
            var c = new ZammadClient(new Uri(Settings.ServerUrl),
                                     appVersion: AppPaths.Version, osInfo: SystemInfo.ShortOs());
            if (cred != null)
            {
                if (cred.Kind == "token") c.UseToken(cred.Secret);
                else c.UseBasic(cred.Login, cred.Secret);
            }
            return c;
        }

        // ------------------------------------------------------------ sessions

        public void ShowLogin(string message = null)
        {
            // The tray switches to the signed-out state before the login window opens.
            _tray.SetSignedIn(false);
            var login = new LoginWindow(this, message);
            login.Show();
            login.Activate();
        }

        /// <summary>
        /// With hidden set, the main window is created but stays unshown until ShowMain runs from
        /// the tray or a later launch. openNew starts a new ticket after that.
        /// </summary>
        public void StartSession(ZammadClient client, ZUser me, StoredCredential cred,
                                 bool hidden = false, bool openNew = false)
        {
            Log.Info("session user=" + me.Id);
            AutoStart.EnsureFirstRun();
            _main = new MainWindow(this, client, me);
            _tray.SetSignedIn(true);
            if (!hidden) ShowMain();
            if (openNew) _main.StartNewTicket();
        }

        public void ShowMain()
        {
            // No session yet: bring forward an open login window. If none is open, nothing
            // happens.
            if (_main == null)
            {
                // not signed in yet — bring the login window forward
                foreach (Window w in Windows)
                    if (w is LoginWindow) { w.Show(); w.Activate(); return; }
                return;
            }
            _main.Show();
            // Activate does not restore a minimized window, so the state is reset first.
            if (_main.WindowState == WindowState.Minimized) _main.WindowState = WindowState.Normal;
            _main.Activate();
        }

        public void NewTicket()
        {
            ShowMain();
            // The null check is needed because ShowMain never creates `_main`; before sign-in it
            // only raises the login window.
            _main?.StartNewTicket();
        }

        public MainWindow MainView => _main;

        public void SignOut()
        {
            if (MessageBox.Show("Выйти из учётной записи на этом компьютере?\n" +
                "Для входа снова понадобятся логин и пароль.", "CalroTra",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            Log.Info("sign out");
            // The credential is deleted before the main window closes, and `_main` is cleared so
            // ShowMain falls back to the login window.
            SecretStore.Clear();
            _main?.Shutdown();
            _main = null;
            ShowLogin();
        }

        public void SessionExpired()
        {
            // Same teardown as SignOut, but without asking, since the server has already refused
            // the credential.
            SecretStore.Clear();
            _main?.Shutdown();
            _main = null;
            ShowLogin("Требуется войти заново: учётные данные больше не действуют.");
        }

        public void ExitApp()
        {
            Log.Info("exit");
            _main?.Shutdown();
            // OnExit disposes the tray again through its null check, which also covers shutdowns
            // that don't go through ExitApp.
            _tray?.Dispose();
            Shutdown();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _tray?.Dispose();
            base.OnExit(e);
        }
    }

    /// <summary>
    /// Handles the updater's flag: if CalroTra is running when an update is in progress, it
    /// gets out of the way, and relaunches after.
    /// </summary>
    public static class UpdateWatcher
    {
        private static System.Windows.Threading.DispatcherTimer _t;

        public static bool UpdateInProgress()
        {
            try
            {
                var f = new FileInfo(AppPaths.UpdateFlag);
                // The flag counts only if it was written within the last 15 minutes; one written
                // 20 minutes ago is ignored. Any I/O error also reads as no update.
                return f.Exists && f.LastWriteTimeUtc > DateTime.UtcNow.AddMinutes(-15);
            }
            catch { return false; }
        }

        public static void Start(App app)
        {
            // A DispatcherTimer ticks on the UI thread, so ExitApp can be called directly from the
            // tick.
            _t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _t.Tick += (s, e) =>
            {
                if (!UpdateInProgress()) return;
                // Stopping first means a slow shutdown cannot schedule a second relaunch on the
                // next tick.
                _t.Stop();
                Log.Info("update flag seen — closing for update");
                ScheduleRelaunch();
                app.ExitApp();
            };
            _t.Start();
        }

        /// <summary>
        /// Starts a hidden PowerShell that waits 90 seconds and then runs the exe again with --tray.
        /// </summary>
        public static void ScheduleRelaunch()
        {
            try
            {
                // Doubling single quotes keeps the path inside PowerShell's single-quoted literal:
                // C:\a'b\app.exe becomes 'C:\a''b\app.exe'.
                string exe = AppPaths.ExePath.Replace("'", "''");
                string script = "Start-Sleep -Seconds 90; Start-Process -FilePath '" + exe + "' -ArgumentList '--tray'";
                var psi = new System.Diagnostics.ProcessStartInfo("powershell.exe",
                    "-NoProfile -NonInteractive -WindowStyle Hidden -Command \"" + script + "\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                // The child process is not waited on and outlives this one. A start failure is
                // only logged, and then no relaunch happens.
                System.Diagnostics.Process.Start(psi);
            }
            catch (Exception e) { Log.Warn("relaunch", e); }
        }
    }
}

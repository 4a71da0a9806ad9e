/*
 * Shows the sign-in form and turns typed credentials into a started session. It fills in the saved
 * server address and the last login, checks the input, and saves a changed server address before
 * it contacts the server. It checks the credentials with basic authentication, then asks for a
 * device token and falls back to keeping the password when none is issued. It saves the credential
 * and hands the client to the application. Closing the window without a successful sign-in exits
 * the application.
 */
using System;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using CalroTra.Core;

namespace CalroTra
{
    /// <summary>
    /// Окно входа.
    /// </summary>
    public partial class LoginWindow : Window
    {
        private readonly App _app;
        /// <summary>
        /// Set just before the session starts, so the Closed handler can tell a finished sign-in
        /// from the user closing the window.
        /// </summary>
        private bool _done;

        public LoginWindow(App app, string message)
        {
            _app = app;
            InitializeComponent();

            ServerBox.Text = app.Settings.ServerUrl;
            // Only the login is taken from the stored credential; the password box always starts
            // empty.
            var stored = SecretStore.Load();
            if (stored != null) LoginBox.Text = stored.Login;
            if (!string.IsNullOrEmpty(message)) Show(message);

            // Focus goes to the first field still needing input: the login box when it is empty,
            // otherwise the password box.
            Loaded += (s, e) => (string.IsNullOrEmpty(LoginBox.Text) ? (UIElement)LoginBox : PasswordBox).Focus();
            Closed += (s, e) => { if (!_done) _app.ExitApp(); };
        }

        private void Show(string text)
        {
            MessageText.Text = text;
            MessagePanel.Visibility = Visibility.Visible;
        }

        private async void OnLogin(object sender, RoutedEventArgs e)
        {
            // The login is trimmed but the password is used exactly as typed, spaces included.
            string login = LoginBox.Text.Trim();
            string password = PasswordBox.Password;
            if (login.Length == 0 || password.Length == 0)
            {
                Show("Введите логин и пароль.");
                return;
            }

            string server = ServerBox.Text.Trim().TrimEnd('/');
            if (!Uri.TryCreate(server, UriKind.Absolute, out var su) || su.Scheme != Uri.UriSchemeHttps)
            {
                Show("Адрес сервера должен начинаться с https://");
                return;
            }
            // The new address is saved before the sign-in attempt, so it persists even if the
            // credentials turn out wrong.
            if (!string.Equals(server, _app.Settings.ServerUrl, StringComparison.OrdinalIgnoreCase))
                SaveServer(server);

            // The button is disabled while the request is awaited so a second click cannot start a
            // parallel sign-in.
            LoginButton.IsEnabled = false;
            LoginButton.Content = "Входим…";

            var client = _app.MakeClient(null);
            try
            {
                client.UseBasic(login, password);
                // This call proves the credentials and supplies the user id and display name
                // stored below.
                var me = await client.GetMeAsync();

                var cred = new StoredCredential { Server = _app.Settings.ServerUrl, Login = login, UserId = me.Id, DisplayName = me.DisplayName };

                // Токен лучше пароля: его можно отозвать, и он не зависит от смены пароля.
                // Но создание токенов может быть запрещено на сервере.
                string token = await client.TryCreateAccessTokenAsync(
                    string.Format("CalroTra — {0} ({1:dd.MM.yyyy})", Environment.MachineName, DateTime.Now));
                if (token != null)
                {
                    cred.Kind = "token"; cred.Secret = token;
                    // After a token is issued the client switches to it, so the session does not
                    // keep using the password.
                    client.UseToken(token);
                    Log.Info("login ok, device token issued");
                }
                else
                {
                    cred.Kind = "password"; cred.Secret = password;
                    Log.Info("login ok, device token not allowed — password kept under DPAPI");
                }
                // The credential is saved before the session starts and the window closes.
                SecretStore.Save(cred);

                _done = true;
                _app.StartSession(client, me, cred, false, false);
                Close();
            }
            catch (ZammadAuthException)
            {
                // The client is disposed only on failure; on success it passes to the session.
                client.Dispose();
                Show("Неверный логин или пароль.");
            }
            catch (ZammadException z)
            {
                client.Dispose();
                Log.Warn("login", z);
                // Connection-type failures get a generic hint, while any other error shows the
                // exception's own message.
                Show(z.IsTransient
                    ? "Нет связи с сервером поддержки. Проверьте интернет и попробуйте ещё раз."
                    : z.Message);
            }
            finally
            {
                LoginButton.IsEnabled = true;
                LoginButton.Content = "Войти";
            }
        }

        /// <summary>
        /// Reads, patches and rewrites only the ServerUrl field. The in-memory setting takes the new
        /// address first, so sign-in uses it even when unreadable JSON or an I/O error, which is
        /// only logged, keeps it out of the file.
        /// </summary>
        private void SaveServer(string server)
        {
            _app.Settings.ServerUrl = server;
            try
            {
                // Меняем только адрес сервера, остальные поля файла настроек сохраняются как есть.
                string file = Path.Combine(AppPaths.Data, "settings.json");
                Directory.CreateDirectory(AppPaths.Data);
                var j = File.Exists(file)
                    ? Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(file))
                    : new Newtonsoft.Json.Linq.JObject();
                j["ServerUrl"] = server;
                File.WriteAllText(file, j.ToString());
            }
            catch (Exception ex) { Log.Warn("save server", ex); }
        }
    }
}

/*
 * Gathers the client's configuration and local storage: layered JSON settings, every file path,
 * the saved sign-in, and TLS handling. AppSettings.Load starts from defaults, overlays the install
 * and user files, then clamps the poll intervals. AppPaths derives every location from the
 * executing assembly and the local or common application-data folders. SecretStore writes and
 * reads the sign-in through DPAPI under the current user. Tls replaces the process-wide
 * certificate check so a chain with an unknown root passes only if it ends at one of the embedded
 * roots.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using CalroTra.Core;

namespace CalroTra
{
    /// <summary>
    /// Instance settings: built-in defaults, overridden first by settings.json next to the exe
    /// and then by settings.json in the user's local data folder.
    /// </summary>
    public sealed class AppSettings
    {
        public string ServerUrl { get; set; } = "https://zammad.example";
        public long GroupId { get; set; } = 2;
        public string Tags { get; set; } = "calrotra";
        /// <summary>
        /// Poll intervals are in seconds; Load raises values below 10 and 30 respectively.
        /// </summary>
        public int PollActiveSeconds { get; set; } = 30;
        public int PollBackgroundSeconds { get; set; } = 90;

        public static AppSettings Load()
        {
            var s = new AppSettings();
            // Later files win property by property. PopulateObject sets only the properties
            // present in the JSON, so a user file containing just ServerUrl keeps every other
            // value from the install file or the defaults.
            foreach (string p in new[] {
                Path.Combine(AppPaths.InstallDir, "settings.json"),
                Path.Combine(AppPaths.Data, "settings.json") })
            {
                try
                {
                    // A missing file is skipped silently. An unreadable or malformed one is logged
                    // and skipped, and loading continues with the next file.
                    if (!File.Exists(p)) continue;
                    JsonConvert.PopulateObject(File.ReadAllText(p, System.Text.Encoding.UTF8), s);
                }
                catch (Exception e) { Log.Warn("settings " + p, e); }
            }
            // Floors only, with no upper bound: 5 becomes 10, and a background value of 20 becomes
            // 30.
            if (s.PollActiveSeconds < 10) s.PollActiveSeconds = 10;
            if (s.PollBackgroundSeconds < 30) s.PollBackgroundSeconds = 30;
            return s;
        }
    }

    public static class AppPaths
    {
        /// <summary>
        /// Derived from the running assembly, so the install-level settings.json is looked up
        /// beside the exe wherever it is installed.
        /// </summary>
        public static string InstallDir =>
            Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        public static string ExePath => System.Reflection.Assembly.GetExecutingAssembly().Location;
        public static string Data => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalroTra");
        public static string Logs => Path.Combine(Data, "logs");
        public static string Credential => Path.Combine(Data, "credential.bin");
        /// <summary>
        /// Per-user state file: user 42 maps to state-42.json in the local data folder.
        /// </summary>
        public static string State(long userId) => Path.Combine(Data, "state-" + userId + ".json");
        public static string Temp => Path.Combine(Path.GetTempPath(), "CalroTra");
        /// <summary>
        /// The machine-wide data folder is shared by all Windows users, which is where the update
        /// flag lives.
        /// </summary>
        public static string MachineData => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CalroTra");
        /// <summary>The flag file written by the update agent while an install is in progress.</summary>
        public static string UpdateFlag => Path.Combine(MachineData, "update-in-progress.flag");
        public static string Version => System.Reflection.Assembly.GetExecutingAssembly()
            .GetName().Version.ToString(3);
    }

    /// <summary>
    /// Saved sign-in; SecretStore keeps it encrypted with DPAPI for the current Windows user,
    /// so a copy to another account or computer cannot be unprotected.
    /// </summary>
    public sealed class StoredCredential
    {
        public string Server { get; set; }
        public string Login { get; set; }
        /// <summary>
        /// MakeClient compares this exactly to "token"; any other value is treated as basic.
        /// </summary>
        public string Kind { get; set; }       // "basic" | "token"
        public string Secret { get; set; }     // password or access token
        public long UserId { get; set; }
        public string DisplayName { get; set; }
    }

    public static class SecretStore
    {
        /// <summary>
        /// These bytes must be the same when protecting and unprotecting. Changing them makes
        /// existing files fail to decrypt, so Load returns null and the user must sign in again.
        /// </summary>
        private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("CalroTra/credential/v1");

        public static void Save(StoredCredential c)
        {
            Directory.CreateDirectory(AppPaths.Data);
            // The whole credential, secret included, is serialized as JSON before encryption.
            byte[] raw = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(c));
            byte[] protectedBytes = System.Security.Cryptography.ProtectedData.Protect(raw, Entropy,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            // Overwrites any earlier credential file.
            File.WriteAllBytes(AppPaths.Credential, protectedBytes);
            // The plaintext byte buffer is zeroed once the encrypted copy is on disk.
            Array.Clear(raw, 0, raw.Length);
        }

        /// <summary>
        /// Returns null for a missing file, a file from another Windows user, or corrupt data, and
        /// callers treat all of these as no saved sign-in.
        /// </summary>
        public static StoredCredential Load()
        {
            try
            {
                if (!File.Exists(AppPaths.Credential)) return null;
                byte[] protectedBytes = File.ReadAllBytes(AppPaths.Credential);
                byte[] raw = System.Security.Cryptography.ProtectedData.Unprotect(protectedBytes, Entropy,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                return JsonConvert.DeserializeObject<StoredCredential>(System.Text.Encoding.UTF8.GetString(raw));
            }
            catch (Exception e)
            {
                Log.Warn("credential unreadable", e);
                return null;
            }
        }

        public static void Clear()
        {
            // A failed delete is only logged, so the old file may remain and be read at the next
            // start.
            try { if (File.Exists(AppPaths.Credential)) File.Delete(AppPaths.Credential); }
            catch (Exception e) { Log.Warn("credential delete", e); }
        }
    }

    /// <summary>
    /// TLS 1.2 for this app's traffic. A chain that fails only because its root is unknown to
    /// the machine is accepted when it anchors at one of the embedded ISRG roots.
    /// </summary>
    public static class Tls
    {
        /// <summary>
        /// Null until Configure runs, so Configure must run before any HTTPS request reaches
        /// Validate.
        /// </summary>
        private static System.Security.Cryptography.X509Certificates.X509Certificate2[] _roots;

        public static void Configure()
        {
            // Limits ServicePointManager connections in this process to TLS 1.2 only.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            // Base64 DER certificates decoded once and kept for Validate's probe and anchor check.
            _roots = new[]
            {
                TrustedRoots.IsrgRootX1,
                TrustedRoots.IsrgRootX2
            }
                .Select(b => new System.Security.Cryptography.X509Certificates.X509Certificate2(Convert.FromBase64String(b)))
                .ToArray();
            // This process-wide callback replaces any earlier one and applies to every
            // ServicePointManager connection.
            System.Net.ServicePointManager.ServerCertificateValidationCallback = Validate;
        }

        private static bool Validate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate cert,
                                     System.Security.Cryptography.X509Certificates.X509Chain chain,
                                     System.Net.Security.SslPolicyErrors errors)
        {
            // A chain the machine already trusts, with a matching name, is accepted without a
            // probe.
            if (errors == System.Net.Security.SslPolicyErrors.None) return true;
            // Only pure chain errors qualify for the fallback. A name mismatch or missing
            // certificate, alone or combined with chain errors, is rejected.
            if (errors != System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors || cert == null)
            {
                Log.Warn("TLS rejected: " + errors, null);
                return false;
            }
            try
            {
                using (var probe = new System.Security.Cryptography.X509Certificates.X509Chain())
                {
                    // Revocation is not checked, and an unknown CA is allowed, so Build completes
                    // and reports UntrustedRoot instead of stopping.
                    probe.ChainPolicy.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck;
                    probe.ChainPolicy.VerificationFlags =
                        System.Security.Cryptography.X509Certificates.X509VerificationFlags.AllowUnknownCertificateAuthority;
                    if (chain != null)
                        foreach (var ce in chain.ChainElements) probe.ChainPolicy.ExtraStore.Add(ce.Certificate);
                    foreach (var r in _roots) probe.ChainPolicy.ExtraStore.Add(r);
                    probe.Build(new System.Security.Cryptography.X509Certificates.X509Certificate2(cert));
                    // The last chain element is the root the built path ended at.
                    var top = probe.ChainElements[probe.ChainElements.Count - 1].Certificate;
                    bool anchored = _roots.Any(r => r.Thumbprint == top.Thumbprint);
                    // Any status other than UntrustedRoot or NoError rejects. For example, an
                    // expired leaf reports NotTimeValid and fails even when anchored.
                    var pending = probe.ChainStatus
                        .Where(s => s.Status != System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.UntrustedRoot
                                 && s.Status != System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.NoError)
                        .ToList();
                    if (anchored && pending.Count == 0)
                    {
                        Log.Info("TLS: chain accepted via embedded ISRG root");
                        return true;
                    }
                    Log.Warn("TLS chain rejected: " + string.Join(",", probe.ChainStatus.Select(s => s.Status))
                             + " top=" + top.Subject, null);
                    return false;
                }
            }
            catch (Exception e)
            {
                // Any failure while probing rejects the connection.
                Log.Warn("TLS validate", e);
                return false;
            }
        }
    }
}

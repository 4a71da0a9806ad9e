/*
 * Command-line entry point for a privileged update job. Main maps the first argument to one of
 * three actions: registering two Task Scheduler jobs, removing them, or running a check. It turns
 * any exception into exit code 2. Both scheduled jobs call this same executable with --check. A
 * check run holds a machine-wide mutex, then fetches and verifies a signed manifest and compares
 * its version with the agent executable beside this one. Unless the run is --dry, it then
 * downloads the package, checks its SHA-256, stops running agent processes and runs msiexec
 * silently.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CalroTra.Core;

namespace CalroTra.Updater
{
    // Отдельный exe, запускается Планировщиком (SYSTEM).
    // Аргументы: --check | --dry | --register | --unregister.
    internal static class Program
    {
        const string TaskDaily = "CalroTra\\Update";
        const string TaskBoot = "CalroTra\\UpdateOnStart";

        /// <summary>
        /// Folder of the running assembly, which holds updater.json, the agent executable and the
        /// exe that Register schedules.
        /// </summary>
        static string Dir => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        static string MachineData
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CalroTra");
        /// <summary>
        /// Holds the version being installed, and exists only from a passed hash check until the
        /// finally block after msiexec.
        /// </summary>
        static string Flag => Path.Combine(MachineData, "update-in-progress.flag");

        static int Main(string[] args)
        {
            Log.Init(Path.Combine(MachineData, "logs"));
            // With no arguments a full check runs, while an unknown argument prints usage and
            // returns 1.
            var cmd = args.FirstOrDefault() ?? "--check";
            try
            {
                switch (cmd)
                {
                    case "--register": return Register();
                    case "--unregister": return Unregister();
                    case "--check": return Check(dry: false);
                    case "--dry": return Check(dry: true);
                    default:
                        Console.Error.WriteLine("usage: CalroTra.Updater [--check|--dry|--register|--unregister]");
                        return 1;
                }
            }
            catch (Exception e) { Log.Error("updater " + cmd, e); Console.Error.WriteLine(e.Message); return 2; }
        }

        //  ---------- Планировщик ----------

        static int Register()
        {
            var exe = Path.Combine(Dir, "CalroTra.Updater.exe");
            // /F overwrites an existing task of the same name instead of failing, and the escaped
            // inner quotes keep an exe path with spaces as one /TR token.
            var rc = Schtasks("/Create /F /TN \"" + TaskDaily + "\" /TR \"\\\"" + exe + "\\\" --check\" /SC DAILY /ST 03:30 /RU SYSTEM /RL HIGHEST");
            // /DELAY takes mmmm:ss, so the startup run waits ten minutes after boot.
            var rc2 = Schtasks("/Create /F /TN \"" + TaskBoot + "\" /TR \"\\\"" + exe + "\\\" --check\" /SC ONSTART /DELAY 0010:00 /RU SYSTEM /RL HIGHEST");
            Log.Info($"register tasks: {rc}/{rc2}");
            // Returns 3 if either task failed, for example rc=0 and rc2=1.
            return rc == 0 && rc2 == 0 ? 0 : 3;
        }

        static int Unregister()
        {
            // Exit codes are ignored, so a missing task does not make this return non-zero.
            Schtasks("/Delete /F /TN \"" + TaskDaily + "\"");
            Schtasks("/Delete /F /TN \"" + TaskBoot + "\"");
            Log.Info("unregister tasks");
            return 0;
        }

        static int Schtasks(string args)
        {
            var psi = new ProcessStartInfo("schtasks.exe", args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using (var p = Process.Start(psi))
            {
                p.WaitForExit(30_000);
                // A call still running after 30 seconds is reported as -1.
                return p.HasExited ? p.ExitCode : -1;
            }
        }

        //  ---------- Проверка и установка ----------

        static int Check(bool dry)
        {
            using (var mutex = new Mutex(false, @"Global\CalroTra.Updater"))
            {
                // With a zero timeout a second run returns 0 at once instead of waiting, so
                // overlapping daily and startup runs do not both install.
                if (!mutex.WaitOne(0))
                {
                    Log.Info("updater already running");
                    return 0;
                }

                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                var updaterCfg = Newtonsoft.Json.Linq.JObject.Parse(
                    File.ReadAllText(Path.Combine(Dir, "updater.json")));
                var manifestUrl = new Uri((string)updaterCfg["ManifestUrl"]);

                var current = Path.Combine(Dir, "CalroTra.exe");
                // With no agent executable present, the installed version is taken as 0.0.0.
                var installed = File.Exists(current) ? FileVersionInfo.GetVersionInfo(current).FileVersion : "0.0.0";

                using (var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(10) })
                {
                    http.DefaultRequestHeaders.UserAgent.ParseAdd("CalroTra.Updater/" + installed);
                    var raw = http.GetByteArrayAsync(manifestUrl).GetAwaiter().GetResult();
                    var sig = http.GetStringAsync(new Uri(manifestUrl + ".sig")).GetAwaiter().GetResult();

                    // Every later check uses the manifest returned here from the raw bytes, the
                    // signature text and the embedded constant, and an exception from this call
                    // ends the run with exit 2.
                    var manifest = UpdateManifest.ParseVerified(raw, sig, UpdateManifest.ReleasePublicKey);

                    var publisher = new Uri(manifest.Url);
                    // The package host must equal the manifest host, ignoring case, and this is
                    // checked before anything is downloaded.
                    if (!string.Equals(publisher.Host, manifestUrl.Host, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Выпуск лежит не на том сервере, что описание: " + publisher.Host);

                    if (!UpdateManifest.IsNewer(manifest.Version, Trim(installed)))
                    {
                        Log.Info($"up to date: installed={installed} available={manifest.Version}");
                        Console.WriteLine("up to date (" + installed + ")");
                        return 0;
                    }

                    Log.Info($"update available {installed} -> {manifest.Version}");
                    if (dry)
                    {
                        Console.WriteLine("would install " + manifest.Version + " from " + manifest.Url);
                        return 0;
                    }

                    var dir = Path.Combine(MachineData, "updates");
                    Directory.CreateDirectory(dir);
                    // The version is part of the file name, and File.Create overwrites a leftover
                    // file of that name.
                    var msiPath = Path.Combine(dir, "CalroTra-" + manifest.Version + ".msi");
                    using (var s = http.GetStreamAsync(publisher).GetAwaiter().GetResult())
                    using (var f = File.Create(msiPath)) s.CopyTo(f);

                    // The package stays open, shared for reading only, from the hash check until
                    // msiexec ends, so nobody can change or replace it in between.
                    using (var pkg = new FileStream(msiPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        var actual = UpdateManifest.Sha256Hex(pkg);
                        if (!string.Equals(actual, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                        {
                            // The mismatching file is removed before throwing, so no unverified
                            // package remains.
                            pkg.Dispose();
                            File.Delete(msiPath);
                            throw new InvalidDataException("SHA-256 не сходится: " + actual + " != " + manifest.Sha256);
                        }

                        File.WriteAllText(Flag, manifest.Version);
                        try
                        {
                            // Agent copies get up to 30 seconds to exit by themselves, and any still
                            // running are then killed, with a failed kill only logged.
                            WaitForExit(TimeSpan.FromSeconds(30));
                            foreach (var p in Process.GetProcessesByName("CalroTra"))
                            {
                                Log.Warn($"killing pid {p.Id} (session {p.SessionId})", null);
                                try { p.Kill(); } catch (Exception e) { Log.Warn("kill", e); }
                            }

                            var log = Path.Combine(MachineData, "logs",
                                "msi-" + manifest.Version + "-" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".log");
                            var psi = new ProcessStartInfo("msiexec.exe",
                                "/i \"" + msiPath + "\" /qn /norestart /l*v \"" + log + "\"")
                            {
                                UseShellExecute = false,
                                CreateNoWindow = true,
                            };
                            using (var p = Process.Start(psi))
                            {
                                p.WaitForExit();
                                Log.Info($"msiexec exit {p.ExitCode}");
                                // 3010 is the Windows Installer code for success with restart
                                // required, so only other non-zero codes give exit 4.
                                if (p.ExitCode != 0 && p.ExitCode != 3010) return 4;
                            }
                        }
                        finally
                        {
                            // This runs after success, failure codes and exceptions alike, and a
                            // failed delete is ignored.
                            try { File.Delete(Flag); } catch { }
                        }
                    }
                    Log.Info("updated to " + manifest.Version);
                    return 0;
                }
            }
        }

        /// <summary>Ждём, пока закроются все копии агента.</summary>
        static void WaitForExit(TimeSpan max)
        {
            var until = DateTime.UtcNow + max;
            // Polls once a second and returns as soon as no process of that name remains.
            while (DateTime.UtcNow < until && Process.GetProcessesByName("CalroTra").Length > 0)
                Thread.Sleep(1000);
        }

        static string Trim(string v)
        {
            var parts = (v ?? "0").Split('.');
            return string.Join(".", parts.Take(3));
        }
    }
}

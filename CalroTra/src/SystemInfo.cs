/*
 * Helpers for machine description, start-with-Windows and shell launching; none of them throw,
 * since failures are logged or replaced by fallbacks. OsName builds a readable Windows name from
 * the registry, and Line joins machine, user, OS, remote-session flag and app version into one
 * report string. AutoStart writes a per-user Run value, and a marker file keeps the first-run
 * enable from repeating.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace CalroTra
{
    /// <summary>Что за машина.</summary>
    public static class SystemInfo
    {
        /// <summary>
        /// Читаем из реестра напрямую. Environment.OSVersion без манифеста на совместимость врёт про
        /// версию, а реестр не врёт: там и отображается, и сборка (22000+ = Windows 11).
        /// </summary>
        public static string OsName()
        {
            // Any registry failure falls back to the Environment.OSVersion text.
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    // A missing key leaves k null, which yields "Windows" with an empty build and
                    // version.
                    string name = k?.GetValue("ProductName") as string ?? "Windows";
                    string build = k?.GetValue("CurrentBuildNumber") as string ?? "";
                    string ver = k?.GetValue("DisplayVersion") as string ?? k?.GetValue("ReleaseId") as string ?? "";
                    // Example: "Windows 10 Pro" with build "22631" becomes "Windows 11 Pro".
                    if (int.TryParse(build, out var b) && b >= 22000 && name.Contains("Windows 10"))
                        name = name.Replace("Windows 10", "Windows 11");
                    // The result looks like "Windows 11 Pro 23H2 (сборка 22631)"; Trim drops the
                    // trailing space when the version is empty.
                    return (name + " " + ver).Trim() + (build.Length > 0 ? " (сборка " + build + ")" : "");
                }
            }
            catch { return Environment.OSVersion.VersionString; }
        }

        /// <summary>Коротко: только номер версии ядра.</summary>
        public static string ShortOs()
        {
            var v = Environment.OSVersion.Version;
            return string.Format("Windows NT {0}.{1}", v.Major, v.Minor);
        }

        public static string Line() =>
            "ПК: " + Environment.MachineName + " · пользователь: " + Environment.UserDomainName + "\\" + Environment.UserName +
            " · " + OsName() +
            (System.Windows.Forms.SystemInformation.TerminalServerSession ? " · сеанс RDP" : "") +
            " · CalroTra " + AppPaths.Version;
    }

    /// <summary>Автозапуск с Windows. Флаг «уже ставили» лежит рядом с данными, чтобы не возвращать назад то, что отключили руками.</summary>
    public static class AutoStart
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string Name = "CalroTra";

        public static bool IsEnabled
        {
            // True whenever the value exists, whatever command it holds.
            get { using (var k = Registry.CurrentUser.OpenSubKey(RunKey)) return k?.GetValue(Name) != null; }
        }

        public static void Set(bool on)
        {
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    // The path is quoted so spaces survive, and --tray is always appended.
                    if (on) k.SetValue(Name, "\"" + AppPaths.ExePath + "\" --tray");
                    else if (k.GetValue(Name) != null) k.DeleteValue(Name);
                }
            }
            catch (Exception ex) { Core.Log.Warn("autostart", ex); }
        }

        /// <summary>Первое включение — один раз на машину.</summary>
        public static void EnsureFirstRun()
        {
            string mark = Path.Combine(AppPaths.Data, "autostart.set");
            if (File.Exists(mark)) return;
            // The marker is written even if Set failed, because Set swallows errors; a failed
            // marker write means a retry on the next start.
            Set(true);
            try { File.WriteAllText(mark, DateTime.Now.ToString("s")); } catch { }
        }
    }

    public static class Shell
    {
        public static void Open(string pathOrUrl)
        {
            // Shell execute opens files in their associated program and URLs in the default
            // browser.
            try { Process.Start(new ProcessStartInfo(pathOrUrl) { UseShellExecute = true }); }
            catch (Exception ex) { Core.Log.Warn("open " + pathOrUrl, ex); }
        }
    }
}

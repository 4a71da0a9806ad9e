/*
 * Runs the built updater executable under mono as a child process. The environment is fixed so
 * output is UTF-8 and the task calls write to a store file in the test directory. The executable
 * and stub directories come from assembly metadata. Run captures the exit code and both streams,
 * and each test asserts on them: a usage error, a manifest signed by a non-release key served from
 * a local HttpListener, and register and unregister round-tripping the two tasks through the stubs
 * put on PATH.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using CalroTra.Core;
using Xunit;

namespace CalroTra.Tests;

/// <summary>Runs the built CalroTra.Updater.exe under mono, as the scheduled tasks would run it.</summary>
public class UpdaterTests : TempDirTest
{
    /// <summary>
    /// Single throws unless exactly one attribute has the key, so a missing build setting fails
    /// loudly.
    /// </summary>
    static string Metadata(string key) => Path.GetFullPath(typeof(UpdaterTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .Single(a => a.Key == key).Value!);

    (int Exit, string Out, string Err) Run(string exeDir, string args, string? path = null)
    {
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(exeDir, "CalroTra.Updater.exe") + "\" " + args)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8,
        };
        // Without a UTF-8 locale, the Cyrillic messages the tests look for could be mangled.
        psi.Environment["LANG"] = "C.UTF-8";
        // The register test reads this file back, one tab-separated line per task.
        psi.Environment["SCHTASKS_STORE"] = Path.Combine(Dir, "tasks");
        // Prepended, so the stub programs are found before any real ones.
        if (path != null) psi.Environment["PATH"] = path + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        using var p = Process.Start(psi)!;
        // Stderr is drained asynchronously while stdout is read, so a full stderr pipe cannot
        // block the child and hang ReadToEnd.
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(60_000), "the updater did not finish");
        return (p.ExitCode, output, err.Result);
    }

    [Fact]
    public void An_unknown_argument_prints_the_usage_and_exits_1()
    {
        var (exit, _, err) = Run(Metadata("UpdaterDir"), "--bogus");

        Assert.Equal(1, exit);
        Assert.Contains("usage: CalroTra.Updater [--check|--dry|--register|--unregister]", err);
    }

    [Fact]
    public void A_manifest_not_signed_with_the_release_key_is_refused()
    {
        // A copy of the updater whose updater.json points at a listener of this test.
        foreach (var f in Directory.GetFiles(Metadata("UpdaterDir")))
            File.Copy(f, Path.Combine(Dir, Path.GetFileName(f)));
        // Port 0 lets the system choose a free port; the probe is stopped at once so HttpListener
        // can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // The copied updater reads this file from its own directory, so only this copy talks to
        // the test listener.
        File.WriteAllText(Path.Combine(Dir, "updater.json"), "{\"ManifestUrl\": \"http://127.0.0.1:" + port + "/latest.json\"}");
        // A fresh pair makes the signature valid, but not for the updater's built-in release key.
        var keys = UpdateManifest.GenerateKeyPair();
        byte[] manifest = UpdateManifestTests.Manifest(url: "http://127.0.0.1:" + port + "/CalroTra-2.0.0.msi");
        byte[] sig = System.Text.Encoding.ASCII.GetBytes(UpdateManifest.Sign(manifest, keys.privateKey));

        using var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        int served = 0;
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                byte[] body = ctx.Request.Url!.AbsolutePath switch
                {
                    "/latest.json" => manifest,
                    "/latest.json.sig" => sig,
                    _ => Array.Empty<byte>()
                };
                served++;
                // Any path other than the manifest and its signature gets an empty 404.
                ctx.Response.StatusCode = body.Length > 0 ? 200 : 404;
                ctx.Response.OutputStream.Write(body);
                ctx.Response.Close();
            }
        });

        var (exit, output, err) = Run(Dir, "--dry");

        // Exit code 2 marks the refused manifest, unlike the usage error's 1.
        Assert.Equal(2, exit);
        Assert.Contains("Подпись описания выпуска не сходится.", err);
        Assert.DoesNotContain("would install", output);
        // Only the manifest and its signature were fetched, so the installer was never requested.
        Assert.Equal(2, served);
    }

    [Fact]
    public void Register_and_unregister_manage_both_scheduled_tasks()
    {
        string dir = Metadata("UpdaterDir"), stubs = Metadata("StubsDir"), store = Path.Combine(Dir, "tasks");
        string check = "\"" + Path.Combine(dir, "CalroTra.Updater.exe") + "\" --check";

        Assert.Equal(0, Run(dir, "--register", stubs).Exit);

        // Fields are name, schedule, start time, delay, account and command, keyed by name.
        var tasks = File.ReadAllLines(store).Select(l => l.Split('\t')).ToDictionary(f => f[0]);
        Assert.Equal(new[] { "CalroTra\\Update", "DAILY", "03:30", "", "SYSTEM", check }, tasks["CalroTra\\Update"]);
        // The startup task has no time but a delay of 0010:00, and both tasks run the same --check
        // command as SYSTEM.
        Assert.Equal(new[] { "CalroTra\\UpdateOnStart", "ONSTART", "", "0010:00", "SYSTEM", check }, tasks["CalroTra\\UpdateOnStart"]);
        Assert.Equal(2, tasks.Count);

        Assert.Equal(0, Run(dir, "--unregister", stubs).Exit);

        // Unregister leaves the file present but empty, removing both tasks.
        Assert.Empty(File.ReadAllLines(store));
    }
}

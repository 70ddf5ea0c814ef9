/*
 * Runs one window per test under mono inside a fresh temporary Root that holds the site,
 * meta.json, the IPC folder, a data home and a temp folder, all deleted on Dispose. Start launches
 * the process and queues its standard output lines. WaitFor and Lines move those lines into the
 * seen list that tests search, and Send writes page messages to the process's standard input.
 * Start must come before any of these calls.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;

[assembly: System.Runtime.Versioning.SupportedOSPlatform("linux")]

namespace NeonDeployer.Tests;

/// <summary>Starts the built window with mono the way stubs/host-process/run.sh does,
/// on a temporary site, meta.json and IPC folder, and talks to it as the page.</summary>
internal sealed class Deployer : IDisposable
{
    public const string Publisher = "Test Publisher";
    public const string Product = "Test App";
    private const int TimeoutSeconds = 30;

    public readonly string Root = Directory.CreateTempSubdirectory("neon-test-").FullName;
    public string Site => Path.Combine(Root, "site");
    public string Ipc => Path.Combine(Root, "ipc");
    public string DataHome => Path.Combine(Root, "data");
    /// <summary>
    /// Start points XDG_DATA_HOME at DataHome, and the window reports this same path as its
    /// per-user folder in window.__neon_paths.
    /// </summary>
    public string UserInstallDir => Path.Combine(DataHome, "Programs", Publisher, Product);

    /// <summary>
    /// This queue is filled from the process's output event on another thread; seen is touched only
    /// by the test thread, in WaitFor and Lines.
    /// </summary>
    private readonly BlockingCollection<string> output = new();
    private readonly List<string> seen = new();
    private Process process;

    public Deployer()
    {
        Directory.CreateDirectory(Ipc);
        Directory.CreateDirectory(DataHome);
        Directory.CreateDirectory(Path.Combine(Root, "tmp"));
        File.WriteAllText(Path.Combine(Root, "meta.json"),
            "{\"publisher\":\"" + Publisher + "\",\"productLine\":\"" + Product + "\",\"installDir\":\"\"}");
    }

    /// <summary>Puts an installed copy in the default per-user folder: an executable
    /// script that writes the file "launched" in Root when it runs.</summary>
    public void InstallCopy()
    {
        Directory.CreateDirectory(UserInstallDir);
        string exe = Path.Combine(UserInstallDir, Product + ".exe");
        // The file is named .exe but is a shell script, runnable here because of the owner-only
        // executable mode set below.
        File.WriteAllText(exe, "#!/bin/sh\ntouch '" + Path.Combine(Root, "launched") + "'\n");
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    public void Start(string html = "app/index.html")
    {
        string htmlPath = Path.Combine(Site, html);
        Directory.CreateDirectory(Path.GetDirectoryName(htmlPath));
        File.WriteAllText(htmlPath, "<!DOCTYPE html><p>test</p>");
        // The window's build path comes from an assembly metadata entry keyed NeonDeployerExe, and
        // First throws if the test build lacks that entry.
        string exe = typeof(Deployer).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .First(a => a.Key == "NeonDeployerExe").Value;
        var info = new ProcessStartInfo("mono")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        foreach (string arg in new[] { exe, htmlPath, Path.Combine(Root, "meta.json"), Ipc, "NEON Deployer", "900", "600" })
        {
            info.ArgumentList.Add(arg);
        }
        // Both variables point into Root, so temporary files and the per-user data folder stay
        // inside the test's own folder.
        info.Environment["TMPDIR"] = Path.Combine(Root, "tmp");
        info.Environment["XDG_DATA_HOME"] = DataHome;
        process = Process.Start(info);
        process.OutputDataReceived += (s, e) => { if (e.Data != null) { output.Add(e.Data); } };
        process.BeginOutputReadLine();
    }

    public void Send(string json)
    {
        // The stub reads each input line as one page message, so json must not contain a line
        // break.
        process.StandardInput.WriteLine(json);
        process.StandardInput.Flush();
    }

    /// <summary>Returns the first line printed that starts with the prefix, waiting for it.</summary>
    public string WaitFor(string prefix)
    {
        var deadline = DateTime.UtcNow.AddSeconds(TimeoutSeconds);
        string found;
        // Searching seen before taking more output lets a later call find a line that an earlier
        // call already pulled; for example, two WaitFor("navigated ") calls return the same line.
        while ((found = seen.Find(line => line.StartsWith(prefix, StringComparison.Ordinal))) == null)
        {
            int left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
            if (left <= 0 || !output.TryTake(out string line, left))
            {
                throw new TimeoutException("no line \"" + prefix + "\" in:\n" + string.Join("\n", seen));
            }
            seen.Add(line);
        }
        return found;
    }

    /// <summary>Every line printed so far, after a short wait for stragglers.</summary>
    public List<string> Lines()
    {
        Thread.Sleep(500);
        while (output.TryTake(out string line)) { seen.Add(line); }
        return seen;
    }

    public static void WaitForFile(string path)
    {
        var deadline = DateTime.UtcNow.AddSeconds(TimeoutSeconds);
        while (!File.Exists(path))
        {
            if (DateTime.UtcNow > deadline) { throw new TimeoutException("no file " + path); }
            Thread.Sleep(50);
        }
    }

    public int WaitForExit()
    {
        Assert.True(process.WaitForExit(TimeoutSeconds * 1000), "the window did not exit");
        return process.ExitCode;
    }

    public void Dispose()
    {
        // If Start was never called, process is null and the catch absorbs the error, so cleanup
        // still reaches the folder delete.
        try { if (!process.HasExited) { process.Kill(true); } } catch { }
        try { Directory.Delete(Root, true); } catch { }
    }
}

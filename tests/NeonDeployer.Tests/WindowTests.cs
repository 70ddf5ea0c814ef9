/*
 * Checks the window's start-up and exit signals through the IPC folder. On start it removes a
 * stale closed.txt and ignores a stale reply.json, injects the paths and install state, serves the
 * page, posts host:ready and writes ready.txt. An exit call replies, ends the process with code 0
 * and writes closed.txt.
 */
namespace NeonDeployer.Tests;

public class WindowTests
{
    [Fact]
    public void StartClearsStaleSignalsServesThePageAndTellsItTheHostIsReady()
    {
        using var deployer = new Deployer();
        File.WriteAllText(Path.Combine(deployer.Ipc, "reply.json"), "{\"kind\":\"reply\",\"id\":\"stale\",\"ok\":true}");
        File.WriteAllText(Path.Combine(deployer.Ipc, "closed.txt"), "closed");
        deployer.Start();

        string script = deployer.WaitFor("script ");
        Assert.Contains("window.__neon_paths={\"user\":\"" + deployer.UserInstallDir + "\"", script);
        Assert.Contains("window.__neon_installed=false;", script);
        Assert.Matches(@"^navigated http://127\.0\.0\.1:\d+/app/index\.html True$", deployer.WaitFor("navigated "));
        // WaitFor returns the first matching line, so host:ready must be the first message the
        // page receives.
        Assert.Equal("message {\"kind\":\"event\",\"event\":\"host:ready\",\"data\":null}", deployer.WaitFor("message "));
        Deployer.WaitForFile(Path.Combine(deployer.Ipc, "ready.txt"));
        Assert.False(File.Exists(Path.Combine(deployer.Ipc, "closed.txt")));
        Assert.DoesNotContain(deployer.Lines(), line => line.Contains("stale"));
    }

    [Fact]
    public void ExitRepliesClosesTheWindowAndSignalsClosed()
    {
        using var deployer = new Deployer();
        deployer.Start();
        deployer.WaitFor("navigated ");
        deployer.Send("{\"id\":\"x\",\"method\":\"exit\",\"opts\":{}}");

        Assert.Equal("message {\"kind\":\"reply\",\"id\":\"x\",\"ok\":true,\"data\":null}", deployer.WaitFor("message {\"kind\":\"reply\""));
        Assert.Equal(0, deployer.WaitForExit());
        Assert.True(File.Exists(Path.Combine(deployer.Ipc, "closed.txt")));
    }
}

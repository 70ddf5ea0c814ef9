/*
 * Checks the file bridge between the window and the process that watches its IPC folder. A page
 * call becomes one call.<name> file per field, with call.ready set to 1. An uninstall targets the
 * detected per-user copy, not the folder the page asks for. The reply.json and event.json files
 * written into the folder are posted to the page.
 */
namespace NeonDeployer.Tests;

public class BridgeTests
{
    private static string Call(Deployer deployer, string name)
    {
        return File.ReadAllText(Path.Combine(deployer.Ipc, "call." + name));
    }

    [Fact]
    public void ACallIsForwardedToTheHostProcessAsCallFiles()
    {
        using var deployer = new Deployer();
        deployer.Start();
        deployer.WaitFor("navigated ");
        string message = "{\"id\":\"7\",\"method\":\"startInstall\",\"opts\":{\"installDir\":\"/opt/neon\",\"scope\":\"machine\","
            + "\"desktop\":true,\"associations\":false,\"addToPath\":true}}";
        deployer.Send(message);

        // The test waits only for call.ready and then reads the other call files at once, so it
        // relies on them being in place by the time call.ready appears.
        Deployer.WaitForFile(Path.Combine(deployer.Ipc, "call.ready"));
        Assert.Equal("1", Call(deployer, "ready"));
        Assert.Equal("7", Call(deployer, "id"));
        Assert.Equal("startInstall", Call(deployer, "method"));
        Assert.Equal(message, Call(deployer, "json"));
        Assert.Equal("/opt/neon", Call(deployer, "installdir"));
        Assert.Equal("machine", Call(deployer, "scope"));
        // Booleans arrive as 1 and 0, and option names are lowercased: installDir becomes
        // call.installdir and addToPath becomes call.addtopath.
        Assert.Equal("1", Call(deployer, "desktop"));
        Assert.Equal("0", Call(deployer, "associations"));
        Assert.Equal("1", Call(deployer, "addtopath"));
    }

    [Fact]
    public void AnInstalledCopyIsDetectedAndIsTheOnlyUninstallTarget()
    {
        using var deployer = new Deployer();
        deployer.InstallCopy();
        deployer.Start();

        Assert.Contains("window.__neon_installed=true;", deployer.WaitFor("script "));
        deployer.WaitFor("navigated ");
        deployer.Send("{\"id\":\"u\",\"method\":\"startUninstall\",\"opts\":{\"installDir\":\"/somewhere/else\"}}");
        Deployer.WaitForFile(Path.Combine(deployer.Ipc, "call.ready"));
        // The page asked for /somewhere/else, yet the target is the default per-user folder where
        // InstallCopy put the copy.
        Assert.Equal(deployer.UserInstallDir, Call(deployer, "installdir"));
    }

    [Fact]
    public void WithNoInstalledCopyAnUninstallGetsNoTarget()
    {
        using var deployer = new Deployer();
        deployer.Start();
        deployer.WaitFor("navigated ");
        deployer.Send("{\"id\":\"u\",\"method\":\"startUninstall\",\"opts\":{\"installDir\":\"/somewhere/else\"}}");
        Deployer.WaitForFile(Path.Combine(deployer.Ipc, "call.ready"));
        // Without a detected copy, the target file still exists but is empty, so the requested
        // folder is not used.
        Assert.Equal("", Call(deployer, "installdir"));
    }

    [Fact]
    public void RepliesAndEventsFromTheHostProcessReachThePageOnceEach()
    {
        using var deployer = new Deployer();
        deployer.Start();
        // Waiting for host:ready first means the files below are written after start-up, which, as
        // WindowTests shows, drops a stale reply.json without forwarding it.
        deployer.WaitFor("message {\"kind\":\"event\",\"event\":\"host:ready\"");
        string reply = "{\"kind\":\"reply\",\"id\":\"r1\",\"ok\":true,\"data\":{\"done\":true}}";
        string progress = "{\"kind\":\"event\",\"event\":\"install:progress\",\"data\":{\"pct\":50}}";
        File.WriteAllText(Path.Combine(deployer.Ipc, "reply.json"), reply);
        File.WriteAllText(Path.Combine(deployer.Ipc, "event.json"), progress);

        deployer.WaitFor("message " + reply);
        deployer.WaitFor("message " + progress);
        var lines = deployer.Lines();
        // Single fails on a repeat, so each file must reach the page exactly once.
        Assert.Single(lines, "message " + reply);
        Assert.Single(lines, "message " + progress);
    }
}

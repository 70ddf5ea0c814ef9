/*
 * Drives the window through the page bridge for two calls. launchApp must reply ok and run the
 * copy that InstallCopy placed in the per-user folder, which shows up as its "launched" file.
 * copyToClipboard must reply ok and leave the text on the clipboard with its quotes unescaped.
 */
using System.Diagnostics;

namespace NeonDeployer.Tests;

public class AppTests
{
    [Fact]
    public void LaunchAppStartsTheInstalledCopy()
    {
        using var deployer = new Deployer();
        deployer.InstallCopy();
        deployer.Start();
        deployer.WaitFor("navigated ");
        deployer.Send("{\"id\":\"l\",\"method\":\"launchApp\",\"opts\":{}}");

        deployer.WaitFor("message {\"kind\":\"reply\",\"id\":\"l\",\"ok\":true");
        Deployer.WaitForFile(Path.Combine(deployer.Root, "launched"));
    }

    [Fact]
    public void CopyToClipboardPutsTheTextOnTheClipboard()
    {
        using var deployer = new Deployer();
        deployer.Start();
        deployer.WaitFor("navigated ");
        deployer.Send("{\"id\":\"c\",\"method\":\"copyToClipboard\",\"opts\":{\"text\":\"neon \\\"copied\\\" text\"}}");
        deployer.WaitFor("message {\"kind\":\"reply\",\"id\":\"c\",\"ok\":true");

        // Reads the clipboard back with the external xclip tool, so the test needs xclip on the
        // path.
        var xclip = Process.Start(new ProcessStartInfo("xclip", "-o -selection clipboard") { RedirectStandardOutput = true });
        string pasted = xclip.StandardOutput.ReadToEnd();
        xclip.WaitForExit();
        Assert.Equal("neon \"copied\" text", pasted);
    }
}

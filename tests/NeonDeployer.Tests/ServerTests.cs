/*
 * Checks the window's local HTTP server. Files under the site are served with a content type and
 * no-store, and missing or escaping paths get 404. When the served page fails to load, the window
 * falls back to the HTML file on disk.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace NeonDeployer.Tests;

public class ServerTests
{
    [Fact]
    public async Task ServesFilesUnderItsRootOnlyAndNeverCached()
    {
        using var deployer = new Deployer();
        // secret.txt sits in Root, one level above the site folder, so serving it would mean
        // leaving the served root.
        File.WriteAllText(Path.Combine(deployer.Root, "secret.txt"), "outside the root");
        Directory.CreateDirectory(Path.Combine(deployer.Site, "app"));
        File.WriteAllText(Path.Combine(deployer.Site, "app", "style.css"), "body{}");
        deployer.Start();
        string port = Regex.Match(deployer.WaitFor("navigated "), @":(\d+)/").Groups[1].Value;
        using var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + port) };

        var css = await http.GetAsync("/app/style.css");
        Assert.Equal("body{}", await css.Content.ReadAsStringAsync());
        Assert.Equal("text/css; charset=utf-8", css.Content.Headers.ContentType.ToString());
        Assert.Equal("no-store", css.Headers.CacheControl.ToString());
        Assert.Equal(404, (int)(await http.GetAsync("/app/missing.js")).StatusCode);

        // Mono's listener folds any "..", but decodes "%25" once; the server decodes
        // again, so this path reaches it as "../secret.txt".
        using var tcp = new TcpClient("127.0.0.1", int.Parse(port));
        var stream = tcp.GetStream();
        byte[] request = Encoding.ASCII.GetBytes("GET /%252e%252e%252fsecret.txt HTTP/1.1\r\nHost: 127.0.0.1\r\nConnection: close\r\n\r\n");
        stream.Write(request);
        string response = new StreamReader(stream).ReadToEnd();
        Assert.StartsWith("HTTP/1.1 404", response);
    }

    [Fact]
    public void FallsBackToTheHtmlFileWhenTheServedPageFails()
    {
        using var deployer = new Deployer();
        deployer.Start("ui/main.html");

        // The window still requests /app/index.html, which is absent when the page is
        // ui/main.html, so that load reports False before the file URI loads.
        Assert.EndsWith("/app/index.html False", deployer.WaitFor("navigated http:"));
        Assert.Equal("navigated " + new Uri(Path.Combine(deployer.Site, "ui", "main.html")) + " True", deployer.WaitFor("navigated file:"));
        Deployer.WaitForFile(Path.Combine(deployer.Ipc, "ready.txt"));
    }
}

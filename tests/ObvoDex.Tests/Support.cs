/*
 * Helpers shared by the tests: polling with a deadline, ssconnect links, free ports, the paths of
 * the built projects, a recording HTTP listener and the replacement salon service run as a child
 * process. The service is only read through its output, where each request it handles shows up as
 * one line with the path and the body.
 */
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace ObvoDex.Tests;

static class Support
{
    /// <summary>
    /// Checks done before each 50 ms sleep, so a condition that already holds returns at once; past
    /// the deadline the assertion fails with "timed out waiting".
    /// </summary>
    public static void Until(Func<bool> done, int seconds = 20)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.Now < end, "timed out waiting");
            Thread.Sleep(50);
        }
    }

    /// <summary>
    /// Host 1 and the path go before the query, and the extraData object is serialised to JSON and
    /// escaped into it.
    /// </summary>
    public static string Link(string path, object extraData) =>
        $"ssconnect://1/{path}?extraData={Uri.EscapeDataString(JsonSerializer.Serialize(extraData))}";

    /// <summary>
    /// Binding to port 0 lets the system pick an unused loopback port, which is read back and
    /// released for the caller to bind.
    /// </summary>
    public static int FreePort()
    {
        var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        int port = ((IPEndPoint)socket.LocalEndpoint).Port;
        socket.Stop();
        return port;
    }

    // The built program or replacement service, in the same build configuration as the tests.
    public static string Built(string project, string dll)
    {
        // Walks up from the test output folder until it finds src/ObvoDex.csproj, which marks the
        // repository root.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "src", "ObvoDex.csproj")))
            root = root.Parent!;
        // The test output's path below tests/ObvoDex.Tests is reused below the other project. For
        // example, root/tests/ObvoDex.Tests/bin/Release with project stubs/ZalreRixApi gives
        // root/stubs/ZalreRixApi/bin/Release/ZalreRixApi.dll.
        var output = Path.GetRelativePath(Path.Combine(root.FullName, "tests", "ObvoDex.Tests"), AppContext.BaseDirectory);
        return Path.Combine(root.FullName, project, output, dll);
    }
}

/// <summary>
/// The path is the URL's absolute path without the query, and the body has been read in full.
/// </summary>
record Received(string Method, string Path, NameValueCollection Headers, string Body);

/// <summary>A test's own HTTP listener on 127.0.0.1 that records each request and answers it.</summary>
sealed class Listener : IDisposable
{
    readonly HttpListener http = new();
    public readonly ConcurrentQueue<Received> Requests = new();
    /// <summary>
    /// Read again for each request, so a test may replace it after the listener has started.
    /// </summary>
    public Func<Received, (int, string)> Answer = _ => (200, "hello");
    public string Url { get; } = $"http://127.0.0.1:{Support.FreePort()}";

    public Listener()
    {
        http.Prefixes.Add(Url + "/");
        http.Start();
        // Serving runs in the background; the constructor returns once the listener has started.
        _ = Serve();
    }

    async Task Serve()
    {
        // Requests are handled one at a time, and each is recorded before Answer is called, so a
        // request counts as received even while its answer is still pending.
        while (http.IsListening)
        {
            var context = await http.GetContextAsync();
            var request = new Received(context.Request.HttpMethod, context.Request.Url!.AbsolutePath, context.Request.Headers,
                await new StreamReader(context.Request.InputStream).ReadToEndAsync());
            Requests.Enqueue(request);
            var (status, body) = Answer(request);
            context.Response.StatusCode = status;
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
            // Closing the response finishes the reply for the client.
            context.Response.Close();
        }
    }

    public void Dispose() => http.Close();
}

/// <summary>The salon service's replacement from stubs/, run on 127.0.0.1; what it received is read from its output.</summary>
public sealed class Service : IDisposable
{
    public const string Token = "test-token";
    public string Url { get; } = $"http://127.0.0.1:{Support.FreePort()}";
    readonly ConcurrentQueue<string> lines = new();
    readonly Process process;

    public Service()
    {
        // The stub reads --token as its configuration value token, which every call must then
        // present as a Bearer token.
        process = Process.Start(new ProcessStartInfo("dotnet", [Support.Built("stubs/ZalreRixApi", "ZalreRixApi.dll"), "--urls", Url, "--token", Token]) { RedirectStandardOutput = true })!;
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lines.Enqueue(e.Data); };
        process.BeginOutputReadLine();
        // The host writes a "Now listening" line once it is bound, so calls made after this are
        // not refused.
        Support.Until(() => lines.Any(l => l.Contains("Now listening")));
    }

    /// <summary>
    /// A line whose path is a prefix of another path still only matches on the following space; the
    /// rest of the line is parsed as JSON.
    /// </summary>
    public List<JsonNode> Received(string path) =>
        lines.Where(l => l.StartsWith(path + " ")).Select(l => JsonNode.Parse(l[(path.Length + 1)..])!).ToList();

    public JsonNode Call(string path, object body)
    {
        using var client = new HttpClient();
        client.DefaultRequestHeaders.Authorization = new("Bearer", Token);
        // Blocks on Result and parses whatever JSON comes back, a failure shape included.
        var response = client.PostAsync(Url + path, new StringContent(JsonSerializer.Serialize(body))).Result;
        return JsonNode.Parse(response.Content.ReadAsStringAsync().Result)!;
    }

    public void Dispose()
    {
        // The service is killed rather than asked to stop, and Dispose waits for it to exit.
        process.Kill();
        process.WaitForExit();
    }
}

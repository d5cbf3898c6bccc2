/*
 * Runs one service process for the whole test collection and exposes an HttpClient bound to its
 * address together with everything the process printed. InitializeAsync finds the repository by
 * walking up from the test binaries, launches the project, gathers both output streams into one
 * buffer and polls the health endpoint until it answers; DisposeAsync kills the process tree, then
 * disposes the client.
 */
using System.Diagnostics;
using System.Text;

/// <summary>
/// Starts the service as a user does (dotnet run --project src), keeps what it prints, waits until
/// /api/health answers on 127.0.0.1:58580, and ends the process it started at the end.
/// </summary>
public sealed class ServiceFixture : IAsyncLifetime
{
    public const string Driver = "/usr/local/lib/libetpkcs11.so";
    public HttpClient Http { get; } = new() { BaseAddress = new Uri("http://127.0.0.1:58580") };
    readonly StringBuilder output = new();
    Process service;

    /// <summary>
    /// Lines are appended from the process reader callbacks, so reads take the same lock to get a
    /// consistent snapshot.
    /// </summary>
    public string Output { get { lock (output) return output.ToString(); } }

    public async Task InitializeAsync()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "src", "ImzaServisi.csproj"))) root = Path.GetDirectoryName(root);
        var start = new ProcessStartInfo("dotnet", $"run --project \"{Path.Combine(root, "src")}\"")
        {
            RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8
        };
        service = Process.Start(start);
        DataReceivedEventHandler keep = (_, e) => { lock (output) output.AppendLine(e.Data); };
        service.OutputDataReceived += keep;
        service.ErrorDataReceived += keep;
        service.BeginOutputReadLine();
        service.BeginErrorReadLine();

        var deadline = DateTime.UtcNow.AddMinutes(2);
        while (true)
        {
            // A refused connection or non-success status retries every half second; after two
            // minutes, or once the process has exited, the filter fails and the exception fails
            // the whole collection.
            try { (await Http.GetAsync("/api/health")).EnsureSuccessStatusCode(); return; }
            catch (HttpRequestException) when (DateTime.UtcNow < deadline && !service.HasExited) { await Task.Delay(500); }
        }
    }

    public Task DisposeAsync()
    {
        // dotnet run starts the service as a child, so killing only the launcher would leave the
        // service running.
        service.Kill(entireProcessTree: true);
        service.WaitForExit();
        Http.Dispose();
        return Task.CompletedTask;
    }
}

/// <summary>
/// The name here must match the Collection attribute string on the test classes.
/// </summary>
[CollectionDefinition("servis")]
public class ServiceCollection : ICollectionFixture<ServiceFixture> { }

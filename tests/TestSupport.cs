/*
 * Shared helpers for the integration tests. Wait.Eventually polls a condition. UiThread runs
 * posted actions on one thread whose SynchronizationContext keeps awaits on that thread, as on a
 * UI dispatcher. StubGateway starts a gateway as a child dotnet process, waits for its "listening
 * on" line before handing back its URL, and on dispose kills the process tree and deletes any seed
 * file.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace SelvaVia.Tests;

internal static class Wait
{
    /// <summary>
    /// Polls every 20 ms for up to 15 seconds. A condition that is already true returns at once;
    /// otherwise TimeoutException is thrown after the deadline.
    /// </summary>
    public static async Task Eventually(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The condition did not become true.");
            await Task.Delay(20);
        }
    }
}

/// <summary>The store's single owner thread, as the app's UI dispatcher is.</summary>
internal sealed class UiThread : IDisposable
{
    /// <summary>
    /// Actions run strictly in posting order on the single consumer thread.
    /// </summary>
    private readonly System.Collections.Concurrent.BlockingCollection<Action> _queue = new();

    /// <summary>
    /// The background thread drains the queue until Dispose calls CompleteAdding. Being a
    /// background thread, it never keeps the test process alive.
    /// </summary>
    public UiThread() => new Thread(() =>
    {
        // Installed before any action runs, so an await inside a posted action resumes on this
        // same thread.
        SynchronizationContext.SetSynchronizationContext(new QueueContext(this));
        foreach (var action in _queue.GetConsumingEnumerable()) action();
    }) { IsBackground = true }.Start();

    public void Post(Action action) => _queue.Add(action);

    public Task<T> Run<T>(Func<Task<T>> work)
    {
        // Asynchronous continuations stop a test awaiting the returned task from running inline on
        // the UI thread when SetResult fires there.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The work starts on the UI thread, and any exception it throws is moved into the task
        // instead of escaping the queue loop.
        Post(async () =>
        {
            try { done.SetResult(await work()); }
            catch (Exception ex) { done.SetException(ex); }
        });
        return done.Task;
    }

    /// <summary>
    /// The loop finishes the actions already queued and then ends; a later Post throws
    /// InvalidOperationException.
    /// </summary>
    public void Dispose() => _queue.CompleteAdding();

    /// <summary>An await on the thread continues on it, as on the app's UI thread.</summary>
    private sealed class QueueContext(UiThread thread) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback callback, object? state)
        {
            try { thread.Post(() => callback(state)); }
            catch (InvalidOperationException) { } // the thread has ended
        }
    }
}

internal sealed class StubGateway : IAsyncDisposable
{
    private readonly Process _process;
    /// <summary>
    /// Temp file holding the seed JSON; null when no seed was given.
    /// </summary>
    private readonly string? _seedPath;
    /// <summary>
    /// Makes DisposeAsync run only once.
    /// </summary>
    private bool _disposed;

    private StubGateway(Process process, int port, string? seedPath)
    {
        _process = process;
        Port = port;
        _seedPath = seedPath;
    }

    public int Port { get; }
    public string Url => $"ws://127.0.0.1:{Port}/";

    /// <summary>A free port picked here may be taken by a parallel test before the gateway binds it; then another is tried.</summary>
    public static async Task<StubGateway> StartAsync(string? seed = null, string? token = null, int? port = null, int warmupMs = 0)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return await StartOnceAsync(seed, token, port, warmupMs);
            }
            catch (InvalidOperationException ex) when (port is null && attempt < 5 && ex.Message.Contains("address already in use", StringComparison.OrdinalIgnoreCase))
            {
            }
        }
    }

    private static async Task<StubGateway> StartOnceAsync(string? seed, string? token, int? port, int warmupMs)
    {
        // The gateway's dll path comes from assembly metadata keyed "GatewayStubPath"; Single
        // throws if that entry is absent or repeated.
        var dll = typeof(StubGateway).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "GatewayStubPath").Value!;
        var chosen = port ?? FreePort();
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        // ArgumentList passes each value as one argument without shell quoting. Numbers use the
        // invariant culture so the child process parses them the same way.
        foreach (var arg in new[] { dll, "--port", chosen.ToString(CultureInfo.InvariantCulture), "--warmup-ms", warmupMs.ToString(CultureInfo.InvariantCulture) })
            start.ArgumentList.Add(arg);
        string? seedPath = null;
        if (seed is not null)
        {
            // The path is kept so that DisposeAsync deletes the file.
            seedPath = Path.GetTempFileName();
            await File.WriteAllTextAsync(seedPath, seed);
            start.ArgumentList.Add("--seed");
            start.ArgumentList.Add(seedPath);
        }
        if (token is not null)
        {
            start.ArgumentList.Add("--token");
            start.ArgumentList.Add(token);
        }
        var process = Process.Start(start)!;
        // Created before readiness is known, so a failed start can still be cleaned up through
        // DisposeAsync.
        var gateway = new StubGateway(process, chosen, seedPath);
        // Yields true at the first "listening on" line, or false if standard output ends first, as
        // when the process exits.
        var ready = Task.Run(async () =>
        {
            while (await process.StandardOutput.ReadLineAsync() is { } line)
                if (line.StartsWith("listening on", StringComparison.Ordinal)) return true;
            return false;
        });
        // False means the output ended before the ready line. The message includes standard error,
        // which is where StartAsync's retry filter looks for "address already in use". A 30-second
        // timeout throws TimeoutException from WaitAsync instead.
        if (!await ready.WaitAsync(TimeSpan.FromSeconds(30)))
        {
            var error = await process.StandardError.ReadToEndAsync();
            await gateway.DisposeAsync();
            throw new InvalidOperationException("The stand-in gateway did not start: " + error);
        }
        return gateway;
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        // Kills the whole tree and waits for exit before the Process is disposed and the seed file
        // removed.
        if (!_process.HasExited) _process.Kill(entireProcessTree: true);
        await _process.WaitForExitAsync();
        _process.Dispose();
        if (_seedPath is not null) File.Delete(_seedPath);
    }

    private static int FreePort()
    {
        // Port 0 makes the OS pick a free loopback port; the listener is released when the method
        // returns.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}

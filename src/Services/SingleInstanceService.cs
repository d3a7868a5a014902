/*
 * Keeps one running instance per session. Acquire tries to create and own a named mutex. A process
 * that gets true can start a background listener on a named pipe, and one that gets false can call
 * NotifyExistingInstance to write a short message to that pipe. Each connection the listener
 * accepts triggers the supplied callback, whatever bytes it carries. Dispose tears down the shared
 * mutex handle and the listener's cancellation source.
 */
using System;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace JallaRen.Windows.Services;

public sealed class SingleInstanceService : IDisposable
{
    private const string MutexName = @"Local\JallaRen.Windows.SingleInstance";
    /// <summary>
    /// Pipe names are machine-wide, so the session id keeps the pipe in the mutex's scope.
    /// </summary>
    private static readonly string PipeName = "JallaRen.Windows.SingleInstance.Pipe." + System.Diagnostics.Process.GetCurrentProcess().SessionId;

    private Mutex? mutex;
    private CancellationTokenSource? listenerCancellation;

    public bool Acquire()
    {
        // The out flag is true only when this call created the mutex, and then this process owns
        // it from creation; otherwise another process in the session already holds the name.
        mutex = new Mutex(initiallyOwned: true, name: MutexName, out var isFirstInstance);
        if (isFirstInstance)
            return true;

        try
        {
            // Only the handle is closed here, because ownership was never gained and there is
            // nothing to release.
            mutex.Dispose();
        }
        catch
        {
        }

        mutex = null;
        return false;
    }

    public void StartListener(Action showExistingWindow)
    {
        listenerCancellation = new CancellationTokenSource();
        // The loop runs on the thread pool, so the callback is invoked off the thread that called
        // StartListener.
        _ = Task.Run(() => ListenLoopAsync(showExistingWindow, listenerCancellation.Token));
    }

    public static void NotifyExistingInstance()
    {
        // With one server instance allowed, no pipe exists while the listener recreates it, so ten
        // tries of up to 350 ms each, with a 120 ms pause after each failure, give it time to come
        // back.
        for (int attempt = 0; attempt < 10; attempt++)
        {
            try
            {
                using var client = new NamedPipeClientStream(
                    ".",
                    PipeName,
                    PipeDirection.Out);
                client.Connect(350);
                var payload = Encoding.UTF8.GetBytes("show");
                client.Write(payload, 0, payload.Length);
                client.Flush();
                break;
            }
            catch
            {
                Thread.Sleep(120);
            }
        }
    }

    private static async Task ListenLoopAsync(Action showExistingWindow, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                NamedPipeServerStream? server = null;
                try
                {
                    server = new NamedPipeServerStream(
                        PipeName,
                        PipeDirection.In,
                        maxNumberOfServerInstances: 1,
                        transmissionMode: PipeTransmissionMode.Byte,
                        options: PipeOptions.Asynchronous);

                    await server.WaitForConnectionAsync(cancellationToken);

                    var buffer = new byte[16];
                    // The bytes read are never inspected, so any connection triggers the callback.
                    await server.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
                    showExistingWindow();
                }
                finally
                {
                    if (server != null)
                        await server.DisposeAsync();
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // Keep listener alive under transient pipe errors.
                await Task.Delay(350, cancellationToken)
                    .ContinueWith(_ => { }, TaskScheduler.Default);
            }
        }
    }

    public void Dispose()
    {
        try { listenerCancellation?.Cancel(); listenerCancellation?.Dispose(); } catch { }
        // The mutex is released before its handle is disposed, and any error, such as when this
        // instance never owned it, is ignored.
        try { mutex?.ReleaseMutex(); } catch { }
        try { mutex?.Dispose(); } catch { }
    }
}

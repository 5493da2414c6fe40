/*
 * The agent's named pipe, both ends. AgentPipe names the pipe: one per signed-in user and Windows
 * session, as the agent runs once per user. AgentPipeServer answers on it: each connection carries
 * one request line and gets one reply line, both JSON, and every connection is served on its own
 * task, so a slow command never holds up the next one. A "stop" request is answered first and then
 * ends the server, so its host can stop the service and leave. AgentPipeClient sends one request
 * and waits for its reply within a time limit, giving null when no agent answers. Both ends open
 * the pipe for the current user only.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace NasSync.Core.Agent;

/// <summary>The name of the pipe the agent answers on.</summary>
public static class AgentPipe
{
    /// <summary>The JSON form of both messages: web names (camelCase), one line each.</summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The text both ends write and read: UTF-8 without a byte order mark.</summary>
    internal static readonly UTF8Encoding Utf8 = new(false);

    /// <summary>
    /// The pipe of this user in this Windows session, as the single-instance lock is: two users, or
    /// one user signed in twice, each have their own agent.
    /// </summary>
    public static string NameForCurrentUser()
    {
        using var me = Process.GetCurrentProcess();
        return "NasSync.Agent." + Environment.UserName + "." + me.SessionId;
    }
}

/// <summary>Answers the app's requests on the agent's pipe, one connection per request.</summary>
public sealed class AgentPipeServer(string name, Func<AgentRequest, AgentReply> handle)
{
    /// <summary>The pipe's name.</summary>
    public string Name { get; } = name;

    /// <summary>
    /// Serves until <paramref name="ct"/> is cancelled or a <c>stop</c> request has been answered.
    /// The connections still being served then are left to finish on their own.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        while (!stop.IsCancellationRequested)
        {
            // A new instance waits for the next client while the earlier ones are still served.
            var pipe = new NamedPipeServerStream(Name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            try
            {
                await pipe.WaitForConnectionAsync(stop.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                await pipe.DisposeAsync().ConfigureAwait(false);
                break;
            }
            catch (IOException e)
            {
                // A client that went away before it was taken costs only its own connection.
                await pipe.DisposeAsync().ConfigureAwait(false);
                Log.Write("agent", "a request on the pipe was lost: " + e.Message);
                continue;
            }
            _ = Task.Run(() => ServeAsync(pipe, stop), CancellationToken.None);
        }
    }

    /// <summary>Reads one request, answers it, and ends the server after answering a stop.</summary>
    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationTokenSource stop)
    {
        await using (pipe.ConfigureAwait(false))
        {
            try
            {
                using var reader = new StreamReader(pipe, AgentPipe.Utf8, false, 1024, leaveOpen: true);
                string? line = await reader.ReadLineAsync().ConfigureAwait(false);
                // A client that closed without a line, or sent one that isn't a request, gets no reply.
                if (line is null || JsonSerializer.Deserialize<AgentRequest>(line, AgentPipe.Json) is not { Command: not null } request)
                    return;
                AgentReply reply;
                try
                {
                    reply = handle(request);
                }
                catch (Exception e)
                {
                    Log.Write("agent", $"the request \"{request.Command}\" hit an error: {e}");
                    reply = new AgentReply(false, "The agent hit an error: " + e.Message, 0, null, null);
                }
                byte[] bytes = AgentPipe.Utf8.GetBytes(JsonSerializer.Serialize(reply, AgentPipe.Json) + "\n");
                await pipe.WriteAsync(bytes).ConfigureAwait(false);
                await pipe.FlushAsync().ConfigureAwait(false);
                if (request.Command == "stop")
                    stop.Cancel();
            }
            catch (Exception e) when (e is IOException or JsonException or ObjectDisposedException)
            {
                Log.Write("agent", "a request on the pipe was lost: " + e.Message);
            }
        }
    }
}

/// <summary>Sends one request to the agent and waits for its reply.</summary>
public static class AgentPipeClient
{
    /// <summary>Sends a command without an argument to this user's agent.</summary>
    public static Task<AgentReply?> SendAsync(string command, TimeSpan timeout, CancellationToken ct = default) =>
        SendAsync(AgentPipe.NameForCurrentUser(), new AgentRequest(command), timeout, ct);

    /// <summary>
    /// The agent's reply, or null when no agent answered on the pipe within
    /// <paramref name="timeout"/>, from connecting to the reply.
    /// </summary>
    public static async Task<AgentReply?> SendAsync(string pipeName, AgentRequest request, TimeSpan timeout, CancellationToken ct = default)
    {
        using var within = CancellationTokenSource.CreateLinkedTokenSource(ct);
        within.CancelAfter(timeout);
        try
        {
            await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            await pipe.ConnectAsync(within.Token).ConfigureAwait(false);
            byte[] bytes = AgentPipe.Utf8.GetBytes(JsonSerializer.Serialize(request, AgentPipe.Json) + "\n");
            await pipe.WriteAsync(bytes, within.Token).ConfigureAwait(false);
            await pipe.FlushAsync(within.Token).ConfigureAwait(false);
            using var reader = new StreamReader(pipe, AgentPipe.Utf8, false, 1024, leaveOpen: true);
            string? line = await reader.ReadLineAsync(within.Token).ConfigureAwait(false);
            return line is null ? null : JsonSerializer.Deserialize<AgentReply>(line, AgentPipe.Json);
        }
        catch (Exception e) when (e is OperationCanceledException or IOException or TimeoutException
                                       or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}

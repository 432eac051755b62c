/*
 * Keeps a named-pipe connection to a per-user local relay server, authenticates with an HMAC
 * proof, and exchanges newline-delimited JSON envelopes. A background loop connects, reads and
 * dispatches messages, reconnecting with exponential backoff after any failure. Received commands
 * are acknowledged and queued; DrainCommandQueue, driven by AutoCAD's idle event, executes them
 * and sends results back. The reader task and the idle thread share one writer guarded by a
 * semaphore, and RefreshInstance and Dispose close the pipe to make the loop reconnect or stop.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;

namespace CodexRelayAutoCAD;

internal sealed class RelayClient : IDisposable
{
    private const string ProtocolVersion = "codex-relay-autocad-local/1";
    private const string PluginVersion = "0.1.0";
    /// <summary>
    /// Sent to the relay as the capabilities list in the authenticate metadata.
    /// </summary>
    private static readonly string[] Capabilities =
    [
        "autocad_get_document_state",
        "autocad_get_current_view",
        "autocad_get_selection",
        "autocad_query_entities",
        "autocad_create_entities",
        "autocad_update_entities",
        "autocad_delete_entities",
        "autocad_undo"
    ];
    private readonly CancellationTokenSource _stop = new();
    private readonly ConcurrentQueue<QueuedCommand> _commands = new();
    /// <summary>
    /// Command ids the relay asked to cancel, matched case-insensitively; an entry is consumed when
    /// the matching command is drained, and only the keys matter.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _cancelled = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Serializes writes so lines from the reader task and from the idle thread never interleave on
    /// the pipe.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly string _instanceId = Guid.NewGuid().ToString();
    private Task? _connectionLoop;
    /// <summary>
    /// Kept so RefreshInstance and Dispose can close the pipe from other threads; it is cleared
    /// only if it still refers to the pipe being closed.
    /// </summary>
    private NamedPipeClientStream? _pipe;
    private StreamWriter? _writer;
    /// <summary>
    /// Volatile because the loop thread writes these flags while StatusText reads them from
    /// AutoCAD's command thread.
    /// </summary>
    private volatile bool _connected;
    private volatile bool _authenticated;
    private InstanceMetadata _instance = InstanceMetadata.Empty;

    /// <summary>
    /// Authenticated takes precedence over connected; neither flag set means the desktop client is
    /// still awaited.
    /// </summary>
    public string StatusText => $"\nCodex Relay：{(_authenticated ? "已连接并认证" : _connected ? "正在认证" : "等待桌面客户端")}；图纸：{_instance.DrawingName}\n";

    public void Start()
    {
        _instance = CaptureInstance();
        _connectionLoop = Task.Run(ConnectionLoopAsync);
    }
    /// <summary>
    /// Disposing the pipe ends the current connection; the loop reconnects and answers the next
    /// challenge with the newly captured drawing metadata.
    /// </summary>
    public void RefreshInstance()
    {
        _instance = CaptureInstance();
        try { _pipe?.Dispose(); } catch { }
    }
    public void DrainCommandQueue()
    {
        // At most eight commands per idle event keeps each idle callback short; the rest wait for
        // later idle events.
        for (var i = 0; i < 8 && _commands.TryDequeue(out var queued); i++)
        {
            // Cancellation is checked before the deadline, so a command that is both cancelled and
            // expired is reported as cancelled.
            if (_cancelled.TryRemove(queued.CommandId, out _))
            {
                // Results are sent without awaiting; if no connection is open at that moment the
                // send drops them.
                _ = SendResultAsync(queued.CommandId, ToolResult.Cancelled("命令已取消"));
                continue;
            }
            if (DateTimeOffset.UtcNow >= queued.Deadline)
            {
                _ = SendResultAsync(queued.CommandId, ToolResult.TimedOut("命令执行期限已过"));
                continue;
            }
            ToolResult result;
            // Any exception from the tool becomes a failed result, so one bad command cannot stop
            // the drain loop or the idle handler.
            try { result = ToolExecutor.Execute(queued.ToolName, queued.Arguments); }
            catch (Exception error) { result = ToolResult.Failed(error.Message, "AUTOCAD_TOOL_EXECUTION_FAILED"); }
            _ = SendResultAsync(queued.CommandId, result);
        }
    }
    private async Task ConnectionLoopAsync()
    {
        var attempt = 0;
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                await ConnectAndReadAsync(_stop.Token).ConfigureAwait(false);
                // A connection that ends normally resets the backoff, so the next connect is
                // attempted immediately.
                attempt = 0;
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested) { break; }
            catch
            {
                _connected = false;
                _authenticated = false;
                // The delay doubles from 500 ms: attempts 0 to 5 wait 500, 1000, 2000, 4000, 8000
                // and 16000 ms; attempt 6 and later would give 32000, capped at 30000.
                var delay = Math.Min(30_000, 500 * (1 << Math.Min(attempt++, 6)));
                try { await Task.Delay(delay, _stop.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }
    }
    private async Task ConnectAndReadAsync(CancellationToken cancellationToken)
    {
        // The pipe name is derived from the user name, so each user connects to a distinct fixed
        // pipe.
        var pipe = new NamedPipeClientStream(".", PipeName(), PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        _pipe = pipe;
        // Gives up after 5 seconds by throwing, which sends the loop into backoff.
        await pipe.ConnectAsync(5000, cancellationToken).ConfigureAwait(false);
        // The pipe must be owned by the current user; otherwise another account's server would
        // receive the secret-derived proof. CurrentUserOnly refuses such a server on every system;
        // the owner check reads Windows ACLs, so it runs only on Windows.
        try { if (OperatingSystem.IsWindows()) VerifyServerOwner(pipe); }
        catch
        {
            pipe.Dispose();
            if (ReferenceEquals(_pipe, pipe)) _pipe = null;
            throw;
        }
        _connected = true;
        _authenticated = false;
        // leaveOpen lets the pipe be disposed explicitly below; the writer uses AutoFlush and "\n"
        // line ends so each envelope goes out at once as a single line.
        using var reader = new StreamReader(pipe, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: false,
            bufferSize: 64 * 1024, leaveOpen: true);
        _writer = new StreamWriter(pipe, new UTF8Encoding(false), bufferSize: 64 * 1024, leaveOpen: true)
        { AutoFlush = true, NewLine = "\n" };
        while (!cancellationToken.IsCancellationRequested && pipe.IsConnected)
        {
            // Each line is one JSON envelope; a malformed line throws out of this method and the
            // loop reconnects after backoff.
            var line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
            if (line is null) break;
            using var document = JsonDocument.Parse(line);
            await HandleMessageAsync(document.RootElement, cancellationToken).ConfigureAwait(false);
        }
        // Reached when the server closes the stream or cancellation is requested; state is reset
        // before the loop decides whether to reconnect.
        _connected = false;
        _authenticated = false;
        _writer = null;
        pipe.Dispose();
        if (ReferenceEquals(_pipe, pipe)) _pipe = null;
    }
    private async Task HandleMessageAsync(JsonElement message, CancellationToken cancellationToken)
    {
        // Every incoming message must carry the exact protocol version, and missing fields make
        // GetProperty throw; either case ends the connection.
        if (message.GetProperty("protocolVersion").GetString() != ProtocolVersion) throw new InvalidDataException("协议版本不匹配");
        var type = message.GetProperty("type").GetString() ?? "";
        var payload = message.GetProperty("payload");
        switch (type)
        {
            case "client.challenge":
                var nonce = payload.GetProperty("nonce").GetString() ?? "";
                // Captured metadata has an empty instance id; the per-process id is filled in only
                // for the authenticate message.
                var metadata = _instance with { CadInstanceId = _instanceId };
                // The proof binds the server's nonce to this process's instance id, so a reply
                // cannot be reused for another challenge or instance.
                await SendEnvelopeAsync("plugin.authenticate", new
                {
                    nonce,
                    metadata = new
                    {
                        cadInstanceId = metadata.CadInstanceId,
                        drawingFingerprint = metadata.DrawingFingerprint,
                        drawingName = metadata.DrawingName,
                        drawingPath = metadata.DrawingPath,
                        productVersion = metadata.ProductVersion,
                        pluginVersion = PluginVersion,
                        processId = Environment.ProcessId,
                        applicationInstance = "main",
                        capabilities = Capabilities
                    },
                    proof = ComputeProof(nonce, _instanceId)
                }, cancellationToken).ConfigureAwait(false);
                break;
            case "client.authenticated":
                _authenticated = true;
                break;
            case "client.authentication_failed":
                // Throwing tears down the connection, and the loop retries with backoff.
                throw new UnauthorizedAccessException("本机 Relay 认证失败");
            case "client.command":
                // A command arriving before client.authenticated ends the connection instead of
                // being queued.
                if (!_authenticated) throw new UnauthorizedAccessException("本机 Relay 尚未完成认证");
                var commandId = payload.GetProperty("commandId").GetString() ?? "";
                var toolName = payload.GetProperty("toolName").GetString() ?? "";
                // RoundtripKind keeps the offset or UTC marker of the sent timestamp, so the
                // comparison with UtcNow in DrainCommandQueue uses the intended instant.
                var deadline = DateTimeOffset.Parse(payload.GetProperty("deadline").GetString() ?? "",
                    null, System.Globalization.DateTimeStyles.RoundtripKind);
                // Cloned because the parsed document is disposed once this handler returns, while
                // the arguments live on in the queue; absent arguments become an empty object.
                var arguments = payload.TryGetProperty("arguments", out var argumentsValue)
                    ? argumentsValue.Clone()
                    : JsonDocument.Parse("{}").RootElement.Clone();
                // Acknowledged before queuing; execution happens later on AutoCAD's idle thread.
                await SendEnvelopeAsync("plugin.command_ack", new { commandId, accepted = true }, cancellationToken).ConfigureAwait(false);
                _commands.Enqueue(new QueuedCommand(commandId, toolName, arguments, deadline));
                break;
            case "client.cancel":
                // Only records the id; the matching command is skipped and reported as cancelled
                // when DrainCommandQueue reaches it.
                if (payload.TryGetProperty("commandId", out var commandIdValue)) _cancelled[commandIdValue.GetString() ?? ""] = 1;
                break;
            case "heartbeat":
                await SendEnvelopeAsync("heartbeat", new { cadInstanceId = _instanceId }, cancellationToken).ConfigureAwait(false);
                break;
        }
    }
    private Task SendResultAsync(string commandId, ToolResult result) => SendEnvelopeAsync("plugin.command_result", new
    {
        commandId,
        status = result.Status,
        summary = result.Summary,
        data = result.Data,
        warnings = result.Warnings,
        undoAvailable = result.UndoAvailable,
        errorCode = result.ErrorCode,
        errorMessage = result.ErrorMessage
    }, _stop.Token);
    private async Task SendEnvelopeAsync(string type, object payload, CancellationToken cancellationToken)
    {
        // Snapshotted so a concurrent reset to null cannot affect this write; with no open
        // connection the envelope is dropped without error.
        var writer = _writer;
        if (writer is null) return;
        var envelope = new
        {
            protocolVersion = ProtocolVersion,
            type,
            messageId = Guid.NewGuid().ToString(),
            timestamp = DateTimeOffset.UtcNow.ToString("O"),
            payload
        };
        var line = JsonSerializer.Serialize(envelope, JsonOptions.Default);
        // Waiting with the stop token lets Dispose abandon a pending write instead of blocking on
        // the lock.
        await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { await writer.WriteLineAsync(line.AsMemory(), cancellationToken).ConfigureAwait(false); }
        finally { _writeLock.Release(); }
    }
    /// <summary>
    /// A saved drawing is keyed by its lowercased full path, an unsaved one by "unsaved:", its name
    /// and the process id; the reported fingerprint is the first 32 hex characters, 16 bytes, of
    /// that key's SHA-256.
    /// </summary>
    private static InstanceMetadata CaptureInstance()
    {
        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        var path = document?.Database.Filename ?? "";
        var name = document?.Name is { Length: > 0 } n ? n : "未命名图纸";
        var fingerprint = string.IsNullOrWhiteSpace(path)
            ? $"unsaved:{name}:{Environment.ProcessId}"
            : Path.GetFullPath(path).ToLowerInvariant();
        var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint))).ToLowerInvariant()[..32];
        // Falls back to "AutoCAD" when the ACADVER value converts to null.
        var version = Convert.ToString(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("ACADVER")) ?? "AutoCAD";
        return new InstanceMetadata("", id, Path.GetFileName(name), path, version);
    }
    private static void VerifyServerOwner(NamedPipeClientStream pipe)
    {
        using var identity = WindowsIdentity.GetCurrent();
        // Compares the pipe's owner SID with the current user's SID; a missing user SID also fails
        // the check.
        var owner = pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier));
        if (identity.User is null || !identity.User.Equals(owner))
            throw new UnauthorizedAccessException("本机 Relay 管道所有者不匹配");
    }
    private static string PipeName()
    {
        // Uses the first 16 hex characters of the SHA-256 of the user name, keeping the pipe name
        // fixed per user.
        var userHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.UserName))).ToLowerInvariant()[..16];
        return "codex-relay-for-autocad-" + userHash;
    }
    private static byte[] ReadSecret()
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CodexRelayForAutoCAD");
        // Read on every challenge; a missing or unreadable file throws and ends that connection
        // attempt.
        return File.ReadAllBytes(Path.Combine(directory, "local-ipc-secret"));
    }
    private static string ComputeProof(string nonce, string instanceId)
    {
        using var hmac = new HMACSHA256(ReadSecret());
        // The HMAC input is the protocol version, nonce and instance id joined by newlines, and
        // the result is lowercase hex.
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes($"{ProtocolVersion}\n{nonce}\n{instanceId}"))).ToLowerInvariant();
    }
    public void Dispose()
    {
        // Cancelling first and then closing the pipe unblocks a pending read or connect so the
        // loop can exit.
        _stop.Cancel();
        try { _pipe?.Dispose(); } catch { }
        // Waits at most one second for the loop before disposing the semaphore and token source it
        // uses.
        try { _connectionLoop?.Wait(1000); } catch { }
        _writeLock.Dispose();
        _stop.Dispose();
    }
    private sealed record QueuedCommand(string CommandId, string ToolName, JsonElement Arguments, DateTimeOffset Deadline);
    private sealed record InstanceMetadata(string CadInstanceId,
        string DrawingFingerprint,
        string DrawingName,
        string DrawingPath,
        string ProductVersion)
    {
        /// <summary>
        /// Reported until Start captures the active drawing.
        /// </summary>
        public static InstanceMetadata Empty { get; } = new("", "unknown", "无活动图纸", "", "AutoCAD");
    }
}

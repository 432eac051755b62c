// Stand-in for the desktop relay app: serves the add-in's per-user pipe one connection at a time,
// challenges and checks the add-in's proof, and sends the envelopes it is given.
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace RelayDesktop;

public sealed class RelayServer(byte[] secret, Action<string> received)
{
    private const string ProtocolVersion = "codex-relay-autocad-local/1";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly object _writeLock = new();
    private StreamWriter? _writer;

    public static string PipeName() => "codex-relay-for-autocad-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.UserName))).ToLowerInvariant()[..16];

    /// <summary>
    /// Reads the secret that the add-in keys its proof with, creating it on first use.
    /// </summary>
    public static byte[] LoadSecret()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "CodexRelayForAutoCAD", "local-ipc-secret");
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(32));
        }
        return File.ReadAllBytes(path);
    }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            await using var pipe = new NamedPipeServerStream(PipeName(), PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            await pipe.WaitForConnectionAsync(cancellationToken);
            // A dropped connection only ends this one; the next is taken.
            try { await ServeAsync(pipe, cancellationToken); }
            catch (IOException) { }
            finally { _writer = null; }
        }
    }

    private async Task ServeAsync(Stream pipe, CancellationToken cancellationToken)
    {
        using var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 64 * 1024, leaveOpen: true);
        _writer = new StreamWriter(pipe, new UTF8Encoding(false), 64 * 1024, leaveOpen: true) { AutoFlush = true, NewLine = "\n" };
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        Send("client.challenge", new { nonce });
        while (await reader.ReadLineAsync(cancellationToken) is { } line)
        {
            var message = JsonNode.Parse(line)!;
            // The answer goes out before the line is reported, so what is sent after seeing it
            // follows the answer.
            if ((string?)message["type"] == "plugin.authenticate")
                Send(Verify(message["payload"]!, nonce) ? "client.authenticated" : "client.authentication_failed", new { });
            received(line);
        }
    }

    private bool Verify(JsonNode payload, string nonce)
    {
        var instanceId = (string?)payload["metadata"]!["cadInstanceId"];
        var expected = Convert.ToHexString(HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes($"{ProtocolVersion}\n{nonce}\n{instanceId}"))).ToLowerInvariant();
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes((string?)payload["proof"] ?? ""), Encoding.UTF8.GetBytes(expected));
    }

    /// <summary>
    /// Sends a typed line "TYPE JSON" as one envelope; a client.command gets a commandId and a
    /// deadline 60 s ahead when it names none.
    /// </summary>
    public void Send(string line)
    {
        var parts = line.Trim().Split(' ', 2);
        var payload = JsonNode.Parse(parts.Length > 1 ? parts[1] : "{}")!.AsObject();
        if (parts[0] == "client.command")
        {
            payload["commandId"] ??= Guid.NewGuid().ToString();
            payload["deadline"] ??= DateTimeOffset.UtcNow.AddSeconds(60).ToString("O");
        }
        Send(parts[0], payload);
    }

    private void Send(string type, object payload)
    {
        var envelope = JsonSerializer.Serialize(new
        {
            protocolVersion = ProtocolVersion,
            type,
            messageId = Guid.NewGuid().ToString(),
            timestamp = DateTimeOffset.UtcNow.ToString("O"),
            payload
        }, JsonOptions);
        lock (_writeLock) (_writer ?? throw new InvalidOperationException("插件尚未连接")).WriteLine(envelope);
    }
}

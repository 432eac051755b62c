using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using RelayDesktop;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CodexRelayAutoCAD.Tests;

/// <summary>
/// Plugin, started as AutoCAD starts it, against the relay stand-in; the test raises Idle.
/// </summary>
public sealed class RelayTests : IDisposable
{
    /// <summary>
    /// Bounds each single take in Next, and the whole polling loop in Result.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Shared by Next and Result. Messages that either one takes while looking for another type are
    /// gone for good.
    /// </summary>
    private readonly BlockingCollection<JsonElement> _received = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly Plugin _plugin = new();
    private RelayServer? _server;
    private Task? _serving;

    /// <summary>
    /// xUnit builds a new instance for each test, so each test adds one more drawing to the static
    /// document manager and starts its own Plugin.
    /// </summary>
    public RelayTests()
    {
        // The secret file goes to a folder of the tests' own, not the user's.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "codex-relay-tests")).FullName);
        Application.DocumentManager.Add("Relay.dwg");
        _plugin.Initialize();
    }

    /// <summary>
    /// Starts the relay and returns the payload of the add-in's first plugin.authenticate.
    /// </summary>
    private JsonElement Connect(byte[]? secret = null)
    {
        // Clone keeps each element usable apart from its parsed document. With no secret given,
        // the relay reads the same per-user secret file as the real desktop app.
        _server = new RelayServer(secret ?? RelayServer.LoadSecret(), line => _received.Add(JsonDocument.Parse(line).RootElement.Clone()));
        _serving = _server.RunAsync(_stop.Token);
        return Next("plugin.authenticate");
    }

    private void Send(string line) => _server!.Send(line);

    private JsonElement Next(string type)
    {
        // Takes messages until one of the wanted type arrives, waiting up to 15 s for each.
        while (_received.TryTake(out var message, Wait))
            if (message.GetProperty("type").GetString() == type) return message.GetProperty("payload");
        throw new TimeoutException("没有收到 " + type);
    }

    private JsonElement Result()
    {
        // Idle is raised until the result comes, as AutoCAD raises it while it waits.
        for (var end = DateTime.UtcNow + Wait; DateTime.UtcNow < end;)
        {
            Application.RaiseIdle();
            if (_received.TryTake(out var message, 50) && message.GetProperty("type").GetString() == "plugin.command_result") return message.GetProperty("payload");
        }
        throw new TimeoutException("没有收到命令结果");
    }

    /// <summary>
    /// Swaps Console.Out to capture what Plugin.Status prints. The finally block puts the console
    /// back even if Status throws.
    /// </summary>
    private static string Status()
    {
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try { Plugin.Status(); }
        finally { Console.SetOut(console); }
        return output.ToString();
    }

    public void Dispose()
    {
        // The add-in is terminated before the relay stops. Cancelling ends RunAsync's wait for a
        // connection, and the AggregateException wrapping that cancellation is swallowed.
        _plugin.Terminate();
        _stop.Cancel();
        try { _serving?.Wait(); } catch (AggregateException) { }
    }

    [Fact]
    public void CommandIsAckedThenRunOnIdle()
    {
        Connect();
        // Naming the commandId lets the ack and the result be matched to this command.
        Send("""client.command {"commandId":"c1","toolName":"autocad_create_entities","arguments":{"dryRun":false,"entities":[{"type":"LINE","start":[0,0],"end":[1,1]}]}}""");
        Assert.Equal("c1", Next("plugin.command_ack").GetProperty("commandId").GetString());
        var result = Result();
        Assert.Equal(("c1", "succeeded"), (result.GetProperty("commandId").GetString(), result.GetProperty("status").GetString()));

        var database = Application.DocumentManager.MdiActiveDocument!.Database;
        using var transaction = database.TransactionManager.StartTransaction();
        // Exactly one live entity must sit in model space, and it must be the line.
        var id = Assert.Single((BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForRead));
        Assert.IsType<Line>(transaction.GetObject(id, OpenMode.ForRead));
    }

    [Fact]
    public void WrongSecretIsRefusedAndLaterCommandsNeverRun()
    {
        // A fresh random key differs from the secret in the file, so Verify fails and the relay
        // answers client.authentication_failed.
        Connect(RandomNumberGenerator.GetBytes(32));
        Send("""client.command {"toolName":"autocad_undo"}""");
        // About one second of Idle passes, 50 ms apart. DoesNotContain then enumerates the queue
        // without taking from it.
        for (var i = 0; i < 20; i++, Thread.Sleep(50)) Application.RaiseIdle();
        Assert.DoesNotContain(_received, message => message.GetProperty("type").GetString()!.StartsWith("plugin.command"));
        Assert.DoesNotContain("已连接并认证", Status());
    }

    [Fact]
    public void CancelBeforeTheIdlePassGivesCancelled()
    {
        Connect();
        Send("""client.command {"commandId":"c2","toolName":"autocad_undo"}""");
        Send("""client.cancel {"commandId":"c2"}""");
        // The heartbeat's answer shows that the cancel before it has been read.
        Send("heartbeat {}");
        Next("heartbeat");
        // The cancel was read before any Idle pass, so the command must end as cancelled without
        // running.
        Assert.Equal("cancelled", Result().GetProperty("status").GetString());
    }

    [Fact]
    public void PastDeadlineGivesTimedOut()
    {
        Connect();
        // A deadline already past when the command arrives.
        Send("""client.command {"toolName":"autocad_undo","deadline":"2020-01-01T00:00:00Z"}""");
        Assert.Equal("timed_out", Result().GetProperty("status").GetString());
    }

    [Fact]
    public void HeartbeatIsAnsweredWithTheInstanceId()
    {
        // The instance id from the first authentication must come back in the heartbeat answer.
        var instanceId = Connect().GetProperty("metadata").GetProperty("cadInstanceId").GetString();
        Send("heartbeat {}");
        Assert.Equal(instanceId, Next("heartbeat").GetProperty("cadInstanceId").GetString());
    }

    [Fact]
    public void SwitchingDrawingsReconnectsNamingTheNewOne()
    {
        Assert.Equal("Relay.dwg", Connect().GetProperty("metadata").GetProperty("drawingName").GetString());
        // Adding a drawing makes it active and raises DocumentActivated. Next skips anything sent
        // before the new authentication.
        Application.DocumentManager.Add("Second.dwg");
        Assert.Equal("Second.dwg", Next("plugin.authenticate").GetProperty("metadata").GetProperty("drawingName").GetString());
    }

    [Fact]
    public void StatusGoesFromWaitingToAuthenticated()
    {
        Assert.Contains("等待桌面客户端", Status());
        Connect();
        // The relay answers the authentication before reporting it, so once the heartbeat answer
        // arrives the authenticated reply has already gone out.
        Send("heartbeat {}");
        Next("heartbeat");
        Assert.Contains("已连接并认证", Status());
    }
}

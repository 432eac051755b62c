/*
 * Hooks the relay client into the AutoCAD extension lifecycle. Initialize creates the client,
 * subscribes to document activation and application idle events, then starts it; Terminate
 * unsubscribes and disposes it. Queued tool commands run only from the Idle handler, so they
 * execute on AutoCAD's event thread, while switching drawings refreshes the instance metadata the
 * client reports.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

namespace CodexRelayAutoCAD;

public sealed class Plugin : IExtensionApplication
{
    /// <summary>
    /// Static because the command method and the event handlers are static; it is null before
    /// Initialize and after Terminate, which the null-conditional calls tolerate.
    /// </summary>
    private static RelayClient? _client;
    public void Initialize()
    {
        _client = new RelayClient();
        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated += OnDocumentActivated;
        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
        _client.Start();
        WriteMessage("\nCodex Relay for AutoCAD 已启动。\n");
    }
    public void Terminate()
    {
        // Unsubscribing before disposal keeps idle or activation events from reaching a disposed
        // client.
        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated -= OnDocumentActivated;
        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle;
        _client?.Dispose();
        _client = null;
    }
    private static void OnIdle(object? sender, EventArgs e) => _client?.DrainCommandQueue();
    private static void OnDocumentActivated(object? sender, DocumentCollectionEventArgs e) => _client?.RefreshInstance();

    [CommandMethod("CODEXRELAYSTATUS")]
    public static void Status() => WriteMessage(_client?.StatusText ?? "\nCodex Relay 尚未启动。\n");
    private static void WriteMessage(string message)
    {
        // With no active document there is no editor, and the message is silently dropped.
        var editor = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
        editor?.WriteMessage(message);
    }
}

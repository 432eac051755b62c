/*
 * Carries a tool call's outcome, whose fields the relay client copies into each command result
 * payload; factory methods fix the status string and error code for each kind of outcome.
 */
namespace CodexRelayAutoCAD;

internal sealed record ToolResult(
    string Status,
    string Summary,
    object Data,
    string[] Warnings,
    bool UndoAvailable,
    string? ErrorCode = null,
    string? ErrorMessage = null)
{
    /// <summary>
    /// Undo is reported as available only when the caller states the document changed.
    /// </summary>
    public static ToolResult Success(string summary, object data, bool changedDocument = false, params string[] warnings)
        => new("succeeded", summary, data, warnings, changedDocument);
    /// <summary>
    /// Non-success outcomes carry empty data, no warnings and no undo, and repeat the message as
    /// summary and error message.
    /// </summary>
    public static ToolResult Failed(string message, string code)
        => new("failed", message, new { }, [], false, code, message);
    public static ToolResult Cancelled(string message)
        => new("cancelled", message, new { }, [], false, "AUTOCAD_COMMAND_CANCELLED", message);
    public static ToolResult TimedOut(string message)
        => new("timed_out", message, new { }, [], false, "AUTOCAD_COMMAND_TIMEOUT", message);
}

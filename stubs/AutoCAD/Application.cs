// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.ApplicationServices.Core): the application
// object that holds the open drawings, the idle event and system variables.
using System;

namespace Autodesk.AutoCAD.ApplicationServices.Core;

public static class Application
{
    public static DocumentCollection DocumentManager { get; } = new();
    public static event EventHandler? Idle;
    /// <summary>
    /// The host calls this whenever it waits for input, as AutoCAD raises Idle.
    /// </summary>
    public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
    public static object GetSystemVariable(string name) => name.ToUpperInvariant() switch
    {
        "ACADVER" => "25.0s (stand-in)",
        "DBMOD" => DocumentManager.MdiActiveDocument?.Database.Modified == true ? 1 : 0,
        _ => throw new ArgumentException("未知系统变量：" + name)
    };
}

// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Runtime): the add-in entry point, command
// registration and entity class names.
using System;

namespace Autodesk.AutoCAD.Runtime;

public interface IExtensionApplication
{
    void Initialize();
    void Terminate();
}

[AttributeUsage(AttributeTargets.Method)]
public sealed class CommandMethodAttribute(string globalName) : Attribute
{
    public string GlobalName { get; } = globalName;
}

public sealed class RXClass
{
    internal RXClass(string dxfName) => DxfName = dxfName;
    public string DxfName { get; }
}

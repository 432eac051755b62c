// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Colors): colours by index, 256 being "by
// layer".
namespace Autodesk.AutoCAD.Colors;

public enum ColorMethod { ByLayer, ByAci }

public sealed class Color
{
    private Color(short index) => ColorIndex = index;
    public short ColorIndex { get; }
    public static Color FromColorIndex(ColorMethod method, short index) => new(method == ColorMethod.ByLayer ? (short)256 : index);
}

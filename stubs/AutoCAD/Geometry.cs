// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Geometry): points, vectors and the affine
// transforms that move, rotate and scale entities.
using System;

namespace Autodesk.AutoCAD.Geometry;

public readonly struct Point2d(double x, double y)
{
    public double X { get; } = x;
    public double Y { get; } = y;
}

public readonly struct Point3d(double x, double y, double z)
{
    public static Point3d Origin => new(0, 0, 0);
    public double X { get; } = x;
    public double Y { get; } = y;
    public double Z { get; } = z;
    public Vector3d GetAsVector() => new(X, Y, Z);
    public Point3d TransformBy(Matrix3d transform) => transform.Apply(this);
    internal double DistanceTo(Point3d other) => Math.Sqrt(Math.Pow(X - other.X, 2) + Math.Pow(Y - other.Y, 2) + Math.Pow(Z - other.Z, 2));
}

public readonly struct Vector3d(double x, double y, double z)
{
    public static Vector3d ZAxis => new(0, 0, 1);
    public double X { get; } = x;
    public double Y { get; } = y;
    public double Z { get; } = z;
}

/// <summary>
/// An affine transform: three rows of a 3×3 linear part, each followed by its translation.
/// </summary>
public readonly struct Matrix3d
{
    private readonly double[] _m;
    private Matrix3d(double[] m) => _m = m;
    public static Matrix3d Displacement(Vector3d v) => new([1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z]);
    public static Matrix3d Scaling(double f, Point3d c) => new([f, 0, 0, c.X * (1 - f), 0, f, 0, c.Y * (1 - f), 0, 0, f, c.Z * (1 - f)]);
    public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
    {
        // Rodrigues' rotation about the unit axis, then translated so that the centre stays put.
        var length = Math.Sqrt(axis.X * axis.X + axis.Y * axis.Y + axis.Z * axis.Z);
        var (x, y, z) = (axis.X / length, axis.Y / length, axis.Z / length);
        var (c, s) = (Math.Cos(angle), Math.Sin(angle));
        var t = 1 - c;
        var rotation = new Matrix3d([
            t * x * x + c, t * x * y - s * z, t * x * z + s * y, 0,
            t * x * y + s * z, t * y * y + c, t * y * z - s * x, 0,
            t * x * z - s * y, t * y * z + s * x, t * z * z + c, 0]);
        var moved = rotation.Apply(center);
        return new([.. rotation._m[..3], center.X - moved.X, .. rotation._m[4..7], center.Y - moved.Y, .. rotation._m[8..11], center.Z - moved.Z]);
    }
    internal Point3d Apply(Point3d p) => new(
        _m[0] * p.X + _m[1] * p.Y + _m[2] * p.Z + _m[3],
        _m[4] * p.X + _m[5] * p.Y + _m[6] * p.Z + _m[7],
        _m[8] * p.X + _m[9] * p.Y + _m[10] * p.Z + _m[11]);
    // Where the X axis goes gives the uniform scale and the turn in the XY plane.
    private Point3d XAxis => new(_m[0], _m[4], _m[8]);
    internal double Scale => XAxis.DistanceTo(Point3d.Origin);
    internal double Angle => Math.Atan2(XAxis.Y, XAxis.X);
}

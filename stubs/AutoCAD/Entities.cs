// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices): the six entity types the
// add-in draws, with their geometry, extents and transforms.
using System;
using System.Collections.Immutable;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public abstract class Entity : DBObject
{
    public string Layer { get; set; } = "0";
    public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
    public abstract Extents3d GeometricExtents { get; }
    public RXClass GetRXClass() => new(DxfName);
    public abstract void TransformBy(Matrix3d transform);
    private protected abstract string DxfName { get; }
    private protected static double Normalize(double angle) => (angle % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
}

public sealed class Line(Point3d start, Point3d end) : Entity
{
    public Point3d StartPoint { get; private set; } = start;
    public Point3d EndPoint { get; private set; } = end;
    public double Length => StartPoint.DistanceTo(EndPoint);
    public override Extents3d GeometricExtents => Extents3d.Of([StartPoint, EndPoint]);
    public override void TransformBy(Matrix3d transform) => (StartPoint, EndPoint) = (StartPoint.TransformBy(transform), EndPoint.TransformBy(transform));
    private protected override string DxfName => "LINE";
}

public sealed class Circle : Entity
{
    // Circles lie parallel to the XY plane here, so the normal is not kept.
    public Circle(Point3d center, Vector3d normal, double radius) => (Center, Radius) = (center, radius);
    public Point3d Center { get; private set; }
    public double Radius { get; private set; }
    public override Extents3d GeometricExtents => new(new(Center.X - Radius, Center.Y - Radius, Center.Z), new(Center.X + Radius, Center.Y + Radius, Center.Z));
    public override void TransformBy(Matrix3d transform) => (Center, Radius) = (Center.TransformBy(transform), Radius * transform.Scale);
    private protected override string DxfName => "CIRCLE";
}

/// <summary>
/// Runs counter-clockwise from StartAngle to EndAngle, both kept within [0, 2π).
/// </summary>
public sealed class Arc(Point3d center, double radius, double startAngle, double endAngle) : Entity
{
    public Point3d Center { get; private set; } = center;
    public double Radius { get; private set; } = radius;
    public double StartAngle { get; private set; } = Normalize(startAngle);
    public double EndAngle { get; private set; } = Normalize(endAngle);
    public override Extents3d GeometricExtents
    {
        get
        {
            // The ends, plus each quadrant point that the sweep passes.
            var sweep = Normalize(EndAngle - StartAngle);
            var angles = new[] { 0, 0.5, 1, 1.5 }.Select(k => k * Math.PI).Where(a => Normalize(a - StartAngle) <= sweep);
            return Extents3d.Of(angles.Append(StartAngle).Append(EndAngle).Select(a => new Point3d(Center.X + Radius * Math.Cos(a), Center.Y + Radius * Math.Sin(a), Center.Z)));
        }
    }
    public override void TransformBy(Matrix3d transform)
    {
        Center = Center.TransformBy(transform);
        Radius *= transform.Scale;
        StartAngle = Normalize(StartAngle + transform.Angle);
        EndAngle = Normalize(EndAngle + transform.Angle);
    }
    private protected override string DxfName => "ARC";
}

/// <summary>
/// A lightweight polyline of straight sides in the XY plane.
/// </summary>
public sealed class Polyline : Entity
{
    private ImmutableList<Point2d> _vertices = [];
    // The vertex count is only a capacity hint.
    public Polyline(int vertices) { }
    public bool Closed { get; set; }
    public int NumberOfVertices => _vertices.Count;
    // The closing side counts when the polyline is closed.
    public double Length => Enumerable.Range(0, Closed ? NumberOfVertices : Math.Max(0, NumberOfVertices - 1))
        .Sum(i => GetPoint3dAt(i).DistanceTo(GetPoint3dAt((i + 1) % NumberOfVertices)));
    public void AddVertexAt(int index, Point2d point, double bulge, double startWidth, double endWidth) => _vertices = _vertices.Insert(index, point);
    public Point3d GetPoint3dAt(int index) => new(_vertices[index].X, _vertices[index].Y, 0);
    public override Extents3d GeometricExtents => Extents3d.Of(Enumerable.Range(0, NumberOfVertices).Select(GetPoint3dAt));
    public override void TransformBy(Matrix3d transform) => _vertices = [.. _vertices.Select(v => new Point3d(v.X, v.Y, 0).TransformBy(transform)).Select(p => new Point2d(p.X, p.Y))];
    private protected override string DxfName => "LWPOLYLINE";
}

public sealed class DBText : Entity
{
    public Point3d Position { get; set; }
    public string TextString { get; set; } = "";
    public double Height { get; set; }
    public double Rotation { get; set; }
    // A plain box from the insertion point: one height tall and one height a character wide.
    public override Extents3d GeometricExtents => new(Position, new(Position.X + Height * TextString.Length, Position.Y + Height, Position.Z));
    public override void TransformBy(Matrix3d transform)
    {
        Position = Position.TransformBy(transform);
        Height *= transform.Scale;
        Rotation = Normalize(Rotation + transform.Angle);
    }
    private protected override string DxfName => "TEXT";
}

public sealed class MText : Entity
{
    public Point3d Location { get; set; }
    public string Contents { get; set; } = "";
    public double TextHeight { get; set; }
    public double Width { get; set; }
    // A plain box hanging from the top-left insertion point: the column width by one text height.
    public override Extents3d GeometricExtents => new(new(Location.X, Location.Y - TextHeight, Location.Z), new(Location.X + Width, Location.Y, Location.Z));
    public override void TransformBy(Matrix3d transform)
    {
        Location = Location.TransformBy(transform);
        TextHeight *= transform.Scale;
        Width *= transform.Scale;
    }
    private protected override string DxfName => "MTEXT";
}

// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices): one drawing's objects in
// memory, reached by handle through transactions that commit or abort.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

public sealed class Database
{
    private readonly Dictionary<long, DBObject> _objects = [];
    private long _nextHandle = 1;
    public Database()
    {
        TransactionManager = new TransactionManager(this);
        var layers = new LayerTable();
        LayerTableId = Register(layers);
        Clayer = layers.Add(new LayerTableRecord { Name = "0" });
        ModelSpaceId = Register(new BlockTableRecord());
    }
    public string Filename { get; } = "";
    public ObjectId LayerTableId { get; }
    public ObjectId Clayer { get; }
    /// <summary>
    /// Fixed at millimetres, unlike AutoCAD, where this reads the drawing's INSUNITS setting.
    /// </summary>
    public UnitsValue Insunits => UnitsValue.Millimeters;
    /// <summary>
    /// Always true, unlike AutoCAD, where it follows the TILEMODE system variable.
    /// </summary>
    public bool TileMode => true;
    public Point3d Extmin => Extents().MinPoint;
    public Point3d Extmax => Extents().MaxPoint;
    public TransactionManager TransactionManager { get; }
    internal ObjectId ModelSpaceId { get; }
    internal bool Modified { get; set; }
    public ObjectId GetObjectId(bool createIfNotFound, Handle handle, int identifier)
        => _objects.ContainsKey(handle.Value) ? new ObjectId(handle) : ObjectId.Null;
    internal ObjectId Register(DBObject value)
    {
        value.Database = this;
        value.Handle = new Handle(_nextHandle++);
        _objects[value.Handle.Value] = value;
        return new ObjectId(value.Handle);
    }
    internal DBObject? Find(ObjectId id) => _objects.GetValueOrDefault(id.Handle.Value);
    internal void Restore(DBObject value) => _objects[value.Handle.Value] = value;
    internal void Remove(DBObject value) => _objects.Remove(value.Handle.Value);
    private Extents3d Extents()
    {
        var corners = ((BlockTableRecord)Find(ModelSpaceId)!).Select(id => ((Entity)Find(id)!).GeometricExtents).SelectMany(box => new[] { box.MinPoint, box.MaxPoint }).ToList();
        return corners.Count == 0 ? new(Point3d.Origin, Point3d.Origin) : Extents3d.Of(corners);
    }
}

public sealed class TransactionManager
{
    private readonly Database _database;
    internal TransactionManager(Database database) => _database = database;
    public Transaction StartTransaction() => new(_database);
    // Both kinds behave alike here.
    public Transaction StartOpenCloseTransaction() => new(_database);
}

/// <summary>
/// Disposing without Commit aborts: objects added in it leave the drawing and objects opened for
/// write get their earlier state back.
/// </summary>
public sealed class Transaction : IDisposable
{
    private readonly Database _database;
    private readonly Dictionary<long, DBObject> _before = [];
    private readonly List<DBObject> _added = [];
    private bool _committed;
    internal Transaction(Database database) => _database = database;
    public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);
    public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
    {
        var value = _database.Find(id) ?? throw new InvalidOperationException("对象不存在：" + id.Handle);
        // An erased object opened without openErased gives null in this stub, unlike AutoCAD,
        // which throws.
        if (value.IsErased && !openErased) return null!;
        if (mode == OpenMode.ForWrite) _before.TryAdd(id.Handle.Value, value.Copy());
        return value;
    }
    public void AddNewlyCreatedDBObject(DBObject value, bool add)
    {
        if (add) _added.Add(value);
    }
    public void Commit()
    {
        _committed = true;
        if (_before.Count + _added.Count > 0) _database.Modified = true;
    }
    public void Dispose()
    {
        if (_committed) return;
        foreach (var value in _before.Values) _database.Restore(value);
        foreach (var value in _added) _database.Remove(value);
    }
}

public enum OpenMode { ForRead, ForWrite }

public enum UnitsValue { Undefined = 0, Inches = 1, Millimeters = 4 }

public readonly struct Handle(long value)
{
    internal long Value { get; } = value;
    public override string ToString() => Value.ToString("X");
}

public readonly struct ObjectId
{
    internal ObjectId(Handle handle) => Handle = handle;
    public static ObjectId Null => default;
    public Handle Handle { get; }
    public bool IsNull => Handle.Value == 0;
}

public abstract class DBObject : IDisposable
{
    public Handle Handle { get; internal set; }
    internal Database? Database { get; set; }
    internal bool IsErased { get; private set; }
    /// <summary>
    /// Works whether or not the object was opened for write, unlike AutoCAD, which throws when
    /// erasing an object open only for read.
    /// </summary>
    public void Erase() => IsErased = true;
    // A shallow copy holds the earlier state, since members are replaced, never changed in place.
    internal DBObject Copy() => (DBObject)MemberwiseClone();
    // Nothing unmanaged stands behind an object here.
    public void Dispose() { }
}

public sealed class LayerTable : DBObject, IEnumerable<ObjectId>
{
    private readonly List<ObjectId> _ids = [];
    /// <summary>
    /// The host's way to add a layer.
    /// </summary>
    public ObjectId Add(LayerTableRecord record)
    {
        if (Has(record.Name)) throw new ArgumentException("图层已存在：" + record.Name);
        var id = Database!.Register(record);
        _ids.Add(id);
        return id;
    }
    public bool Has(string name) => _ids.Any(id => string.Equals(((LayerTableRecord)Database!.Find(id)!).Name, name, StringComparison.OrdinalIgnoreCase));
    public IEnumerator<ObjectId> GetEnumerator() => _ids.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class LayerTableRecord : DBObject
{
    public string Name { get; set; } = "";
    /// <summary>
    /// These flags and the colour are always false and index 7 here, with no setters, unlike
    /// AutoCAD's layer records, where they can be set.
    /// </summary>
    public bool IsOff { get; }
    public bool IsFrozen { get; }
    public bool IsLocked { get; }
    public Color Color { get; } = Color.FromColorIndex(ColorMethod.ByAci, 7);
}

public sealed class BlockTableRecord : DBObject, IEnumerable<ObjectId>
{
    private readonly List<ObjectId> _ids = [];
    public ObjectId AppendEntity(Entity entity)
    {
        var id = Database!.Register(entity);
        _ids.Add(id);
        return id;
    }
    // Erased entities, and those an aborted transaction took out, are skipped.
    public IEnumerator<ObjectId> GetEnumerator() => _ids.Where(id => Database!.Find(id) is { IsErased: false }).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public static class SymbolUtilityServices
{
    public static ObjectId GetBlockModelSpaceId(Database database) => database.ModelSpaceId;
}

public sealed class ViewTableRecord : IDisposable
{
    public Point2d CenterPoint { get; set; }
    public Point3d Target { get; }
    public Vector3d ViewDirection { get; } = Vector3d.ZAxis;
    public double Width { get; set; }
    public double Height { get; set; }
    public double ViewTwist { get; }
    public bool PerspectiveEnabled { get; }
    public string Name { get; } = "";
    internal ViewTableRecord Copy() => (ViewTableRecord)MemberwiseClone();
    public void Dispose() { }
}

public readonly struct Extents3d(Point3d min, Point3d max)
{
    public Point3d MinPoint { get; } = min;
    public Point3d MaxPoint { get; } = max;
    internal static Extents3d Of(IEnumerable<Point3d> points)
    {
        var list = points.ToList();
        return new(new(list.Min(p => p.X), list.Min(p => p.Y), list.Min(p => p.Z)), new(list.Max(p => p.X), list.Max(p => p.Y), list.Max(p => p.Z)));
    }
}

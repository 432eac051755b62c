/*
 * Dispatches named tool calls with JSON arguments to handlers that read or change the active
 * AutoCAD drawing, and wraps each outcome in a ToolResult. Read handlers use an open-close
 * transaction and turn entities into anonymous objects through DescribeEntity. Write handlers
 * default to a dry run that only echoes the request; when dryRun is explicitly false they lock the
 * document, apply every change in one transaction and commit once, so a throw part-way through a
 * batch disposes the transaction uncommitted and keeps none of that batch. The JSON helpers at the
 * bottom validate arguments by throwing InvalidOperationException with a message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace CodexRelayAutoCAD;

internal static class ToolExecutor
{
    /// <summary>
    /// Only unknown tool names become a Failed result here; handlers report bad input or a missing
    /// document by throwing, so those exceptions propagate out of Execute.
    /// </summary>
    public static ToolResult Execute(string toolName, JsonElement arguments)
    {
        return toolName switch
        {
            "autocad_get_document_state" => GetDocumentState(),
            "autocad_get_current_view" => GetCurrentView(),
            "autocad_get_selection" => GetSelection(),
            "autocad_query_entities" => QueryEntities(arguments),
            "autocad_create_entities" => CreateEntities(arguments),
            "autocad_update_entities" => UpdateEntities(arguments),
            "autocad_delete_entities" => DeleteEntities(arguments),
            "autocad_undo" => Undo(),
            _ => ToolResult.Failed($"不支持的 AutoCAD 工具：{toolName}", "AUTOCAD_TOOL_UNAVAILABLE")
        };
    }

    /// <summary>
    /// Write handlers call this only after their dry-run return, so previews need no open drawing.
    /// </summary>
    private static Document RequireDocument() =>
        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument ?? throw new InvalidOperationException("AutoCAD 没有活动图纸");

    private static ToolResult GetDocumentState()
    {
        var document = RequireDocument();
        var database = document.Database;
        using var transaction = database.TransactionManager.StartOpenCloseTransaction();
        var layerTable = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        var layers = new List<object>();
        foreach (var id in layerTable)
        {
            var layer = (LayerTableRecord)transaction.GetObject(id, OpenMode.ForRead);
            layers.Add(new { name = layer.Name, isOff = layer.IsOff, isFrozen = layer.IsFrozen, isLocked = layer.IsLocked, colorIndex = layer.Color.ColorIndex });
        }

        return ToolResult.Success("已读取 AutoCAD 图纸状态", new
        {
            activeFileName = Path.GetFileName(document.Name),
            isSaved = !string.IsNullOrWhiteSpace(database.Filename),
            insunits = database.Insunits.ToString(),
            space = database.TileMode ? "model" : "paper",
            currentLayer = ((LayerTableRecord)transaction.GetObject(database.Clayer, OpenMode.ForRead)).Name,
            isModified = Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("DBMOD")) != 0,
            extents = SafeExtents(database),
            layers
        });
    }

    private static ToolResult GetCurrentView()
    {
        var document = RequireDocument();
        // The view record is disposed when the method returns, so its values are copied into the
        // result first.
        using var view = document.Editor.GetCurrentView();
        return ToolResult.Success("已读取当前 AutoCAD 视图", new
        {
            center = Point(new Point3d(view.CenterPoint.X, view.CenterPoint.Y, 0)),
            target = Point(view.Target),
            direction = Vector(view.ViewDirection),
            width = view.Width,
            height = view.Height,
            twistDegrees = Degrees(view.ViewTwist),
            isPerspective = view.PerspectiveEnabled,
            name = view.Name
        });
    }

    private static ToolResult GetSelection()
    {
        var document = RequireDocument();
        // SelectImplied reads the existing pickfirst selection; a non-OK status or an empty set is
        // reported as success with no entities.
        var selection = document.Editor.SelectImplied();
        if (selection.Status != PromptStatus.OK || selection.Value.Count == 0)
        {
            return ToolResult.Success("当前没有选择实体", new { entities = Array.Empty<object>() });
        }

        using var transaction = document.Database.TransactionManager.StartOpenCloseTransaction();
        // The "as Entity" cast plus the null filter drop any selected id that does not open as an
        // entity.
        var entities = selection.Value.GetObjectIds().Select(id => transaction.GetObject(id, OpenMode.ForRead, false) as Entity).Where(entity => entity is not null).Select(entity => DescribeEntity(entity!)).ToArray();
        return ToolResult.Success($"已读取 {entities.Length} 个选择实体", new { entities });
    }

    private static ToolResult QueryEntities(JsonElement arguments)
    {
        var document = RequireDocument();
        var database = document.Database;
        var handles = StringSet(arguments, "handles");
        var types = StringSet(arguments, "types");
        var layers = StringSet(arguments, "layers");
        // Missing or non-integer maxResults gives 200; other values are forced into 1..1000, e.g.
        // 5000 becomes 1000 and 0 becomes 1.
        var maximum = Math.Clamp(Int(arguments, "maxResults", 200), 1, 1000);
        var bounds = Bounds(arguments);
        using var transaction = database.TransactionManager.StartOpenCloseTransaction();
        var block = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForRead);
        var matches = new List<object>();
        // Only model space is scanned; entities in layouts or block definitions are never
        // returned.
        foreach (var id in block)
        {
            // The limit is checked before opening the next entity, so the scan stops as soon as
            // maximum matches are collected.
            if (matches.Count >= maximum) break;
            var entity = transaction.GetObject(id, OpenMode.ForRead, false) as Entity;
            if (entity is null) continue;
            // StringSet also upper-cases filter entries and compares case-insensitively, so "line"
            // matches the DXF name LINE.
            var type = entity.GetRXClass().DxfName.ToUpperInvariant();
            // Handles compare as hexadecimal strings; the case-insensitive set lets "2a" match
            // "2A".
            if (handles.Count > 0 && !handles.Contains(entity.Handle.ToString())) continue;
            if (types.Count > 0 && !types.Contains(type)) continue;
            if (layers.Count > 0 && !layers.Contains(entity.Layer)) continue;
            if (bounds is not null && !Intersects(entity, bounds.Value.min, bounds.Value.max)) continue;
            matches.Add(DescribeEntity(entity));
        }

        // hasMore only says the limit was reached, so it is also true when exactly maximum
        // entities matched.
        return ToolResult.Success($"查询到 {matches.Count} 个实体", new { entities = matches, hasMore = matches.Count >= maximum });
    }

    private static ToolResult CreateEntities(JsonElement arguments)
    {
        var entities = RequiredArray(arguments, "entities");
        // The 200-entity limit applies to dry runs as well.
        if (entities.GetArrayLength() > 200) throw new InvalidOperationException("一次最多创建 200 个实体");
        // Anything but a JSON false, including a missing field or the string "false", leaves this
        // a preview.
        var dryRun = Bool(arguments, "dryRun", true);
        // The preview only requires a type on each item; geometry, layer existence and color are
        // not checked until the real run.
        var summaries = entities.EnumerateArray().Select((item, index) => new
        {
            index,
            type = RequiredString(item, "type").ToUpperInvariant(),
            layer = String(item, "layer", "0")
        }).ToArray();
        if (dryRun) return ToolResult.Success($"预览创建 {summaries.Length} 个实体", new { dryRun = true, entities = summaries });

        var document = RequireDocument();
        var database = document.Database;
        var created = new List<object>();
        using (document.LockDocument())
        using (var transaction = database.TransactionManager.StartTransaction())
        {
            // Model space is opened for write so new entities can be appended.
            var block = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForWrite);
            var layerTable = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
            foreach (var definition in entities.EnumerateArray())
            {
                var entity = BuildEntity(definition);
                // An entity that never reaches the drawing is disposed here, not left to the
                // finalizer.
                try { ApplyCommonProperties(entity, definition, layerTable); }
                catch { entity.Dispose(); throw; }
                // Appending before AddNewlyCreatedDBObject hands the entity to the transaction;
                // from here a later failure is handled by the transaction not committing.
                var id = block.AppendEntity(entity);
                transaction.AddNewlyCreatedDBObject(entity, true);
                created.Add(new { handle = id.Handle.ToString(), type = entity.GetRXClass().DxfName, layer = entity.Layer });
            }

            transaction.Commit();
        }

        return ToolResult.Success($"已创建 {created.Count} 个实体", new { dryRun = false, entities = created }, changedDocument: true);
    }

    private static ToolResult UpdateEntities(JsonElement arguments)
    {
        // Handles are deduplicated case-insensitively and empty strings dropped; 1 to 500 must
        // remain.
        var handles = RequiredStrings(arguments, "handles", 500);
        var dryRun = Bool(arguments, "dryRun", true);
        var translation = OptionalPoint(arguments, "translation");
        var basePoint = OptionalPoint(arguments, "basePoint") ?? Point3d.Origin;
        var rotation = OptionalDouble(arguments, "rotationDegrees");
        var scale = OptionalDouble(arguments, "scale");
        // A missing or non-object changes value becomes an empty object, so only the transforms
        // apply.
        var changes = arguments.TryGetProperty("changes", out var changesValue) && changesValue.ValueKind == JsonValueKind.Object ? changesValue : JsonDocument.Parse("{}").RootElement;
        // The preview echoes the request without checking that the handles exist.
        if (dryRun) return ToolResult.Success($"预览修改 {handles.Length} 个实体", new { dryRun = true, handles, changes, translation = translation is null ? null : Point(translation.Value), rotation, scale });

        var document = RequireDocument();
        var database = document.Database;
        var updated = new List<object>();
        using (document.LockDocument())
        using (var transaction = database.TransactionManager.StartTransaction())
        {
            var layerTable = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
            // Per entity the order is layer, color, translation, rotation, scale; rotation and
            // scale use basePoint after the move, e.g. translation (10,0) then 90° about the
            // origin takes (1,0) to (11,0) and then to (0,11).
            foreach (var handle in handles)
            {
                var entity = ResolveEntity(database, transaction, handle, OpenMode.ForWrite);
                if (changes.TryGetProperty("layer", out var layerValue))
                {
                    var layer = layerValue.GetString() ?? "";
                    // A missing layer aborts the whole batch, since the throw skips Commit.
                    if (!layerTable.Has(layer)) throw new InvalidOperationException("图层不存在：" + layer);
                    entity.Layer = layer;
                }

                // The checked cast throws OverflowException for values outside the short range,
                // such as 40000.
                if (changes.TryGetProperty("colorIndex", out var colorValue)) entity.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, checked((short)colorValue.GetInt32()));
                if (translation is not null) entity.TransformBy(Matrix3d.Displacement(translation.Value.GetAsVector()));
                // Rotation is about the Z axis through basePoint, which defaults to the origin.
                if (rotation is not null) entity.TransformBy(Matrix3d.Rotation(Radians(rotation.Value), Vector3d.ZAxis, basePoint));
                if (scale is not null)
                {
                    // Checked inside the loop, so a non-positive scale throws on the first handle
                    // after its other edits, and those are dropped with the uncommitted
                    // transaction.
                    if (scale <= 0) throw new InvalidOperationException("缩放比例必须大于 0");
                    entity.TransformBy(Matrix3d.Scaling(scale.Value, basePoint));
                }

                updated.Add(DescribeEntity(entity));
            }

            transaction.Commit();
        }

        return ToolResult.Success($"已修改 {updated.Count} 个实体", new { dryRun = false, entities = updated }, changedDocument: true);
    }

    private static ToolResult DeleteEntities(JsonElement arguments)
    {
        var handles = RequiredStrings(arguments, "handles", 500);
        if (Bool(arguments, "dryRun", true)) return ToolResult.Success($"预览删除 {handles.Length} 个实体", new { dryRun = true, handles });
        var document = RequireDocument();
        var database = document.Database;
        using (document.LockDocument())
        using (var transaction = database.TransactionManager.StartTransaction())
        {
            // An unknown handle throws before Commit, so either every listed entity is erased or
            // none is.
            foreach (var handle in handles) ResolveEntity(database, transaction, handle, OpenMode.ForWrite).Erase();
            transaction.Commit();
        }

        return ToolResult.Success($"已删除 {handles.Length} 个实体", new { dryRun = false, handles }, changedDocument: true);
    }

    private static ToolResult Undo()
    {
        // The command is only queued; the trailing space acts as Enter, and the result reports
        // queuing, not that the undo ran.
        RequireDocument().SendStringToExecute("_.UNDO 1 ", true, false, false);
        return ToolResult.Success("已提交撤销命令", new { queued = true });
    }

    /// <summary>
    /// POLYLINE and LWPOLYLINE both produce a lightweight Polyline; arc angles missing from the
    /// input default to 0, and text defaults to height 2.5 and MTEXT width 100.
    /// </summary>
    private static Entity BuildEntity(JsonElement definition)
    {
        var type = RequiredString(definition, "type").ToUpperInvariant();
        return type switch
        {
            "LINE" => new Line(RequiredPoint(definition, "start"), RequiredPoint(definition, "end")),
            "CIRCLE" => new Circle(RequiredPoint(definition, "center"), Vector3d.ZAxis, Positive(definition, "radius")),
            "ARC" => new Arc(RequiredPoint(definition, "center"), Positive(definition, "radius"), Radians(Double(definition, "startAngleDegrees")), Radians(Double(definition, "endAngleDegrees"))),
            "LWPOLYLINE" or "POLYLINE" => BuildPolyline(definition),
            "TEXT" => new DBText { Position = RequiredPoint(definition, "position"), TextString = RequiredString(definition, "text"), Height = Positive(definition, "height", 2.5), Rotation = Radians(Double(definition, "rotationDegrees")) },
            "MTEXT" => new MText { Location = RequiredPoint(definition, "position"), Contents = RequiredString(definition, "text"), TextHeight = Positive(definition, "height", 2.5), Width = Positive(definition, "width", 100) },
            _ => throw new InvalidOperationException("不支持创建实体类型：" + type)
        };
    }

    private static Polyline BuildPolyline(JsonElement definition)
    {
        // Each point is an array of numbers; only x and y are used, so a z value is dropped and
        // fewer than two numbers fails on indexing.
        var points = RequiredArray(definition, "points");
        if (points.GetArrayLength() < 2) throw new InvalidOperationException("多段线至少需要两个点");
        var polyline = new Polyline(points.GetArrayLength());
        var index = 0;
        foreach (var point in points.EnumerateArray())
        {
            var values = Numbers(point);
            // Every vertex gets zero bulge and zero widths, so all segments are straight.
            polyline.AddVertexAt(index++, new Point2d(values[0], values[1]), 0, 0, 0);
        }

        polyline.Closed = Bool(definition, "closed");
        return polyline;
    }

    /// <summary>
    /// Layers are never created; the named layer, "0" by default, must already exist.
    /// </summary>
    private static void ApplyCommonProperties(Entity entity, JsonElement definition, LayerTable layerTable)
    {
        var layer = String(definition, "layer", "0");
        if (!layerTable.Has(layer)) throw new InvalidOperationException("图层不存在：" + layer);
        entity.Layer = layer;
        if (definition.TryGetProperty("colorIndex", out var colorValue)) entity.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, checked((short)colorValue.GetInt32()));
    }

    private static object DescribeEntity(Entity entity)
    {
        // Types other than these six get null geometry but still report handle, layer, color and
        // extents.
        object? geometry = entity switch
        {
            Line line => new { start = Point(line.StartPoint), end = Point(line.EndPoint), length = line.Length },
            Circle circle => new { center = Point(circle.Center), radius = circle.Radius },
            Arc arc => new { center = Point(arc.Center), radius = arc.Radius, startAngleDegrees = Degrees(arc.StartAngle), endAngleDegrees = Degrees(arc.EndAngle) },
            Polyline polyline => new { closed = polyline.Closed, length = polyline.Length, points = Enumerable.Range(0, polyline.NumberOfVertices).Select(index => Point(polyline.GetPoint3dAt(index))).ToArray() },
            DBText text => new { position = Point(text.Position), text = text.TextString, height = text.Height, rotationDegrees = Degrees(text.Rotation) },
            MText text => new { position = Point(text.Location), text = text.Contents, height = text.TextHeight, width = text.Width },
            _ => null
        };

        return new
        {
            handle = entity.Handle.ToString(),
            type = entity.GetRXClass().DxfName,
            layer = entity.Layer,
            colorIndex = entity.Color.ColorIndex,
            geometry,
            extents = TryEntityExtents(entity)
        };
    }

    /// <summary>
    /// Handles are parsed as hexadecimal, e.g. "2A" becomes 42; an id that does not open as an
    /// entity is reported as not existing.
    /// </summary>
    private static Entity ResolveEntity(Database database, Transaction transaction, string value, OpenMode mode)
    {
        if (!long.TryParse(value, System.Globalization.NumberStyles.HexNumber, null, out var numeric)) throw new InvalidOperationException("Handle 无效：" + value);
        var id = database.GetObjectId(false, new Handle(numeric), 0);
        // Erased objects are not opened, so an already-deleted handle fails here.
        if (!id.IsNull && transaction.GetObject(id, mode, false) is Entity entity) return entity;
        throw new InvalidOperationException("实体不存在：" + value);
    }

    /// <summary>
    /// Boxes overlap when they overlap on all three axes, edges included, e.g. x extents 5..8 meet
    /// bounds 0..5; with 2D bounds z is 0, so only entities whose extents span z = 0 match, and
    /// entities without extents never match.
    /// </summary>
    private static bool Intersects(Entity entity, Point3d min, Point3d max)
    {
        try
        {
            var extents = entity.GeometricExtents;
            return extents.MaxPoint.X >= min.X && extents.MinPoint.X <= max.X && extents.MaxPoint.Y >= min.Y && extents.MinPoint.Y <= max.Y && extents.MaxPoint.Z >= min.Z && extents.MinPoint.Z <= max.Z;
        }
        catch
        {
            return false;
        }
    }

    private static object? TryEntityExtents(Entity entity)
    {
        try
        {
            var extents = entity.GeometricExtents;
            return new { min = Point(extents.MinPoint), max = Point(extents.MaxPoint) };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The drawing extents fall back to the origin if reading them throws.
    /// </summary>
    private static object SafeExtents(Database database)
    {
        try
        {
            return new { min = Point(database.Extmin), max = Point(database.Extmax) };
        }
        catch
        {
            return new { min = Point(Point3d.Origin), max = Point(Point3d.Origin) };
        }
    }

    /// <summary>
    /// Bounds apply only when "bounds" is an object, and then both min and max are required.
    /// </summary>
    private static (Point3d min, Point3d max)? Bounds(JsonElement source) => source.TryGetProperty("bounds", out var bounds) && bounds.ValueKind == JsonValueKind.Object ? (RequiredPoint(bounds, "min"), RequiredPoint(bounds, "max")) : null;

    /// <summary>
    /// Non-string and empty entries are dropped; a missing or non-array value gives an empty set,
    /// which callers treat as no filter.
    /// </summary>
    private static HashSet<string> StringSet(JsonElement source, string name) => source.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array ? value.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String).Select(item => (item.GetString() ?? "").ToUpperInvariant()).Where(item => item.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase) : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private static string[] RequiredStrings(JsonElement source, string name, int maximum)
    {
        // JSON null items become empty strings and are dropped; other non-string items make
        // GetString throw.
        var values = RequiredArray(source, name).EnumerateArray().Select(item => item.GetString() ?? "").Where(item => item.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (values.Length == 0 || values.Length > maximum) throw new InvalidOperationException($"{name} 数量必须在 1 到 {maximum} 之间");
        return values;
    }

    private static JsonElement RequiredArray(JsonElement source, string name)
    {
        if (!source.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Array) throw new InvalidOperationException("缺少数组参数：" + name);
        return value;
    }

    private static Point3d RequiredPoint(JsonElement source, string name)
    {
        if (!source.TryGetProperty(name, out var value)) throw new InvalidOperationException("缺少坐标参数：" + name);
        return Point3dFrom(value);
    }

    private static Point3d? OptionalPoint(JsonElement source, string name) => source.TryGetProperty(name, out var value) ? Point3dFrom(value) : null;

    /// <summary>
    /// A 2D point gets z = 0; any other count of numbers is rejected.
    /// </summary>
    private static Point3d Point3dFrom(JsonElement value)
    {
        var values = Numbers(value);
        if (values.Length is < 2 or > 3) throw new InvalidOperationException("坐标必须包含 2 或 3 个数字");
        return new Point3d(values[0], values[1], values.Length > 2 ? values[2] : 0);
    }

    private static double[] Numbers(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Array) throw new InvalidOperationException("坐标必须是数字数组");
        // GetDouble throws on non-number items such as strings.
        return value.EnumerateArray().Select(item => item.GetDouble()).ToArray();
    }

    private static string RequiredString(JsonElement source, string name)
    {
        // Whitespace-only values count as missing.
        var value = String(source, name, "");
        if (string.IsNullOrWhiteSpace(value)) throw new InvalidOperationException("缺少文本参数：" + name);
        return value;
    }

    /// <summary>
    /// Present but non-string values fall back silently.
    /// </summary>
    private static string String(JsonElement source, string name, string fallback) => source.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? fallback : fallback;

    private static bool Bool(JsonElement source, string name, bool fallback = false) => source.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : fallback;

    /// <summary>
    /// Only whole numbers within the int range are taken; 3.5 or a string yields the fallback.
    /// </summary>
    private static int Int(JsonElement source, string name, int fallback) => source.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) ? number : fallback;

    /// <summary>
    /// TryGetDouble throws for a present non-number value, so a string here throws rather than
    /// using the fallback.
    /// </summary>
    private static double Double(JsonElement source, string name, double fallback = 0) => source.TryGetProperty(name, out var value) && value.TryGetDouble(out var number) ? number : fallback;

    private static double? OptionalDouble(JsonElement source, string name) => source.TryGetProperty(name, out var value) && value.TryGetDouble(out var number) ? number : null;

    /// <summary>
    /// With the default fallback of 0, a missing value throws, which makes the field required.
    /// </summary>
    private static double Positive(JsonElement source, string name, double fallback = 0)
    {
        var value = Double(source, name, fallback);
        if (value <= 0) throw new InvalidOperationException(name + " 必须大于 0");
        return value;
    }

    private static object Point(Point2d point) => new { x = point.X, y = point.Y };
    private static object Point(Point3d point) => new { x = point.X, y = point.Y, z = point.Z };
    private static object Vector(Vector3d vector) => new { x = vector.X, y = vector.Y, z = vector.Z };
    private static double Radians(double degrees) => degrees * Math.PI / 180.0;
    private static double Degrees(double radians) => radians * 180.0 / Math.PI;
}

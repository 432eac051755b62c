/*
 * Drives ToolExecutor.Execute with JSON arguments shaped like the tool calls it receives, then
 * reads the returned data back as JSON to check what each tool reports and what it did to the
 * drawing. Every test works on the document created when the test class is constructed, and xUnit
 * constructs the class anew for each test. Helper methods build the argument text, run a tool,
 * demand a "succeeded" status and pull handles, entity lists and coordinates out of the result.
 * The tests cover the read tools, the create, update and delete tools and their dry runs, batch
 * rollback, limits and an unknown tool name.
 */
using System;
using System.Linq;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

// The AutoCAD stand-in and Plugin are static, as in AutoCAD, so tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CodexRelayAutoCAD.Tests;

/// <summary>
/// The eight tools as RelayClient calls them, each test on a new active drawing.
/// </summary>
public sealed class ToolExecutorTests
{
    private const string Line = """{"type":"LINE","start":[0,0],"end":[10,0]}""";
    /// <summary>
    /// The active file name, the empty layer list and the empty entity queries in the tests all
    /// depend on this new document.
    /// </summary>
    private readonly Document _document = Application.DocumentManager.Add("Tools.dwg");

    /// <summary>
    /// Any status other than "succeeded" fails the test here. Data is serialized with the same
    /// options the tool output uses, so property names match what a caller sees. Tool errors that
    /// throw pass straight through, which Assert.Throws relies on in the failure tests.
    /// </summary>
    private static JsonElement Run(string tool, string arguments = "{}")
    {
        var result = ToolExecutor.Execute(tool, JsonDocument.Parse(arguments).RootElement);
        Assert.Equal("succeeded", result.Status);
        return JsonSerializer.SerializeToElement(result.Data, JsonOptions.Default);
    }

    /// <summary>
    /// Sets dryRun to false explicitly, because a create call without it only previews (see the
    /// dry-run test).
    /// </summary>
    private static JsonElement Create(params string[] entities) => Run("autocad_create_entities", $$"""{"dryRun":false,"entities":[{{string.Join(",", entities)}}]}""");
    private static JsonElement[] Entities(JsonElement data) => [.. data.GetProperty("entities").EnumerateArray()];
    private static JsonElement[] Query(string arguments = "{}") => Entities(Run("autocad_query_entities", arguments));
    private static string HandleAt(JsonElement data, int index) => Entities(data)[index].GetProperty("handle").GetString()!;
    private static double Coordinate(JsonElement entity, string point, string axis) => entity.GetProperty("geometry").GetProperty(point).GetProperty(axis).GetDouble();

    private void AddLayer(string name)
    {
        // The new layer exists only after Commit. Tests that name layer "A" need it added first.
        using var transaction = _document.Database.TransactionManager.StartTransaction();
        ((LayerTable)transaction.GetObject(_document.Database.LayerTableId, OpenMode.ForWrite)).Add(new LayerTableRecord { Name = name });
        transaction.Commit();
    }

    [Fact]
    public void DocumentStateReportsLayersExtentsAndChanges()
    {
        var before = Run("autocad_get_document_state");
        Assert.Equal("Tools.dwg", before.GetProperty("activeFileName").GetString());
        Assert.False(before.GetProperty("isSaved").GetBoolean());
        Assert.False(before.GetProperty("isModified").GetBoolean());
        Assert.Equal("0", before.GetProperty("currentLayer").GetString());
        Assert.Equal("0", before.GetProperty("layers")[0].GetProperty("name").GetString());

        // A circle at (5,5) with radius 2 gives extents from (3,3) to (7,7), which the min x and
        // max y checks below read.
        Create("""{"type":"CIRCLE","center":[5,5],"radius":2}""");
        var after = Run("autocad_get_document_state");
        Assert.True(after.GetProperty("isModified").GetBoolean());
        Assert.Equal(3, after.GetProperty("extents").GetProperty("min").GetProperty("x").GetDouble());
        Assert.Equal(7, after.GetProperty("extents").GetProperty("max").GetProperty("y").GetDouble());
    }

    [Fact]
    public void CurrentViewReportsTheEditorsView()
    {
        // The view is changed and written back with SetCurrentView, so the tool must read the
        // editor's view rather than a cached one. The test never sets the direction, so z = 1 is
        // the view's own direction.
        using (var view = _document.Editor.GetCurrentView())
        {
            view.CenterPoint = new Point2d(5, 6);
            view.Width = 40;
            _document.Editor.SetCurrentView(view);
        }

        var data = Run("autocad_get_current_view");
        Assert.Equal(6, data.GetProperty("center").GetProperty("y").GetDouble());
        Assert.Equal(40, data.GetProperty("width").GetDouble());
        Assert.Equal(1, data.GetProperty("direction").GetProperty("z").GetDouble());
    }

    [Fact]
    public void SelectionDescribesThePickfirstSet()
    {
        Assert.Empty(Entities(Run("autocad_get_selection")));
        var handle = HandleAt(Create(Line, Line), 1);
        // Handles come back as hex strings. Convert.ToInt64 with base 16 turns one into a Handle,
        // which is resolved to an ObjectId and made the pickfirst set.
        _document.Editor.SetImpliedSelection([_document.Database.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0)]);

        var selected = Assert.Single(Entities(Run("autocad_get_selection")));
        Assert.Equal(handle, selected.GetProperty("handle").GetString());
        Assert.Equal("LINE", selected.GetProperty("type").GetString());
    }

    [Fact]
    public void QueryFiltersByHandleTypeLayerAndBounds()
    {
        AddLayer("A");
        var handle = HandleAt(Create(Line, """{"type":"CIRCLE","center":[50,50],"radius":1,"layer":"A"}""", """{"type":"TEXT","position":[0,20],"text":"x"}"""), 0);

        Assert.Equal(3, Query().Length);
        // The lower-case "circle", "a" and handle below still match, so type, layer and handle
        // filters ignore case.
        Assert.Equal("CIRCLE", Assert.Single(Query("""{"types":["circle"]}""")).GetProperty("type").GetString());
        Assert.Equal("CIRCLE", Assert.Single(Query("""{"layers":["a"]}""")).GetProperty("type").GetString());
        Assert.Equal("LINE", Assert.Single(Query($$"""{"handles":["{{handle.ToLowerInvariant()}}"]}""")).GetProperty("type").GetString());
        // The box (-1,-1) to (11,1) holds only the line from (0,0) to (10,0). The circle at
        // (50,50) and the text at (0,20) fall outside.
        Assert.Equal("LINE", Assert.Single(Query("""{"bounds":{"min":[-1,-1],"max":[11,1]}}""")).GetProperty("type").GetString());

        // Three entities with maxResults 2 give two results and hasMore true. Without a limit all
        // three come back and hasMore is false.
        var limited = Run("autocad_query_entities", """{"maxResults":2}""");
        Assert.Equal(2, Entities(limited).Length);
        Assert.True(limited.GetProperty("hasMore").GetBoolean());
        Assert.False(Run("autocad_query_entities").GetProperty("hasMore").GetBoolean());
    }

    [Fact]
    public void CreateBuildsEachTypeAndDryRunChangesNothing()
    {
        // No dryRun flag is given, so the call only previews. It still reports the entity type,
        // but the query shows nothing was added.
        var preview = Run("autocad_create_entities", """{"entities":[{"type":"line"}]}""");
        Assert.True(preview.GetProperty("dryRun").GetBoolean());
        Assert.Equal("LINE", Entities(preview)[0].GetProperty("type").GetString());
        Assert.Empty(Query());

        var result = ToolExecutor.Execute("autocad_create_entities", JsonDocument.Parse("""
            {"dryRun":false,"entities":[
              {"type":"LINE","start":[0,0],"end":[3,4]},
              {"type":"CIRCLE","center":[0,0],"radius":5,"colorIndex":3},
              {"type":"ARC","center":[0,0],"radius":5,"startAngleDegrees":0,"endAngleDegrees":90},
              {"type":"LWPOLYLINE","points":[[0,0],[10,0],[10,10],[0,10]],"closed":true},
              {"type":"TEXT","position":[1,2],"text":"标注"},
              {"type":"MTEXT","position":[1,2],"text":"说明"}]}
            """).RootElement);
        Assert.True(result.UndoAvailable);

        var created = Query();
        Assert.Equal(["LINE", "CIRCLE", "ARC", "LWPOLYLINE", "TEXT", "MTEXT"], created.Select(e => e.GetProperty("type").GetString()));
        // The line from (0,0) to (3,4) has length sqrt(9+16) = 5. The closed 10×10 polyline below
        // has perimeter 40.
        Assert.Equal(5, created[0].GetProperty("geometry").GetProperty("length").GetDouble());
        Assert.Equal(3, created[1].GetProperty("colorIndex").GetInt32());
        // No colour was given for the line, so it reports 256, AutoCAD's ByLayer colour index.
        Assert.Equal(256, created[0].GetProperty("colorIndex").GetInt32());
        // The 0°–90° arc of radius 5 lies in the first quadrant, so its lowest y is 0. The
        // comparison allows rounding to 9 decimal places.
        Assert.Equal(0, created[2].GetProperty("extents").GetProperty("min").GetProperty("y").GetDouble(), 9);
        Assert.Equal(40, created[3].GetProperty("geometry").GetProperty("length").GetDouble());
        // The input gives no text height or MText width, so 2.5 and 100 come from the tool's own
        // defaults.
        Assert.Equal(2.5, created[4].GetProperty("geometry").GetProperty("height").GetDouble());
        Assert.Equal(100, created[5].GetProperty("geometry").GetProperty("width").GetDouble());
    }

    [Fact]
    public void UpdateSetsLayerAndColourThenMovesRotatesAndScales()
    {
        AddLayer("A");
        var handle = HandleAt(Create(Line), 0);
        // No dryRun here, so the update only previews and the start point stays at x = 0.
        Run("autocad_update_entities", $$"""{"handles":["{{handle}}"],"translation":[10,0]}""");
        Assert.Equal(0, Coordinate(Query()[0], "start", "x"));

        var updated = Entities(Run("autocad_update_entities", $$"""
            {"dryRun":false,"handles":["{{handle}}"],"changes":{"layer":"A","colorIndex":1},"translation":[10,0],"rotationDegrees":90,"scale":2}
            """))[0];
        Assert.Equal("A", updated.GetProperty("layer").GetString());
        Assert.Equal(1, updated.GetProperty("colorIndex").GetInt32());
        // The line (0,0)–(10,0) moved by (10,0) becomes (10,0)–(20,0). Turned 90° it becomes
        // (0,10)–(0,20), and scaled by 2 it becomes (0,20)–(0,40). The results match translating
        // first, then rotating and scaling about the origin.
        Assert.Equal(0, Coordinate(updated, "start", "x"), 9);
        Assert.Equal(20, Coordinate(updated, "start", "y"), 9);
        Assert.Equal(40, Coordinate(updated, "end", "y"), 9);
    }

    [Fact]
    public void DeleteErasesOnlyTheNamedEntities()
    {
        var created = Create(Line, Line);
        Run("autocad_delete_entities", $$"""{"dryRun":false,"handles":["{{HandleAt(created, 0)}}"]}""");
        Assert.Equal(HandleAt(created, 1), Assert.Single(Query()).GetProperty("handle").GetString());
    }

    [Fact]
    public void UndoIsQueuedOnTheCommandLine() => Assert.True(Run("autocad_undo").GetProperty("queued").GetBoolean());

    [Fact]
    public void UnknownToolIsUnavailable()
    {
        var result = ToolExecutor.Execute("autocad_explode", JsonDocument.Parse("{}").RootElement);
        // An unknown tool name comes back as a failed result with an error code instead of an
        // exception.
        Assert.Equal(("failed", "AUTOCAD_TOOL_UNAVAILABLE"), (result.Status, result.ErrorCode));
    }

    [Fact]
    public void BadLayerOrHandleInABatchLeavesTheDrawingAsItWas()
    {
        // One entity names a layer that does not exist, so the whole batch is refused. The valid
        // line is not kept, and the drawing is not even marked modified.
        Assert.Throws<InvalidOperationException>(() => Create(Line, """{"type":"LINE","start":[0,0],"end":[1,1],"layer":"缺失"}"""));
        Assert.Empty(Query());
        Assert.False(Run("autocad_get_document_state").GetProperty("isModified").GetBoolean());

        AddLayer("A");
        var handle = HandleAt(Create(Line), 0);
        // The second handle is one the test expects not to resolve. Because it fails, neither the
        // layer change nor the move is applied to the valid first handle, as the checks below
        // confirm.
        Assert.Throws<InvalidOperationException>(() => Run("autocad_update_entities", $$"""{"dryRun":false,"handles":["{{handle}}","FFFF"],"changes":{"layer":"A"},"translation":[5,5]}"""));
        Assert.Throws<InvalidOperationException>(() => Run("autocad_delete_entities", $$"""{"dryRun":false,"handles":["{{handle}}","FFFF"]}"""));
        var line = Assert.Single(Query());
        Assert.Equal("0", line.GetProperty("layer").GetString());
        Assert.Equal(0, Coordinate(line, "start", "x"));
    }

    [Fact]
    public void MoreThan200EntitiesAreRefusedEvenOnADryRun()
    {
        // 201 entities is one over the 200 limit. The call has no dryRun flag, so it is a preview,
        // and it is still refused.
        var entities = string.Join(",", Enumerable.Repeat("""{"type":"LINE"}""", 201));
        Assert.Throws<InvalidOperationException>(() => Run("autocad_create_entities", $$"""{"entities":[{{entities}}]}"""));
    }

    /// <summary>
    /// A point with one number or with four numbers is refused, so only two- or three-number points
    /// pass.
    /// </summary>
    [Theory]
    [InlineData("[1]")]
    [InlineData("[1,2,3,4]")]
    public void PointsNeedTwoOrThreeNumbers(string point)
        => Assert.Throws<InvalidOperationException>(() => Create($$"""{"type":"CIRCLE","center":{{point}},"radius":1}"""));
}

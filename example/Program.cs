// Plays AutoCAD's part for the add-in, on the AutoCAD stand-in: opens a first drawing, loads Plugin,
// raises Idle about every 100 ms and runs the commands typed between those passes.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using CodexRelayAutoCAD;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

// Maps each CommandMethodAttribute global name in Plugin's assembly to its method, ignoring case,
// so "status" finds a method named STATUS. Run invokes it with no target and no arguments, so only
// static parameterless methods can run. Two methods with the same global name make ToDictionary
// throw at startup.
var commands = typeof(Plugin).Assembly.GetTypes().SelectMany(type => type.GetMethods())
    .Select(method => (method, attribute: method.GetCustomAttribute<CommandMethodAttribute>()))
    .Where(command => command.attribute is not null)
    .ToDictionary(command => command.attribute!.GlobalName, command => command.method, StringComparer.OrdinalIgnoreCase);

// The active drawing exists before Initialize runs.
Application.DocumentManager.Add("Drawing1.dwg");
var plugin = new Plugin();
plugin.Initialize();

// Commands run on this thread only, as on AutoCAD's one command thread; the reader just hands
// the lines over.
var input = new BlockingCollection<string>();
// A background thread, so a ReadLine still blocked after QUIT does not keep the process alive.
new Thread(() =>
{
    while (Console.ReadLine() is { } line) input.Add(line);
    // Once input ends and the queue is drained, IsCompleted turns true and the main loop stops.
    input.CompleteAdding();
}) { IsBackground = true }.Start();

while (!input.IsCompleted)
{
    Application.RaiseIdle();
    // Idle is raised on every pass. With no input, the 100 ms wait sets the pace.
    if (!input.TryTake(out var line, 100)) continue;
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    // Leaving by break still reaches Terminate below.
    if (words[0].Equals("QUIT", StringComparison.OrdinalIgnoreCase)) break;
    try { Run(words); }
    catch (Exception error) { Console.WriteLine(error.Message); }
}
plugin.Terminate();

void Run(string[] words)
{
    var document = Application.DocumentManager.MdiActiveDocument!;
    var database = document.Database;
    // Null when only the command word was typed.
    var name = words.ElementAtOrDefault(1);
    switch (words[0].ToUpperInvariant())
    {
        // Checked before the built-in cases, so an add-in command named NEW, LAYER, SELECT or ZOOM
        // would win.
        case var command when commands.TryGetValue(command, out var method):
            method.Invoke(null, null);
            break;
        case "NEW":
            Application.DocumentManager.Add(name ?? throw new ArgumentException("缺少图纸名称"));
            break;
        case "LAYER":
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                ((LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForWrite)).Add(new LayerTableRecord { Name = name ?? throw new ArgumentException("缺少图层名称") });
                transaction.Commit();
            }
            break;
        case "SELECT":
            // Handles are typed in hex, e.g. "SELECT 1F 20" picks handles 31 and 32. Unknown
            // handles are dropped. Text that is not hex throws FormatException, which the loop
            // prints. A bare SELECT clears the set.
            document.Editor.SetImpliedSelection([.. words.Skip(1)
                .Select(handle => database.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0)).Where(id => !id.IsNull)]);
            break;
        case "ZOOM":
            using (var view = document.Editor.GetCurrentView())
            {
                var (min, max) = (database.Extmin, database.Extmax);
                // The view fits the drawing's extents, e.g. entities spanning (0,0) to (10,4) give
                // centre (5,2), width 10 and height 4. An empty drawing gives a zero-size view at
                // the origin.
                view.CenterPoint = new Point2d((min.X + max.X) / 2, (min.Y + max.Y) / 2);
                (view.Width, view.Height) = (max.X - min.X, max.Y - min.Y);
                document.Editor.SetCurrentView(view);
            }
            break;
        default:
            Console.WriteLine("未知命令：" + words[0]);
            break;
    }
}

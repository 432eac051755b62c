// Stand-in for the desktop relay app: prints what the add-in sends and sends each typed line
// "TYPE JSON" to it, e.g. client.command {"toolName":"autocad_get_document_state"}.
using System;
using System.Threading;
using RelayDesktop;

var server = new RelayServer(RelayServer.LoadSecret(), line => Console.WriteLine("<- " + line));
_ = server.RunAsync(CancellationToken.None);
Console.WriteLine($"等待插件连接：{RelayServer.PipeName()}");
while (Console.ReadLine() is { } line)
{
    if (string.IsNullOrWhiteSpace(line)) continue;
    try { server.Send(line); }
    catch (Exception error) { Console.WriteLine(error.Message); }
}

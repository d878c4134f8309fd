// Stand-in for Intiface Central and the toys, for trying ToyPlayer without them (see README).
// Usage: dotnet run --project stubs/IntifaceStandIn [port]   (default 12345)
using IntifaceStandIn;

var port = args.Length > 0 ? int.Parse(args[0]) : 12345;
using var server = new StandInServer(port, Console.WriteLine);
server.Start();
Console.WriteLine($"Intiface stand-in: ws://localhost:{port}/ (Ctrl+C で終了 / to stop)");
Thread.Sleep(Timeout.Infinite);

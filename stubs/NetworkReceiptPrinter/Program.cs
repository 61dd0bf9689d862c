// Stand-in network receipt printer (see NetworkReceiptPrinter.cs). Listens on 127.0.0.1:9100 unless
// --port is given; --paper-out and --cover-open set the state its status answers report.
using Drabeno.Stubs.NetworkReceiptPrinter;

var port = args.SkipWhile(a => a != "--port").Skip(1).Select(int.Parse).FirstOrDefault(9100);
await using var printer = NetworkReceiptPrinter.Start(port);
printer.PaperOut = args.Contains("--paper-out");
printer.CoverOpen = args.Contains("--cover-open");
printer.ConnectionClosed = count => Console.WriteLine($"{DateTime.Now:HH:mm:ss} connection closed, {count} bytes ({printer.Received.Length} in all)");
Console.WriteLine($"Network receipt printer stand-in on 127.0.0.1:{printer.Port} (paper out: {printer.PaperOut}, cover open: {printer.CoverOpen}); Ctrl+C stops it");
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
await stopped.Task;

// Stand-in: starts the in-memory community preset server on a loopback address until Ctrl+C.
namespace MacropadHud.Stubs;

public static class Program
{
    public static void Main(string[] args)
    {
        var address = args.Length > 0 ? args[0] : "http://127.0.0.1:5080";
        using var server = new CommunityPresetServer(address);
        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            stop.Set();
        };
        Console.WriteLine($"Community preset server stand-in on {address}; Ctrl+C stops it.");
        stop.Wait();
    }
}

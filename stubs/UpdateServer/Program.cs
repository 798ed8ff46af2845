// Stands in for the release feed server: `UpdateServer <folder> <port>` serves the folder's
// release.json and asset on http://127.0.0.1:<port>/ until it is stopped (Ctrl+C).
namespace UpdateServer;

internal static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 2 || !Directory.Exists(args[0]) || !int.TryParse(args[1], out var port))
        {
            Console.Error.WriteLine("usage: UpdateServer <folder> <port>");
            return 2;
        }

        using var server = new FeedServer(args[0], port);
        Console.WriteLine($"Serving {Path.GetFullPath(args[0])} on {server.Url}");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}

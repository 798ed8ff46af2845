// Stands in for the release feed server (updates.example) that the program's ReleaseClient
// talks to: serves the release description (release.json) and the asset from a folder.
using System.Net;

namespace UpdateServer;

/// <summary>Serves the files of a folder over HTTP on 127.0.0.1; GET and HEAD only.</summary>
public sealed class FeedServer : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly string folder;

    public FeedServer(string folder, int port)
    {
        this.folder = Path.GetFullPath(folder);
        Url = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(Url);
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>The feed's base address, for MONITORSWITCHER_UPDATE_FEED.</summary>
    public string Url { get; }

    public void Dispose() => listener.Close();

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
            {
                return;
            }

            using var response = context.Response;
            var request = context.Request;
            var path = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(request.Url!.AbsolutePath).TrimStart('/')));
            if (request.HttpMethod is not ("GET" or "HEAD"))
            {
                response.StatusCode = (int)HttpStatusCode.MethodNotAllowed;
            }
            else if (!path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(path))
            {
                response.StatusCode = (int)HttpStatusCode.NotFound;
            }
            else
            {
                response.ContentType = path.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "application/json" : "application/octet-stream";
                response.ContentLength64 = new FileInfo(path).Length;
                if (request.HttpMethod == "GET")
                {
                    await using var file = File.OpenRead(path);
                    await file.CopyToAsync(response.OutputStream);
                }
            }

            Console.WriteLine($"{request.HttpMethod} {request.Url.AbsolutePath} -> {response.StatusCode}");
        }
    }
}

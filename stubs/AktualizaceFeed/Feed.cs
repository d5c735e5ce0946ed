// Stand-in for the update server (not reachable from CI): serves the files of one folder, such as
// its verze.json manifest, as static files, and 404 for anything else.
// Start: dotnet run --project stubs/AktualizaceFeed -- <folder> [port]
// and point the program at it: UCETNI_AKTUALIZACE_URL=http://localhost:<port>/verze.json
using System.Net;

namespace AktualizaceFeed;

public sealed class Feed : IDisposable
{
    private readonly HttpListener _posluchac = new();
    private readonly string _slozka;

    public string Adresa { get; }

    public Feed(string slozka, int port)
    {
        _slozka = Path.GetFullPath(slozka);
        Adresa = $"http://localhost:{port}/";
        _posluchac.Prefixes.Add(Adresa);
        _posluchac.Start();
        _ = Task.Run(ObsluhovatAsync);
    }

    private async Task ObsluhovatAsync()
    {
        while (_posluchac.IsListening)
        {
            HttpListenerContext pozadavek;
            try { pozadavek = await _posluchac.GetContextAsync(); }
            catch (Exception) { return; }
            var soubor = Path.Combine(_slozka, Path.GetFileName(pozadavek.Request.Url!.AbsolutePath));
            if (File.Exists(soubor))
                await pozadavek.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(soubor));
            else pozadavek.Response.StatusCode = (int)HttpStatusCode.NotFound;
            pozadavek.Response.Close();
        }
    }

    public void Dispose() => _posluchac.Close();

    public static void Main(string[] args)
    {
        using var feed = new Feed(args[0], args.Length > 1 ? int.Parse(args[1]) : 5081);
        Console.WriteLine("Update feed stand-in serving " + args[0] + " at " + feed.Adresa);
        Thread.Sleep(Timeout.Infinite);
    }
}

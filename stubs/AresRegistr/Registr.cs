// Stand-in for the ARES company register (not reachable from CI). It answers
// GET <address>/<company ID> with the JSON object stored under that ID in a data file
// ({"12345678": {...}, ...}) and 404 for any other ID.
// Start: dotnet run --project stubs/AresRegistr -- <data.json> [port]
// and point the program at it: UCETNI_ARES_URL=http://localhost:<port>/ekonomicke-subjekty/
using System.Net;
using System.Text;
using System.Text.Json;

namespace AresRegistr;

public sealed class Registr : IDisposable
{
    private readonly HttpListener _posluchac = new();
    private readonly Dictionary<string, string> _subjekty;

    public string Adresa { get; }

    public Registr(string souborDat, int port)
    {
        using var data = JsonDocument.Parse(File.ReadAllText(souborDat));
        _subjekty = data.RootElement.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetRawText());
        Adresa = $"http://localhost:{port}/ekonomicke-subjekty/";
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
            var ico = pozadavek.Request.Url!.Segments[^1].Trim('/');
            if (_subjekty.TryGetValue(ico, out var json))
            {
                pozadavek.Response.ContentType = "application/json; charset=utf-8";
                await pozadavek.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(json));
            }
            else pozadavek.Response.StatusCode = (int)HttpStatusCode.NotFound;
            pozadavek.Response.Close();
        }
    }

    public void Dispose() => _posluchac.Close();

    public static void Main(string[] args)
    {
        using var registr = new Registr(args[0], args.Length > 1 ? int.Parse(args[1]) : 5080);
        Console.WriteLine("ARES stand-in listening at " + registr.Adresa);
        Thread.Sleep(Timeout.Infinite);
    }
}

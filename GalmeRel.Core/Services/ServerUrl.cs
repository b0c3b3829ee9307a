namespace GalmeRel.Core.Services;

/// <summary>
/// Adresy vnějších serverů. Proměnná prostředí GALMEREL_SERVER_URL (např. http://127.0.0.1:5080)
/// pošle každé volání na tento základ místo vlastního schématu a hostitele; cesta zůstává.
/// </summary>
public static class ServerUrl
{
    public static string Resolve(string url)
    {
        var zaklad = Environment.GetEnvironmentVariable("GALMEREL_SERVER_URL");
        return string.IsNullOrWhiteSpace(zaklad) ? url : zaklad.TrimEnd('/') + new Uri(url).PathAndQuery;
    }
}

using System.IO.Compression;
using GalmeRel.Stubs;
using Microsoft.AspNetCore.Builder;

namespace GalmeRel.Tests.Servers;

/// <summary>GALMEREL_SERVER_URL is process-wide: these tests run alone, one after another.</summary>
[CollectionDefinition(nameof(Servery), DisableParallelization = true)]
public sealed class Servery : ICollectionFixture<StandIn>;

/// <summary>
/// The stand-in server (stubs/GalmeRel.StubServer) on a free port of 127.0.0.1 offering update
/// 999.0.0, the program pointed at it by GALMEREL_SERVER_URL, and the local application data
/// (the ads cache) in a fresh folder; both variables are restored at the end.
/// </summary>
public sealed class StandIn : IDisposable
{
    private static readonly string[] Promenne = ["GALMEREL_SERVER_URL", "XDG_DATA_HOME"];
    private readonly string?[] _puvodni = Promenne.Select(Environment.GetEnvironmentVariable).ToArray();
    private readonly WebApplication _server;

    public string Url { get; }
    public string Zip { get; } = Path.Combine(TestData.Dir, "GalmeRel-999.0.0.zip");
    public string LocalData { get; } = Path.Combine(TestData.Dir, "local");

    public StandIn()
    {
        using (var zip = ZipFile.Open(Zip, ZipArchiveMode.Create))
        using (var w = new StreamWriter(zip.CreateEntry("GalmeRel.App.dll").Open()))
            w.Write(string.Concat(Enumerable.Range(0, 20_000).Select(i => i * 7919 % 1000)));
        _server = StubServer.Start("--port", "0", "--update:version", "999.0.0", "--update:zip", Zip);
        Url = _server.Urls.Single();
        Environment.SetEnvironmentVariable(Promenne[0], Url);
        Environment.SetEnvironmentVariable(Promenne[1], Directory.CreateDirectory(LocalData).FullName);
    }

    /// <summary>Waits up to 15 s for a value that background work produces.</summary>
    public static async Task<T> Az<T>(Func<T?> hodnota) where T : class
    {
        for (var i = 0; i < 150; i++)
        {
            if (hodnota() is { } v) return v;
            await Task.Delay(100);
        }
        throw new TimeoutException();
    }

    public void Dispose()
    {
        for (var i = 0; i < Promenne.Length; i++) Environment.SetEnvironmentVariable(Promenne[i], _puvodni[i]);
        _server.StopAsync().GetAwaiter().GetResult();
        _server.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }
}

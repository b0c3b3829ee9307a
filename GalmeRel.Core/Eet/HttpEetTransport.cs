/*
 * Posts SOAP XML to the EET endpoint through one HttpClient shared by every instance. It returns
 * the status code, body and transaction header without judging the status. Timeouts and network
 * errors become EetSpojeniException. Cancellation requested by the caller propagates unchanged.
 */
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Text;

namespace GalmeRel.Core.Eet;

public sealed record EetHttpOdpoved(int StatusKod, string Telo, string? GlobalTransactionId);

public sealed class EetSpojeniException : Exception
{
    public EetSpojeniException(string zprava, Exception? vnitrni = null) : base(zprava, vnitrni) { }
}

public sealed class HttpEetTransport : IEetTransport
{
    // Jedináček přes celou dobu běhu, aby se sdílel fond spojení.
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        SslOptions = { EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13 },
    })
    {
        // The 10-second limit is also quoted in the timeout message below, so changing it means
        // changing both. Requests use HTTP/1.1 exactly, with no version upgrade or fallback.
        Timeout = TimeSpan.FromSeconds(10),
        DefaultRequestVersion = System.Net.HttpVersion.Version11,
        DefaultVersionPolicy  = HttpVersionPolicy.RequestVersionExact,
    };

    public async Task<EetHttpOdpoved> PoslatAsync(Uri url, string soapXml, CancellationToken ct)
    {
        using var pozadavek = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(soapXml, new UTF8Encoding(false)),
        };
        // StringContent sets text/plain by default, so the content type is replaced with the XML
        // type the SOAP endpoint expects.
        pozadavek.Content.Headers.ContentType = MediaTypeHeaderValue.Parse("text/xml; charset=utf-8");
        pozadavek.Headers.TryAddWithoutValidation("SOAPAction", EetZprava.SoapAction);
        pozadavek.Headers.UserAgent.ParseAdd("Zaucto-EET/1.0");

        try
        {
            using var odpoved = await Http.SendAsync(pozadavek, ct).ConfigureAwait(false);
            // The body is read for every status code, since no success check is made here. An
            // error status with a SOAP Fault body therefore still reaches the parser.
            var telo = await odpoved.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var gtid = odpoved.Headers.TryGetValues("X-Global-Transaction-Id", out var values)
                ? values.FirstOrDefault()
                : null;
            // The transaction id is the first X-Global-Transaction-Id value, or null when the
            // header is absent.
            return new EetHttpOdpoved((int)odpoved.StatusCode, telo, gtid);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // An HttpClient timeout surfaces as OperationCanceledException while ct is still
            // uncancelled. The filter separates this timeout from the caller's own cancellation.
            throw new EetSpojeniException("Server EET neodpověděl do 10 sekund.", ex);
        }
        catch (HttpRequestException ex)
        {
            throw new EetSpojeniException($"Nepodařilo se spojit se serverem EET: {ex.Message}", ex);
        }
    }
}

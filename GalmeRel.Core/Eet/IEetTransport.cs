/*
 * Declares an asynchronous, cancellable send of a finished SOAP XML string to a URL, giving an
 * EetHttpOdpoved.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace GalmeRel.Core.Eet;

public interface IEetTransport
{
    Task<EetHttpOdpoved> PoslatAsync(Uri url, string soapXml, CancellationToken ct);
}

/*
 * Sends one sale to the EET server and turns every outcome into an EetVysledek. The message is
 * built and signed from the sale and certificate, posted through the injected transport to the
 * chosen environment's URL, then parsed into an EetOdpoved. Connection failures and unparseable
 * replies come back as Nedoruceno results instead of exceptions. Exceptions other than
 * EetSpojeniException and EetOdpovedException propagate.
 */
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using GalmeRel.Core.Enums;

namespace GalmeRel.Core.Eet;

public sealed record EetVysledek(
    EetVysledekTyp Typ,
    string Popis,
    EetOdpoved? Odpoved = null,
    string? GlobalTransactionId = null);

public sealed class EetKlient : IEetKlient
{
    private readonly IEetTransport _transport;

    public EetKlient(IEetTransport transport) => _transport = transport;

    public async Task<EetVysledek> OdeslatAsync(
        EetTrzba trzba,
        X509Certificate2 certifikat,
        EetProstredi prostredi,
        CancellationToken ct = default)
    {
        var soapXml = EetZprava.Sestavit(trzba, certifikat);

        EetHttpOdpoved http;
        try
        {
            http = await _transport.PoslatAsync(EetEndpointy.Url(prostredi), soapXml, ct).ConfigureAwait(false);
        }
        catch (EetSpojeniException ex)
        {
            // No HTTP response exists here, so the result carries no GlobalTransactionId.
            return new EetVysledek(EetVysledekTyp.Nedoruceno, ex.Message);
        }

        EetOdpoved odpoved;
        try
        {
            odpoved = EetOdpovedParser.Rozebrat(http.Telo);
        }
        catch (EetOdpovedException ex)
        {
            // The server did answer but the body was not a usable reply. The status code is
            // prefixed to the message, and the transaction id is kept for tracing.
            return new EetVysledek(
                EetVysledekTyp.Nedoruceno,
                $"HTTP {http.StatusKod}: {ex.Message}",
                GlobalTransactionId: http.GlobalTransactionId);
        }

        // Error replies split by JeDocasnaChyba: code -1 becomes Nedoruceno and any other code
        // becomes Odmitnuto, so code 4 is Odmitnuto. Code 0 never reaches this branch because the
        // parser already types it as OverovaciModOk.
        var typ = odpoved.Typ switch
        {
            EetTypOdpovedi.Potvrzeni      => EetVysledekTyp.Potvrzeno,
            EetTypOdpovedi.OverovaciModOk => EetVysledekTyp.OverovaciModOk,
            _ => odpoved.JeDocasnaChyba ? EetVysledekTyp.Nedoruceno : EetVysledekTyp.Odmitnuto,
        };

        return new EetVysledek(typ, odpoved.PopisCesky, odpoved, http.GlobalTransactionId);
    }
}

public enum EetProstredi { Playground, Produkce }

public enum EetTypOdpovedi { Potvrzeni, OverovaciModOk, Chyba }

public enum EetVysledekTyp
{
    Potvrzeno,
    OverovaciModOk,
    Odmitnuto,
    Nedoruceno,
}

public interface IEetKlient
{
    Task<EetVysledek> OdeslatAsync(
        EetTrzba trzba,
        X509Certificate2 certifikat,
        EetProstredi prostredi,
        CancellationToken ct = default);
}

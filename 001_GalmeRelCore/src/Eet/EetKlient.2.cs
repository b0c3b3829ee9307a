using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace GalmeRel.Core.Eet;

/// <summary>
/// Selects the target endpoint passed to the client.
/// </summary>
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

namespace GalmeRel.Core.Services;

/// <summary>
/// Signal pro probuzeni zpracovani fronty EET.
/// </summary>
public interface IEetFrontaSignal
{
    /// <summary>
    /// Signalizuje, aby se fronta zpracovala okamzite.
    /// </summary>
    void Probudit();
}

namespace GalmeRel.Core.Services;

/// <summary>
/// Sifrovani/desifrovani citlivych udaju.
/// </summary>
public interface ISecretProtector
{
    /// <summary>
    /// Sifruje text.
    /// </summary>
    string Zasifrovat(string text);

    /// <summary>
    /// Desifruje text.
    /// </summary>
    string? Desifrovat(string sifra);
}

/*
 * Turns an ARES REST API company record into an AresCompanyInfo and checks Czech IČO numbers, all
 * without I/O. Parse reads the JSON once with JsonDocument. Through the GetString and
 * GetIntAsString helpers it pulls the top-level fields, seat address, VAT state, founding date and
 * file mark, then maps the legal-form code via PravniFormaLabel. IsValidIco and Normalize both
 * strip spaces and left-pad to eight digits, so they agree on format.
 */
using System.Text.Json;

namespace GalmeRel.Core.Services;

/// <summary>
/// Čistý (testovatelný) parsing odpovědi ARES REST API.
/// </summary>
public static class AresParser
{
    /// <summary>
    /// Validace českého IČO kontrolním součtem.
    /// Váhy 8..2 (modulo 11).
    /// </summary>
    public static bool IsValidIco(string? ico)
    {
        // Blank input is rejected. After trimming and removing inner spaces only one to eight
        // digits pass, then zeros pad the left to eight, e.g. "19" becomes "00000019".
        if (string.IsNullOrWhiteSpace(ico)) return false;
        string s = ico.Trim().Replace(" ", "");
        if (s.Length is < 1 or > 8 || !s.All(char.IsDigit)) return false;
        s = s.PadLeft(8, '0');

        // The first seven digits are weighted 8 down to 2; for "00000019" only the seventh digit
        // counts, giving sum 1 × 2 = 2.
        int sum = 0;
        for (int i = 0; i < 7; i++)
            sum += (s[i] - '0') * (8 - i);

        int remainder = sum % 11;
        // Remainder 0 maps to check digit 1 and remainder 1 to 0, otherwise 11 minus the
        // remainder; sum 2 gives remainder 2 and check digit 9.
        int checkDigit = remainder switch
        {
            0 => 1,
            1 => 0,
            _ => 11 - remainder
        };
        // The eighth digit must equal the computed check digit, so "00000019" is valid and
        // "00000018" is not.
        return checkDigit == s[7] - '0';
    }

    /// <summary>Odstraní mezery a doplní nuly zleva na 8 míst.</summary>
    public static string Normalize(string? ico)
        => (ico ?? "").Trim().Replace(" ", "").PadLeft(8, '0');

    /// <summary>
    /// Parsuje JSON odpověď ARES.
    /// Vrací null, pokud JSON je neplatný.
    /// </summary>
    public static AresCompanyInfo? Parse(string json, string fallbackIco)
    {
        // Only JsonException is turned into null; any other exception raised while reading reaches
        // the caller.
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // A missing or non-string "ico" falls back to the caller's value, and a missing name
            // becomes an empty string rather than null.
            string ico = GetString(root, "ico") ?? fallbackIco;
            string name = GetString(root, "obchodniJmeno") ?? "";
            string? dic = GetString(root, "dic");
            string? pravniFormaKod = GetString(root, "pravniForma");

            string? address = null, city = null, psc = null;
            if (root.TryGetProperty("sidlo", out var sidlo) && sidlo.ValueKind == JsonValueKind.Object)
            {
                city = GetString(sidlo, "nazevObce");
                // PSČ může přijít buď jako string, nebo číslo
                if (sidlo.TryGetProperty("psc", out var pscEl))
                {
                    psc = pscEl.ValueKind switch
                    {
                        JsonValueKind.String => pscEl.GetString(),
                        JsonValueKind.Number => pscEl.GetInt32().ToString(),
                        _ => null
                    };
                }

                // Adresa: preferujeme strukturovanou z prvků "nazevUlice + cisloDomovni [+ /cisloOrientacni[pismeno]]".
                // Pokud ulice chybí, fallback na "textovaAdresa" (část před první čárkou).
                string? ulice = GetString(sidlo, "nazevUlice");
                string? cd = GetIntAsString(sidlo, "cisloDomovni");
                string? co = GetIntAsString(sidlo, "cisloOrientacni");
                string? coPismeno = GetString(sidlo, "cisloOrientacniPismeno");
                if (!string.IsNullOrWhiteSpace(ulice))
                {
                    // Street "Hlavní", house number 12, orientation number 5 and letter "a" give
                    // "Hlavní 12/5a"; the letter is added only with an orientation number, and a
                    // street without numbers stands alone.
                    string cislo = cd ?? "";
                    if (!string.IsNullOrWhiteSpace(co))
                        cislo += "/" + co + coPismeno;
                    address = string.IsNullOrWhiteSpace(cislo) ? ulice : $"{ulice} {cislo}";
                }
                else
                {
                    string? textova = GetString(sidlo, "textovaAdresa");
                    // For "Hlavní 12, Praha" only "Hlavní 12" is kept; city and postal code come
                    // from their own fields.
                    if (!string.IsNullOrWhiteSpace(textova))
                        address = textova.Split(',')[0].Trim();
                }
            }

            // Plátce DPH: seznamRegistraci.stavZdrojeDph == "AKTIVNI"
            string dphState = "";
            // A missing or non-object "seznamRegistraci", or a missing state, leaves the state
            // empty, which counts as not a VAT payer.
            if (root.TryGetProperty("seznamRegistraci", out var reg)
                && reg.ValueKind == JsonValueKind.Object)
            {
                dphState = GetString(reg, "stavZdrojeDph") ?? "";
            }
            // Case is ignored, so "aktivni" also counts; the raw state is still passed on as
            // DphStavRaw.
            bool isVatPayer = string.Equals(dphState, "AKTIVNI", StringComparison.OrdinalIgnoreCase);

            DateTime? datumVzniku = null;
            // The date is parsed by current-culture rules; a non-string or unparseable value
            // leaves it null.
            if (root.TryGetProperty("datumVzniku", out var dvEl)
                && dvEl.ValueKind == JsonValueKind.String
                && DateTime.TryParse(dvEl.GetString(), out var dv))
            {
                datumVzniku = dv;
            }

            // spisovaZnacka je uvnitř dalsiUdaje[].spisovaZnacka — buď jako pole objektů
            // (s vnitřním spisovaZnacka), nebo jako string.
            // Procházíme všechny dalsiUdaje a vracíme první neprázdnou spisovou značku.
            string? spisovaZnacka = null;
            // Entries without "spisovaZnacka" are skipped, and the loop stops at the first
            // non-empty value.
            if (root.TryGetProperty("dalsiUdaje", out var dalsiUdaje) && dalsiUdaje.ValueKind == JsonValueKind.Array)
            {
                foreach (var udaj in dalsiUdaje.EnumerateArray())
                {
                    if (udaj.TryGetProperty("spisovaZnacka", out var sz))
                    {
                        // For an array only the first element's inner "spisovaZnacka" is read; an
                        // empty array or another kind sets nothing for this entry.
                        if (sz.ValueKind == JsonValueKind.Array && sz.GetArrayLength() > 0)
                        {
                            var first = sz[0];
                            if (first.TryGetProperty("spisovaZnacka", out var szStr))
                                spisovaZnacka = szStr.GetString();
                        }
                        else if (sz.ValueKind == JsonValueKind.String)
                        {
                            spisovaZnacka = sz.GetString();
                        }
                        if (!string.IsNullOrEmpty(spisovaZnacka)) break;
                    }
                }
            }

            // A blank DIČ or postal code and an empty VAT state are stored as null.
            return new AresCompanyInfo(
                Ico: ico,
                Nazev: name,
                Dic: string.IsNullOrWhiteSpace(dic) ? null : dic,
                Ulice: address,
                Mesto: city,
                Psc: string.IsNullOrWhiteSpace(psc) ? null : psc,
                PravniFormaKod: pravniFormaKod,
                PravniFormaNazev: PravniFormaLabel(pravniFormaKod),
                JePlatceDph: isVatPayer,
                DphStavRaw: string.IsNullOrEmpty(dphState) ? null : dphState,
                DatumVzniku: datumVzniku,
                SpisovaZnacka: spisovaZnacka);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Mapuje kód právní formy na lidsky čitelný název (jen nejčastější formy).
    /// </summary>
    public static string? PravniFormaLabel(string? kod) => kod switch
    {
        "101" => "Fyzická osoba podnikající",
        "102" => "Samostatně výdělečně činná osoba",
        "111" => "Veřejná obchodní společnost",
        "112" => "Společnost s ručením omezeným",
        "113" => "Společnost komanditní",
        "121" => "Akciová společnost",
        "205" => "Družstvo",
        "301" => "Státní podnik",
        "421" => "Zahraniční osoba",
        "701" => "Sdružení (svaz, spolek)",
        "705" => "Společenství vlastníků jednotek",
        "721" => "Církev / náboženská společnost",
        "731" => "Obecně prospěšná společnost",
        "751" => "Zájmové sdružení právnických osob",
        "801" => "Obec",
        "804" => "Kraj",
        _ => null
    };

    /// <summary>
    /// Returns null both for a missing property and for any non-string value, including JSON null
    /// and numbers.
    /// </summary>
    private static string? GetString(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var p)) return null;
        return p.ValueKind == JsonValueKind.String ? p.GetString() : null;
    }

    /// <summary>Vrátí číselný nebo řetězcový element jako string.</summary>
    private static string? GetIntAsString(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var p)) return null;
        return p.ValueKind switch
        {
            JsonValueKind.String => p.GetString(),
            JsonValueKind.Number => p.GetInt32().ToString(),
            _ => null
        };
    }
}

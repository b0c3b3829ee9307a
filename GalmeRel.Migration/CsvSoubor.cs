/*
 * Converts table data to and from semicolon-separated text: ZapisTabulku writes a reader's column
 * names and rows, and Nacti reads a file back as one case-insensitive column-to-value dictionary
 * per row. Writing quotes only the cells that need it, and the quote-aware Rozdel undoes that
 * quoting on read; both directions share Oddelovac.
 */
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace GalmeRel.Migration;

/// <summary>Bez závislosti na Core/EF.</summary>
public static class CsvSoubor
{
    private const char Oddelovac = ';';

    /// <summary>
    /// Overwrites the file as UTF-8 with a byte order mark. It returns only the number of data
    /// rows, so a reader with no rows gives 0 and a file holding just the header.
    /// </summary>
    public static int ZapisTabulku(IDataReader reader, string cesta)
    {
        using var sw = new StreamWriter(cesta, false, new UTF8Encoding(true));
        ZapisRadek(sw, Enumerable.Range(0, reader.FieldCount).Select(reader.GetName));
        int pocet = 0;
        while (reader.Read())
        {
            ZapisRadek(sw, Enumerable.Range(0, reader.FieldCount).Select(i => HodnotaDoCsv(reader, i)));
            pocet++;
        }
        return pocet;
    }

    /// <summary>
    /// Null becomes an empty cell, so null and empty text read back the same. DateTime is tested
    /// before IFormattable because it also implements it and would otherwise get the general
    /// format. Numbers use the invariant culture, so 12.5 is written as 12.5, never 12,5.
    /// </summary>
    private static string HodnotaDoCsv(IDataRecord reader, int i)
    {
        if (reader.IsDBNull(i))
            return string.Empty;
        var hodnota = reader.GetValue(i);
        // Binární sloupec (např. logo firmy) jde do CSV jako Base64, import ho převede zpět.
        return hodnota is DateTime dt
            ? dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
            : hodnota is IFormattable f
                ? f.ToString(null, CultureInfo.InvariantCulture)
                : hodnota is byte[] bajty
                    ? Convert.ToBase64String(bajty)
                    : hodnota.ToString() ?? string.Empty;
    }

    public static void ZapisRadek(TextWriter writer, IEnumerable<string> hodnoty)
    {
        // Rows always end in CRLF, which Rozdel treats as a single break.
        writer.Write(string.Join(Oddelovac, hodnoty.Select(Escapuj)) + "\r\n");
    }

    /// <summary>
    /// Quotes a cell only when it holds the separator, a quote or a line break, and doubles any
    /// inner quotes: a"b;c becomes "a""b;c".
    /// </summary>
    private static string Escapuj(string hodnota)
    {
        if (string.IsNullOrEmpty(hodnota))
            return string.Empty;
        if (hodnota.IndexOfAny(new[] { Oddelovac, '"', '\r', '\n' }) < 0)
            return hodnota;
        return "\"" + hodnota.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Returns null when the file is missing and an empty list when it has no rows. Header names
    /// and cells are trimmed, and rows of only blanks are skipped. Cells beyond the header or under
    /// an empty header name are dropped, and a repeated header name keeps the later cell.
    /// </summary>
    public static List<Dictionary<string, string>>? Nacti(string cesta)
    {
        if (!File.Exists(cesta))
            return null;
        var text = File.ReadAllText(cesta, new UTF8Encoding(false));
        if (text.Length > 0 && text[0] == '\uFEFF')
            text = text[1..];
        var radky = Rozdel(text);
        var result = new List<Dictionary<string, string>>();
        if (radky.Count == 0)
            return result;
        var hlavicka = radky[0].Select(h => h.Trim()).ToArray();
        foreach (var bunky in radky.Skip(1))
        {
            if (bunky.All(string.IsNullOrWhiteSpace))
                continue;
            var zaznam = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < hlavicka.Length && i < bunky.Count; i++)
            {
                if (hlavicka[i].Length > 0)
                    zaznam[hlavicka[i]] = bunky[i].Trim();
            }
            result.Add(zaznam);
        }
        return result;
    }

    /// <summary>
    /// Walks the text once with an in-quotes flag. Inside quotes, a doubled quote yields one quote,
    /// and separators and line breaks stay in the cell. CRLF, a lone CR or a lone LF each end a
    /// row, so a;"b;c" followed by CRLF gives [a, b;c].
    /// </summary>
    private static List<List<string>> Rozdel(string text)
    {
        var result = new List<List<string>>();
        var radek = new List<string>();
        var sb = new StringBuilder();
        bool inQuotes = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (inQuotes)
            {
                if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { sb.Append('"'); i++; }
                else if (c == '"') inQuotes = false;
                else sb.Append(c);
            }
            else if (c == '"')
                inQuotes = true;
            else if (c == Oddelovac) { radek.Add(sb.ToString()); sb.Clear(); }
            else if (c is '\r' or '\n')
            {
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                radek.Add(sb.ToString());
                sb.Clear();
                result.Add(radek);
                radek = new List<string>();
            }
            else
                sb.Append(c);
        }
        // Keeps a final row that has no line break after it; text that ends with a line break adds
        // no extra row.
        if (sb.Length > 0 || radek.Count > 0)
        {
            radek.Add(sb.ToString());
            result.Add(radek);
        }
        return result;
    }
}

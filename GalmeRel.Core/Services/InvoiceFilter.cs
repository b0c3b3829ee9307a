namespace GalmeRel.Core.Services;

/// <summary>
/// Filtr pro vyhledávání faktur. Všechny parametry jsou volitelné (AND logika).
/// </summary>
public class InvoiceFilter
{
    /// <summary>Číslo faktury (nebo jeho část pro LIKE vyhledávání)</summary>
    public string? CisloFaktury { get; set; }
    
    /// <summary>Název/jméno zákazníka/dodavatele (nebo jeho část pro LIKE)</summary>
    public string? Zakaznik { get; set; }
    
    /// <summary>Stav faktury (null = všechny)</summary>
    public string? Stav { get; set; }
    
    /// <summary>KodAdresare zákazníka/dodavatele (null = všichni)</summary>
    public int? KodAdresare { get; set; }
    
    /// <summary>FirmaInfoId fakturující firmy (null = všechny)</summary>
    public int? FirmaInfoId { get; set; }
    
    /// <summary>Datum vystavení OD</summary>
    public DateTime? DatumOd { get; set; }
    
    /// <summary>Datum vystavení DO</summary>
    public DateTime? DatumDo { get; set; }
    
    /// <summary>Číslo stránky (od 1)</summary>
    public int PageNumber { get; set; } = 1;
    
    /// <summary>Počet položek na stránce</summary>
    public int PageSize { get; set; } = 50;
}

/*
 * Pairs a bank transaction with the issued invoice it was matched to, if any; it counts as matched
 * whenever an invoice is set.
 */
using GalmeRel.Core.Entities;
namespace GalmeRel.Core.Models;

public class BankMatchResult
{
    public BankTransaction Transakce { get; set; } = null!;
    public FakturaVydana? SpojenaFaktura { get; set; }
    public bool JeSpojeno => SpojenaFaktura != null;
    public string? DuvodNespojeni { get; set; }
    public bool Potvrzeno { get; set; }
}

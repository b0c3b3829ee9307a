/*
 * One VAT recap row per rate. DphKc is null for CZK or when there is no positive rate.
 */
namespace GalmeRel.Core.Models;

public sealed record RadekRekapitulaceDph(int Sazba, decimal Zaklad, decimal Dph, decimal Celkem, decimal? DphKc);

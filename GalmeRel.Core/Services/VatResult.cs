/*
 * Holds per-unit and total net, VAT and gross amounts from one calculation.
 */
namespace GalmeRel.Core.Services;

public record VatResult(decimal UnitNet, decimal UnitVat, decimal UnitGross, decimal TotalNet, decimal TotalVat, decimal TotalGross);

/*
 * Generates a VAT control statement report per company and period, defaulting to a regular filing;
 * SerializeToXml then turns a report into XML.
 */
using GalmeRel.Core.Models;

namespace GalmeRel.Core.Services;

public interface IVatControlStatementService
{
    Task<VatControlStatementReport> GenerateAsync(
        int firmaInfoId,
        VatControlPeriod obdobi,
        VatControlFilingType typPodani = VatControlFilingType.Radne,
        CancellationToken ct = default);

    string SerializeToXml(VatControlStatementReport report);
}

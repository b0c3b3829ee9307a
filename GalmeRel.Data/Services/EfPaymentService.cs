/*
 * Records, edits, deletes and lists payments against issued and received invoices, keeping each
 * invoice's Stav and DatumZaplaceni in step with its payments. Every write first saves the payment
 * change, then re-reads all payment amounts for that invoice from the database. It sums them in
 * memory, passes the total with the invoice's CenaCelSDph to StavFaktury.PodlePlateb, and stores
 * the result with a second SaveChangesAsync. Issued payments also go to the optional EET service:
 * ZaraditPlatbuAsync after recording and ZrusitNeodeslanouAsync after deletion. Received payments
 * and updates make no EET call.
 */
using GalmeRel.Core.Entities;
using GalmeRel.Core.Services;
using Microsoft.EntityFrameworkCore;

namespace GalmeRel.Data.Services;

public class EfPaymentService : IPaymentService
{
    private readonly AppDbContext _db;
    /// <summary>
    /// Optional; when null, every EET step is skipped.
    /// </summary>
    private readonly IEetService? _eet;

    public EfPaymentService(AppDbContext db, IEetService? eet = null)
    {
        _db = db;
        _eet = eet;
    }

    /// <summary>
    /// Accepts either invoice type. Null, meaning FindAsync found nothing, or any other object
    /// gives a null state and passes. It throws before the payment is created, so nothing is added
    /// for a cancelled invoice.
    /// </summary>
    private static void OdmitnoutUStorna(object? doklad)
    {
        var vydana = doklad as FakturaVydana;
        var prijata = doklad as FakturaPrijata;
        var stav = vydana != null ? vydana.Stav : prijata?.Stav;
        if (stav == StavFaktury.Zruseno)
            throw new InvalidOperationException(
                "Doklad je stornovaný — platbu k němu nelze zapsat.");
    }

    public async Task<FakturaVydanaPlatba> RecordIssuedPaymentAsync(
        int invoiceId, decimal amount, DateTime paymentDate)
    {
        OdmitnoutUStorna(await _db.FakturyVydane.FindAsync(invoiceId));
        var payment = new FakturaVydanaPlatba
        {
            FakturaVydanaId = invoiceId,
            Zaplaceno = amount,
            DatumZaplaceni = paymentDate
        };
        _db.FakturyVydanePlatby.Add(payment);
        // Saved before summing because the sum query reads the database, which must already hold
        // this payment; e.g. an earlier 400 plus this 600 gives totalPaid 1000.
        await _db.SaveChangesAsync();

        // Update invoice status/payment date if fully paid
        var invoice = await _db.FakturyVydane.FindAsync(invoiceId);
        if (invoice != null)
        {
            var allPayments = await _db.FakturyVydanePlatby
                .Where(p => p.FakturaVydanaId == invoiceId)
                .Select(p => p.Zaplaceno)
                .ToListAsync();

            // Only this call's paymentDate is passed on; the dates of earlier payments are not
            // read.
            var totalPaid = allPayments.Sum();
            (invoice.Stav, invoice.DatumZaplaceni) = StavFaktury.PodlePlateb(
                invoice.Stav, invoice.DatumZaplaceni, totalPaid,
                invoice.CenaCelSDph, paymentDate);

            await _db.SaveChangesAsync();
        }

        // Runs after both saves, so payment.Id already holds the key assigned by the database.
        if (_eet != null)
            await _eet.ZaraditPlatbuAsync(payment.Id);

        return payment;
    }

    public async Task<FakturaPrijataPlatba> RecordReceivedPaymentAsync(
        int invoiceId, decimal amount, DateTime paymentDate)
    {
        // Same sequence as RecordIssuedPaymentAsync, without the EET step.
        OdmitnoutUStorna(await _db.FakturyPrijate.FindAsync(invoiceId));
        var payment = new FakturaPrijataPlatba
        {
            FakturaPrijataId = invoiceId,
            Zaplaceno = amount,
            DatumZaplaceni = paymentDate
        };
        _db.FakturyPrijatePlatby.Add(payment);
        await _db.SaveChangesAsync();

        var invoice = await _db.FakturyPrijate.FindAsync(invoiceId);
        if (invoice != null)
        {
            var allPayments = await _db.FakturyPrijatePlatby
                .Where(p => p.FakturaPrijataId == invoiceId)
                .Select(p => p.Zaplaceno)
                .ToListAsync();

            var totalPaid = allPayments.Sum();
            (invoice.Stav, invoice.DatumZaplaceni) = StavFaktury.PodlePlateb(
                invoice.Stav, invoice.DatumZaplaceni, totalPaid,
                invoice.CenaCelSDph, paymentDate);

            await _db.SaveChangesAsync();
        }

        return payment;
    }

    public async Task DeleteIssuedPaymentAsync(int paymentId)
    {
        var payment = await _db.FakturyVydanePlatby.FindAsync(paymentId);
        // An unknown id is ignored without an EET call or recalculation.
        if (payment == null) return;

        var invoiceId = payment.FakturaVydanaId;
        _db.FakturyVydanePlatby.Remove(payment);
        await _db.SaveChangesAsync();

        // Zrušit dosud neodeslanou tržbu v EET
        if (_eet != null)
        {
            // A failure here is logged and swallowed, so the invoice state is still recalculated
            // below.
            try { await _eet.ZrusitNeodeslanouAsync(paymentId); }
            catch (Exception ex) { ChybovyLog.Zapsat($"EET: zrušení tržby platby {paymentId}", ex); }
        }

        var invoice = await _db.FakturyVydane.FindAsync(invoiceId);
        if (invoice != null)
        {
            var allPayments = await _db.FakturyVydanePlatby
                .Where(p => p.FakturaVydanaId == invoiceId)
                .Select(p => p.Zaplaceno)
                .ToListAsync();

            // No payment date is passed on deletion, unlike the record and update paths.
            var totalPaid = allPayments.Sum();
            (invoice.Stav, invoice.DatumZaplaceni) = StavFaktury.PodlePlateb(
                invoice.Stav, invoice.DatumZaplaceni, totalPaid,
                invoice.CenaCelSDph);

            await _db.SaveChangesAsync();
        }
    }

    public async Task DeleteReceivedPaymentAsync(int paymentId)
    {
        var payment = await _db.FakturyPrijatePlatby.FindAsync(paymentId);
        // Mirrors DeleteIssuedPaymentAsync, without EET.
        if (payment == null) return;

        var invoiceId = payment.FakturaPrijataId;
        _db.FakturyPrijatePlatby.Remove(payment);
        await _db.SaveChangesAsync();

        var invoice = await _db.FakturyPrijate.FindAsync(invoiceId);
        if (invoice != null)
        {
            var allPayments = await _db.FakturyPrijatePlatby
                .Where(p => p.FakturaPrijataId == invoiceId)
                .Select(p => p.Zaplaceno)
                .ToListAsync();

            var totalPaid = allPayments.Sum();
            (invoice.Stav, invoice.DatumZaplaceni) = StavFaktury.PodlePlateb(
                invoice.Stav, invoice.DatumZaplaceni, totalPaid,
                invoice.CenaCelSDph);

            await _db.SaveChangesAsync();
        }
    }

    public async Task UpdateIssuedPaymentAsync(
        int paymentId, decimal newAmount, DateTime newDate, string? poznamka)
    {
        var payment = await _db.FakturyVydanePlatby.FindAsync(paymentId);
        if (payment == null) return;

        // Amount, date and note are overwritten in place; the invoice is then recalculated with
        // newDate.
        payment.Zaplaceno = newAmount;
        payment.DatumZaplaceni = newDate;
        payment.Poznamka = poznamka;
        await _db.SaveChangesAsync();

        var invoice = await _db.FakturyVydane.FindAsync(payment.FakturaVydanaId);
        if (invoice != null)
        {
            var allPayments = await _db.FakturyVydanePlatby
                .Where(p => p.FakturaVydanaId == payment.FakturaVydanaId)
                .Select(p => p.Zaplaceno)
                .ToListAsync();

            var totalPaid = allPayments.Sum();
            (invoice.Stav, invoice.DatumZaplaceni) = StavFaktury.PodlePlateb(
                invoice.Stav, invoice.DatumZaplaceni, totalPaid,
                invoice.CenaCelSDph, newDate);

            await _db.SaveChangesAsync();
        }
    }

    public async Task<List<FakturaVydanaPlatba>> GetIssuedPaymentsAsync(int invoiceId)
    {
        // Newest payment first.
        return await _db.FakturyVydanePlatby
            .Where(p => p.FakturaVydanaId == invoiceId)
            .OrderByDescending(p => p.DatumZaplaceni)
            .ToListAsync();
    }

    public async Task<List<FakturaPrijataPlatba>> GetReceivedPaymentsAsync(int invoiceId)
    {
        return await _db.FakturyPrijatePlatby
            .Where(p => p.FakturaPrijataId == invoiceId)
            .OrderByDescending(p => p.DatumZaplaceni)
            .ToListAsync();
    }

    /// <summary>
    /// Sums in memory; an invoice with no payments returns 0, a database error goes to the caller.
    /// </summary>
    public async Task<decimal> GetTotalPaidAsync(int invoiceId, bool isIssued)
    {
        // isIssued picks the issued or received payment table; the same id in the other table is
        // never read.
        if (isIssued)
        {
            var amounts = await _db.FakturyVydanePlatby
                .Where(p => p.FakturaVydanaId == invoiceId)
                .Select(p => p.Zaplaceno)
                .ToListAsync();
            return amounts.Sum();
        }
        var amounts2 = await _db.FakturyPrijatePlatby
            .Where(p => p.FakturaPrijataId == invoiceId)
            .Select(p => p.Zaplaceno)
            .ToListAsync();
        return amounts2.Sum();
    }
}

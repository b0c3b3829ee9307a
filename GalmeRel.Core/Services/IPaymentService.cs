/*
 * Records, lists and removes payments for issued and received invoices through separate entity
 * types; only issued payments have an update method.
 */
using GalmeRel.Core.Entities;

namespace GalmeRel.Core.Services;

public interface IPaymentService
{
    Task<FakturaVydanaPlatba> RecordIssuedPaymentAsync(int invoiceId, decimal amount, DateTime paymentDate);
    Task<FakturaPrijataPlatba> RecordReceivedPaymentAsync(int invoiceId, decimal amount, DateTime paymentDate);
    Task<List<FakturaVydanaPlatba>> GetIssuedPaymentsAsync(int invoiceId);
    Task<List<FakturaPrijataPlatba>> GetReceivedPaymentsAsync(int invoiceId);
    Task DeleteIssuedPaymentAsync(int paymentId);
    Task DeleteReceivedPaymentAsync(int paymentId);
    Task UpdateIssuedPaymentAsync(int paymentId, decimal newAmount, DateTime newDate, string? poznamka);
    /// <summary>
    /// isIssued tells which invoice kind invoiceId belongs to.
    /// </summary>
    Task<decimal> GetTotalPaidAsync(int invoiceId, bool isIssued);
}

/*
 * Builds and saves a draft correction invoice for an issued invoice. It loads the source invoice
 * and its items, rejects a missing or non-issued source, derives a provisional number from the
 * correction sequence, and copies the customer, seller and payment details and snapshots. Items
 * are copied in line order, then the draft is added and saved in one call.
 */
using QuadeRa.Application.Configuration;
using QuadeRa.Application.Invoices;
using QuadeRa.Domain.Entities;
using QuadeRa.Domain.Enums;
using QuadeRa.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace QuadeRa.Infrastructure.Invoices;

public sealed class InvoiceCorrectionService(
    InvoiceDbContext dbContext,
    IConfigurationService configurationService) : IInvoiceCorrectionService
{
    public async Task<Invoice> CreateCorrectionDraftAsync(Guid originalInvoiceId, CancellationToken cancellationToken = default)
    {
        // The source is read untracked with its items; it is only read from, and only the new
        // correction is added to the context.
        var original = await dbContext.Invoices
            .AsNoTracking()
            .Include(x => x.Items)
            .FirstOrDefaultAsync(x => x.Id == originalInvoiceId, cancellationToken)
            ?? throw new InvalidOperationException("Nie znaleziono faktury źródłowej.");

        // A draft or any other non-issued status is rejected, as a missing id is above.
        if (original.Status != InvoiceStatus.Issued)
        {
            throw new InvalidOperationException("Korektę można wystawić tylko do wystawionej faktury.");
        }

        var sequence = await configurationService.GetInvoiceSequenceAsync(InvoiceDocumentType.Correction, cancellationToken);
        var today = DateOnly.FromDateTime(DateTime.Today);
        var prefix = InvoiceNumberFormatter.Preview(sequence, today).NextNumber;
        // The number is the previewed sequence number, a dash and the first six hex digits of a
        // new GUID; for a four-character prefix the slice keeps 4 + 7 = 11 characters.
        var correction = new Invoice
        {
            DocumentType = InvoiceDocumentType.Correction,
            Status = InvoiceStatus.Draft,
            InvoiceNumber = $"{prefix}-{Guid.NewGuid():N}"[..(prefix.Length + 7)],
            IssueDate = today,
            ServiceDate = today,
            PaymentDueDate = today,
            CurrencyCode = original.CurrencyCode,
            Language = original.Language,
            PaymentStatus = original.PaymentStatus,
            PrintFooter = await configurationService.IsInvoiceFooterEnabledAsync(cancellationToken),
            CustomerId = original.CustomerId,
            PaymentMethodId = original.PaymentMethodId,
            PaymentAccountId = original.PaymentAccountId,
            PaymentMethodSnapshot = original.PaymentMethodSnapshot,
            PaymentAccountSnapshot = original.PaymentAccountSnapshot,
            SellerSnapshot = original.SellerSnapshot,
            CustomerSnapshot = original.CustomerSnapshot,
            OriginalInvoiceId = original.Id,
            OriginalInvoiceNumber = original.InvoiceNumber,
            OriginalIssueDate = original.IssueDate,
            OriginalKsefNumber = original.OriginalKsefNumber,
            CorrectionCreatedAt = DateTimeOffset.UtcNow
        };

        // Items are copied in LineNumber order without their ids, so each copy becomes a new row
        // under the correction.
        foreach (var item in original.Items.OrderBy(x => x.LineNumber))
        {
            correction.AddItem(new InvoiceItem
            {
                ProductServiceId = item.ProductServiceId,
                NameSnapshot = item.NameSnapshot,
                DescriptionSnapshot = item.DescriptionSnapshot,
                UnitSnapshot = item.UnitSnapshot,
                Quantity = item.Quantity,
                UnitPrice = item.UnitPrice
            });
        }
        // The saved draft is returned, including values set during saving.
        dbContext.Invoices.Add(correction);
        await dbContext.SaveChangesAsync(cancellationToken);
        return correction;
    }
}

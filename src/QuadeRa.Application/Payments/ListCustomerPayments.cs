/*
 * Two read models for customer payments: a full list row, and a slimmer entry carrying each
 * payment's available amount.
 */
using QuadeRa.Domain.Enums;

namespace QuadeRa.Application.Payments;

/// <summary>
/// CustomerName is required here, while project or service and payment method names may be null.
/// </summary>
public sealed record CustomerPaymentListItem(
    Guid Id,
    DateOnly Date,
    Guid CustomerId,
    string CustomerName,
    string? ProjectOrService,
    string? PaymentMethodName,
    decimal Amount,
    string CurrencyCode,
    decimal SettledAmount,
    decimal ReservedAmount,
    decimal AvailableAmount,
    PaymentRecordStatus Status);

/// <summary>
/// Drops the list row's customer fields, settled and reserved amounts, and status.
/// </summary>
public sealed record AvailableCustomerPayment(
    Guid Id,
    DateOnly Date,
    string? ProjectOrService,
    string? PaymentMethodName,
    decimal Amount,
    string CurrencyCode,
    decimal AvailableAmount);

/*
 * A single validation failure: field name plus Polish message.
 */
namespace QuadeRa.Application.Customers;

public sealed record CustomerValidationIssue(string Field, string Message);

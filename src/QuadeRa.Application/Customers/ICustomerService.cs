/*
 * Declares asynchronous customer operations: search and recent listings return lightweight
 * CustomerListItem rows, while GetAsync and SaveAsync work on the full Customer entity.
 */
using QuadeRa.Domain.Entities;

namespace QuadeRa.Application.Customers;

public interface ICustomerService
{
    Task<IReadOnlyList<CustomerListItem>> SearchAsync(CustomerSearchOptions options, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<CustomerListItem>> GetRecentAsync(int take = 10, CancellationToken cancellationToken = default);

    Task<Customer?> GetAsync(Guid id, CancellationToken cancellationToken = default);

    Task<Customer> SaveAsync(Customer customer, CancellationToken cancellationToken = default);

    /// <summary>
    /// Changes the active flag by id; this interface declares no delete for customers.
    /// </summary>
    Task SetActiveAsync(Guid id, bool isActive, CancellationToken cancellationToken = default);
}

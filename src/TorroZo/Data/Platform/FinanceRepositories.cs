/*
 * Gives invoices, payments and expenses each an interface and an implementation on the platform
 * repository base. Get, create, update and delete come from the base, and each class adds only a
 * ListAsync that hands a filter predicate to the base PageAsync. A null filter argument turns its
 * condition off. The payment interface offers no update or delete.
 */
using TorroZo.Biz.Finance;

namespace TorroZo.Data.Platform;

/// <summary>Invoices; a list filters by customer and by status (ignoring case) when they are given.</summary>
public interface IInvoiceRepository
{
    Task<Invoice?> GetByIdAsync(string id);
    Task<List<Invoice>> ListAsync(int page, int pageSize, string? customerId, string? status);
    Task<Invoice> CreateAsync(Invoice invoice);
    Task<bool> UpdateAsync(Invoice invoice);
    Task<bool> DeleteAsync(string id);
}

public class InvoiceRepository(PlatformDb db) : PlatformRepository<Invoice>(db), IInvoiceRepository
{
    /// <summary>
    /// Customer id must match exactly, while status compares ordinally ignoring case, so "Paid" and
    /// "PAID" both match a stored "paid".
    /// </summary>
    public Task<List<Invoice>> ListAsync(int page, int pageSize, string? customerId, string? status)
        => PageAsync(page, pageSize, i => (customerId == null || i.CustomerId == customerId)
                                          && (status == null || string.Equals(i.Status, status, StringComparison.OrdinalIgnoreCase)));
}

/// <summary>Payments received against invoices; a list filters by invoice when one is given.</summary>
public interface IPaymentRepository
{
    Task<Payment?> GetByIdAsync(string id);
    Task<List<Payment>> ListAsync(int page, int pageSize, string? invoiceId);
    Task<Payment> CreateAsync(Payment payment);
}

public class PaymentRepository(PlatformDb db) : PlatformRepository<Payment>(db), IPaymentRepository
{
    /// <summary>
    /// With a null invoice id every payment passes, so the page spans all invoices.
    /// </summary>
    public Task<List<Payment>> ListAsync(int page, int pageSize, string? invoiceId)
        => PageAsync(page, pageSize, p => invoiceId == null || p.InvoiceId == invoiceId);
}

/// <summary>Expenses; a list filters by category when one is given.</summary>
public interface IExpenseRepository
{
    Task<Expense?> GetByIdAsync(string id);
    Task<List<Expense>> ListAsync(int page, int pageSize, string? category);
    Task<Expense> CreateAsync(Expense expense);
    Task<bool> UpdateAsync(Expense expense);
    Task<bool> DeleteAsync(string id);
}

public class ExpenseRepository(PlatformDb db) : PlatformRepository<Expense>(db), IExpenseRepository
{
    /// <summary>
    /// Category matches exactly, case included, unlike the invoice status filter.
    /// </summary>
    public Task<List<Expense>> ListAsync(int page, int pageSize, string? category)
        => PageAsync(page, pageSize, e => category == null || e.Category == category);
}

/*
 * Groups invoice, payment and expense operations over three injected repositories. Each public
 * method awaits exactly one call on one repository, passes its arguments through unchanged and
 * returns that call's result. Validation, paging rules and not-found handling therefore all come
 * from the repositories. No method here touches more than one repository, so creating a payment
 * does not alter any invoice through this class.
 */
using TorroZo.Biz.Finance;
using TorroZo.Data.Platform;

namespace TorroZo.Services.Platform.Biz.Finance;

/// <summary>
/// Finance service for business logic operations
/// </summary>
public class FinanceService : IScopedService, IOEliteService
{
    /// <summary>
    /// Invoices, payments and expenses each have their own repository; these three fields are set
    /// once in the constructor and never reassigned.
    /// </summary>
    private readonly IInvoiceRepository _invoiceRepository;
    private readonly IPaymentRepository _paymentRepository;
    private readonly IExpenseRepository _expenseRepository;

    /// <summary>
    /// Initializes a new instance of FinanceService
    /// </summary>
    /// <param name="invoiceRepository">The invoice repository</param>
    /// <param name="paymentRepository">The payment repository</param>
    /// <param name="expenseRepository">The expense repository</param>
    public FinanceService(
        IInvoiceRepository invoiceRepository,
        IPaymentRepository paymentRepository,
        IExpenseRepository expenseRepository)
    {
        _invoiceRepository = invoiceRepository;
        _paymentRepository = paymentRepository;
        _expenseRepository = expenseRepository;
    }

    // ===== INVOICE OPERATIONS =====

    public async Task<Invoice?> GetInvoiceByIdAsync(string id)
    {
        return await _invoiceRepository.GetByIdAsync(id);
    }

    /// <summary>
    /// Page defaults to 1 and pageSize to 20; a null customerId or status is passed on as is,
    /// leaving its meaning to the repository.
    /// </summary>
    public async Task<List<Invoice>> ListInvoicesAsync(
        int page = 1,
        int pageSize = 20,
        string? customerId = null,
        string? status = null)
    {
        return await _invoiceRepository.ListAsync(page, pageSize, customerId, status);
    }

    public async Task<Invoice> CreateInvoiceAsync(Invoice invoice)
    {
        return await _invoiceRepository.CreateAsync(invoice);
    }

    /// <summary>
    /// The returned flag is the repository's answer; no existence check is made here before
    /// updating.
    /// </summary>
    public async Task<bool> UpdateInvoiceAsync(Invoice invoice)
    {
        return await _invoiceRepository.UpdateAsync(invoice);
    }

    public async Task<bool> DeleteInvoiceAsync(string id)
    {
        return await _invoiceRepository.DeleteAsync(id);
    }

    // ===== PAYMENT OPERATIONS =====

    public async Task<Payment?> GetPaymentByIdAsync(string id)
    {
        return await _paymentRepository.GetByIdAsync(id);
    }

    /// <summary>
    /// Payments can be narrowed to one invoice by invoiceId; with the defaults the first 20 are
    /// requested.
    /// </summary>
    public async Task<List<Payment>> ListPaymentsAsync(
        int page = 1,
        int pageSize = 20,
        string? invoiceId = null)
    {
        return await _paymentRepository.ListAsync(page, pageSize, invoiceId);
    }

    public async Task<Payment> CreatePaymentAsync(Payment payment)
    {
        return await _paymentRepository.CreateAsync(payment);
    }

    // ===== EXPENSE OPERATIONS =====

    public async Task<Expense?> GetExpenseByIdAsync(string id)
    {
        return await _expenseRepository.GetByIdAsync(id);
    }

    /// <summary>
    /// Expenses filter by category rather than by customer or status, using the same defaults of
    /// page 1 and size 20.
    /// </summary>
    public async Task<List<Expense>> ListExpensesAsync(
        int page = 1,
        int pageSize = 20,
        string? category = null)
    {
        return await _expenseRepository.ListAsync(page, pageSize, category);
    }

    public async Task<Expense> CreateExpenseAsync(Expense expense)
    {
        return await _expenseRepository.CreateAsync(expense);
    }

    public async Task<bool> UpdateExpenseAsync(Expense expense)
    {
        return await _expenseRepository.UpdateAsync(expense);
    }

    public async Task<bool> DeleteExpenseAsync(string id)
    {
        return await _expenseRepository.DeleteAsync(id);
    }
}

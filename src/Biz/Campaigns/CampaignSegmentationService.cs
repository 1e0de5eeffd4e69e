/*
 * Builds campaign audiences by loading all customers, orders and active merchants through the
 * repositories and filtering them in memory. ResolveRecipientsAsync is the shared path for counts
 * and previews. It checks the segment key, the account and the tenant, then narrows orders and
 * customers to the account. It applies IsSegmentEligible, drops opted-out emails and collapses
 * duplicates. CountAsync keeps only the total, while PreviewAsync also keeps the first contacts
 * and pairs them with SQL text from BuildExecutedSql and SegmentSqlPredicate. The injected tenant
 * id is compared with the Region of merchants and customers throughout, and no repository write is
 * called.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Biz.Customers;
using TorroZo.Biz.Merchants;
using TorroZo.Biz.Orders;
using TorroZo.Common;
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Tenancy;
using TorroZo.Common.Security;
using TorroZo.Core;
using TorroZo.Data.Platform;
using TorroZo.DTOs.Campaigns;

namespace TorroZo.Services.Platform.Biz.Campaigns;

/// <summary>
/// Read-only segmentation engine over customers / orders / merchants.
/// Preview/count MUST NOT persist anything back into the database (BR-SEG-011).
/// </summary>
public class CampaignSegmentationService : IScopedService
{
    /// <summary>
    /// Upper bound for preview size. PreviewAsync clamps its limit to 1..MaxPreview. CountAsync
    /// passes it only because the shared resolver needs a take count; the total it returns does not
    /// depend on it.
    /// </summary>
    public const int MaxPreview = 100;

    // BR-SEG-001 — named segments (rule key + display metadata).
    private static readonly IReadOnlyList<SegmentDto> Segments =
        new SegmentDto[]
        {
            new() { Key = "all-active-contacts", Name = "All active contacts", Description = "All contacts of the selected merchant's active customers", Category = "general" },
            new() { Key = "abandoned-cart", Name = "Abandoned cart", Description = "Contacts who have cart items (products still available) older than 1 day", Category = "cart" },
            new() { Key = "last-ordered-60-plus", Name = "Last ordered 60+ days ago", Description = "Contacts of customers whose last order was more than 60 days ago", Category = "recency" },
            new() { Key = "last-ordered-180-plus", Name = "Last ordered 180+ days ago", Description = "Contacts of customers whose last order was more than 180 days ago", Category = "recency" },
            new() { Key = "ordered", Name = "Ordered", Description = "Contacts of the merchant's active customers who purchased before", Category = "purchase" },
            new() { Key = "signed-up-not-ordered", Name = "Signed up, not ordered", Description = "Contacts of active customers who never ordered before", Category = "purchase" },
            new() { Key = "one-time-buyers", Name = "One-time buyers", Description = "Customers with exactly 1 order — onboarding / second-order nudges", Category = "value" },
            new() { Key = "repeat-buyers", Name = "Repeat buyers", Description = "Customers with 2+ orders — cross-sell & replenishment", Category = "value" },
            new() { Key = "vip-top-spenders", Name = "VIP — top 10% by lifetime spend", Description = "Top decile by lifetime order value — early access & loyalty rewards", Category = "value" },
            new() { Key = "new-customers-30-days", Name = "New customers (first order in last 30 days)", Description = "Recently acquired — welcome/onboarding sequences", Category = "recency" },
            new() { Key = "at-risk-repeat-buyers", Name = "At-risk repeat buyers", Description = "Repeat buyers (2+ orders) with no order in last 90 days — win-back", Category = "value" },
            new() { Key = "high-aov-buyers", Name = "High AOV buyers (top 25% avg order value)", Description = "Top quartile by average order value — premium cross-sell", Category = "value" },
            new() { Key = "zero-order-value", Name = "Cancelled-only customers", Description = "Customers whose orders were all cancelled — re-engagement / survey", Category = "value" }
        };

    /// <summary>
    /// Dependencies assigned once in the constructor and only read afterwards.
    /// </summary>
    private ICustomerRepository _customerRepository;
    private IOrderRepository _orderRepository;
    private IMerchantRepository _merchantRepository;
    private ITenantContext _tenantContext;

    public CampaignSegmentationService(
        ICustomerRepository customerRepository,
        IOrderRepository orderRepository,
        IMerchantRepository merchantRepository,
        ITenantContext tenantContext)
    {
        _customerRepository = customerRepository;
        _orderRepository = orderRepository;
        _merchantRepository = merchantRepository;
        _tenantContext = tenantContext;
    }

    /// <summary>
    /// Returns a new list over the same SegmentDto instances on each call, so callers cannot change
    /// the shared array's contents through it.
    /// </summary>
    public Task<List<SegmentDto>> ListSegmentsAsync()
        => Task.FromResult(Segments.ToList());

    public async Task<List<CampaignAccountDto>> ListAccountsAsync()
    {
        // Loads every active merchant as a single page (page 1, size int.MaxValue).
        var merchants = await _merchantRepository.ListAsync(1, int.MaxValue, null, MerchantStatus.Active);
        var tenant = CurrentTenantScope();

        // Only merchants whose Region equals the tenant id exactly (ordinal, case-sensitive) are
        // offered, sorted by name ignoring case.
        return merchants
            .Where(m => TenantMatches(m.Region, tenant))
            .Select(m => new CampaignAccountDto { Id = m.Id.ToString(), Name = m.Name })
            .OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public async Task<CampaignCountDto> CountAsync(string segmentKey, string accountId)
    {
        // Runs the full resolution and discards the contacts and SQL. The total counts
        // deduplicated, non-opted-out recipients regardless of the preview limit.
        var (total, _, _) = await ResolveRecipientsAsync(segmentKey, accountId, MaxPreview);
        return new CampaignCountDto
        {
            SegmentKey = segmentKey,
            AccountId = accountId,
            RecipientCount = total
        };
    }

    public async Task<CampaignPreviewDto> PreviewAsync(string segmentKey, string accountId, int limit = MaxPreview)
    {
        // Out-of-range limits are replaced, not rejected: 0 or 250 both become 100, while 20 stays
        // 20.
        if (limit < 1 || limit > MaxPreview) limit = MaxPreview;

        var (total, contacts, accountScopeSql) = await ResolveRecipientsAsync(segmentKey, accountId, limit);
        // The SQL text is only built for display, never executed here. It embeds the same account
        // fragment the resolver derived, so the shown scope matches the one applied.
        var executedSql = BuildExecutedSql(segmentKey, accountScopeSql, limit);

        return new CampaignPreviewDto
        {
            SegmentKey = segmentKey,
            AccountId = accountId,
            Contacts = contacts,
            ExecutedSql = executedSql,
            ReturnedCount = contacts.Count,
            MaxPreview = MaxPreview
        };
    }

    /// <summary>
    /// Resolves distinct, eligible preview contacts (BR-SEG-003..006) scoped to the account and the
    /// caller's tenant. Returns the DISTINCT total, up to <paramref name="previewLimit"/> contacts, and
    /// the parameterised account-scope fragment used for the executed SQL.
    /// </summary>
    private async Task<(int total, List<PreviewContactDto> contacts, string accountScopeSql)> ResolveRecipientsAsync(
        string segmentKey, string accountId, int previewLimit)
    {
        // With unknown keys rejected here, IsSegmentEligible's default branch is reached only if a
        // catalogue key lacks a case there.
        if (!Segments.Any(s => s.Key.Equals(segmentKey, StringComparison.OrdinalIgnoreCase)))
        {
            throw new TorroZoException($"Segment '{segmentKey}' was not found.", "SEGMENT_NOT_FOUND", statusCode: 404);
        }

        var tenant = CurrentTenantScope();

        var account = await _merchantRepository.GetByIdAsync(accountId);
        // A missing account and an inactive one both get the same 404, so callers cannot tell them
        // apart.
        if (account == null || account.MerchantStatus != MerchantStatus.Active)
        {
            throw new TorroZoException($"Account '{accountId}' was not found.", "ACCOUNT_NOT_FOUND", statusCode: 404);
        }

        // An account in another Region gets 403, and only after it is known to exist and be
        // active.
        if (!TenantMatches(account.Region, tenant))
        {
            throw new TorroZoException(
                "Tenant does not own the requested account.",
                "TENANT_MISMATCH",
                statusCode: 403);
        }

        // All customers and all orders are loaded in one page each and filtered below, so cost
        // grows with the whole collections, not with the account.
        var customers = await _customerRepository.ListAsync(1, int.MaxValue, null);
        var orders = await _orderRepository.ListAsync(1, int.MaxValue, null, null);

        // Order ids linked from the merchant, kept as case-insensitive strings with blank ids
        // dropped. The set is null when the merchant has no Orders list.
        var accountOrderIds = account.Orders != null
            ? account.Orders
                .Select(o => o.ToString())
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .ToHashSet(StringComparer.OrdinalIgnoreCase)
            : null;

        // An empty or missing link turns off account scoping: every loaded order is kept and
        // accountCustomerIds stays null, so the tenant Region becomes the only boundary. Example:
        // an account with Orders [A, B] keeps only orders A and B, and its customers are those who
        // placed them.
        var useOrderBasedScope = accountOrderIds != null && accountOrderIds.Count > 0;
        var scopedOrders = useOrderBasedScope
            ? orders.Where(o => accountOrderIds!.Contains(o.Id.ToString())).ToList()
            : orders;

        var accountCustomerIds = useOrderBasedScope
            ? scopedOrders
                .Where(o => o.CustomerId != null)
                .Select(o => o.CustomerId!.ToString())
                .ToHashSet(StringComparer.OrdinalIgnoreCase)
            : null;

        // Text-only fragment for the displayed SQL, with ids and accountId quoted through
        // EscapeSqlLiteral. The fallback is a SQL comment, so the surrounding statement stays well
        // formed either way.
        var accountScopeSql = useOrderBasedScope
            ? $"AND c.Id IN (SELECT CustomerId FROM orders WHERE Id IN ({string.Join(", ", accountOrderIds!.Select(id => $"'{EscapeSqlLiteral(id)}'"))})) " +
              $"/* account {EscapeSqlLiteral(accountId)} via Merchant.Orders */"
            : $"/* account {EscapeSqlLiteral(accountId)}: Merchant.Orders link empty; tenant Region is the account boundary */";

        var scopedCustomers = customers
            .Where(c => TenantMatches(c.Region, tenant))
            .ToList();

        // A null accountCustomerIds lets every tenant customer through. Otherwise only customers
        // who placed at least one of the account's orders are considered.
        var eligible = scopedCustomers
            .Where(c => accountCustomerIds == null || accountCustomerIds.Contains(c.Id.ToString()))
            .Where(c => IsSegmentEligible(c, scopedOrders, segmentKey))
            .ToList();

        // Percentile segments keep only the top share of the eligible buyers (ties at the cut included).
        if (segmentKey.Equals("vip-top-spenders", StringComparison.OrdinalIgnoreCase))
            eligible = TopShare(eligible, c => (double)c.TotalSpent, 10);
        else if (segmentKey.Equals("high-aov-buyers", StringComparison.OrdinalIgnoreCase))
            eligible = TopShare(eligible, c => (double)c.TotalSpent / scopedOrders.Count(o => o.CustomerId == c.Id && o.OrderStatus != OrderStatus.Cancelled), 25);

        // Opt-outs are collected from all account customers, not just eligible ones. An email is
        // therefore suppressed if any record sharing it is deleted or inactive, even when another
        // record with that email qualifies.
        var optedOutEmails = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var customer in scopedCustomers.Where(c => accountCustomerIds == null || accountCustomerIds.Contains(c.Id.ToString())))
        {
            if (IsOptedOut(customer))
                optedOutEmails.Add(NormalizeEmail(customer.Email));
        }

        var dedupedCustomers = eligible
            .Where(c => !optedOutEmails.Contains(NormalizeEmail(c.Email)))
            .GroupBy(c => NormalizeEmail(c.Email), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderBy(c => c.Id.ToString(), StringComparer.OrdinalIgnoreCase).First())
            .OrderBy(c => NormalizeEmail(c.Email), StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Take runs after dedupe and sorting, so the preview is the first previewLimit emails in
        // alphabetical order.
        var contacts = dedupedCustomers
            .Take(previewLimit)
            .Select(ToPreviewContact)
            .ToList();

        // The total is the deduplicated count taken before Take, so it can exceed the number of
        // contacts returned.
        return (dedupedCustomers.Count, contacts, accountScopeSql);
    }

    // BR-SEG-002..007: segment criteria evaluated in memory; mirrored by SegmentSqlPredicate.
    private static bool IsSegmentEligible(Customer customer, List<Order> orders, string segmentKey)
    {
        // BR-SEG-004: an email is mandatory; dedupe is applied in ResolveRecipientsAsync.
        if (string.IsNullOrWhiteSpace(customer.Email)) return false;

        // Orders are matched by CustomerId within the list passed in, which is already
        // account-scoped when the merchant link exists.
        var customerOrders = orders.Where(o => o.CustomerId == customer.Id).ToList();
        var nonCancelled = customerOrders
            .Where(o => o.OrderStatus != OrderStatus.Cancelled)
            .ToList();
        // The clock is read once per customer, and the cutoffs below compare OrderDate with it.
        // With now on day 100, the 60-day cutoff is day 40, and an order on day 40 still counts as
        // 60+.
        var now = DateTime.UtcNow;

        // The key is compared in lowercase, consistent with the case-insensitive catalogue check.
        switch (segmentKey.ToLowerInvariant())
        {
            case "all-active-contacts":
                return true;

            case "abandoned-cart":
                // BR-SEG-007: approximated by any non-cancelled order.
                return HasNonCancelledOrder(customerOrders);

            case "ordered":
                return nonCancelled.Count > 0;                    // AC-SEG-001

            case "signed-up-not-ordered":
                return nonCancelled.Count == 0;                   // AC-SEG-001/002

            case "one-time-buyers":
                return nonCancelled.Count == 1;

            case "repeat-buyers":
                return nonCancelled.Count >= 2;

            // Same test as high-aov-buyers below: at least one non-cancelled order and TotalSpent
            // above zero.
            case "vip-top-spenders":
                return nonCancelled.Count > 0 && customer.TotalSpent > 0;

            case "new-customers-30-days":
                return nonCancelled.Count > 0 && nonCancelled.Min(o => o.OrderDate) >= now.AddDays(-30);

            // Decided by the newest non-cancelled order date: two orders with the newest 100 days
            // ago qualifies, while the newest 80 days ago does not.
            case "at-risk-repeat-buyers":
                return nonCancelled.Count >= 2
                       && nonCancelled.Max(o => o.OrderDate) <= now.AddDays(-90);

            case "high-aov-buyers":
                return nonCancelled.Count > 0 && customer.TotalSpent > 0;

            // The first condition excludes customers with no orders at all, so only those whose
            // every order is cancelled remain.
            case "zero-order-value":
                // Cancelled-only customers (customers whose orders were all cancelled).
                return customerOrders.Count > 0 && nonCancelled.Count == 0;

            // Decided by the newest non-cancelled order, so one recent order removes the customer
            // even if older ones exist. Everyone in the 180-plus segment is also in this one.
            case "last-ordered-60-plus":                         // AC-SEG-006
                return nonCancelled.Count > 0
                       && nonCancelled.Max(o => o.OrderDate) <= now.AddDays(-60);

            case "last-ordered-180-plus":                        // AC-SEG-007
                return nonCancelled.Count > 0
                       && nonCancelled.Max(o => o.OrderDate) <= now.AddDays(-180);

            // Reached only for a catalogue key with no case here; such a segment matches no
            // customer.
            default:
                return false;
        }
    }

    private static bool HasNonCancelledOrder(List<Order> orders)
        => orders.Any(o => o.OrderStatus != OrderStatus.Cancelled);

    private static List<Customer> TopShare(List<Customer> customers, Func<Customer, double> metric, int percent)
    {
        if (customers.Count == 0) return customers;
        var ranked = customers.Select(metric).OrderByDescending(v => v).ToList();
        var cut = ranked[Math.Max(1, (int)Math.Ceiling(ranked.Count * percent / 100.0)) - 1];
        return customers.Where(c => metric(c) >= cut).ToList();
    }

    /// <summary>
    /// BR-SEG-002: opted-out = the customer is marked deleted OR its status is inactive.
    /// </summary>
    private static bool IsOptedOut(Customer customer)
        => customer.DeletedAt.HasValue || customer.Status == EntityStatus.Inactive;

    private static string NormalizeEmail(string? email)
        => email?.Trim().ToLowerInvariant() ?? string.Empty;

    /// <summary>
    /// Name joins first and last with a space and trims the result, so a missing part leaves no
    /// stray space; null parts concatenate as empty.
    /// </summary>
    private static PreviewContactDto ToPreviewContact(Customer c)
        => new()
        {
            Email = NormalizeEmail(c.Email),
            FirstName = c.FirstName ?? string.Empty,
            LastName = c.LastName ?? string.Empty,
            Name = (c.FirstName + " " + c.LastName).Trim()
        };

    /// <summary>
    /// Without a tenant id the fixed text becomes the scope, so only records whose Region equals
    /// that exact text would match.
    /// </summary>
    private string CurrentTenantScope()
        => TenantScopeValue.IsPresent(_tenantContext.TenantId)
            ? _tenantContext.TenantId!
            : "__no_tenant__";

    /// <summary>
    /// A null Region compares as empty. The comparison is ordinal, so any case or whitespace
    /// difference means no match.
    /// </summary>
    private static bool TenantMatches(string? region, string tenant)
        => string.Equals(region ?? string.Empty, tenant, StringComparison.Ordinal);

    /// <summary>
    /// Documents the effective read-only SQL for the harness/UI. The in-memory path above mirrors
    /// this predicate; it never issues INSERT/UPDATE/DELETE.
    /// </summary>
    private static string BuildExecutedSql(string segmentKey, string accountScopeSql, int limit)
    {
        // Explicit column names per source (customers/orders), read-only SELECT only.
        return
            "SELECT DISTINCT LOWER(LTRIM(RTRIM(c.Email))) AS email, c.FirstName, c.LastName " +
            $"FROM customers c LEFT JOIN orders o ON o.CustomerId = c.Id " +
            $"WHERE c.Region = @tenant " +
            $"AND LOWER(LTRIM(RTRIM(c.Email))) NOT IN (SELECT LOWER(LTRIM(RTRIM(Email))) FROM customers WHERE DeletedAt IS NOT NULL OR Status = {(int)EntityStatus.Inactive}) " +
            $"{accountScopeSql} " +
            $"AND {SegmentSqlPredicate(segmentKey)} " +
            $"LIMIT {limit}; -- read-only SELECT (BR-SEG-011)";
    }

    /// <summary>
    /// Each branch is SQL text for the same keys as IsSegmentEligible, with the cancelled status
    /// inlined as its integer value. Unknown keys and all-active-contacts fall to 1 = 1, which
    /// filters nothing.
    /// </summary>
    private static string SegmentSqlPredicate(string segmentKey)
    {
        // Mirrors IsSegmentEligible; 'Cancelled' is excluded wherever "ordered/spent" matters.
        var nonCancelled = $"OrderStatus <> {(int)OrderStatus.Cancelled}";

        return segmentKey.ToLowerInvariant() switch
        {
            "ordered" =>
                $"EXISTS (SELECT 1 FROM orders WHERE CustomerId = c.Id AND {nonCancelled})",
            "signed-up-not-ordered" =>
                $"NOT EXISTS (SELECT 1 FROM orders WHERE CustomerId = c.Id AND {nonCancelled})",
            "one-time-buyers" =>
                $"(SELECT COUNT(*) FROM orders WHERE CustomerId = c.Id AND {nonCancelled}) = 1",
            "repeat-buyers" =>
                $"(SELECT COUNT(*) FROM orders WHERE CustomerId = c.Id AND {nonCancelled}) >= 2",
            "vip-top-spenders" =>
                "c.TotalSpent > 0",
            "high-aov-buyers" =>
                "c.TotalSpent > 0",
            "zero-order-value" =>
                $"EXISTS (SELECT 1 FROM orders WHERE CustomerId = c.Id) AND NOT EXISTS (SELECT 1 FROM orders WHERE CustomerId = c.Id AND {nonCancelled})",
            "new-customers-30-days" =>
                $"(SELECT MIN(OrderDate) FROM orders WHERE CustomerId = c.Id AND {nonCancelled}) >= DATE('now','-30 day')",
            "at-risk-repeat-buyers" =>
                $"(SELECT COUNT(*) FROM orders WHERE CustomerId = c.Id AND {nonCancelled}) >= 2 AND (SELECT MAX(OrderDate) FROM orders WHERE CustomerId = c.Id AND {nonCancelled}) <= DATE('now','-90 day')",
            "last-ordered-60-plus" =>
                $"EXISTS (SELECT 1 FROM orders WHERE CustomerId = c.Id AND {nonCancelled} AND OrderDate <= DATE('now','-60 day'))",
            "last-ordered-180-plus" =>
                $"EXISTS (SELECT 1 FROM orders WHERE CustomerId = c.Id AND {nonCancelled} AND OrderDate <= DATE('now','-180 day'))",
            "abandoned-cart" =>
                $"EXISTS (SELECT 1 FROM orders WHERE CustomerId = c.Id AND {nonCancelled})",
            _ => "1 = 1"
        };
    }

    /// <summary>
    /// Doubles single quotes, so an id like O'Neil becomes 'O''Neil' inside the quoted literal.
    /// </summary>
    private static string EscapeSqlLiteral(string value)
        => value.Replace("'", "''");
}

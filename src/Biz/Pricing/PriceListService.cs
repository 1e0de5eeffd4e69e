/*
 * Validates, normalizes and persists price lists and their assignments through the repositories,
 * and resolves which list applies to a customer. Writes follow a fixed order: look up or check
 * input, validate, normalize, persist, then audit and log. Price resolution loads the customer's
 * own assignment and the assignment of the customer's group. It keeps only active lists and hands
 * both to PriceListResolver together with the group id. Audit failures are caught and logged, so
 * they never change an operation's result.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Biz.Pricing;
using TorroZo.Biz.Products;
using TorroZo.Common.Security;
using TorroZo.Data.Platform;

namespace TorroZo.Services.Platform.Biz.Pricing
{
    /// <summary>
    /// Owns price lists, their entries and their customer/customer-group assignments, and
    /// decides which negotiated price applies for a given customer, quantity and currency.
    /// </summary>
    public class PriceListService : IScopedService, IOEliteService
    {
        private readonly IPriceListRepository _repository;
        private readonly IPriceListAssignmentRepository _assignmentRepository;
        private readonly ICustomerRepository _customerRepository;
        private readonly IAuditService _auditService;
        private readonly ILogger<PriceListService> _logger;
        private readonly ITenantContext _tenantContext;

        /// <summary>
        /// Category passed with every audit record written by LogAuditAsync.
        /// </summary>
        private const string AuditCategory = "Pricing";
        private const string ResourcePriceList = "PriceList";
        private const string ResourceAssignment = "PriceListAssignment";

        public PriceListService(
            IPriceListRepository repository,
            IPriceListAssignmentRepository assignmentRepository,
            ICustomerRepository customerRepository,
            IAuditService auditService,
            ILogger<PriceListService> logger,
            ITenantContext tenantContext)
        {
            _repository = repository;
            _assignmentRepository = assignmentRepository;
            _customerRepository = customerRepository;
            _auditService = auditService;
            _logger = logger;
            // Only the tenant context is null-checked here; a null for any other dependency
            // surfaces on its first use.
            _tenantContext = tenantContext ?? throw new ArgumentNullException(nameof(tenantContext));
        }

        public Task<PriceList> GetByIdAsync(string id)
        {
            return _repository.GetByIdAsync(id);
        }

        /// <summary>
        /// Paging, search and active filtering are passed unchanged to the repository; CountAsync
        /// takes the same filters so a caller can compute page totals.
        /// </summary>
        public Task<List<PriceList>> ListAsync(int page = 1, int pageSize = 20, string search = null, bool? isActive = null)
        {
            return _repository.ListAsync(page, pageSize, search, isActive);
        }

        public Task<int> CountAsync(string search = null, bool? isActive = null)
        {
            return _repository.CountAsync(search, isActive);
        }

        public Task<PriceListAssignment> GetAssignmentByIdAsync(string id)
        {
            return _assignmentRepository.GetByIdAsync(id);
        }

        public Task<List<PriceListAssignment>> ListAssignmentsAsync(string priceListId = null, string customerId = null, string customerGroupId = null)
        {
            return _assignmentRepository.ListAsync(priceListId, customerId, customerGroupId);
        }

        public async Task<PriceListOperationResult> CreateAsync(PriceList priceList)
        {
            ArgumentNullException.ThrowIfNull(priceList);

            // Validation runs before Normalize because Normalize trims Name and Currency and would
            // throw on the null values that validation rejects with a message.
            var validationError = ValidatePriceList(priceList);
            if (validationError != null)
            {
                // A rejected create is audited under the id supplied by the caller, since nothing
                // has been persisted.
                await LogAuditAsync("PriceListCreate", priceList.Id.ToString(), "create",
                    success: false, errorMessage: validationError);
                return PriceListOperationResult.Fail(validationError);
            }

            Normalize(priceList);
            var created = await _repository.CreateAsync(priceList);
            // A null from the repository counts as a persistence failure; the caller gets a
            // generic message while the specific reason goes to the audit record.
            if (created == null)
            {
                await LogAuditAsync("PriceListCreate", priceList.Id.ToString(), "create",
                    success: false, errorMessage: "Repository failed to persist price list");
                return PriceListOperationResult.Fail("Failed to create price list");
            }

            // Details record minimums with two decimals, so a FirstOrderMinimum of 250 is written
            // as firstMin=250.00.
            await LogAuditAsync("PriceListCreate", created.Id.ToString(), "create", success: true,
                details: $"entries={created.Entries.Count}; firstMin={created.FirstOrderMinimum:0.00}; reorderMin={created.ReorderMinimum:0.00}; currency={created.Currency}");
            _logger.LogInformation("Price list {PriceListId} '{Name}' created",
                created.Id, created.Name);
            return PriceListOperationResult.Ok(created);
        }

        public async Task<PriceListOperationResult> UpdateAsync(PriceList updated)
        {
            ArgumentNullException.ThrowIfNull(updated);

            // The existence check comes before validation, so an unknown id returns NotFound even
            // when the submitted list is also invalid, and no audit record is written for it.
            var existing = await _repository.GetByIdAsync(updated.Id.ToString());
            if (existing == null)
                return PriceListOperationResult.NotFound();

            var validationError = ValidatePriceList(updated);
            if (validationError != null)
            {
                await LogAuditAsync("PriceListUpdate", updated.Id.ToString(), "update",
                    success: false, errorMessage: validationError);
                return PriceListOperationResult.Fail(validationError);
            }

            Normalize(updated);
            // CreatedAt is copied from the stored list, so any value the caller sends is ignored.
            updated.CreatedAt = existing.CreatedAt;
            var success = await _repository.UpdateAsync(updated);
            if (!success)
            {
                await LogAuditAsync("PriceListUpdate", updated.Id.ToString(), "update",
                    success: false, errorMessage: "Repository failed to persist update");
                return PriceListOperationResult.Fail("Failed to update price list");
            }

            // Entries.Count cannot hit a null here because Normalize replaced a null Entries with
            // an empty list.
            await LogAuditAsync("PriceListUpdate", updated.Id.ToString(), "update", success: true,
                details: $"entries={updated.Entries.Count}; firstMin={updated.FirstOrderMinimum:0.00}; reorderMin={updated.ReorderMinimum:0.00}; active={updated.IsActive}");
            _logger.LogInformation("Price list {PriceListId} '{Name}' updated",
                updated.Id, updated.Name);
            return PriceListOperationResult.Ok(updated);
        }

        public async Task<PriceListOperationResult> DeleteAsync(string id)
        {
            // The list is loaded before deletion so the success result can return it; a missing id
            // returns NotFound without an audit record.
            var existing = await _repository.GetByIdAsync(id);
            if (existing == null)
                return PriceListOperationResult.NotFound();

            var success = await _repository.DeleteAsync(id);
            if (!success)
            {
                await LogAuditAsync("PriceListDelete", id, "delete", success: false,
                    errorMessage: "Repository failed to persist delete");
                return PriceListOperationResult.Fail("Failed to delete price list");
            }

            await LogAuditAsync("PriceListDelete", id, "delete", success: true);
            _logger.LogInformation("Price list {PriceListId} deleted", id);
            return PriceListOperationResult.Ok(existing);
        }

        public async Task<PriceListAssignmentOperationResult> AssignAsync(PriceListAssignment assignment)
        {
            ArgumentNullException.ThrowIfNull(assignment);

            // Whitespace ids count as absent. The equality test rejects both set and neither set;
            // for example, CustomerId "C1" with CustomerGroupId "  " gives true and false and
            // proceeds.
            var hasCustomer = !string.IsNullOrWhiteSpace(assignment.CustomerId);
            var hasGroup = !string.IsNullOrWhiteSpace(assignment.CustomerGroupId);
            if (hasCustomer == hasGroup)
            {
                return PriceListAssignmentOperationResult.Fail(
                    "Assign exactly one target: a customer id or a customer group id (not both, not neither)");
            }

            // A missing list returns Fail rather than NotFound, because IsNotFound refers to the
            // assignment record. This check, the target check and the inactive check return
            // without an audit record; only the persistence attempt is audited.
            var list = await _repository.GetByIdAsync(assignment.PriceListId.ToString());
            if (list == null)
                return PriceListAssignmentOperationResult.Fail("Price list not found");

            if (!list.IsActive)
                return PriceListAssignmentOperationResult.Fail("Cannot assign an inactive price list");

            var created = await _assignmentRepository.CreateAsync(assignment);
            if (created == null)
            {
                await LogAuditAsync("PriceListAssign", assignment.Id.ToString(), "assign", success: false,
                    errorMessage: "Repository failed to persist assignment");
                return PriceListAssignmentOperationResult.Fail("Failed to assign price list");
            }

            // The label follows the input flags but reads the ids from the persisted assignment,
            // giving for example customer:C1 or group:G7.
            var target = hasCustomer
                ? $"customer:{created.CustomerId}"
                : $"group:{created.CustomerGroupId}";
            await LogAuditAsync("PriceListAssign", created.Id.ToString(), "assign", success: true,
                details: $"priceList={assignment.PriceListId}; target={target}");
            _logger.LogInformation("Price list {PriceListId} assigned to {Target}",
                assignment.PriceListId, target);
            return PriceListAssignmentOperationResult.Ok(created);
        }

        public async Task<bool> UnassignAsync(string assignmentId)
        {
            // False covers both a missing assignment and a failed delete, so callers cannot tell
            // them apart; only a successful removal is audited and logged.
            var existing = await _assignmentRepository.GetByIdAsync(assignmentId);
            if (existing == null)
                return false;

            var success = await _assignmentRepository.DeleteAsync(assignmentId);
            if (success)
            {
                await LogAuditAsync("PriceListUnassign", assignmentId, "unassign", success: true);
                _logger.LogInformation("Price list assignment {AssignmentId} removed", assignmentId);
            }

            return success;
        }

        /// <summary>
        /// The price resolver entry point.
        ///
        /// Resolution order: the customer's own assigned list (when it has an entry for the
        /// product) &gt; the assigned list of the customer's group &gt; the product list price.
        /// The customer-overrides-group decision is taken here; the list-vs-list decision is
        /// delegated to the pure PriceListResolver.
        /// </summary>
        public async Task<PriceResolution> ResolvePriceAsync(Product product, int quantity, string customerId, string currency = "USD")
        {
            ArgumentNullException.ThrowIfNull(product);

            // Quantity and currency play no part in choosing lists; they go straight to the
            // resolver with both candidate lists, either of which may be null.
            var (customerList, groupList, groupId) = await ResolveAssignedListsAsync(customerId);
            return PriceListResolver.Resolve(product, quantity, groupId, currency, customerList, groupList);
        }

        /// <summary>
        /// The customer's active assigned price list: the customer's own assignment, else the
        /// assignment of the customer's group, else null (the product list price applies).
        /// </summary>
        public async Task<PriceList> GetApplicablePriceListAsync(string customerId)
        {
            var (customerList, groupList, _) = await ResolveAssignedListsAsync(customerId);
            // The customer's own active list wins here whether or not it has an entry for any
            // particular product.
            return customerList ?? groupList;
        }

        /// <summary>
        /// Loads the two assigned lists for a customer in precedence order: the customer's own
        /// assignment, then the assignment of the customer's group, plus the resolved group id.
        /// Only active lists are resolved. Works with empty ids or missing assignments.
        /// </summary>
        private async Task<(PriceList customerList, PriceList groupList, string groupId)> ResolveAssignedListsAsync(string customerId)
        {
            // A blank customer id returns without any repository calls, leaving the resolver with
            // no assigned lists.
            if (string.IsNullOrWhiteSpace(customerId))
                return (null, null, null);

            var customer = await _customerRepository.GetByIdAsync(customerId);
            // An unknown customer leaves groupId null, but the customer's own assignment is still
            // looked up by id below.
            var groupId = customer?.CustomerGroupId;

            var customerList = await LoadAssignedListAsync(
                await _assignmentRepository.GetByCustomerAsync(customerId));

            PriceList groupList = null;
            if (!string.IsNullOrWhiteSpace(groupId))
            {
                groupList = await LoadAssignedListAsync(
                    await _assignmentRepository.GetByCustomerGroupAsync(groupId));
            }

            return (customerList, groupList, groupId);
        }

        private async Task<PriceList> LoadAssignedListAsync(PriceListAssignment assignment)
        {
            if (assignment == null)
                return null;

            var list = await _repository.GetByIdAsync(assignment.PriceListId.ToString());
            // The property pattern also covers a null list, so an assignment pointing at a deleted
            // list resolves to null. An inactive list also resolves to null, which lets the group
            // list apply in place of an inactive customer list.
            return list is { IsActive: true } ? list : null;
        }

        private static string ValidatePriceList(PriceList priceList)
        {
            if (string.IsNullOrWhiteSpace(priceList.Name))
                return "Price list name is required";

            if (string.IsNullOrWhiteSpace(priceList.Currency))
                return "Currency is required";

            // Zero minimums pass and only negative values are rejected. Rules are checked in
            // order, and the first failing rule's message is returned.
            if (priceList.FirstOrderMinimum < 0 || priceList.ReorderMinimum < 0)
                return "Order minimums must not be negative";

            // A null Entries is validated as an empty list; Normalize later stores that empty list
            // on the object.
            var entries = priceList.Entries ?? new List<PriceListEntry>();

            if (entries.Any(e => e.Price <= 0))
                return "Price list entry prices must be greater than 0";

            if (entries.Any(e => e.ProductId.IsNullOrEmpty()))
                return "Price list entries require a product id";

            // Grouping uses the product id's string form with ordinal comparison, so ids that
            // differ only in case count as distinct. Two entries for product P1 return the message
            // naming 'P1'.
            var duplicateProduct = entries
                .GroupBy(e => e.ProductId.ToString(), StringComparer.Ordinal)
                .FirstOrDefault(group => group.Count() > 1);
            if (duplicateProduct != null)
                return $"A price list cannot contain more than one entry for product '{duplicateProduct.Key}'";

            return null;
        }

        private static void Normalize(PriceList priceList)
        {
            priceList.Name = priceList.Name.Trim();
            // Currency is trimmed and upper-cased invariantly, so " usd " is stored as "USD".
            priceList.Currency = priceList.Currency.Trim().ToUpperInvariant();
            priceList.Entries ??= new List<PriceListEntry>();
            // A version of 0 or below is raised to 1; higher versions are kept as submitted.
            if (priceList.Version < 1)
                priceList.Version = 1;
        }

        /// <summary>
        /// Records a pricing administration attempt (price list or assignment changes - pricing
        /// records are administrative data, not part of a customer snapshot).
        /// </summary>
        private async Task LogAuditAsync(string eventType, string resourceId, string action, bool success,
            string errorMessage = null, string details = null)
        {
            // Exceptions from the audit service are caught and logged, so a failed audit write
            // never turns a completed operation into a failure.
            try
            {
                await _auditService.LogAsync(
                    category: AuditCategory,
                    eventType: eventType,
                    resourceType: eventType is "PriceListAssign" or "PriceListUnassign" ? ResourceAssignment : ResourcePriceList,
                    resourceId: resourceId,
                    action: action,
                    success: success,
                    errorMessage: errorMessage,
                    details: details);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to record {EventType} audit event for price list {ResourceId}",
                    eventType, resourceId);
            }
        }
    }
}

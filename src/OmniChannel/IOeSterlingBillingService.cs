using TorroZo.Common.Platform.OmniChannel;
using TorroZo.Common.Security;

namespace TorroZo.Services.Platform.OmniChannel;

/// <summary>OeSterling billing: merchants' accounts, their funds, the usage charged to them and its billing.</summary>
public interface IOeSterlingBillingService
{
    Task<OeSterlingAccountCollection?> GetAccountsAsync(DbObjectId? merchantId = null, OeSterlingAccountType? accountType = null,
        bool? isActive = null, bool? hasLowBalance = null, decimal? minBalance = null, decimal? maxBalance = null,
        int page = 1, int pageSize = 50, string? sortBy = null, string? sortDirection = null, RequestContext? requestContext = null);
    Task<OeSterlingAccount?> GetAccountByIdAsync(DbObjectId id, RequestContext? requestContext = null);
    Task<OeSterlingAccount> CreateAccountAsync(object createDto, RequestContext? requestContext = null);
    Task<OeSterlingAccount> UpdateAccountAsync(DbObjectId id, object updateDto, RequestContext? requestContext = null);
    Task DeleteAccountAsync(DbObjectId id, RequestContext? requestContext = null);
    Task<object> AddFundsAsync(DbObjectId id, object request, RequestContext? requestContext = null);
    Task<object> GetAccountBalanceAsync(DbObjectId id, RequestContext? requestContext = null);
    Task<OeSterlingAccountCollection?> GetAccountsRequiringAttentionAsync(DbObjectId? merchantId = null, RequestContext? requestContext = null);
    Task<List<OeSterlingUsageEvent>> GetAccountUsageAsync(DbObjectId id, DateTime? fromDate = null, DateTime? toDate = null,
        OeSterlingUsageType? usageType = null, bool? processed = null, int page = 1, int pageSize = 50, RequestContext? requestContext = null);
    Task<OeSterlingUsageEvent> RecordUsageAsync(DbObjectId id, object request, RequestContext? requestContext = null);
    Task<object> ProcessPendingBillingAsync(RequestContext? requestContext = null);
    Task<object> GetBillingAnalyticsAsync(DateTime? fromDate = null, DateTime? toDate = null, DbObjectId? merchantId = null,
        RequestContext? requestContext = null);
}

using Microsoft.Extensions.Logging;
using TorroZo.Common.Platform.Biz.Marketing;

namespace TorroZo.Services.Platform.Biz.Marketing;

/// <summary>
/// Service for A/B testing campaigns
/// </summary>
public class ABTestingService(ILogger<ABTestingService> logger)
{
    /// <summary>
    /// Create a new A/B test for campaign variants
    /// </summary>
    /// <param name="request">Test configuration including variants and targeting</param>
    /// <param name="merchantId">Merchant ID from token</param>
    /// <param name="userId">User creating the test</param>
    /// <returns>Created A/B test response</returns>
    public async Task<ABTestResponse> CreateTestAsync(CreateTestRequest request, DbObjectId merchantId, DbObjectId userId)
        => await Task.FromResult(new ABTestResponse
        {
            Id = DbObjectId.NewId(),
            Name = request.Name,
            Status = TestStatus.Draft,
            CreatedOnUtc = DateTime.UtcNow
        });

    /// <summary>
    /// Get A/B test details
    /// </summary>
    /// <param name="testId">Test identifier</param>
    /// <param name="merchantId">Merchant ID from token</param>
    /// <returns>Test details</returns>
    public async Task<ABTestResponse?> GetTestAsync(DbObjectId testId, DbObjectId merchantId)
        => await Task.FromResult(new ABTestResponse
        {
            Id = testId,
            Name = "Test Campaign",
            Status = TestStatus.Running,
            CreatedOnUtc = DateTime.UtcNow.AddDays(-5)
        });
}

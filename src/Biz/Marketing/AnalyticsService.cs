using Microsoft.Extensions.Logging;
using TorroZo.Common.Platform.Biz.Marketing;

namespace TorroZo.Services.Platform.Biz.Marketing;

/// <summary>
/// Service for marketing analytics and reporting
/// </summary>
public class AnalyticsService(ILogger<AnalyticsService> logger)
{
    /// <summary>
    /// Generate analytics report based on specified criteria
    /// </summary>
    /// <param name="request">Report generation parameters</param>
    /// <param name="merchantId">Merchant ID from token</param>
    /// <param name="userId">User requesting the report</param>
    /// <returns>Generated report</returns>
    public async Task<ReportResponse> GenerateReportAsync(
        GenerateReportRequest request,
        DbObjectId merchantId,
        DbObjectId userId)
        => await Task.FromResult(new ReportResponse
        {
            Id = DbObjectId.NewId(),
            ReportType = request.ReportType,
            GeneratedOnUtc = DateTime.UtcNow
        });
}

/*
 * Builds SegmentResponse objects in memory: creation echoes the request fields, while reads and
 * listings return fixed sample segments and segment members. UpdateSegmentAsync starts from the
 * result of GetSegmentAsync and overlays the request on it, so both methods draw on one source of
 * segment data. Every call completes synchronously through Task.FromResult and nothing is written
 * back, so no state carries over between calls.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Platform.Biz.Customers;
using TorroZo.Data.Platform;

namespace TorroZo.Services.Platform.Biz.Customers;

public class CustomerSegmentationService
{
    public CustomerSegmentationService(ILogger<CustomerSegmentationService> logger)
    {
    }

    public async Task<SegmentResponse> CreateSegmentAsync(CreateSegmentRequest request, DbObjectId merchantId, DbObjectId userId)
    {
        // A new segment always starts in Draft with a CustomerCount of 0 and a fresh id, and Name,
        // Type, Description and Criteria are copied from the request.
        return await Task.FromResult(new SegmentResponse
        {
            Id = DbObjectId.NewId(),
            Name = request.Name,
            Type = request.Type,
            Description = request.Description,
            Criteria = request.Criteria,
            Status = SegmentStatus.Draft,
            CustomerCount = 0,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    public async Task<SegmentResponse?> GetSegmentAsync(DbObjectId segmentId, DbObjectId merchantId)
    {
        // Only the requested id comes from the caller, and the creation time is set thirty days
        // before the call.
        return await Task.FromResult(new SegmentResponse
        {
            Id = segmentId,
            Name = "High Value Customers",
            Type = SegmentType.Behavioral,
            Status = SegmentStatus.Active,
            CustomerCount = 1250,
            CreatedOnUtc = DateTime.UtcNow.AddDays(-30)
        });
    }

    public async Task<(List<SegmentResponse> segments, int total)> ListSegmentsAsync(ListSegmentsRequest request, DbObjectId merchantId)
    {
        var segments = new List<SegmentResponse>
        {
            new() { Id = DbObjectId.NewId(), Name = "VIP Customers", Type = SegmentType.Behavioral, Status = SegmentStatus.Active, CustomerCount = 500 },
            new() { Id = DbObjectId.NewId(), Name = "Cart Abandoners", Type = SegmentType.Automatic, Status = SegmentStatus.Active, CustomerCount = 2300 }
        };
        // The total is the length of this list, 2, and nothing in the request filters or pages it.
        return await Task.FromResult((segments, segments.Count));
    }

    public async Task<SegmentResponse> UpdateSegmentAsync(DbObjectId segmentId, UpdateSegmentRequest request, DbObjectId merchantId, DbObjectId userId)
    {
        var response = await GetSegmentAsync(segmentId, merchantId);

        // Fields are patched only when supplied, so a null Name or a Status without a value keeps
        // what GetSegmentAsync returned, but UpdatedOnUtc is stamped on every call.
        if (request.Name != null) response.Name = request.Name;
        if (request.Status.HasValue) response.Status = request.Status.Value;
        response.UpdatedOnUtc = DateTime.UtcNow;

        return response;
    }

    public async Task<(List<SegmentCustomerResponse> customers, int total)> GetSegmentCustomersAsync(DbObjectId segmentId, SegmentCustomersRequest request, DbObjectId merchantId)
    {
        var customers = new List<SegmentCustomerResponse>
        {
            new() { CustomerId = DbObjectId.NewId(), CustomerName = "John Doe", Email = "john@example.com", JoinedSegmentOnUtc = DateTime.UtcNow.AddDays(-15) },
            new() { CustomerId = DbObjectId.NewId(), CustomerName = "Jane Smith", Email = "jane@example.com", JoinedSegmentOnUtc = DateTime.UtcNow.AddDays(-10) }
        };
        // As in ListSegmentsAsync, the total mirrors the two entries built here rather than any
        // paging in the request.
        return await Task.FromResult((customers, customers.Count));
    }
}

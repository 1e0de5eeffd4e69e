/*
 * Manages a merchant's customer segments by passing searches, reads, creates, edits, deletes and
 * refreshes through to CustomerSegmentRepository and turning the returned entities into response
 * objects. Every repository call takes the merchant id along with the segment id, so each
 * operation works inside one merchant's segments. Lists use the lighter CustomerSegmentSummary
 * shape, while single-segment calls return the full CustomerSegmentDetailResponse. Create, update,
 * delete and refresh write an information log entry once the repository call has returned.
 */
namespace TorroZo.Services.Platform.Biz.Marketing;

using Data.Platform.Biz.Marketing;
using Common.Platform.Biz.Marketing;

/// <summary>
/// Service for customer segmentation management
/// </summary>
public class CustomerSegmentService : IOEliteService
{
    /// <summary>
    /// Data access for segments; every method below depends on it.
    /// </summary>
    private readonly CustomerSegmentRepository _repository;
    /// <summary>
    /// Records creates, updates, deletes and refreshes after they succeed.
    /// </summary>
    private readonly ILogger<CustomerSegmentService> _logger;

    public CustomerSegmentService(
        CustomerSegmentRepository repository,
        ILogger<CustomerSegmentService> logger)
    {
        _repository = repository;
        _logger = logger;
    }

    /// <summary>
    /// Search segments for a merchant
    /// </summary>
    public async Task<CustomerSegmentListResponse> SearchSegmentsAsync(
        DbObjectId merchantId,
        bool? isActive = null,
        bool? isDynamic = null,
        List<string>? tags = null,
        int pageNumber = 1,
        int pageSize = 20)
    {
        // The repository does the filtering and paging. A null isActive, isDynamic or tags value
        // is passed through unchanged for the repository to interpret.
        var segments = await _repository.SearchAsync(
            merchantId, isActive, isDynamic, tags, pageNumber, pageSize);

        // TotalCount comes from the paged result's TotalRecordsCount, so it counts all matches,
        // not just this page. PageNumber and PageSize echo the caller's arguments. The summary
        // leaves out CriteriaJson, Tags and audit users.
        return new CustomerSegmentListResponse
        {
            Segments = segments.Select(s => new CustomerSegmentSummary
            {
                Id = s.Id,
                Name = s.Name,
                Description = s.Description,
                CustomerCount = s.CustomerCount,
                EstimatedReach = s.EstimatedReach,
                IsActive = s.IsActive,
                IsDynamic = s.IsDynamic,
                CreatedOnUtc = s.CreatedOnUtc,
                LastRefreshedOnUtc = s.LastRefreshedOnUtc
            }).ToList(),
            TotalCount = segments.TotalRecordsCount,
            PageNumber = pageNumber,
            PageSize = pageSize
        };
    }

    /// <summary>
    /// Get segment by ID
    /// </summary>
    public async Task<CustomerSegmentDetailResponse?> GetByIdAsync(
        DbObjectId segmentId,
        DbObjectId merchantId)
    {
        // The lookup is keyed on both ids, so a segment under another merchant id gives null here,
        // the same as a missing one.
        var segment = await _repository.GetByIdAsync(segmentId, merchantId);
        if (segment == null)
            return null;

        return new CustomerSegmentDetailResponse
        {
            Id = segment.Id,
            Name = segment.Name,
            Description = segment.Description,
            CriteriaJson = segment.CriteriaJson,
            CustomerCount = segment.CustomerCount,
            EstimatedReach = segment.EstimatedReach,
            IsActive = segment.IsActive,
            IsDynamic = segment.IsDynamic,
            RefreshFrequency = segment.RefreshFrequency,
            Tags = segment.Tags,
            CreatedOnUtc = segment.CreatedOnUtc,
            UpdatedOnUtc = segment.UpdatedOnUtc,
            LastRefreshedOnUtc = segment.LastRefreshedOnUtc,
            CreatedBy = segment.CreatedBy,
            UpdatedBy = segment.UpdatedBy
        };
    }

    /// <summary>
    /// Create a new segment
    /// </summary>
    public async Task<CustomerSegmentDetailResponse> CreateAsync(
        CreateCustomerSegmentRequest request,
        DbObjectId merchantId,
        DbObjectId userId)
    {
        // Check for duplicate name
        var existing = await _repository.GetByNameAsync(request.Name, merchantId);
        // The name must not already exist for this merchant, checked with GetByNameAsync. A match
        // throws InvalidOperationException before anything is written.
        if (existing != null)
        {
            throw new InvalidOperationException($"Segment with name '{request.Name}' already exists");
        }

        // A new segment always starts active, with CustomerCount and EstimatedReach at 0. Counts
        // change only through RefreshSegmentAsync.
        var segment = new CustomerSegment
        {
            Name = request.Name,
            Description = request.Description,
            CriteriaJson = request.CriteriaJson,
            IsDynamic = request.IsDynamic,
            RefreshFrequency = request.RefreshFrequency,
            Tags = request.Tags,
            IsActive = true,
            CustomerCount = 0,
            EstimatedReach = 0,
            OwnerMerchantId = merchantId
        };

        // The response below is built from the object the repository returns, not from the local
        // one, so fields such as Id, CreatedOnUtc and CreatedBy come from the repository result.
        var created = await _repository.CreateAsync(segment, userId);

        _logger.LogInformation(
            "Customer segment created: {SegmentId} for merchant {MerchantId}",
            created.Id, merchantId);

        return new CustomerSegmentDetailResponse
        {
            Id = created.Id,
            Name = created.Name,
            Description = created.Description,
            CriteriaJson = created.CriteriaJson,
            CustomerCount = created.CustomerCount,
            EstimatedReach = created.EstimatedReach,
            IsActive = created.IsActive,
            IsDynamic = created.IsDynamic,
            RefreshFrequency = created.RefreshFrequency,
            Tags = created.Tags,
            CreatedOnUtc = created.CreatedOnUtc,
            UpdatedOnUtc = created.UpdatedOnUtc,
            LastRefreshedOnUtc = created.LastRefreshedOnUtc,
            CreatedBy = created.CreatedBy,
            UpdatedBy = created.UpdatedBy
        };
    }

    /// <summary>
    /// Update a segment
    /// </summary>
    public async Task<CustomerSegmentDetailResponse?> UpdateAsync(
        DbObjectId segmentId,
        UpdateCustomerSegmentRequest request,
        DbObjectId merchantId,
        DbObjectId userId)
    {
        // A missing segment returns null rather than throwing, so callers can tell "not found"
        // apart from a failed save.
        var segment = await _repository.GetByIdAsync(segmentId, merchantId);
        if (segment == null)
            return null;

        // Update only provided fields
        if (request.Name != null)
            segment.Name = request.Name;
        
        // This is a partial update. A null reference or an empty nullable leaves the stored value
        // as it is, so a field cannot be cleared to null through this request. CustomerCount and
        // EstimatedReach cannot be changed here.
        if (request.Description != null)
            segment.Description = request.Description;
        
        if (request.CriteriaJson != null)
            segment.CriteriaJson = request.CriteriaJson;
        
        if (request.IsDynamic.HasValue)
            segment.IsDynamic = request.IsDynamic.Value;
        
        if (request.RefreshFrequency.HasValue)
            segment.RefreshFrequency = request.RefreshFrequency;
        
        if (request.Tags != null)
            segment.Tags = request.Tags;
        
        if (request.IsActive.HasValue)
            segment.IsActive = request.IsActive.Value;

        // The userId is handed to the repository for the audit fields. The response reflects the
        // object the repository returns.
        var updated = await _repository.UpdateAsync(segment, userId);

        _logger.LogInformation(
            "Customer segment updated: {SegmentId} for merchant {MerchantId}",
            segmentId, merchantId);

        return new CustomerSegmentDetailResponse
        {
            Id = updated.Id,
            Name = updated.Name,
            Description = updated.Description,
            CriteriaJson = updated.CriteriaJson,
            CustomerCount = updated.CustomerCount,
            EstimatedReach = updated.EstimatedReach,
            IsActive = updated.IsActive,
            IsDynamic = updated.IsDynamic,
            RefreshFrequency = updated.RefreshFrequency,
            Tags = updated.Tags,
            CreatedOnUtc = updated.CreatedOnUtc,
            UpdatedOnUtc = updated.UpdatedOnUtc,
            LastRefreshedOnUtc = updated.LastRefreshedOnUtc,
            CreatedBy = updated.CreatedBy,
            UpdatedBy = updated.UpdatedBy
        };
    }

    /// <summary>
    /// Delete a segment
    /// </summary>
    public async Task<bool> DeleteAsync(
        DbObjectId segmentId,
        DbObjectId merchantId)
    {
        // The repository's boolean passes straight through. False, for example when nothing
        // matched, skips the log entry.
        var result = await _repository.DeleteAsync(segmentId, merchantId);
        
        if (result)
        {
            _logger.LogInformation(
                "Customer segment deleted: {SegmentId} for merchant {MerchantId}",
                segmentId, merchantId);
        }

        return result;
    }

    /// <summary>
    /// Refresh segment - recalculate customer count
    /// </summary>
    public async Task<RefreshSegmentResponse?> RefreshSegmentAsync(
        DbObjectId segmentId,
        DbObjectId merchantId,
        bool forceRefresh = false)
    {
        // Returns null for an unknown segment, before the static/dynamic check runs.
        var segment = await _repository.GetByIdAsync(segmentId, merchantId);
        if (segment == null)
            return null;

        // Static segments refresh only when forced. IsDynamic=false with forceRefresh=false
        // throws; IsDynamic=false with forceRefresh=true continues; a dynamic segment always
        // continues.
        if (!segment.IsDynamic && !forceRefresh)
        {
            throw new InvalidOperationException("Cannot refresh a static segment without force flag");
        }

        // The old count is captured before the repository call, so the response can report before
        // and after, e.g. PreviousCount 120 and NewCount from the updated entity.
        var previousCount = segment.CustomerCount;

        var updated = await _repository.UpdateCustomerCountAsync(segmentId, merchantId, previousCount);

        _logger.LogInformation(
            "Customer segment refreshed: {SegmentId} for merchant {MerchantId}, count: {Count}",
            segmentId, merchantId, updated.CustomerCount);

        return new RefreshSegmentResponse
        {
            PreviousCount = previousCount,
            NewCount = updated.CustomerCount,
            RefreshedOnUtc = updated.LastRefreshedOnUtc ?? DateTime.UtcNow
        };
    }

    /// <summary>
    /// Get segments that need refreshing
    /// </summary>
    public async Task<List<CustomerSegmentSummary>> GetSegmentsNeedingRefreshAsync(
        DbObjectId merchantId,
        SegmentRefreshFrequency frequency)
    {
        // The repository chooses which segments are due for the given frequency. This method only
        // maps them to summaries, with the same fields as SearchSegmentsAsync.
        var segments = await _repository.GetDynamicSegmentsNeedingRefreshAsync(merchantId, frequency);

        return segments.Select(s => new CustomerSegmentSummary
        {
            Id = s.Id,
            Name = s.Name,
            Description = s.Description,
            CustomerCount = s.CustomerCount,
            EstimatedReach = s.EstimatedReach,
            IsActive = s.IsActive,
            IsDynamic = s.IsDynamic,
            CreatedOnUtc = s.CreatedOnUtc,
            LastRefreshedOnUtc = s.LastRefreshedOnUtc
        }).ToList();
    }
}

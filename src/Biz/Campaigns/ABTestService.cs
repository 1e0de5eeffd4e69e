/*
 * Manages the one A/B test that belongs to a campaign, always looked up by campaign id together
 * with merchant id. Create checks that the campaign exists and has no test yet, then stores a new
 * Draft test. Update patches only the fields the request supplies, and DeclareWinner sets the
 * winner and completes the test. Each public method returns null instead of throwing when a
 * lookup, a check or a repository call fails. MapToDetailResponse shapes the entity for every
 * method except GetResultsAsync, which builds its own smaller response.
 */
using TorroZo.Common.Platform.Biz.Campaigns;
using TorroZo.Common.Platform.Global;
using TorroZo.Data.Platform.Biz.Campaigns;

namespace TorroZo.Services.Platform.Biz.Campaigns;

/// <summary>
/// Service for A/B test operations.
/// </summary>
public class ABTestService(
    PlatformAppConfig platformAppConfig,
    ABTestRepository repository,
    CampaignRepository campaignRepository) : IOEliteService
{
    /// <summary>
    /// All reads through these repositories pass both the campaign id and the merchant id.
    /// </summary>
    private readonly ABTestRepository _abTestRepository = repository;
    private readonly CampaignRepository _campaignRepository = campaignRepository;

    /// <summary>
    /// Creates a new A/B test within a campaign.
    /// </summary>
    public async Task<ABTestDetailResponse?> CreateABTestAsync(
        DbObjectId campaignId,
        DbObjectId merchantId,
        CreateABTestRequest request,
        DbObjectId userId)
    {
        // Verify campaign exists and belongs to merchant
        var campaign = await _campaignRepository.GetByIdAsync(campaignId, merchantId);
        // The caller gets the same null here as for a duplicate test or a failed insert, so the
        // three cases cannot be told apart from the result.
        if (campaign == null)
        {
            return null;
        }

        // Check if A/B test already exists for this campaign
        var existing = await _abTestRepository.GetByCampaignIdAsync(campaignId, merchantId);
        // This check keeps at most one A/B test per campaign; a second create returns null and
        // leaves the existing test unchanged.
        if (existing != null)
        {
            return null; // Already has an A/B test
        }

        // Request values are copied as given. Start, end, results, significance and winner stay at
        // the entity's defaults until later steps set them.
        var entity = new ABTest
        {
            CampaignId = campaignId,
            OwnerMerchantId = merchantId,
            Name = request.Name,
            Description = request.Description,
            VariantAPercentage = request.VariantAPercentage,
            VariantAConfigJson = request.VariantAConfigJson,
            VariantBConfigJson = request.VariantBConfigJson,
            DurationHours = request.DurationHours,
            MinimumSampleSize = request.MinimumSampleSize,
            ConfidenceLevel = request.ConfidenceLevel,
            TestStatus = ABTestStatus.Draft
        };

        // userId goes only to the repository's create call; a null from the repository becomes a
        // null response.
        var created = await _abTestRepository.CreateAsync(entity, userId);
        return created != null ? MapToDetailResponse(created) : null;
    }

    /// <summary>
    /// Gets the A/B test for a specific campaign.
    /// </summary>
    public async Task<ABTestDetailResponse?> GetABTestAsync(
        DbObjectId campaignId,
        DbObjectId merchantId)
    {
        var abTest = await _abTestRepository.GetByCampaignIdAsync(campaignId, merchantId);
        return abTest != null ? MapToDetailResponse(abTest) : null;
    }

    /// <summary>
    /// Updates an existing A/B test.
    /// </summary>
    public async Task<ABTestDetailResponse?> UpdateABTestAsync(
        DbObjectId campaignId,
        DbObjectId merchantId,
        UpdateABTestRequest request)
    {
        var existing = await _abTestRepository.GetByCampaignIdAsync(campaignId, merchantId);
        if (existing == null)
        {
            return null;
        }

        // Each field is patched only when supplied: null strings and empty nullables keep the
        // stored value. A field therefore cannot be cleared through this method; for example,
        // Description = null leaves the old description in place.
        if (request.Name != null)
        {
            existing.Name = request.Name;
        }

        if (request.Description != null)
        {
            existing.Description = request.Description;
        }

        if (request.VariantAPercentage.HasValue)
        {
            existing.VariantAPercentage = request.VariantAPercentage.Value;
        }

        if (request.VariantAConfigJson != null)
        {
            existing.VariantAConfigJson = request.VariantAConfigJson;
        }

        if (request.VariantBConfigJson != null)
        {
            existing.VariantBConfigJson = request.VariantBConfigJson;
        }

        if (request.DurationHours.HasValue)
        {
            existing.DurationHours = request.DurationHours.Value;
        }

        if (request.MinimumSampleSize.HasValue)
        {
            existing.MinimumSampleSize = request.MinimumSampleSize.Value;
        }

        if (request.ConfidenceLevel.HasValue)
        {
            existing.ConfidenceLevel = request.ConfidenceLevel.Value;
        }

        // Status, winner and results cannot be edited here, so an update never moves a test out of
        // Completed.
        if (request.Notes != null)
        {
            existing.Notes = request.Notes;
        }

        // The whole modified entity is written back, not only the fields that changed.
        var updated = await _abTestRepository.UpdateAsync(existing);
        return updated != null ? MapToDetailResponse(updated) : null;
    }

    /// <summary>
    /// Gets the stored results for an A/B test.
    /// </summary>
    public async Task<ABTestResultsResponse?> GetResultsAsync(
        DbObjectId campaignId,
        DbObjectId merchantId)
    {
        var abTest = await _abTestRepository.GetByCampaignIdAsync(campaignId, merchantId);
        if (abTest == null)
        {
            return null;
        }

        // Every value is read straight from stored fields and nothing is computed here.
        // ResultsJson and IsSignificant show only what has already been saved.
        return new ABTestResultsResponse
        {
            Id = abTest.Id,
            CampaignId = abTest.CampaignId,
            Name = abTest.Name,
            TestStatus = abTest.TestStatus,
            StartedOnUtc = abTest.StartedOnUtc,
            EndedOnUtc = abTest.EndedOnUtc,
            ResultsJson = abTest.ResultsJson,
            IsSignificant = abTest.IsSignificant,
            WinningVariant = abTest.WinningVariant,
            ConfidenceLevel = abTest.ConfidenceLevel,
            Notes = abTest.Notes
        };
    }

    /// <summary>
    /// Manually declares a winning variant for the A/B test.
    /// </summary>
    public async Task<ABTestDetailResponse?> DeclareWinnerAsync(
        DbObjectId campaignId,
        DbObjectId merchantId,
        DeclareWinnerRequest request)
    {
        var abTest = await _abTestRepository.GetByCampaignIdAsync(campaignId, merchantId);
        if (abTest == null)
        {
            return null;
        }

        // The comparison is exact and case-sensitive, so "a" or " A" is rejected with the same
        // null as a missing test.
        if (request.WinningVariant != "A" && request.WinningVariant != "B")
        {
            return null; // Invalid variant
        }

        // The test is marked Completed whatever its current status, even Draft. EndedOnUtc and
        // IsSignificant are left unchanged. A repeated call overwrites the earlier winner and its
        // timestamp.
        abTest.WinningVariant = request.WinningVariant;
        abTest.WinnerDeclaredOnUtc = DateTime.UtcNow;
        abTest.TestStatus = ABTestStatus.Completed;

        if (request.Notes != null)
        {
            abTest.Notes = request.Notes;
        }

        var updated = await _abTestRepository.UpdateAsync(abTest);
        return updated != null ? MapToDetailResponse(updated) : null;
    }

    /// <summary>
    /// Maps an ABTest entity to ABTestDetailResponse.
    /// </summary>
    private static ABTestDetailResponse MapToDetailResponse(ABTest abTest)
    {
        // Fields are copied one to one. A new entity field shows up in responses only once it is
        // added here.
        return new ABTestDetailResponse
        {
            Id = abTest.Id,
            CampaignId = abTest.CampaignId,
            OwnerMerchantId = abTest.OwnerMerchantId,
            Name = abTest.Name,
            Description = abTest.Description,
            TestStatus = abTest.TestStatus,
            VariantAPercentage = abTest.VariantAPercentage,
            VariantAConfigJson = abTest.VariantAConfigJson,
            VariantBConfigJson = abTest.VariantBConfigJson,
            StartedOnUtc = abTest.StartedOnUtc,
            EndedOnUtc = abTest.EndedOnUtc,
            DurationHours = abTest.DurationHours,
            MinimumSampleSize = abTest.MinimumSampleSize,
            ResultsJson = abTest.ResultsJson,
            ConfidenceLevel = abTest.ConfidenceLevel,
            IsSignificant = abTest.IsSignificant,
            WinningVariant = abTest.WinningVariant,
            WinnerDeclaredOnUtc = abTest.WinnerDeclaredOnUtc,
            Notes = abTest.Notes,
            CreatedOnUtc = abTest.CreatedOnUtc,
            UpdatedOnUtc = abTest.UpdatedOnUtc
        };
    }
}

/*
 * Reads and changes lead scores, scoring rules and nurturing campaigns through
 * LeadScoringRepository, and every lookup is scoped by the merchant id passed in. A score change
 * adds to the running total, recomputes the letter grade and engagement level from the new total,
 * saves, then reads the record back so the caller sees what was stored. Rule updates follow a
 * read, patch the fields the request supplies, save and map sequence. The JSON columns holding the
 * score breakdown and the campaign steps are parsed on the way out, and JSON that cannot be read
 * yields an empty collection rather than an error.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Platform.Biz.Marketing;
using TorroZo.Common.Platform.Global;
using TorroZo.Data.Platform.Biz.Marketing;
using TorroZo.Services;

namespace TorroZo.Services.Platform.Biz.Marketing;

public class LeadScoringService : IOEliteService
{
    /// <summary>
    /// The repository is the only state the service holds, so nothing is cached between calls.
    /// </summary>
    private readonly LeadScoringRepository _repository;

    public LeadScoringService(LeadScoringRepository repository)
    {
        _repository = repository;
    }

    /// <summary>
    /// Returns null when no score exists for this lead under this merchant, so a lead owned by
    /// another merchant looks the same as a missing one.
    /// </summary>
    public async Task<GetLeadScoreResponse?> GetLeadScoreAsync(DbObjectId leadId, DbObjectId merchantId)
    {
        var score = await _repository.GetLeadScoreAsync(leadId, merchantId);
        if (score == null)
        {
            return null;
        }

        // Starts empty so that a failed or null parse still gives a non-null breakdown; malformed
        // JSON, for example, leaves an empty dictionary because the catch below swallows whatever
        // Deserialize throws.
        var breakdown = new Dictionary<string, int>();
        try
        {
            breakdown = JsonSerializer.Deserialize<Dictionary<string, int>>(score.ScoreBreakdownJson) ?? new();
        }
        catch
        {
            // Ignore deserialization errors
        }

        return new GetLeadScoreResponse
        {
            Id = score.Id.ToString(),
            LeadId = score.LeadId.ToString(),
            TotalScore = score.TotalScore,
            ScoreBreakdown = breakdown,
            Grade = score.Grade,
            QualificationStatus = score.QualificationStatus,
            LastActivityUtc = score.LastActivityUtc,
            EngagementLevel = score.EngagementLevel,
            NextActionRecommended = score.NextActionRecommended
        };
    }

    /// <summary>
    /// Works as an upsert. When no record exists, a new one starting at 0 is built, so the first
    /// change becomes the total: a ScoreChange of 25 on a new lead gives 25, grade "D" and Low
    /// engagement. The total is not clamped, so negative changes can take it below zero, which
    /// grades "F". The result is whatever the read after the save returns.
    /// </summary>
    public async Task<GetLeadScoreResponse?> UpdateLeadScoreAsync(DbObjectId leadId, DbObjectId merchantId, UpdateLeadScoreRequest request)
    {
        var score = await _repository.GetLeadScoreAsync(leadId, merchantId);
        if (score == null)
        {
            // Create new score record
            score = new LeadScore
            {
                LeadId = leadId,
                OwnerMerchantId = merchantId,
                TotalScore = 0
            };
        }

        // Apply score change
        score.TotalScore += request.ScoreChange;
        score.LastScoreChangeUtc = DateTime.UtcNow;
        score.LastActivityUtc = DateTime.UtcNow;

        // Update grade based on score
        score.Grade = CalculateGrade(score.TotalScore);
        // Grade and engagement use different thresholds on the same total: 65 gives "B" with
        // Medium, while 75 gives "B" with High.
        score.EngagementLevel = CalculateEngagementLevel(score.TotalScore);

        await _repository.CreateOrUpdateLeadScoreAsync(score);
        // Reading the record back, rather than mapping the local object, makes the response match
        // what the repository stored, including the parsed breakdown.
        return await GetLeadScoreAsync(leadId, merchantId);
    }

    /// <summary>
    /// IsActive is not copied from the request, so a new rule keeps whatever default
    /// LeadScoringRule gives it.
    /// </summary>
    public async Task<LeadScoringRuleResponse?> CreateRuleAsync(DbObjectId merchantId, CreateLeadScoringRuleRequest request)
    {
        var rule = new LeadScoringRule
        {
            OwnerMerchantId = merchantId,
            Name = request.Name,
            Description = request.Description,
            TriggerEvent = request.TriggerEvent,
            ScoreChange = request.ScoreChange,
            ConditionsJson = request.ConditionsJson,
            Category = request.Category,
            FrequencyLimit = request.FrequencyLimit,
            FrequencyPeriodDays = request.FrequencyPeriodDays,
            Priority = request.Priority
        };

        var created = await _repository.CreateRuleAsync(rule);
        return MapRuleToResponse(created);
    }

    /// <summary>
    /// Filtering and paging are done by the repository; Page and PageSize are echoed from the
    /// request without normalising them here.
    /// </summary>
    public async Task<PagedLeadScoringRulesResult> ListRulesAsync(DbObjectId merchantId, ListLeadScoringRulesRequest request)
    {
        var (rules, totalCount) = await _repository.ListRulesAsync(
            merchantId,
            request.Category,
            request.IsActive,
            request.Page,
            request.PageSize);

        return new PagedLeadScoringRulesResult
        {
            Items = rules.Select(MapRuleToResponse).ToList(),
            TotalCount = totalCount,
            Page = request.Page,
            PageSize = request.PageSize
        };
    }

    /// <summary>
    /// Patch semantics: a null request field means "leave unchanged", so no field can be cleared to
    /// null through this method. Returns null when the rule is not found for this merchant.
    /// </summary>
    public async Task<LeadScoringRuleResponse?> UpdateRuleAsync(DbObjectId id, DbObjectId merchantId, UpdateLeadScoringRuleRequest request)
    {
        var rule = await _repository.GetRuleByIdAsync(id, merchantId);
        if (rule == null)
        {
            return null;
        }

        // Apply updates
        if (request.Name != null)
        {
            rule.Name = request.Name;
        }

        if (request.Description != null)
        {
            rule.Description = request.Description;
        }

        if (request.TriggerEvent != null)
        {
            rule.TriggerEvent = request.TriggerEvent;
        }

        if (request.ScoreChange.HasValue)
        {
            rule.ScoreChange = request.ScoreChange.Value;
        }

        if (request.ConditionsJson != null)
        {
            rule.ConditionsJson = request.ConditionsJson;
        }

        if (request.Category.HasValue)
        {
            rule.Category = request.Category.Value;
        }

        if (request.IsActive.HasValue)
        {
            rule.IsActive = request.IsActive.Value;
        }

        if (request.FrequencyLimit.HasValue)
        {
            // The nullable value is assigned as it is. The HasValue guard means a null in the
            // request never clears an existing limit.
            rule.FrequencyLimit = request.FrequencyLimit;
        }

        if (request.FrequencyPeriodDays.HasValue)
        {
            rule.FrequencyPeriodDays = request.FrequencyPeriodDays;
        }

        if (request.Priority.HasValue)
        {
            rule.Priority = request.Priority.Value;
        }

        var updated = await _repository.UpdateRuleAsync(rule);
        return MapRuleToResponse(updated);
    }

    /// <summary>
    /// Steps are stored as serialized JSON, and a null Steps is stored as "[]", so
    /// MapCampaignToResponse later parses it to an empty list. Status is not set here, so the
    /// campaign keeps its type's default.
    /// </summary>
    public async Task<LeadNurturingCampaignResponse?> CreateCampaignAsync(DbObjectId merchantId, CreateLeadNurturingCampaignRequest request)
    {
        var campaign = new LeadNurturingCampaign
        {
            OwnerMerchantId = merchantId,
            Name = request.Name,
            Description = request.Description,
            TargetCriteriaJson = request.TargetCriteriaJson,
            MinScoreThreshold = request.MinScoreThreshold,
            MaxScoreThreshold = request.MaxScoreThreshold,
            StepsJson = request.Steps != null ? JsonSerializer.Serialize(request.Steps) : "[]"
        };

        var created = await _repository.CreateCampaignAsync(campaign);
        return MapCampaignToResponse(created);
    }

    public async Task<PagedLeadNurturingCampaignsResult> ListCampaignsAsync(DbObjectId merchantId, ListLeadNurturingCampaignsRequest request)
    {
        var (campaigns, totalCount) = await _repository.ListCampaignsAsync(
            merchantId,
            request.Status,
            request.Page,
            request.PageSize);

        return new PagedLeadNurturingCampaignsResult
        {
            Items = campaigns.Select(MapCampaignToResponse).ToList(),
            TotalCount = totalCount,
            Page = request.Page,
            PageSize = request.PageSize
        };
    }

    /// <summary>
    /// Reports failure through Success and Message instead of throwing, when the campaign is
    /// missing for this merchant or is not Active. On success, the campaign's TotalEnrolled counter
    /// is the only change written to storage, and the returned EnrollmentId is a newly generated
    /// id.
    /// </summary>
    public async Task<EnrollLeadResponse> EnrollLeadAsync(DbObjectId campaignId, DbObjectId merchantId, EnrollLeadRequest request)
    {
        var campaign = await _repository.GetCampaignByIdAsync(campaignId, merchantId);
        if (campaign == null)
        {
            return new EnrollLeadResponse
            {
                Success = false,
                Message = "Campaign not found"
            };
        }

        if (campaign.Status != CampaignStatus.Active)
        {
            return new EnrollLeadResponse
            {
                Success = false,
                Message = "Campaign is not active"
            };
        }

        // Increment enrollment count
        campaign.TotalEnrolled++;
        // The save happens before the success response is built, so a save that throws yields no
        // success result.
        await _repository.UpdateCampaignAsync(campaign);

        return new EnrollLeadResponse
        {
            Success = true,
            Message = "Lead enrolled successfully",
            EnrollmentId = DbObjectId.NewId().ToString()
        };
    }

    /// <summary>
    /// Bands use inclusive lower bounds in steps of 20: 80 and up is "A", 60–79 "B", 40–59 "C",
    /// 20–39 "D", and anything lower, negatives included, is "F". For example, 59 grades "C".
    /// </summary>
    private string CalculateGrade(int score)
    {
        if (score >= 80) return "A";
        if (score >= 60) return "B";
        if (score >= 40) return "C";
        if (score >= 20) return "D";
        return "F";
    }

    /// <summary>
    /// 70 and up is High, 40–69 is Medium, and everything else is Low. These bands do not line up
    /// with the grade bands.
    /// </summary>
    private EngagementLevel CalculateEngagementLevel(int score)
    {
        if (score >= 70) return EngagementLevel.High;
        if (score >= 40) return EngagementLevel.Medium;
        return EngagementLevel.Low;
    }

    /// <summary>
    /// Ids are turned into strings; the other fields are copied as they are.
    /// </summary>
    private LeadScoringRuleResponse MapRuleToResponse(LeadScoringRule rule)
    {
        return new LeadScoringRuleResponse
        {
            Id = rule.Id.ToString(),
            Name = rule.Name,
            Description = rule.Description,
            TriggerEvent = rule.TriggerEvent,
            ScoreChange = rule.ScoreChange,
            ConditionsJson = rule.ConditionsJson,
            Category = rule.Category,
            IsActive = rule.IsActive,
            FrequencyLimit = rule.FrequencyLimit,
            FrequencyPeriodDays = rule.FrequencyPeriodDays,
            Priority = rule.Priority,
            CreatedOnUtc = rule.CreatedOnUtc,
            UpdatedOnUtc = rule.UpdatedOnUtc
        };
    }

    /// <summary>
    /// Uses the same fallback as the score breakdown: StepsJson that is unreadable or null gives an
    /// empty step list instead of an exception.
    /// </summary>
    private LeadNurturingCampaignResponse MapCampaignToResponse(LeadNurturingCampaign campaign)
    {
        var steps = new List<NurturingStep>();
        try
        {
            steps = JsonSerializer.Deserialize<List<NurturingStep>>(campaign.StepsJson) ?? new();
        }
        catch
        {
            // Ignore deserialization errors
        }

        return new LeadNurturingCampaignResponse
        {
            Id = campaign.Id.ToString(),
            Name = campaign.Name,
            Description = campaign.Description,
            TargetCriteriaJson = campaign.TargetCriteriaJson,
            MinScoreThreshold = campaign.MinScoreThreshold,
            MaxScoreThreshold = campaign.MaxScoreThreshold,
            Steps = steps,
            Status = campaign.Status,
            StartDateUtc = campaign.StartDateUtc,
            EndDateUtc = campaign.EndDateUtc,
            TotalEnrolled = campaign.TotalEnrolled,
            TotalCompleted = campaign.TotalCompleted,
            CreatedOnUtc = campaign.CreatedOnUtc,
            UpdatedOnUtc = campaign.UpdatedOnUtc
        };
    }
}

/*
 * Keeps three kinds of merchant lead data. Lead scores go through the base repository calls.
 * Lead-scoring rules and lead-nurturing campaigns go through the PlatformDb extensions
 * InsertNewAsync and ReplaceAsync, because the base class is typed to LeadScore. Every read
 * filters on the owning merchant, and the rule and campaign writes stamp UpdatedOnUtc first.
 */
using TorroZo.Common.Platform.Biz.Marketing;

namespace TorroZo.Data.Platform.Biz.Marketing;

/// <summary>Lead scores, lead-scoring rules and lead-nurturing campaigns, always within their merchant.</summary>
public class LeadScoringRepository(PlatformDb db) : PlatformRepository<LeadScore>(db)
{
    public Task<LeadScore?> GetLeadScoreAsync(DbObjectId leadId, DbObjectId merchantId)
        => Db.GetQuery<LeadScore>().Where(s => s.LeadId == leadId && s.OwnerMerchantId == merchantId).FetchAsync();

    /// <summary>Stores a new score (one without an id) or replaces the stored one.</summary>
    public async Task CreateOrUpdateLeadScoreAsync(LeadScore score)
    {
        // An empty id marks a score that has never been stored, so it is created; any other id
        // goes to UpdateAsync.
        if (score.Id == DbObjectId.Empty)
            await CreateAsync(score);
        else
            await UpdateAsync(score);
    }

    public Task<LeadScoringRule> CreateRuleAsync(LeadScoringRule rule)
    {
        // InsertNewAsync fills in the id and creation times when they are missing; only the update
        // time is stamped here.
        rule.UpdatedOnUtc = DateTime.UtcNow;
        return Db.InsertNewAsync(rule);
    }

    /// <summary>One page (from 1) of the merchant's rules, highest priority first, and how many match in all.</summary>
    public async Task<(List<LeadScoringRule>, int)> ListRulesAsync(DbObjectId merchantId, LeadScoringRuleCategory? category,
        bool? isActive, int page, int pageSize)
    {
        // A null category or isActive leaves that filter off.
        var query = Db.GetQuery<LeadScoringRule>()
            .Where(r => r.OwnerMerchantId == merchantId && (category == null || r.Category == category)
                        && (isActive == null || r.IsActive == isActive));
        // The total is taken before paging, so it counts every matching rule.
        var total = (int)await query.CountAsync();
        // Pages start at 1. For example, page 2 with pageSize 10 returns the 11th to 20th rules by
        // descending Priority.
        return (await query.OrderByDescending(r => r.Priority).Skip((page - 1) * pageSize).Take(pageSize).ToListAsync(), total);
    }

    public Task<LeadScoringRule?> GetRuleByIdAsync(DbObjectId id, DbObjectId merchantId)
        => Db.GetQuery<LeadScoringRule>().Where(r => r.Id == id && r.OwnerMerchantId == merchantId).FetchAsync();

    public async Task<LeadScoringRule> UpdateRuleAsync(LeadScoringRule rule)
    {
        rule.UpdatedOnUtc = DateTime.UtcNow;
        // The stored rule with the same id is overwritten whole by this object.
        await Db.ReplaceAsync(rule);
        return rule;
    }

    public Task<LeadNurturingCampaign> CreateCampaignAsync(LeadNurturingCampaign campaign)
    {
        // Only the update time is set here; InsertNewAsync supplies the id and creation times.
        campaign.UpdatedOnUtc = DateTime.UtcNow;
        return Db.InsertNewAsync(campaign);
    }

    /// <summary>One page (from 1) of the merchant's nurturing campaigns, newest first, and how many match in all.</summary>
    public async Task<(List<LeadNurturingCampaign>, int)> ListCampaignsAsync(DbObjectId merchantId, CampaignStatus? status,
        int page, int pageSize)
    {
        // A null status returns campaigns of every status.
        var query = Db.GetQuery<LeadNurturingCampaign>()
            .Where(c => c.OwnerMerchantId == merchantId && (status == null || c.Status == status));
        var total = (int)await query.CountAsync();
        // The count precedes paging, and pages start at 1, as in the other list methods.
        return (await query.OrderByDescending(c => c.CreatedOnUtc).Skip((page - 1) * pageSize).Take(pageSize).ToListAsync(), total);
    }

    public Task<LeadNurturingCampaign?> GetCampaignByIdAsync(DbObjectId id, DbObjectId merchantId)
        => Db.GetQuery<LeadNurturingCampaign>().Where(c => c.Id == id && c.OwnerMerchantId == merchantId).FetchAsync();

    public Task UpdateCampaignAsync(LeadNurturingCampaign campaign)
    {
        campaign.UpdatedOnUtc = DateTime.UtcNow;
        // The stored campaign with the same id is replaced whole.
        return Db.ReplaceAsync(campaign);
    }
}

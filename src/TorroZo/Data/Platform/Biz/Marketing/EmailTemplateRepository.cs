using TorroZo.Common.Platform.Biz.Marketing;

namespace TorroZo.Data.Platform.Biz.Marketing;

/// <summary>E-mail templates, always looked up within their merchant.</summary>
public class EmailTemplateRepository(PlatformDb db) : PlatformRepository<EmailTemplate>(db)
{
    public Task<EmailTemplate> CreateAsync(EmailTemplate template, DbObjectId userId)
    {
        template.CreatedBy = template.UpdatedBy = userId;
        template.UpdatedOnUtc = DateTime.UtcNow;
        return CreateAsync(template);
    }

    public Task<EmailTemplate?> GetByIdAsync(DbObjectId id, DbObjectId merchantId)
        => Db.GetQuery<EmailTemplate>().Where(t => t.Id == id && t.OwnerMerchantId == merchantId).FetchAsync();

    /// <summary>
    /// One page (from 1) of the merchant's templates of the category and status, whose name or
    /// subject contains the search, with any of the tags; and how many match in all. Sorted by
    /// "name_asc", "name_desc", "created_asc", "updated_desc" or otherwise newest first.
    /// </summary>
    public async Task<(List<EmailTemplate>, int)> ListAsync(DbObjectId merchantId, EmailTemplateCategory? category,
        EmailTemplateStatus? status, string? search, List<string>? tags, int page, int pageSize, string sortBy)
    {
        var query = Db.GetQuery<EmailTemplate>()
            .Where(t => t.OwnerMerchantId == merchantId && (category == null || t.Category == category)
                        && (status == null || t.Status == status) && Matches(search, t.Name, t.Subject)
                        && (tags == null || tags.Count == 0 || tags.Any(t.Tags.Contains)));
        var total = (int)await query.CountAsync();
        query = sortBy switch
        {
            "name_asc" => query.OrderBy(t => t.Name),
            "name_desc" => query.OrderByDescending(t => t.Name),
            "created_asc" => query.OrderBy(t => t.CreatedOnUtc),
            "updated_desc" => query.OrderByDescending(t => t.UpdatedOnUtc),
            _ => query.OrderByDescending(t => t.CreatedOnUtc)
        };
        return (await query.Skip((page - 1) * pageSize).Take(pageSize).ToListAsync(), total);
    }

    public async Task<EmailTemplate> UpdateAsync(EmailTemplate template, DbObjectId userId)
    {
        template.UpdatedBy = userId;
        template.UpdatedOnUtc = DateTime.UtcNow;
        await UpdateAsync(template);
        return template;
    }

    public async Task<bool> DeleteAsync(DbObjectId id, DbObjectId merchantId)
        => (await Db.GetQuery<EmailTemplate>().Where(t => t.Id == id && t.OwnerMerchantId == merchantId).DeleteAsync())
            .DeletedCount > 0;
}

/*
 * Manages a merchant's email templates through EmailTemplateRepository: creating, reading,
 * listing, editing, deleting, cloning and previewing a test send. Template variable names are
 * stored as a JSON array string in VariablesJson. They are serialized on create and update and
 * read back into a list when a template is mapped for a response. The test-send path reads the
 * stored HTML and substitutes {{name}} placeholders from the request. No mail is sent in this
 * code; the result is returned to the caller.
 */
namespace TorroZo.Services.Platform.Biz.Marketing;

using Data.Platform.Biz.Marketing;
using Common.Platform.Biz.Marketing;

/// <summary>
/// Service for email template management
/// </summary>
public class EmailTemplateService : IOEliteService
{
    /// <summary>
    /// The only dependency; every public method reads or writes through it.
    /// </summary>
    private readonly EmailTemplateRepository _repository;

    public EmailTemplateService(EmailTemplateRepository repository)
    {
        _repository = repository;
    }

    /// <summary>
    /// Create a new email template
    /// </summary>
    public async Task<EmailTemplateDetailResponse> CreateAsync(
        DbObjectId merchantId,
        DbObjectId userId,
        CreateEmailTemplateRequest request)
    {
        // New templates always start as Draft. Missing Variables become the JSON text "[]" and
        // missing Tags become an empty list, so later code sees a list rather than null.
        var template = new EmailTemplate
        {
            OwnerMerchantId = merchantId,
            Name = request.Name,
            Category = request.Category,
            Subject = request.Subject,
            FromName = request.FromName,
            FromEmail = request.FromEmail,
            ReplyToEmail = request.ReplyToEmail,
            HtmlContent = request.HtmlContent,
            PlainTextContent = request.PlainTextContent,
            DesignJson = request.DesignJson,
            VariablesJson = request.Variables != null 
                ? System.Text.Json.JsonSerializer.Serialize(request.Variables) 
                : "[]",
            PreviewText = request.PreviewText,
            Tags = request.Tags ?? new List<string>(),
            Notes = request.Notes,
            Status = EmailTemplateStatus.Draft
        };

        var created = await _repository.CreateAsync(template, userId);
        return MapToDetailResponse(created);
    }

    /// <summary>
    /// Get template by ID
    /// </summary>
    public async Task<EmailTemplateDetailResponse?> GetByIdAsync(DbObjectId id, DbObjectId merchantId)
    {
        var template = await _repository.GetByIdAsync(id, merchantId);
        return template != null ? MapToDetailResponse(template) : null;
    }

    /// <summary>
    /// List templates with filtering
    /// </summary>
    public async Task<PagedEmailTemplateResult> ListAsync(DbObjectId merchantId, ListEmailTemplatesRequest request)
    {
        // A null SortBy falls back to "created_desc". The repository returns the page of items
        // together with the total match count.
        var (items, totalCount) = await _repository.ListAsync(
            merchantId,
            request.Category,
            request.Status,
            request.SearchTerm,
            request.Tags,
            request.Page,
            request.PageSize,
            request.SortBy ?? "created_desc");

        // Page and PageSize echo the request, and each item goes through MapToSummary.
        return new PagedEmailTemplateResult
        {
            Items = items.Select(MapToSummary).ToList(),
            TotalCount = totalCount,
            Page = request.Page,
            PageSize = request.PageSize
        };
    }

    /// <summary>
    /// Update a template
    /// </summary>
    public async Task<EmailTemplateDetailResponse?> UpdateAsync(
        DbObjectId id,
        DbObjectId merchantId,
        DbObjectId userId,
        UpdateEmailTemplateRequest request)
    {
        // Returns null when no template matches both the id and the merchant id.
        var template = await _repository.GetByIdAsync(id, merchantId);
        if (template == null) return null;

        // Update fields if provided
        if (request.Name != null) template.Name = request.Name;
        // Each field is replaced only when the request carries a value. Null means "leave
        // unchanged", so no field can be cleared to null here. Variables are re-serialized to
        // JSON, replacing the whole stored list.
        if (request.Category != null) template.Category = request.Category.Value;
        if (request.Subject != null) template.Subject = request.Subject;
        if (request.FromName != null) template.FromName = request.FromName;
        if (request.FromEmail != null) template.FromEmail = request.FromEmail;
        if (request.ReplyToEmail != null) template.ReplyToEmail = request.ReplyToEmail;
        if (request.HtmlContent != null) template.HtmlContent = request.HtmlContent;
        if (request.PlainTextContent != null) template.PlainTextContent = request.PlainTextContent;
        if (request.DesignJson != null) template.DesignJson = request.DesignJson;
        if (request.Variables != null) 
            template.VariablesJson = System.Text.Json.JsonSerializer.Serialize(request.Variables);
        if (request.Status != null) template.Status = request.Status.Value;
        if (request.PreviewText != null) template.PreviewText = request.PreviewText;
        if (request.Tags != null) template.Tags = request.Tags;
        if (request.Notes != null) template.Notes = request.Notes;

        // The response is mapped from what the repository returns after the save.
        var updated = await _repository.UpdateAsync(template, userId);
        return MapToDetailResponse(updated);
    }

    /// <summary>
    /// Delete a template
    /// </summary>
    public async Task<bool> DeleteAsync(DbObjectId id, DbObjectId merchantId)
    {
        // Passes the repository's result through with no extra handling.
        return await _repository.DeleteAsync(id, merchantId);
    }

    /// <summary>
    /// Clone a template
    /// </summary>
    public async Task<EmailTemplateDetailResponse?> CloneAsync(
        DbObjectId id,
        DbObjectId merchantId,
        DbObjectId userId,
        CloneEmailTemplateRequest request)
    {
        // A missing source template returns null and creates nothing.
        var sourceTemplate = await _repository.GetByIdAsync(id, merchantId);
        if (sourceTemplate == null) return null;

        // The clone takes the owner and content from the source. It always starts as Draft with
        // IsSystemTemplate false, whatever the source's status. Only the name comes from the
        // request.
        var newTemplate = new EmailTemplate
        {
            OwnerMerchantId = sourceTemplate.OwnerMerchantId,
            Name = request.NewName,
            Category = sourceTemplate.Category,
            Subject = sourceTemplate.Subject,
            FromName = sourceTemplate.FromName,
            FromEmail = sourceTemplate.FromEmail,
            ReplyToEmail = sourceTemplate.ReplyToEmail,
            HtmlContent = sourceTemplate.HtmlContent,
            PlainTextContent = sourceTemplate.PlainTextContent,
            DesignJson = sourceTemplate.DesignJson,
            VariablesJson = sourceTemplate.VariablesJson,
            PreviewText = sourceTemplate.PreviewText,
            Tags = new List<string>(sourceTemplate.Tags),
            Notes = sourceTemplate.Notes,
            Status = EmailTemplateStatus.Draft,
            IsSystemTemplate = false
        };

        var cloned = await _repository.CreateAsync(newTemplate, userId);
        return MapToDetailResponse(cloned);
    }

    /// <summary>
    /// Send a test email
    /// </summary>
    public async Task<SendTestEmailResponse> SendTestEmailAsync(
        DbObjectId id,
        DbObjectId merchantId,
        SendTestEmailRequest request)
    {
        // Unlike the other methods, a missing template gives a failure response rather than null.
        var template = await _repository.GetByIdAsync(id, merchantId);
        if (template == null)
        {
            return new SendTestEmailResponse { Success = false, Message = "Template not found" };
        }

        // Render template with test variables
        var renderedHtml = RenderTemplate(template.HtmlContent, request.TestVariables ?? new());

        // The response holds the rendered HTML and a message naming the recipient. This method
        // makes no mail call.
        return new SendTestEmailResponse
        {
            Success = true,
            Message = $"Test email would be sent to {request.ToEmail}",
            RenderedHtml = renderedHtml
        };
    }

    // Helper methods
    private EmailTemplateSummary MapToSummary(EmailTemplate template)
    {
        // The lighter shape used for lists. The Id is turned into a string, and content, sender
        // fields and Notes are left out.
        return new EmailTemplateSummary
        {
            Id = template.Id.ToString(),
            Name = template.Name,
            Category = template.Category,
            Subject = template.Subject,
            Status = template.Status,
            IsSystemTemplate = template.IsSystemTemplate,
            ThumbnailUrl = template.ThumbnailUrl,
            LastUsedUtc = template.LastUsedUtc,
            UsageCount = template.UsageCount,
            Tags = template.Tags,
            CreatedOnUtc = template.CreatedOnUtc,
            UpdatedOnUtc = template.UpdatedOnUtc
        };
    }

    /// <summary>
    /// Builds the full response and turns VariablesJson back into a list of names.
    /// </summary>
    private EmailTemplateDetailResponse MapToDetailResponse(EmailTemplate template)
    {
        List<string> variables = new();
        try
        {
            // Any exception from deserializing is swallowed, leaving the empty list. That covers
            // malformed JSON and a null VariablesJson. The JSON literal "null" also gives an empty
            // list through the ?? fallback.
            variables = System.Text.Json.JsonSerializer.Deserialize<List<string>>(template.VariablesJson) ?? new();
        }
        catch { }

        return new EmailTemplateDetailResponse
        {
            Id = template.Id.ToString(),
            Name = template.Name,
            Category = template.Category,
            Subject = template.Subject,
            FromName = template.FromName,
            FromEmail = template.FromEmail,
            ReplyToEmail = template.ReplyToEmail,
            HtmlContent = template.HtmlContent,
            PlainTextContent = template.PlainTextContent,
            DesignJson = template.DesignJson,
            Variables = variables,
            Status = template.Status,
            IsSystemTemplate = template.IsSystemTemplate,
            PreviewText = template.PreviewText,
            ThumbnailUrl = template.ThumbnailUrl,
            LastUsedUtc = template.LastUsedUtc,
            UsageCount = template.UsageCount,
            Tags = template.Tags,
            Notes = template.Notes,
            CreatedOnUtc = template.CreatedOnUtc,
            UpdatedOnUtc = template.UpdatedOnUtc
        };
    }

    /// <summary>
    /// Plain text substitution with no escaping.
    /// </summary>
    private string RenderTemplate(string content, Dictionary<string, string> variables)
    {
        var result = content;
        foreach (var kvp in variables)
        {
            // In an interpolated string, doubled braces stand for literal braces, so this builds
            // "{{" + key + "}}". For example, key "city" with value "Paris" turns "Hi {{city}}"
            // into "Hi Paris". Placeholders with no matching key stay in the output.
            result = result.Replace($"{{{{{kvp.Key}}}}}", kvp.Value);
        }
        return result;
    }
}

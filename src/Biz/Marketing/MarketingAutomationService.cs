/*
 * Manages merchant-scoped marketing automation records through MarketingAutomationRepository.
 * Every read or write looks up the automation id together with the merchant id. Creation always
 * starts an automation in Draft, and updates patch only the fields the request supplies, which is
 * how an automation reaches Active. Triggering requires Active status and a current time inside
 * the start/end window, then increments the execution and success counters, stamps the run time
 * and a JSON result, and saves. Two mappers build responses: a short summary for lists and a full
 * detail view for single records, both turning ids into strings.
 */
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Platform.Biz.Marketing;
using TorroZo.Common.Platform.Global;
using TorroZo.Services;
using TorroZo.Data.Platform.Biz.Marketing;

namespace TorroZo.Services.Platform.Biz.Marketing
{
    /// <summary>
    /// Service for Marketing Automation workflows
    /// </summary>
    public class MarketingAutomationService : IOEliteService
    {
        /// <summary>
        /// The repository is the only field, so the service keeps no state between calls.
        /// </summary>
        private readonly MarketingAutomationRepository _repository;

        public MarketingAutomationService(
            PlatformAppConfig platformAppConfig,
            MarketingAutomationRepository repository)
        {
            _repository = repository;
        }

        /// <summary>
        /// Create a new marketing automation
        /// </summary>
        public async Task<MarketingAutomationDetailResponse?> CreateAutomationAsync(
            DbObjectId merchantId,
            CreateMarketingAutomationRequest request,
            DbObjectId userId)
        {
            // Status is forced to Draft whatever the request says. TriggerAutomationAsync rejects
            // anything that is not Active, so a new automation cannot run until
            // UpdateAutomationAsync changes its status.
            var automation = new MarketingAutomation
            {
                OwnerMerchantId = merchantId,
                Name = request.Name,
                Description = request.Description,
                AutomationType = request.AutomationType,
                Status = AutomationStatus.Draft,
                TriggerConfigJson = request.TriggerConfigJson,
                ConditionsJson = request.ConditionsJson,
                ActionsJson = request.ActionsJson,
                TargetSegmentId = request.TargetSegmentId,
                IsRecurring = request.IsRecurring,
                RecurrenceScheduleJson = request.RecurrenceScheduleJson,
                StartDateUtc = request.StartDateUtc,
                EndDateUtc = request.EndDateUtc,
                Priority = request.Priority,
                Tags = request.Tags
            };

            // A null result from the repository passes through as null instead of being mapped.
            var created = await _repository.CreateAsync(automation, userId);
            return created == null ? null : MapToDetailResponse(created);
        }

        /// <summary>
        /// List marketing automations with filters
        /// </summary>
        public async Task<PagedMarketingAutomationResult> GetAutomationsAsync(
            DbObjectId merchantId,
            int page,
            int pageSize,
            AutomationStatus? status = null,
            AutomationType? automationType = null,
            string[]? tags = null)
        {
            // Items and total come from two repository calls with the same filters, so the total
            // counts every matching row, not just this page. The total is narrowed to int by the
            // cast below.
            var items = await _repository.GetPagedAsync(merchantId, page, pageSize, status, automationType, tags);
            var totalCount = await _repository.GetCountAsync(merchantId, status, automationType, tags);

            return new PagedMarketingAutomationResult
            {
                Items = items.Select(MapToSummary).ToList(),
                TotalCount = (int)totalCount,
                Page = page,
                PageSize = pageSize
            };
        }

        /// <summary>
        /// Get automation by ID
        /// </summary>
        public async Task<MarketingAutomationDetailResponse?> GetAutomationAsync(
            DbObjectId automationId,
            DbObjectId merchantId)
        {
            // Returns null when no automation with this id belongs to this merchant.
            var automation = await _repository.GetByIdAsync(automationId, merchantId);
            return automation == null ? null : MapToDetailResponse(automation);
        }

        /// <summary>
        /// Update a marketing automation
        /// </summary>
        public async Task<MarketingAutomationDetailResponse?> UpdateAutomationAsync(
            DbObjectId automationId,
            DbObjectId merchantId,
            UpdateMarketingAutomationRequest request)
        {
            // Returns null when not found. Otherwise each field is replaced only when the request
            // supplies it, so most fields can be set but never cleared.
            var automation = await _repository.GetByIdAsync(automationId, merchantId);
            if (automation == null)
            {
                return null;
            }

            // Name uses IsNullOrEmpty, so an empty string is ignored. Description only checks for
            // null, so an empty string does replace it.
            if (!string.IsNullOrEmpty(request.Name))
            {
                automation.Name = request.Name;
            }

            if (request.Description != null)
            {
                automation.Description = request.Description;
            }

            // Status is assigned directly with no transition check. Any status, Active included,
            // can be set from any other.
            if (request.Status.HasValue)
            {
                automation.Status = request.Status.Value;
            }

            if (request.TriggerConfigJson != null)
            {
                automation.TriggerConfigJson = request.TriggerConfigJson;
            }

            if (request.ConditionsJson != null)
            {
                automation.ConditionsJson = request.ConditionsJson;
            }

            if (request.ActionsJson != null)
            {
                automation.ActionsJson = request.ActionsJson;
            }

            if (request.TargetSegmentId.HasValue)
            {
                automation.TargetSegmentId = request.TargetSegmentId.Value;
            }

            if (request.IsRecurring.HasValue)
            {
                automation.IsRecurring = request.IsRecurring.Value;
            }

            if (request.RecurrenceScheduleJson != null)
            {
                automation.RecurrenceScheduleJson = request.RecurrenceScheduleJson;
            }

            if (request.StartDateUtc.HasValue)
            {
                automation.StartDateUtc = request.StartDateUtc.Value;
            }

            if (request.EndDateUtc.HasValue)
            {
                automation.EndDateUtc = request.EndDateUtc.Value;
            }

            if (request.Priority.HasValue)
            {
                automation.Priority = request.Priority.Value;
            }

            if (request.Tags != null)
            {
                automation.Tags = request.Tags;
            }

            // One save persists all the patched fields together. A null from the repository
            // becomes a null response.
            var updated = await _repository.UpdateAsync(automation);
            return updated == null ? null : MapToDetailResponse(updated);
        }

        /// <summary>
        /// Delete a marketing automation
        /// </summary>
        public async Task<bool> DeleteAutomationAsync(DbObjectId automationId, DbObjectId merchantId)
        {
            // Passes through the repository's boolean result unchanged.
            return await _repository.DeleteAsync(automationId, merchantId);
        }

        /// <summary>
        /// Trigger automation execution
        /// </summary>
        public async Task<MarketingAutomationDetailResponse?> TriggerAutomationAsync(
            DbObjectId automationId,
            DbObjectId merchantId,
            TriggerAutomationRequest request)
        {
            // Returns null in three cases: the automation is not found, it is not Active, or the
            // current time is outside its date window. The caller cannot tell these apart.
            var automation = await _repository.GetByIdAsync(automationId, merchantId);
            if (automation == null)
            {
                return null;
            }

            if (automation.Status != AutomationStatus.Active)
            {
                return null; // Automation not active
            }

            var nowUtc = DateTime.UtcNow;
            // Both bounds are inclusive. With a start at 09:00 and an end at 17:00, a trigger at
            // exactly 17:00 passes, and one at 17:01 returns null.
            if (automation.StartDateUtc > nowUtc || automation.EndDateUtc < nowUtc)
            {
                return null; // Outside the configured date window
            }

            // Execute automation logic
            automation.ExecutionCount++;
            automation.LastExecutedUtc = DateTime.UtcNow;

            // For a recurring automation with a schedule, NextExecutionUtc is cleared. In other
            // cases it keeps its stored value.
            if (automation.IsRecurring && !string.IsNullOrEmpty(automation.RecurrenceScheduleJson))
            {
                automation.NextExecutionUtc = null;
            }

            // Simulate execution result
            automation.SuccessCount++;
            // The doubled braces are interpolation escapes that produce literal { and }. The "O"
            // format writes the time as a round-trip ISO 8601 string.
            automation.LastExecutionResultJson = $"{{\"executedAtUtc\":\"{DateTime.UtcNow:O}\",\"status\":\"success\"}}";

            // The counters, timestamps and result JSON are all written in this single UpdateAsync
            // call.
            var updated = await _repository.UpdateAsync(automation);
            return updated == null ? null : MapToDetailResponse(updated);
        }

        /// <summary>
        /// Get automation execution logs
        /// </summary>
        public async Task<AutomationLogsResponse?> GetAutomationLogsAsync(
            DbObjectId automationId,
            DbObjectId merchantId,
            int page = 1,
            int pageSize = 50)
        {
            // Returns null when the automation is not found. Otherwise Logs is an empty list,
            // TotalExecutions is the stored ExecutionCount, and page and pageSize (defaults 1 and
            // 50) are echoed back.
            var automation = await _repository.GetByIdAsync(automationId, merchantId);
            if (automation == null)
            {
                return null;
            }

            return new AutomationLogsResponse
            {
                AutomationId = automation.Id.ToString(),
                AutomationName = automation.Name,
                Logs = new List<AutomationExecutionLogEntry>(),
                TotalExecutions = automation.ExecutionCount,
                Page = page,
                PageSize = pageSize
            };
        }

        /// <summary>
        /// The list view leaves out the trigger, condition and action JSON, the date window and the
        /// priority that the detail view carries.
        /// </summary>
        private MarketingAutomationSummary MapToSummary(MarketingAutomation automation)
        {
            return new MarketingAutomationSummary
            {
                Id = automation.Id.ToString(),
                Name = automation.Name,
                Description = automation.Description,
                AutomationType = automation.AutomationType,
                Status = automation.Status,
                IsRecurring = automation.IsRecurring,
                LastExecutedUtc = automation.LastExecutedUtc,
                NextExecutionUtc = automation.NextExecutionUtc,
                ExecutionCount = automation.ExecutionCount,
                SuccessCount = automation.SuccessCount,
                FailureCount = automation.FailureCount,
                Tags = automation.Tags,
                CreatedOnUtc = automation.CreatedOnUtc,
                UpdatedOnUtc = automation.UpdatedOnUtc
            };
        }

        /// <summary>
        /// A TargetSegmentId that is not set maps to a null string through the null-conditional
        /// call. OwnerMerchantId appears only in this detail view.
        /// </summary>
        private MarketingAutomationDetailResponse MapToDetailResponse(MarketingAutomation automation)
        {
            return new MarketingAutomationDetailResponse
            {
                Id = automation.Id.ToString(),
                OwnerMerchantId = automation.OwnerMerchantId.ToString(),
                Name = automation.Name,
                Description = automation.Description,
                AutomationType = automation.AutomationType,
                Status = automation.Status,
                TriggerConfigJson = automation.TriggerConfigJson,
                ConditionsJson = automation.ConditionsJson,
                ActionsJson = automation.ActionsJson,
                TargetSegmentId = automation.TargetSegmentId?.ToString(),
                IsRecurring = automation.IsRecurring,
                RecurrenceScheduleJson = automation.RecurrenceScheduleJson,
                StartDateUtc = automation.StartDateUtc,
                EndDateUtc = automation.EndDateUtc,
                LastExecutedUtc = automation.LastExecutedUtc,
                NextExecutionUtc = automation.NextExecutionUtc,
                ExecutionCount = automation.ExecutionCount,
                SuccessCount = automation.SuccessCount,
                FailureCount = automation.FailureCount,
                LastExecutionResultJson = automation.LastExecutionResultJson,
                Priority = automation.Priority,
                Tags = automation.Tags,
                CreatedOnUtc = automation.CreatedOnUtc,
                UpdatedOnUtc = automation.UpdatedOnUtc
            };
        }
    }
}

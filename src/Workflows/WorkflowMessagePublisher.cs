using Microsoft.Extensions.Logging;
using TorroZo.Common.Platform.Workflows;
using TorroZo.Restme.Abstractions;

namespace TorroZo.Services.Platform.Workflows;

/// <summary>
/// Publisher service for workflow messages - pushes workflow triggers and action messages to RabbitMQ.
/// This enables async processing of workflow operations without blocking API responses.
/// </summary>
public class WorkflowMessagePublisher : IOEliteService, IWorkflowActionPublisher
{
    private readonly ILogger<WorkflowMessagePublisher> _logger;
    private readonly IQueueProvider? _queueProvider;
    
    // Queue and exchange names for workflow messages
    private const string WorkflowTriggerQueue = "torrozo.workflows.triggers";
    private const string WorkflowActionQueue = "torrozo.workflows.actions";
    private const string WorkflowExchange = "torrozo.workflows";
    
    /// <summary>
    /// The provider defaults to null so the service can be built without a queue; publishes then
    /// become logged no-ops.
    /// </summary>
    public WorkflowMessagePublisher(
        ILogger<WorkflowMessagePublisher> logger,
        IQueueProvider? queueProvider = null)
    {
        _logger = logger;
        _queueProvider = queueProvider;
    }

    /// <summary>
    /// Publishes a workflow trigger message to RabbitMQ for async processing.
    /// Call this when entity lifecycle events occur (created, updated, status changed, etc.)
    /// </summary>
    /// <param name="entityType">Type of entity that triggered the event</param>
    /// <param name="entityId">ID of the entity</param>
    /// <param name="triggerType">Type of trigger event</param>
    /// <param name="triggerEvent">Specific event name</param>
    /// <param name="merchantId">Merchant context</param>
    /// <param name="triggeredBy">User who triggered the event</param>
    /// <param name="contextData">Additional context data</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if message was published successfully</returns>
    public async Task<bool> PublishWorkflowTriggerAsync(
        WorkflowEntityType entityType,
        DbObjectId entityId,
        WorkflowTriggerType triggerType,
        string triggerEvent,
        DbObjectId merchantId,
        DbObjectId triggeredBy,
        Dictionary<string, object>? contextData = null,
        CancellationToken cancellationToken = default)
    {
        // Failures never propagate: a missing provider or any exception becomes a false return, so
        // callers must check the result.
        try
        {
            // The provider is optional in the constructor, so every publish checks for it and
            // skips with a warning instead of throwing.
            if (_queueProvider == null)
            {
                _logger.LogWarning(
                    "Workflow trigger skipped - RabbitMQ queue provider not configured. " +
                    "Entity: {EntityType}/{EntityId}, Trigger: {TriggerType}/{TriggerEvent}",
                    entityType, entityId, triggerType, triggerEvent);
                return false;
            }

            var triggerMessage = new WorkflowTriggerMessage
            {
                EntityType = entityType,
                EntityId = entityId,
                TriggerType = triggerType,
                TriggerEvent = triggerEvent,
                MerchantId = merchantId,
                TriggeredBy = triggeredBy,
                ContextData = contextData,
                CreatedOnUtc = DateTime.UtcNow
            };

            // Publish to topic exchange with routing key based on entity type and trigger
            var routingKey = $"trigger.{entityType.ToString().ToLower()}.{triggerType.ToString().ToLower()}";
            
            // The exchange and queue are not created on demand, so publishing relies on them
            // already existing on the broker; messages are marked persistent.
            var result = await _queueProvider.PublishAsync(
                triggerMessage,
                WorkflowTriggerQueue,
                routingKey: routingKey,
                exchangeName: WorkflowExchange,
                persistMessages: true,
                createQueueIfNotExist: false,
                createExchangeIfNotExist: false,
                exchangeType: "topic",
                jsonSerialiseAllStringValues: true,
                cancellation: cancellationToken);

            // Only success is logged here; a false result from the provider is returned without a
            // log entry.
            if (result)
            {
                _logger.LogInformation(
                    "Workflow trigger published: Entity={EntityType}/{EntityId}, Trigger={TriggerType}/{TriggerEvent}, Merchant={MerchantId}",
                    entityType, entityId, triggerType, triggerEvent, merchantId);
            }

            return result;
        }
        catch (Exception ex)
        {
            // Exceptions, including cancellation, are logged and reported as false rather than
            // rethrown.
            _logger.LogError(ex,
                "Failed to publish workflow trigger: Entity={EntityType}/{EntityId}, Trigger={TriggerType}/{TriggerEvent}",
                entityType, entityId, triggerType, triggerEvent);
            return false;
        }
    }

    /// <summary>
    /// Publishes a workflow action message to RabbitMQ for async execution.
    /// Call this when transitions trigger actions that should be processed asynchronously.
    /// </summary>
    public async Task<bool> PublishWorkflowActionAsync(
        WorkflowActionMessage actionMessage,
        CancellationToken cancellationToken = default)
    {
        try
        {
            if (_queueProvider == null)
            {
                // The warning reads Action, so a message with a null Action throws here and is
                // caught below as a publish failure.
                _logger.LogWarning(
                    "Workflow action skipped - RabbitMQ queue provider not configured. " +
                    "Action: {ActionType}/{ActionName}, Instance: {InstanceId}",
                    actionMessage.Action.ActionType, actionMessage.Action.Name, actionMessage.WorkflowInstanceId);
                return false;
            }

            // Publish to topic exchange with routing key based on action type
            var routingKey = $"action.{actionMessage.Action.ActionType.ToString().ToLower()}";
            
            var result = await _queueProvider.PublishAsync(
                actionMessage,
                WorkflowActionQueue,
                routingKey: routingKey,
                exchangeName: WorkflowExchange,
                persistMessages: true,
                createQueueIfNotExist: false,
                createExchangeIfNotExist: false,
                exchangeType: "topic",
                jsonSerialiseAllStringValues: true,
                cancellation: cancellationToken);

            if (result)
            {
                _logger.LogInformation(
                    "Workflow action published: Type={ActionType}, Instance={InstanceId}, Entity={EntityType}/{EntityId}",
                    actionMessage.Action.ActionType, actionMessage.WorkflowInstanceId,
                    actionMessage.EntityType, actionMessage.EntityId);
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Failed to publish workflow action: Type={ActionType}, Instance={InstanceId}",
                actionMessage.Action.ActionType, actionMessage.WorkflowInstanceId);
            return false;
        }
    }

    /// <summary>
    /// Publishes multiple workflow action messages in batch.
    /// </summary>
    public async Task<int> PublishWorkflowActionsAsync(
        List<WorkflowActionMessage> actionMessages,
        CancellationToken cancellationToken = default)
    {
        // Messages are published one at a time in list order; a failure does not stop the rest,
        // and the count reports how many succeeded.
        int successCount = 0;
        
        foreach (var actionMessage in actionMessages)
        {
            // Each item swallows its own errors, so the loop always runs to the end unless the
            // list itself is null.
            var result = await PublishWorkflowActionAsync(actionMessage, cancellationToken);
            if (result) successCount++;
        }
        
        _logger.LogInformation(
            "Batch published {SuccessCount}/{TotalCount} workflow actions",
            successCount, actionMessages.Count);
        
        return successCount;
    }

    /// <summary>
    /// Gets status of RabbitMQ queue provider availability.
    /// </summary>
    public bool IsQueueProviderAvailable() => _queueProvider != null;

    /// <summary>
    /// Publish workflow action to message queue for async execution.
    /// Implements IWorkflowActionPublisher interface.
    /// </summary>
    public async Task PublishActionAsync(WorkflowInstance instance, WorkflowActionDefinition action)
    {
        // A null ContextDataJson yields null context data; malformed JSON throws here, before the
        // publish method's catch, so it reaches the caller.
        var contextData = instance.ContextDataJson != null
            ? System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(instance.ContextDataJson)
            : null;

        var actionMessage = new WorkflowActionMessage
        {
            WorkflowInstanceId = instance.Id,
            WorkflowDefinitionId = instance.WorkflowDefinitionId,
            Action = action,
            EntityType = instance.EntityType,
            EntityId = instance.EntityId,
            CurrentStateId = instance.CurrentStateId,
            MerchantId =instance.OwnerMerchantId,
            ContextData = contextData,
            CreatedOnUtc = DateTime.UtcNow
        };

        // The returned success flag is discarded, so a skipped or failed publish is only visible
        // in the log; cancellation uses the default token.
        await PublishWorkflowActionAsync(actionMessage);
    }
}

/*
 * Drives per-merchant workflow instances through the states and transitions of stored workflow
 * definitions, keeping each instance's state, status and history in the instance repository. A
 * trigger event loads the matching active definitions and starts one instance per definition in
 * its Initial state. TransitionAsync, PauseAsync, ResumeAsync and CancelAsync each load the
 * instance scoped by merchant, check its status, change it and save it. Actions are not run here:
 * after each save, the definition's actions for the state, transition, completion or error trigger
 * are handed to the action publisher in ExecutionOrder. Their outcomes return later through
 * RecordActionResultAsync, which appends to the instance's action history.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Platform.Workflows;
using TorroZo.Data.Platform.Workflows;

namespace TorroZo.Services.Platform.Workflows;

public class WorkflowEngine : IOEliteService
{
    private readonly ILogger<WorkflowEngine> _logger;
    private readonly WorkflowDefinitionRepository _workflowDefinitionRepository;
    private readonly WorkflowInstanceRepository _workflowInstanceRepository;
    /// <summary>
    /// Receives every action this engine queues, one call per action, awaited in sequence so the
    /// order the engine picks is the order of publishing.
    /// </summary>
    private readonly IWorkflowActionPublisher _actionPublisher;

    public WorkflowEngine(
        ILogger<WorkflowEngine> logger,
        WorkflowDefinitionRepository workflowDefinitionRepository,
        WorkflowInstanceRepository workflowInstanceRepository,
        IWorkflowActionPublisher actionPublisher)
    {
        _logger = logger;
        _workflowDefinitionRepository = workflowDefinitionRepository;
        _workflowInstanceRepository = workflowInstanceRepository;
        _actionPublisher = actionPublisher;
    }

    /// <summary>
    /// Starts workflows for an entity (e.g., when an order is created)
    /// </summary>
    public async Task<List<WorkflowInstance>> StartWorkflowsForEntityAsync(
        WorkflowEntityType entityType,
        DbObjectId entityId,
        WorkflowTriggerType triggerType,
        string triggerEvent,
        DbObjectId merchantId,
        DbObjectId triggeredBy,
        Dictionary<string, object>? contextData = null)
    {
        _logger.LogInformation(
            "Starting workflows for entity {EntityType}:{EntityId} with trigger {TriggerType}:{TriggerEvent}",
            entityType, entityId, triggerType, triggerEvent);

        // Find matching workflow definitions
        var definitions = await _workflowDefinitionRepository.GetActiveWorkflowsForTriggerAsync(
            merchantId, entityType, triggerType, triggerEvent);

        // No definition matched, so the method returns an empty list instead of null.
        if (definitions.Count == 0)
        {
            _logger.LogDebug("No active workflows found for trigger {TriggerType}:{TriggerEvent}", triggerType, triggerEvent);
            return new List<WorkflowInstance>();
        }

        var instances = new List<WorkflowInstance>();

        foreach (var definition in definitions)
        {
            // One definition's failure is logged and skipped so the others still start; the
            // returned list can therefore hold fewer instances than there were definitions.
            try
            {
                var instance = await StartWorkflowInstanceAsync(definition, entityId, merchantId, triggeredBy, contextData);
                instances.Add(instance);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to start workflow instance for definition {DefinitionId}", definition.Id);
            }
        }

        return instances;
    }

    /// <summary>
    /// Starts a new workflow instance
    /// </summary>
    private async Task<WorkflowInstance> StartWorkflowInstanceAsync(
        WorkflowDefinition definition,
        DbObjectId entityId,
        DbObjectId merchantId,
        DbObjectId triggeredBy,
        Dictionary<string, object>? contextData = null)
    {
        // Find the initial state
        var initialState = definition.States.FirstOrDefault(s => s.Type == WorkflowStateType.Initial)
            ?? throw new InvalidOperationException($"Workflow definition {definition.Id} has no initial state");

        // All timestamps come from separate UtcNow reads, so they may differ by a few ticks;
        // context data is kept only as JSON text, and stays null when none was passed.
        var instance = new WorkflowInstance
        {
            WorkflowDefinitionId = definition.Id,
            EntityType = definition.EntityType,
            EntityId = entityId,
            OwnerMerchantId = merchantId,
            CurrentStateId = initialState.StateId,
            CurrentStateName = initialState.Name,
            Status = WorkflowInstanceStatus.Active,
            StartedOnUtc = DateTime.UtcNow,
            LastTransitionOnUtc = DateTime.UtcNow,
            CreatedOnUtc = DateTime.UtcNow,
            UpdatedOnUtc = DateTime.UtcNow,
            CreatedBy = triggeredBy,
            UpdatedBy = triggeredBy,
            ContextDataJson = contextData != null ? System.Text.Json.JsonSerializer.Serialize(contextData) : null,
            TransitionHistory = new List<WorkflowTransitionLog>
            {
                new()
                {
                    // The first history entry has empty From fields, which marks the workflow
                    // start rather than a move between two states.
                    TransitionedOnUtc = DateTime.UtcNow,
                    FromStateId = string.Empty,
                    FromStateName = string.Empty,
                    ToStateId = initialState.StateId,
                    ToStateName = initialState.Name,
                    TransitionedBy = triggeredBy,
                    IsAutomatic = true,
                    Notes = "Workflow started"
                }
            },
            ActionHistory = new List<WorkflowActionLog>()
        };

        // The insert happens before any action is published, so if publishing throws, the instance
        // stays stored but the caller's catch leaves it out of the returned list.
        await _workflowInstanceRepository.InsertAsync(instance);

        _logger.LogInformation(
            "Started workflow instance {InstanceId} for definition {DefinitionId} in state {StateId}",
            instance.Id,
            definition.Id,
            initialState.StateId);

        // Queue actions for the initial state
        await QueueStateActionsAsync(instance, definition, initialState.StateId, WorkflowActionTrigger.OnEnter);

        return instance;
    }

    /// <summary>
    /// Transitions a workflow instance to a new state
    /// </summary>
    public async Task<WorkflowInstance> TransitionAsync(
        DbObjectId instanceId,
        string toStateId,
        DbObjectId merchantId,
        DbObjectId transitionedBy,
        string? notes = null,
        bool isAutomatic = false)
    {
        var instance = await _workflowInstanceRepository.GetByIdAsync(instanceId, merchantId)
            ?? throw new InvalidOperationException($"Workflow instance {instanceId} not found");

        // Only Active instances move, so Paused, Completed, Failed and Cancelled instances are
        // rejected before the definition is even loaded.
        if (instance.Status != WorkflowInstanceStatus.Active)
        {
            throw new InvalidOperationException(
                $"Cannot transition workflow instance {instanceId} - status is {instance.Status}");
        }

        // Get the workflow definition
        var definition = await _workflowDefinitionRepository.GetByIdAsync(instance.WorkflowDefinitionId, merchantId)
            ?? throw new InvalidOperationException($"Workflow definition {instance.WorkflowDefinitionId} not found");

        // Validate transition is allowed
        if (!await CanTransitionAsync(instance, definition, toStateId))
        {
            // CanTransitionAsync passes only when the definition has a transition from the current
            // state to toStateId, so a target state that exists without such a transition is still
            // refused.
            throw new InvalidOperationException(
                $"Cannot transition from state {instance.CurrentStateId} to {toStateId}");
        }

        // The old state is captured before it is overwritten, because both the history entry and
        // the OnExit actions below need it.
        var fromStateId = instance.CurrentStateId;
        var fromStateName = instance.CurrentStateName;

        // Find target state
        var toState = definition.States.FirstOrDefault(s => s.StateId == toStateId)
            ?? throw new InvalidOperationException($"Target state {toStateId} not found in workflow definition");

        // Find the transition whose actions are queued once the new state is stored
        var transition = definition.Transitions
            .FirstOrDefault(t => t.FromStateId == fromStateId && t.ToStateId == toStateId);

        // Update instance state
        instance.CurrentStateId = toStateId;
        // The stored name comes from the definition's state, not from the caller, so the instance
        // always shows the name the definition gives toStateId.
        instance.CurrentStateName = toState.Name;
        instance.LastTransitionOnUtc = DateTime.UtcNow;
        instance.UpdatedOnUtc = DateTime.UtcNow;
        instance.UpdatedBy = transitionedBy;

        // Record transition in history
        instance.TransitionHistory.Add(new WorkflowTransitionLog
        {
            TransitionedOnUtc = DateTime.UtcNow,
            FromStateId = fromStateId,
            FromStateName = fromStateName,
            ToStateId = toStateId,
            ToStateName = toState.Name,
            TransitionedBy = transitionedBy,
            IsAutomatic = isAutomatic,
            Notes = notes
        });

        // Check if this is a final state
        if (toState.Type == WorkflowStateType.Final)
        {
            // Reaching a Final state ends the instance as Completed and reaching an Error state
            // ends it as Failed; any other state type keeps it Active.
            instance.Status = WorkflowInstanceStatus.Completed;
            instance.CompletedOnUtc = DateTime.UtcNow;
        }
        else if (toState.Type == WorkflowStateType.Error)
        {
            instance.Status = WorkflowInstanceStatus.Failed;
            instance.CompletedOnUtc = DateTime.UtcNow;
        }

        // The new state is saved before actions are published, so publishers and any handler that
        // reads the instance see the state after the move.
        await _workflowInstanceRepository.UpdateAsync(instance);

        // Queue OnExit actions for the previous state
        await QueueStateActionsAsync(instance, definition, fromStateId, WorkflowActionTrigger.OnExit);

        // CanTransitionAsync has already found this same transition, so this check matters only as
        // a guard before its id is read.
        if (transition != null)
        {
            await QueueTransitionActionsAsync(instance, definition, transition.TransitionId);
        }

        if (instance.Status == WorkflowInstanceStatus.Completed)
        {
            await QueueCompletionActionsAsync(instance, definition);
        }
        else if (instance.Status == WorkflowInstanceStatus.Failed)
        {
            await QueueErrorActionsAsync(instance, definition);
        }

        _logger.LogInformation(
            "Transitioned workflow instance {InstanceId} from {FromState} to {ToState}",
            instanceId, fromStateId, toStateId);

        // Queue OnEnter actions for new state (only if not final/error)
        if (instance.Status == WorkflowInstanceStatus.Active)
        {
            // Final and Error states have left the instance non-Active by now, so their OnEnter
            // actions are never published through this path.
            await QueueStateActionsAsync(instance, definition, toStateId, WorkflowActionTrigger.OnEnter);
        }

        return instance;
    }

    /// <summary>
    /// Validates if a transition is allowed
    /// </summary>
    public Task<bool> CanTransitionAsync(WorkflowInstance instance, WorkflowDefinition definition, string toStateId)
    {
        // Check if transition exists
        var transition = definition.Transitions
            .FirstOrDefault(t => t.FromStateId == instance.CurrentStateId && t.ToStateId == toStateId);

        // Having no matching transition is a normal refusal: it is logged as a warning and
        // reported as false rather than thrown. The check does not look at the instance status or
        // at whether the target state exists.
        if (transition == null)
        {
            _logger.LogWarning(
                "No transition defined from {FromState} to {ToState} in workflow definition {DefinitionId}",
                instance.CurrentStateId, toStateId, definition.Id);
            // The work is synchronous, so a completed task is returned without any await.
            return Task.FromResult(false);
        }

        return Task.FromResult(true);
    }

    /// <summary>
    /// Selects the actions bound to one state for one trigger, either OnEnter or OnExit. LINQ
    /// OrderBy is stable, so actions with equal ExecutionOrder keep their order in the definition.
    /// </summary>
    private async Task QueueStateActionsAsync(WorkflowInstance instance, WorkflowDefinition definition, string stateId, WorkflowActionTrigger trigger)
    {
        var actions = definition.Actions
            .Where(a => a.StateId == stateId && a.Trigger == trigger)
            .OrderBy(a => a.ExecutionOrder)
            .ToList();

        foreach (var action in actions)
        {
            await _actionPublisher.PublishActionAsync(instance, action);
        }
    }

    /// <summary>
    /// Matches actions by transition id, and only those with the OnTransition trigger, so an action
    /// that names the transition under another trigger is not published here.
    /// </summary>
    private async Task QueueTransitionActionsAsync(WorkflowInstance instance, WorkflowDefinition definition, string transitionId)
    {
        var actions = definition.Actions
            .Where(a => a.TransitionId == transitionId && a.Trigger == WorkflowActionTrigger.OnTransition)
            .OrderBy(a => a.ExecutionOrder)
            .ToList();

        foreach (var action in actions)
        {
            await _actionPublisher.PublishActionAsync(instance, action);
        }
    }

    /// <summary>
    /// No state or transition filter is applied: every OnCompletion action in the definition is
    /// published, whichever Final state was reached.
    /// </summary>
    private async Task QueueCompletionActionsAsync(WorkflowInstance instance, WorkflowDefinition definition)
    {
        var actions = definition.Actions
            .Where(a => a.Trigger == WorkflowActionTrigger.OnCompletion)
            .OrderBy(a => a.ExecutionOrder)
            .ToList();

        foreach (var action in actions)
        {
            await _actionPublisher.PublishActionAsync(instance, action);
        }
    }

    /// <summary>
    /// As with completion, every OnError action in the definition is published, whichever Error
    /// state was entered.
    /// </summary>
    private async Task QueueErrorActionsAsync(WorkflowInstance instance, WorkflowDefinition definition)
    {
        var actions = definition.Actions
            .Where(a => a.Trigger == WorkflowActionTrigger.OnError)
            .OrderBy(a => a.ExecutionOrder)
            .ToList();

        foreach (var action in actions)
        {
            await _actionPublisher.PublishActionAsync(instance, action);
        }
    }

    /// <summary>
    /// Pauses a workflow instance
    /// </summary>
    public async Task<WorkflowInstance> PauseAsync(DbObjectId instanceId, DbObjectId merchantId, DbObjectId pausedBy, string? reason = null)
    {
        var instance = await _workflowInstanceRepository.GetByIdAsync(instanceId, merchantId)
            ?? throw new InvalidOperationException($"Workflow instance {instanceId} not found");

        // Only Active instances can be paused; pausing a paused instance throws rather than doing
        // nothing.
        if (instance.Status != WorkflowInstanceStatus.Active)
        {
            throw new InvalidOperationException(
                $"Cannot pause workflow instance {instanceId} - status is {instance.Status}");
        }

        instance.Status = WorkflowInstanceStatus.Paused;
        instance.PausedOnUtc = DateTime.UtcNow;
        instance.UpdatedOnUtc = DateTime.UtcNow;
        instance.UpdatedBy = pausedBy;

        // The reason is only written to the log; nothing on the instance records it, and no
        // actions are published.
        await _workflowInstanceRepository.UpdateAsync(instance);

        _logger.LogInformation("Paused workflow instance {InstanceId}. Reason: {Reason}", instanceId, reason ?? "None");

        return instance;
    }

    /// <summary>
    /// Resumes a paused workflow instance
    /// </summary>
    public async Task<WorkflowInstance> ResumeAsync(DbObjectId instanceId, DbObjectId merchantId, DbObjectId resumedBy)
    {
        var instance = await _workflowInstanceRepository.GetByIdAsync(instanceId, merchantId)
            ?? throw new InvalidOperationException($"Workflow instance {instanceId} not found");

        // Only Paused instances resume, so this cannot bring back a Completed, Failed or Cancelled
        // instance.
        if (instance.Status != WorkflowInstanceStatus.Paused)
        {
            throw new InvalidOperationException(
                $"Cannot resume workflow instance {instanceId} - status is {instance.Status}");
        }

        // The instance returns to Active in the same state it was paused in; no OnEnter actions
        // are published again on resume.
        instance.Status = WorkflowInstanceStatus.Active;
        instance.PausedOnUtc = null;
        instance.UpdatedOnUtc = DateTime.UtcNow;
        instance.UpdatedBy = resumedBy;

        await _workflowInstanceRepository.UpdateAsync(instance);

        _logger.LogInformation("Resumed workflow instance {InstanceId}", instanceId);

        return instance;
    }

    /// <summary>
    /// Cancels a workflow instance
    /// </summary>
    public async Task<WorkflowInstance> CancelAsync(DbObjectId instanceId, DbObjectId merchantId, DbObjectId cancelledBy, string? reason = null)
    {
        var instance = await _workflowInstanceRepository.GetByIdAsync(instanceId, merchantId)
            ?? throw new InvalidOperationException($"Workflow instance {instanceId} not found");

        // Every status except Completed and Cancelled can be cancelled, including Active, Paused
        // and Failed.
        if (instance.Status == WorkflowInstanceStatus.Completed || instance.Status == WorkflowInstanceStatus.Cancelled)
        {
            throw new InvalidOperationException(
                $"Cannot cancel workflow instance {instanceId} - status is {instance.Status}");
        }

        // Cancellation reuses CompletedOnUtc as its end time and publishes no actions, not even
        // the OnError ones.
        instance.Status = WorkflowInstanceStatus.Cancelled;
        instance.CompletedOnUtc = DateTime.UtcNow;
        instance.UpdatedOnUtc = DateTime.UtcNow;
        instance.UpdatedBy = cancelledBy;

        await _workflowInstanceRepository.UpdateAsync(instance);

        _logger.LogInformation("Cancelled workflow instance {InstanceId}. Reason: {Reason}", instanceId, reason ?? "None");

        return instance;
    }

    /// <summary>
    /// Records an action execution result
    /// </summary>
    public async Task RecordActionResultAsync(
        DbObjectId instanceId,
        DbObjectId merchantId,
        WorkflowActionLog actionLog)
    {
        // Unlike the other operations, a missing instance is logged and ignored instead of
        // throwing, so a result that arrives for an unknown or other-merchant instance is dropped.
        var instance = await _workflowInstanceRepository.GetByIdAsync(instanceId, merchantId);
        if (instance == null)
        {
            _logger.LogWarning(
                "Cannot record action result - workflow instance {InstanceId} not found",
                instanceId);
            return;
        }

        // The result is appended whatever the instance status, so results for actions published
        // before a pause or cancel are still kept.
        instance.ActionHistory.Add(actionLog);
        instance.UpdatedOnUtc = DateTime.UtcNow;

        await _workflowInstanceRepository.UpdateAsync(instance);

        // A failed action is only logged as a warning; the instance status and current state are
        // left unchanged.
        if (actionLog.Status == WorkflowActionStatus.Failed)
        {
            _logger.LogWarning(
                "Action {ActionId} failed for workflow instance {InstanceId}: {Error}",
                actionLog.ActionId,
                instanceId,
                actionLog.ErrorMessage);
        }
    }
}

/*
 * Tests drive the workflow engine end to end. They save one order definition, start instances from
 * a trigger event, then move, pause, resume, complete or cancel them. Each step is checked against
 * the instance the engine returns and the messages left in the in-memory queue provider. Each test
 * calls PlatformTestHost.Start and seeds the definition again before using the engine.
 */
using Microsoft.Extensions.DependencyInjection;
using TorroZo;
using TorroZo.Common.Platform.Workflows;
using TorroZo.Data.Platform.Workflows;
using TorroZo.Restme;
using TorroZo.Restme.Abstractions;
using TorroZo.Services.Platform.Workflows;

namespace Platform.Tests;

public class WorkflowsTests
{
    /// <summary>
    /// Static, so both tests and every OrderFlow copy share the same merchant and user ids; the
    /// engine calls pass them as owner and actor.
    /// </summary>
    private static readonly DbObjectId Merchant = DbObjectId.NewId();
    private static readonly DbObjectId User = DbObjectId.NewId();

    /// <summary>
    /// Path new → packing → done. Actions are tied to a state on entry or exit, to transition t1,
    /// or to completion, and ExecutionOrder separates the exit and transition actions queued by the
    /// same move.
    /// </summary>
    private static WorkflowDefinition OrderFlow() => new()
    {
        OwnerMerchantId = Merchant, EntityType = WorkflowEntityType.Order, TriggerType = WorkflowTriggerType.Created,
        TriggerEvent = "order.placed",
        States =
        [
            new() { StateId = "new", Name = "New", Type = WorkflowStateType.Initial },
            new() { StateId = "packing", Name = "Packing", Type = WorkflowStateType.Intermediate },
            new() { StateId = "done", Name = "Done", Type = WorkflowStateType.Final }
        ],
        Transitions = [new() { TransitionId = "t1", FromStateId = "new", ToStateId = "packing" }, new() { TransitionId = "t2", FromStateId = "packing", ToStateId = "done" }],
        Actions =
        [
            new() { Name = "welcome", StateId = "new", Trigger = WorkflowActionTrigger.OnEnter },
            new() { Name = "pick", TransitionId = "t1", Trigger = WorkflowActionTrigger.OnTransition, ExecutionOrder = 2 },
            new() { Name = "leave", StateId = "new", Trigger = WorkflowActionTrigger.OnExit, ExecutionOrder = 1 },
            new() { Name = "thanks", Trigger = WorkflowActionTrigger.OnCompletion, ActionType = WorkflowActionType.SendEmail }
        ]
    };

    [Fact]
    public async Task A_workflow_starts_on_its_trigger_moves_through_its_states_and_queues_its_actions()
    {
        var services = PlatformTestHost.Start();
        await services.GetRequiredService<WorkflowDefinitionRepository>().CreateAsync(OrderFlow());
        var engine = services.GetRequiredService<WorkflowEngine>();
        var queue = (MemoryQueueProvider)services.GetRequiredService<IQueueProvider>();
        // Reads the names of queued action messages in queue order, so each assertion sees every
        // action queued so far and not just the newest.
        List<string> Actions() => queue.Messages("torrozo.workflows.actions").Cast<WorkflowActionMessage>().Select(m => m.Action.Name).ToList();

        // Only the trigger event differs from the definition's "order.placed", and the test
        // expects no instance to start.
        Assert.Empty(await engine.StartWorkflowsForEntityAsync(WorkflowEntityType.Order, DbObjectId.NewId(),
            WorkflowTriggerType.Created, "order.paid", Merchant, User));
        // The context data given here must reach later action messages, as the assertion on
        // "total" checks.
        var instance = (await engine.StartWorkflowsForEntityAsync(WorkflowEntityType.Order, DbObjectId.NewId(),
            WorkflowTriggerType.Created, "order.placed", Merchant, User, new() { ["total"] = 5 })).Single();
        Assert.Equal("new", instance.CurrentStateId);
        Assert.Equal(["welcome"], Actions());

        // Fails because no transition leads from "new" to "done".
        await Assert.ThrowsAsync<InvalidOperationException>(() => engine.TransitionAsync(instance.Id, "done", Merchant, User));
        await engine.PauseAsync(instance.Id, Merchant, User);
        // Fails because the instance is paused, even though new → packing is a defined transition.
        await Assert.ThrowsAsync<InvalidOperationException>(() => engine.TransitionAsync(instance.Id, "packing", Merchant, User));
        await engine.ResumeAsync(instance.Id, Merchant, User);
        var packing = await engine.TransitionAsync(instance.Id, "packing", Merchant, User, "picked");
        // The exit action "leave" (order 1) is expected before the transition action "pick" (order
        // 2), and after the earlier "welcome".
        Assert.Equal(["welcome", "leave", "pick"], Actions());
        Assert.Equal((WorkflowInstanceStatus.Active, "Packing"), (packing.Status, packing.CurrentStateName));

        var done = await engine.TransitionAsync(instance.Id, "done", Merchant, User);
        // Entering the Final state "done" completes the instance. The history is expected to hold
        // three entries after two transitions.
        Assert.Equal((WorkflowInstanceStatus.Completed, 3), (done.Status, done.TransitionHistory.Count));
        Assert.Equal("thanks", Actions()[^1]);
        var message = queue.Messages("torrozo.workflows.actions").Cast<WorkflowActionMessage>().Last();
        // Both sides are compared as strings, so the check does not depend on the numeric type the
        // stored context value ends up with.
        Assert.Equal((instance.Id, 5.ToString()), (message.WorkflowInstanceId, message.ContextData!["total"].ToString()));
        // A completed instance cannot be cancelled.
        await Assert.ThrowsAsync<InvalidOperationException>(() => engine.CancelAsync(instance.Id, Merchant, User));

        // Records a failed result for the completion action; the reloaded instance must hold
        // exactly this one entry.
        await engine.RecordActionResultAsync(instance.Id, Merchant, new WorkflowActionLog { ActionId = "thanks", Status = WorkflowActionStatus.Failed });
        Assert.Equal(WorkflowActionStatus.Failed, (await services.GetRequiredService<WorkflowInstanceRepository>()
            .GetByIdAsync(instance.Id, Merchant))!.ActionHistory.Single().Status);
        // A merchant id other than the owner is rejected with the same exception type as an
        // invalid state.
        await Assert.ThrowsAsync<InvalidOperationException>(() => engine.PauseAsync(instance.Id, DbObjectId.NewId(), User));
    }

    [Fact]
    public async Task A_started_workflow_can_be_cancelled_once_and_a_trigger_is_queued()
    {
        var services = PlatformTestHost.Start();
        await services.GetRequiredService<WorkflowDefinitionRepository>().CreateAsync(OrderFlow());
        var engine = services.GetRequiredService<WorkflowEngine>();
        var publisher = services.GetRequiredService<WorkflowMessagePublisher>();
        var instance = (await engine.StartWorkflowsForEntityAsync(WorkflowEntityType.Order, DbObjectId.NewId(),
            WorkflowTriggerType.Created, "order.placed", Merchant, User)).Single();

        // The first cancel succeeds and returns the updated instance; the second one below must
        // throw.
        Assert.Equal(WorkflowInstanceStatus.Cancelled, (await engine.CancelAsync(instance.Id, Merchant, User)).Status);
        await Assert.ThrowsAsync<InvalidOperationException>(() => engine.CancelAsync(instance.Id, Merchant, User));

        Assert.True(publisher.IsQueueProviderAvailable());
        Assert.True(await publisher.PublishWorkflowTriggerAsync(WorkflowEntityType.Order, instance.EntityId,
            WorkflowTriggerType.StatusChanged, "order.paid", Merchant, User));
        // Triggers are published to a separate queue from actions, and this test expects exactly
        // one message there.
        var trigger = (WorkflowTriggerMessage)((MemoryQueueProvider)services.GetRequiredService<IQueueProvider>())
            .Messages("torrozo.workflows.triggers").Single()!;
        Assert.Equal((instance.EntityId, "order.paid"), (trigger.EntityId, trigger.TriggerEvent));
    }
}

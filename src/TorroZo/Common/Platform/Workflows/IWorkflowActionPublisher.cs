namespace TorroZo.Common.Platform.Workflows;

/// <summary>Hands a workflow instance's action on for asynchronous execution.</summary>
public interface IWorkflowActionPublisher
{
    Task PublishActionAsync(WorkflowInstance instance, WorkflowActionDefinition action);
}

namespace TorroZo.Common.Platform.Workflows;

/// <summary>What a workflow action does; the worker that reads the action queue carries it out.</summary>
public enum WorkflowActionType
{
    SendEmail,
    SendNotification,
    CallWebhook,
    UpdateEntity
}

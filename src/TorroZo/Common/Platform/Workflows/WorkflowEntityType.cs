namespace TorroZo.Common.Platform.Workflows;

/// <summary>The kind of entity a workflow runs for.</summary>
public enum WorkflowEntityType
{
    Order,
    Product,
    Customer
}

// Plain stand-in of the host's recipe SDK: recipes that run on a workflow the server creates first (named WorkflowName,
// for the application); WorkflowSteps are the environments chosen for it, in order.
namespace Privobex.BuildMaster.Extensibility.Recipes
{
    public partial interface IWorkflowRecipe
    {
        int WorkflowId { get; set; }
    }

    public partial interface IWorkflowCreatingRecipe : IWorkflowRecipe
    {
        string WorkflowName { get; set; }
        int[] WorkflowSteps { get; set; }
    }
}

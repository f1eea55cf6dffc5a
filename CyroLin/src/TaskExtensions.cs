namespace CyroLin;

/// <summary>
/// Makes FireAndForget reachable from the app's namespaces without a using of CyroLin.Tunnel.
/// </summary>
public static class TaskExtensions
{
    public static void FireAndForget(this Task task, string context) =>
        CyroLin.Tunnel.TaskExtensions.FireAndForget(task, context);
}

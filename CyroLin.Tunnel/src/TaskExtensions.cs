namespace CyroLin.Tunnel;

/// <summary>
/// Task extension methods.
/// </summary>
public static class TaskExtensions
{
    /// <summary>
    /// Fire-and-forget a task, observing any exception it faults with and reporting it, with its
    /// context, as a trace error.
    /// </summary>
    public static void FireAndForget(this Task task, string context)
    {
        if (task == null) return;

        // The continuation runs only when the task faults, so a task that completes normally or is
        // cancelled adds no work; reading Exception marks the fault as observed.
        task.ContinueWith((t, state) =>
        {
            var ctx = (string?)state;
            var ex = t.Exception?.GetBaseException();
            if (ex != null)
            {
                System.Diagnostics.Trace.TraceError($"{ctx}: {ex}");
            }
        }, context,
        TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
    }
}

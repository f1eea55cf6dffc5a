namespace CyroLin.Services;

/// <summary>
/// The app log: one file, <c>logs/app.log</c> under the data folder, that the diagnostic bundle
/// collects. Writing never throws.
/// </summary>
public static class DesktopDebugLog
{
    private static readonly object Gate = new();

    public static string LogDirectory => Path.Combine(DebugHooks.AppFolder, "logs");

    public static string LogFile => Path.Combine(LogDirectory, "app.log");

    public static void Write(string tag, string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(LogDirectory);
                File.AppendAllText(LogFile, $"[{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff}] [{tag}] {message}{Environment.NewLine}");
            }
        }
        catch
        {
        }
    }
}

/// <summary>Diagnostic messages of the connect engine; they go to the same app log.</summary>
public static class DiagnosticSink
{
    public static void Log(string message) => DesktopDebugLog.Write("Diag", message);
}

/// <summary>Trace errors of the tunnel library (faults of fire-and-forget tasks); they go to the same app log.</summary>
public sealed class AppLogTraceListener : System.Diagnostics.TraceListener
{
    // A trace error first writes its source and level through Write; only the message line is kept.
    public override void Write(string? message) { }

    public override void WriteLine(string? message) => DesktopDebugLog.Write("Trace", message ?? "");
}

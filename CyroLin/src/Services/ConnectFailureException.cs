using CyroLin.Models;

namespace CyroLin.Services;

/// <summary>A connect that failed for a known reason; <see cref="Detail"/> goes to the log only.</summary>
public sealed class ConnectFailureException : Exception
{
    public ConnectFailureException(ConnectFailureReason reason, string message, Exception? inner = null)
        : base(message, inner) => Reason = reason;

    public ConnectFailureReason Reason { get; }
    public string? Detail { get; init; }
}

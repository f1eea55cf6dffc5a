using System.Text.Json;

namespace CyroLin.Services;

public sealed record TrialConfirmResult(string AccessKey, int TrialDays, long TrafficLimitBytes, int DeviceLimit, bool EmailSent);

public interface ITrialService
{
    /// <summary>Step 1: the master mails a code to the address; returns the session token for step 2.</summary>
    Task<string> RequestTrialOtpAsync(string email, string deviceId, CancellationToken ct = default);

    /// <summary>Step 2: the code is exchanged for a trial access key.</summary>
    Task<TrialConfirmResult> ConfirmTrialOtpAsync(string sessionToken, string code, CancellationToken ct = default);
}

/// <summary>
/// Free trial by e-mail code. A refusal of the master surfaces as InvalidOperationException with the
/// master's message, which the trial dialog shows as it is.
/// </summary>
public sealed class TrialService : ITrialService
{
    private readonly MasterApiClient _master;

    public TrialService(MasterApiClient master) => _master = master;

    public async Task<string> RequestTrialOtpAsync(string email, string deviceId, CancellationToken ct = default)
    {
        var reply = await CallAsync("/api/client/trial/request", new { email, device_id = deviceId }, ct);
        return reply.GetProperty("session_token").GetString() ?? "";
    }

    public async Task<TrialConfirmResult> ConfirmTrialOtpAsync(string sessionToken, string code, CancellationToken ct = default)
    {
        var r = await CallAsync("/api/client/trial/confirm", new { session_token = sessionToken, code }, ct);
        return new TrialConfirmResult(
            r.GetProperty("access_key").GetString() ?? "",
            r.TryGetProperty("trial_days", out var days) ? days.GetInt32() : 0,
            r.TryGetProperty("traffic_limit_bytes", out var traffic) ? traffic.GetInt64() : 0,
            r.TryGetProperty("device_limit", out var devices) ? devices.GetInt32() : 0,
            r.TryGetProperty("email_sent", out var sent) && sent.ValueKind == JsonValueKind.True);
    }

    private async Task<JsonElement> CallAsync(string path, object payload, CancellationToken ct)
    {
        try
        {
            return await _master.SendAsync(HttpMethod.Post, path, payload, null, ct);
        }
        catch (MasterApiException ex)
        {
            throw new InvalidOperationException(ex.Message, ex);
        }
    }
}

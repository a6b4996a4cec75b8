namespace WelroVia.Desktop.Cloud;

/// <summary>
/// A refusal or a failure of the WelroVia cloud. Status is the HTTP status, 0 when no answer came
/// at all; the rest is read from the error body ("error", "code", "current_version", "moves_left").
/// </summary>
public sealed class CloudException : Exception
{
    public CloudException(string? message, int status, int? currentVersion = null)
        : base(message ?? "The WelroVia cloud refused the request.")
    {
        Status = status;
        CurrentVersion = currentVersion;
    }

    public int Status { get; }

    /// <summary>The version the server holds, sent with a 409 on a stale project save.</summary>
    public int? CurrentVersion { get; }

    /// <summary>The machine-readable reason, e.g. "plan_limit", "no_seat", "era5_off".</summary>
    public string? Code { get; init; }

    /// <summary>Moves to another computer still allowed this month, sent with "other_device".</summary>
    public int? MovesLeft { get; init; }
}

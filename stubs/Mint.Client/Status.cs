// A stand-in for the maker's licensing client (namespace Mint.Client), which no registry serves
// and whose store cannot be reached from here. It holds only what Swatch calls.
namespace Mint.Client;

public enum LicenceState { Trial, TrialEnded, Licensed }

/// <summary>
/// What is known of this machine's licence: its state, and when the trial ends (or ended). A
/// licence keeps the end of the trial it followed.
/// </summary>
public sealed record LicenceStatus(LicenceState State, DateTimeOffset Ends);

/// <summary>The answer to a licence refresh.</summary>
public sealed record RefreshResult(LicenceStatus Status);

/// <summary>The answer to an update check; Update is null when there is none.</summary>
public sealed record UpdateCheck(UpdateInfo? Update);

/// <summary>A newer version the store offers.</summary>
public sealed record UpdateInfo(string Version);

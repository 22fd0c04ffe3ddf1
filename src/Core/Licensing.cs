namespace Swatch.Core;

using Mint.Client;

/// <summary>
/// The licence as the program sees it: a trial, an ended trial or a licence. Every job sits
/// behind Full.
/// </summary>
public static class Licensing
{
    private static readonly object Gate = new();
    // Locked until the first Reload, so nothing runs on a status that was never read.
    private static LicenceStatus _status = new(LicenceState.TrialEnded, DateTimeOffset.MinValue);

    /// <summary>The one client of the licence store.</summary>
    public static MintClient Client { get; } = new();

    /// <summary>
    /// Raised when the status changes: by Set, or by a read of Status that finds the trial has
    /// run out. It can come from a background task.
    /// </summary>
    public static event Action? Changed;

    /// <summary>The update the store offered, until it is installed.</summary>
    public static UpdateInfo? PendingUpdate { get; set; }

    /// <summary>The program's version, such as "1.0.0".</summary>
    public static string Version { get; } = typeof(Licensing).Assembly.GetName().Version!.ToString(3);

    /// <summary>
    /// The status, checked against the clock on every read, so a trial locks on time without a
    /// refresh. The read that finds it changed raises Changed, once.
    /// </summary>
    public static LicenceStatus Status => Update(null);

    /// <summary>Licensed, or a trial still running.</summary>
    public static bool Full => Status.State is LicenceState.Licensed or LicenceState.Trial;

    /// <summary>Reads the status the client has stored.</summary>
    public static void Reload() => Set(Client.Read());

    /// <summary>Takes a status from the client, raising Changed when it differs.</summary>
    public static void Set(LicenceStatus status) => Update(status);

    /// <summary>
    /// Takes the status given, or keeps the one held, checked against the clock, so a status that
    /// has already run out is taken as ended at once; Changed is raised, outside the lock, when
    /// that differs from what was held.
    /// </summary>
    private static LicenceStatus Update(LicenceStatus? given)
    {
        LicenceStatus current;
        bool changed;
        lock (Gate)
        {
            current = AtNow(given ?? _status, DateTimeOffset.UtcNow);
            changed = current != _status;
            _status = current;
        }
        if (changed) Changed?.Invoke();
        return current;
    }

    /// <summary>A few words for the log and the About table.</summary>
    public static string ShortLabel(LicenceStatus status)
    {
        var now = DateTimeOffset.UtcNow;
        status = AtNow(status, now);
        if (status.State == LicenceState.Licensed) return "Licensed";
        if (status.State == LicenceState.TrialEnded) return "Trial ended";
        // Part of a day counts as a day, so the last day reads "1 day left" rather than 0.
        var days = (int)Math.Ceiling((status.Ends - now).TotalDays);
        return $"Trial, {days} day{(days == 1 ? "" : "s")} left";
    }

    private static LicenceStatus AtNow(LicenceStatus s, DateTimeOffset now) =>
        s.State == LicenceState.Trial && s.Ends <= now ? s with { State = LicenceState.TrialEnded } : s;
}

// A stand-in for the maker's licensing client (namespace Mint.Client), which no registry serves
// and whose store cannot be reached from here. It holds only what Swatch calls: the trial is kept
// on this machine, and the store always refuses or cannot be reached, so nothing gets past the
// trial.
namespace Mint.Client;

/// <summary>This machine's licence, as stored here, and the store's answers.</summary>
public sealed class MintClient
{
    private static readonly TimeSpan TrialLength = TimeSpan.FromDays(14);

    // A folder of the client's own rather than the program's data folder, so that a new data
    // folder or a scratch copy of the program starts no new trial.
    private static readonly string Store = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mint", "trial");

    /// <summary>
    /// The stored status. The first read starts a trial and stores its start; later reads give
    /// what is stored. A trial seen ended is marked so, so that turning the clock back does not
    /// revive it; a start ahead of the clock, or one that cannot be read, counts as ended.
    /// </summary>
    public LicenceStatus Read()
    {
        var now = DateTimeOffset.UtcNow;
        if (!File.Exists(Store))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Store)!);
            File.WriteAllText(Store, now.ToUnixTimeSeconds().ToString());
        }
        var lines = File.ReadAllLines(Store);
        if (lines.Length == 0 || !long.TryParse(lines[0], out var start) || start > now.ToUnixTimeSeconds())
            return new(LicenceState.TrialEnded, DateTimeOffset.MinValue);
        var ends = DateTimeOffset.FromUnixTimeSeconds(start) + TrialLength;
        if (lines.Contains("ended")) return new(LicenceState.TrialEnded, ends);
        if (ends > now) return new(LicenceState.Trial, ends);
        File.AppendAllText(Store, Environment.NewLine + "ended");
        return new(LicenceState.TrialEnded, ends);
    }

    /// <summary>Activates a key with the store, which refuses every key.</summary>
    public Task ActivateAsync(string key) =>
        Task.FromException(new MintRefusedException("The licence store did not accept this key. Check that it was copied whole, or contact the seller."));

    /// <summary>Asks the store for this machine's status; the store cannot be reached.</summary>
    public Task<RefreshResult> RefreshAsync() => Task.FromException<RefreshResult>(new MintUnreachableException());

    /// <summary>Asks the store for a newer version; the store cannot be reached.</summary>
    public Task<UpdateCheck> CheckForUpdateAsync() => Task.FromException<UpdateCheck>(new MintUnreachableException());

    /// <summary>Downloads and starts the installer of an update; the store cannot be reached.</summary>
    public Task InstallAsync(UpdateInfo update) => Task.FromException(new MintUnreachableException());
}

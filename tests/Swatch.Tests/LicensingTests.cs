using Mint.Client;
using Swatch.Core;

namespace Swatch.Tests;

/// <summary>
/// The licence as App gates on it, from statuses built here: nothing reads or starts the trial
/// stored for this machine. Licensing is static, so these run one at a time and put back the
/// status they found.
/// </summary>
public sealed class LicensingTests : IDisposable
{
    private readonly LicenceStatus _before = Licensing.Status;

    public void Dispose() => Licensing.Set(_before);

    [Fact]
    public void TrialWhoseEndHasPassedIsNotFullAndReadsAsEnded()
    {
        Licensing.Set(new(LicenceState.Trial, DateTimeOffset.UtcNow.AddMinutes(-1)));

        Assert.False(Licensing.Full);
        Assert.Equal(LicenceState.TrialEnded, Licensing.Status.State);
        Assert.Equal("Trial ended", Licensing.ShortLabel(Licensing.Status));
    }

    [Fact]
    public void TrialRunningOutBetweenReadsEndsOnTheNextReadAndRaisesChangedOnce()
    {
        Licensing.Set(new(LicenceState.Trial, DateTimeOffset.UtcNow.AddSeconds(1)));
        int raised = 0;
        Action count = () => raised++;
        Licensing.Changed += count;
        try
        {
            Assert.Equal(LicenceState.Trial, Licensing.Status.State);
            Assert.Equal(0, raised);

            Thread.Sleep(1100);
            Assert.Equal(LicenceState.TrialEnded, Licensing.Status.State);
            Assert.False(Licensing.Full);
            Assert.Equal(1, raised);
        }
        finally { Licensing.Changed -= count; }
    }

    [Fact]
    public void SetRaisesChangedOnlyWhenTheStatusDiffers()
    {
        var trial = new LicenceStatus(LicenceState.Trial, DateTimeOffset.UtcNow.AddDays(5));
        Licensing.Set(trial);
        int raised = 0;
        Action count = () => raised++;
        Licensing.Changed += count;
        try
        {
            Licensing.Set(trial with { });
            Assert.Equal(0, raised);
            Licensing.Set(trial with { State = LicenceState.Licensed });
            Assert.Equal(1, raised);
        }
        finally { Licensing.Changed -= count; }
    }

    // A licence outlives the end of the trial it followed; a trial's last part-day still counts.
    [Theory]
    [InlineData(LicenceState.Trial, 215, "Trial, 9 days left")]
    [InlineData(LicenceState.Trial, 2, "Trial, 1 day left")]
    [InlineData(LicenceState.Licensed, -1000, "Licensed")]
    public void RunningTrialAndLicenceAreFull(LicenceState state, int hoursLeft, string label)
    {
        Licensing.Set(new(state, DateTimeOffset.UtcNow.AddHours(hoursLeft)));

        Assert.True(Licensing.Full);
        Assert.Equal(state, Licensing.Status.State);
        Assert.Equal(label, Licensing.ShortLabel(Licensing.Status));
    }
}

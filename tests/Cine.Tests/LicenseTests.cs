/*
 * Runs activation codes end to end. CodeIssuer writes a ledger and a registry into the temp
 * folder, and LicenseManager activates codes against that registry and the database. GetStatus
 * then judges the stored row and the clock. Every time is passed in explicitly and measured from
 * T0, so day counts are exact.
 */
using Cine.Core.Licensing;

namespace Cine.Tests;

public sealed class LicenseTests : TempDatabase
{
    private static readonly DateTime T0 = new(2026, 1, 10, 9, 0, 0);
    private readonly CodeIssuer.IssueResult _issued;
    private readonly LicenseManager _manager;

    public LicenseTests()
    {
        // Issues one 365-day code and two 30-day codes into a release folder, and the manager
        // loads the registry written there.
        _issued = CodeIssuer.Issue(Path.Combine(Dir, "release"),
            new Dictionary<LicenseKind, int> { [LicenseKind.Ticket365] = 1, [LicenseKind.Ticket30] = 2 });
        _manager = new LicenseManager(Db, CodeRegistry.LoadFile(_issued.RegistryPath));
    }

    /// <summary>
    /// Serials start at 1, while the Codes list starts at index 0.
    /// </summary>
    private string Code(int serial) => _issued.Codes[serial - 1].Display;

    [Fact]
    public void ActivatingOnceThenRefusingTheSameCodeAndChainingTheNext()
    {
        // Ticket30 comes first in the ledger, so serials 1-2 are 30-day codes and 3 is 365 days.
        var first = _manager.Activate(Code(1).ToLowerInvariant(), T0);
        var again = _manager.Activate(Code(1), T0.AddDays(1));
        var next = _manager.Activate(Code(3), T0.AddDays(2));

        Assert.True(first.Success);
        // Lowercase input is accepted. A 30-day code activated at T0 expires exactly 30 days
        // later.
        Assert.Equal((LicenseState.Active, LicenseKind.Ticket30, T0.AddDays(30)),
            (first.Status.State, first.Status.Kind, first.Status.ExpiresAt));
        Assert.False(again.Success);
        Assert.True(next.Success);
        // The 365-day code chained after it starts when the first ends, on day 30, and ends on day
        // 395. One day later the status is Expired.
        Assert.Equal((LicenseKind.Ticket365, T0.AddDays(30), T0.AddDays(395)),
            (next.Status.Kind, next.Status.StartsAt, next.Status.ExpiresAt));
        Assert.Equal(LicenseState.Expired, _manager.GetStatus(T0.AddDays(396)).State);
    }

    [Fact]
    public void WithoutAnIssuedRegistryEveryCodeIsRefused()
    {
        // A manager built without a registry, or with an empty one, accepts no code. A database
        // with nothing activated reports NoLicense.
        Assert.False(new LicenseManager(Db).Activate(Code(1), T0).Success);
        Assert.False(new LicenseManager(Db, CodeRegistry.Empty).Activate(Code(2), T0).Success);
        Assert.Equal(LicenseState.NoLicense, _manager.GetStatus(T0).State);
    }

    [Theory]
    [InlineData("UPDATE license SET expires_at = '2099-12-31 00:00:00';")]
    [InlineData("UPDATE license SET kind = 'demo';")]
    [InlineData("UPDATE license SET machine_id = 'another pc';")]
    public void AnEditedRowReadsAsNoLicense(string edit)
    {
        // Changing the expiry, the kind or the machine in the stored row makes GetStatus treat the
        // row as no license at all. That state also calls for the watermark.
        _manager.Activate(Code(1), T0);
        Exec(edit);

        var status = _manager.GetStatus(T0.AddDays(1));

        Assert.Equal(LicenseState.NoLicense, status.State);
        Assert.True(status.NeedsWatermark);
    }

    [Fact]
    public void AClockSetBackPastTheGraceIsSuspect()
    {
        _manager.Activate(Code(1), T0);
        var seen = T0.AddDays(10);
        Assert.Equal(LicenseState.Active, _manager.GetStatus(seen).State);

        // Going back less than ClockGrace from the latest time seen keeps the license Active, and
        // going just past it gives ClockSuspect. The 20 remaining days equal the 30-day term less
        // the ten days already seen.
        Assert.Equal(LicenseState.Active, _manager.GetStatus(seen - LicenseManager.ClockGrace + TimeSpan.FromMinutes(1)).State);
        var suspect = _manager.GetStatus(seen - LicenseManager.ClockGrace - TimeSpan.FromMinutes(1));
        Assert.Equal((LicenseState.ClockSuspect, 20), (suspect.State, suspect.RemainingDays));
    }

    [Fact]
    public void TheIssuerRefusesToOverwriteItsFiles()
    {
        var ledger = File.ReadAllText(_issued.LedgerPath);
        // The ledger has one line more than the three codes issued.
        Assert.Equal(3, ledger.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length - 1);

        // Issuing into the same folder throws IOException and leaves the ledger exactly as it was.
        Assert.Throws<IOException>(() => CodeIssuer.Issue(Path.GetDirectoryName(_issued.LedgerPath)!,
            new Dictionary<LicenseKind, int> { [LicenseKind.Demo] = 1 }));
        Assert.Equal(ledger, File.ReadAllText(_issued.LedgerPath));
        // The registry file's length equals EstimateRegistryBytes for three codes.
        Assert.Equal(CodeIssuer.EstimateRegistryBytes(3), new FileInfo(_issued.RegistryPath).Length);
    }

    [Fact]
    public void TheMachineCodeIsStableAndInTheCodeAlphabet()
    {
        // Three groups of four characters, drawn from the digits and the letters other than I, L,
        // O and U.
        Assert.Matches("^[0-9A-HJKMNP-TV-Z]{4}-[0-9A-HJKMNP-TV-Z]{4}-[0-9A-HJKMNP-TV-Z]{4}$", MachineId.GetDisplayCode());
        Assert.True(MachineId.Matches(MachineId.GetStorageValue()));
        Assert.False(MachineId.Matches(null));
    }
}

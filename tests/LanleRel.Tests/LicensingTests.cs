/*
 * Tests the licence manager, its validator, update eligibility, the HTTP service client and the
 * on-disk licence store. Most tests start from Activated, which wires a manager to in-memory fakes
 * for the service, storage, machine fingerprint and clock, and activates it once. Each test then
 * moves the clock, swaps what the fake service answers or edits the stored record, and checks the
 * state the manager reports. The client tests talk to a local refusing server or to a loopback
 * port with nothing on it. The storage test writes a real file in its own temporary directory and
 * removes it afterwards.
 */
using System.Net;
using System.Net.Sockets;
using LanleRel.LicenseServer;
using LanleRel.Licensing;
using Xunit;

namespace LanleRel.Tests;

public class LicensingTests
{
    /// <summary>
    /// Remote reports this price, so the validator accepts the plan; ValidateRemoteRejects swaps in
    /// an unknown price to get InvalidLicense.
    /// </summary>
    private const string AnnualPrice = "pri_01m3efp57bph5aymp3ksmnvr85"; // Annual, 1 device, recheck 1 day, offline 14 days
    /// <summary>
    /// The default 64-character machine hash; the mismatch test uses 64 'B' characters instead.
    /// </summary>
    private static readonly string ThisMachine = new('A', 64);
    /// <summary>
    /// Fixed start instant for the clock and for Remote's server time and expiry, so every date the
    /// tests check is an offset of it.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Each method ignores its arguments and returns the current delegate's result at once through
    /// Task.FromResult. Reassigning a delegate changes the answer for every later call.
    /// </summary>
    private sealed class FakeClient : ILicenseServiceClient
    {
        public Func<LicenseApiResult> Validate = () => LicenseApiResult.Success(Remote());
        public Func<LicenseApiResult> Activate = () => LicenseApiResult.Success(Remote());
        public Func<LicenseApiResult> Deactivate = () => LicenseApiResult.Success(new LicenseRemoteData { Deactivated = true, PriceId = AnnualPrice });
        /// <summary>
        /// Counts DeactivateAsync calls, so a test can see whether the manager tried to release an
        /// activation.
        /// </summary>
        public int Deactivations;
        public Task<LicenseApiResult> ActivateAsync(string k, string e, string m, string n, CancellationToken c = default) => Task.FromResult(Activate());
        public Task<LicenseApiResult> ValidateAsync(string k, string i, string m, CancellationToken c = default) => Task.FromResult(Validate());
        public Task<LicenseApiResult> DeactivateAsync(string k, string i, string m, CancellationToken c = default) { Deactivations++; return Task.FromResult(Deactivate()); }
    }

    /// <summary>
    /// Holds at most one record. Load ignores the machine hash, so a record saved for one machine
    /// loads for any other, which the copied-record case relies on.
    /// </summary>
    private sealed class MemoryStorage : ILicenseStorage
    {
        public LicenseRecord? Record;
        public LicenseStorageResult Load(string machineHash) => Record == null ? LicenseStorageResult.Missing() : LicenseStorageResult.Success(Record);
        public void Save(LicenseRecord record, string machineHash) => Record = record;
        public void Delete() => Record = null;
    }

    /// <summary>
    /// Fingerprint whose only non-empty part is the given hash.
    /// </summary>
    private sealed class Machine(string hash) : IMachineFingerprintProvider
    {
        public MachineFingerprintInfo GetCurrent() => new("", "", "", "", hash);
    }

    private sealed class Clock : ISystemClock
    {
        public DateTimeOffset UtcNow { get; set; } = T0;
    }

    /// <summary>
    /// A fully valid answer: activated, valid, status "active", instance "inst-1", one of one
    /// activations, expiry 300 days after T0, server time T0. Passing null keeps ThisMachine as the
    /// hash.
    /// </summary>
    private static LicenseRemoteData Remote(string machineHash = null!) => new()
    {
        Activated = true, Valid = true, LicenseStatus = "active", InstanceId = "inst-1", MachineHash = machineHash ?? ThisMachine,
        PriceId = AnnualPrice, ActivationLimit = 1, ActivationUsage = 1, ExpiresAtUtc = T0.AddDays(300), ServerTimeUtc = T0
    };

    /// <summary>
    /// The email and key are padded with spaces. The first test expects the stored hash to equal
    /// that of the unpadded email with a different case, and the key to be masked to its last
    /// group.
    /// </summary>
    private static async Task<(LicenseManager, FakeClient, MemoryStorage, Clock)> Activated(string machineHash = null!)
    {
        var (client, storage, clock) = (new FakeClient(), new MemoryStorage(), new Clock());
        var manager = new LicenseManager(client, storage, new Machine(machineHash ?? ThisMachine), clock, LicenseConfiguration.Policy, "1.0");
        // The activation result is not checked here; each test asserts the state it needs.
        await manager.ActivateAsync(" user@example.com ", " KEY-1234-ABCD ");
        return (manager, client, storage, clock);
    }

    [Fact]
    public async Task ActivateValidateAndDeactivateThroughTheService()
    {
        var (manager, client, storage, clock) = await Activated();
        Assert.Equal(LicenseState.Licensed, manager.Current.State);
        Assert.True(manager.HasEntitlement(LicenseEntitlement.DrawDucts));
        Assert.Equal("XXXX-XXXX-XXXX-ABCD", manager.Current.MaskedLicenseKey);
        Assert.Equal(LicenseValidator.HashEmail("USER@example.com"), storage.Record!.CustomerEmailHash);
        // Activation at T0 plus the 14-day offline window.
        Assert.Equal(T0.AddDays(14), storage.Record.OfflineDeadlineUtc);

        // Validation five hours later moves the deadline to T0 + 5 h + 14 days.
        clock.UtcNow = T0.AddHours(5);
        var renewed = Remote();
        renewed.ServerTimeUtc = T0.AddHours(5);
        client.Validate = () => LicenseApiResult.Success(renewed);
        Assert.Equal(LicenseState.Licensed, (await manager.ValidateAsync()).State);
        Assert.Equal(T0.AddHours(5).AddDays(14), storage.Record.OfflineDeadlineUtc);

        // Deactivation returns Missing, drops the entitlement and deletes the stored record.
        var deactivated = await manager.DeactivateAsync();
        Assert.Equal(LicenseState.Missing, deactivated.State);
        Assert.False(manager.HasEntitlement(LicenseEntitlement.DrawDucts));
        Assert.Null(storage.Record);
    }

    // Startup check after activation: days after T0 on the clock, optional stored end date, what the service answers.
    [Theory]
    [InlineData(0.5, null, null, LicenseState.Licensed)]                              // no recheck due: service not asked
    [InlineData(2, null, LicenseState.NetworkError, LicenseState.OfflineGrace)]       // offline within 14 days
    [InlineData(15, null, LicenseState.NetworkError, LicenseState.ValidationRequired)] // offline deadline passed
    [InlineData(-0.5, null, LicenseState.NetworkError, LicenseState.TamperSuspected)]  // clock set back (SecureClock)
    [InlineData(3, 2.0, LicenseState.NetworkError, LicenseState.ValidationRequired)]   // paid period ended, grace does not hide it
    [InlineData(2, null, LicenseState.Disabled, LicenseState.Disabled)]               // refusal shown as the service says
    public async Task StartupCheckHandlesGraceRollbackEndedPeriodAndRefusal(double days, double? expiresDays, LicenseState? answer, LicenseState expected)
    {
        // For example, at 2 days the deadline of T0 + 14 days has not passed, so a network error
        // gives OfflineGrace; at 15 days it has, giving ValidationRequired; at -0.5 days the clock
        // is before the activation time.
        var (manager, client, storage, clock) = await Activated();
        clock.UtcNow = T0.AddDays(days);
        // With the stored end at 2 days and the clock at 3, the paid period has ended, so the
        // state is ValidationRequired rather than OfflineGrace.
        if (expiresDays is { } end) storage.Record!.ExpiresAtUtc = T0.AddDays(end);
        // When a row gives no answer, the delegate throws, so that row checks that no recheck is
        // due at half a day.
        client.Validate = () => answer is { } state ? LicenseApiResult.Failure(state, "service says no") : throw new InvalidOperationException("not due");

        var snapshot = await manager.CheckStartupLicenseAsync();

        Assert.Equal(expected, snapshot.State);
        // In these rows AllowsUse is true for exactly Licensed and OfflineGrace.
        Assert.Equal(expected is LicenseState.Licensed or LicenseState.OfflineGrace, snapshot.AllowsUse);
        if (answer == LicenseState.Disabled) Assert.Equal("service says no", snapshot.Message);
    }

    [Fact]
    public async Task DeviceMismatchIsRefusedOnActivationAndForACopiedRecord()
    {
        var other = new string('B', 64);
        var (manager, client, storage, _) = await Activated();
        // A second activation whose answer names another machine's hash must be refused, and the
        // manager must release it with one deactivation call.
        client.Activate = () => LicenseApiResult.Success(Remote(other));
        Assert.Equal(LicenseState.DeviceMismatch, (await manager.ActivateAsync("user@example.com", "KEY-1")).State);
        Assert.Equal(1, client.Deactivations); // the unwanted activation is released

        // A second manager reads the same storage under the other fingerprint, as if the record
        // had been copied to another PC.
        var copied = new LicenseManager(client, storage, new Machine(other), new Clock(), LicenseConfiguration.Policy, "1.0");
        Assert.Equal(LicenseState.DeviceMismatch, (await copied.ValidateAsync()).State);
    }

    [Theory]
    [InlineData("instance", LicenseState.InvalidLicense)]
    [InlineData("price", LicenseState.InvalidLicense)]
    [InlineData("inactive", LicenseState.InvalidLicense)]
    [InlineData("expired", LicenseState.Expired)]
    [InlineData("disabled", LicenseState.Disabled)]
    [InlineData("limit", LicenseState.InvalidLicense)]
    [InlineData("usage", LicenseState.ActivationLimitReached)]
    [InlineData("ended", LicenseState.Expired)]
    public void ValidateRemoteRejects(string fault, LicenseState expected)
    {
        var data = Remote();
        // Each case changes one field of an otherwise valid answer. For "limit", a limit of 3 does
        // not fit the one-device plan, so the licence is invalid. For "usage", 2 of 1 activations
        // means the limit has been reached. For "ended", an expiry equal to the server time
        // already counts as ended. The default case copies the fault name into the licence status.
        switch (fault)
        {
            case "instance": data.InstanceId = "inst-2"; break;
            case "price": data.PriceId = "pri_unknown"; break;
            case "inactive": data.Activated = data.Valid = false; break;
            case "limit": data.ActivationLimit = 3; break;
            case "usage": data.ActivationUsage = 2; break;
            case "ended": data.ExpiresAtUtc = data.ServerTimeUtc; break;
            default: data.LicenseStatus = fault; break;
        }

        // The expected instance is "inst-1", so the "instance" case fails because the answer names
        // "inst-2".
        var result = new LicenseValidator(LicenseConfiguration.Policy).ValidateRemote(data, new Machine(ThisMachine).GetCurrent(), "inst-1");

        Assert.False(result.Succeeded);
        Assert.Equal(expected, result.State);
        // A failed validation carries no variant.
        Assert.Null(result.Variant);
    }

    [Theory]
    [InlineData("schema", LicenseState.InvalidLicense)]
    [InlineData("deadline", LicenseState.TamperSuspected)]
    public async Task ValidateLocalRejectsAnAlteredRecord(string fault, LicenseState expected)
    {
        var (manager, _, storage, _) = await Activated();
        // The record is edited in memory after it was saved. Schema version 1 makes it invalid.
        // Moving only the offline deadline by one day is reported as tampering.
        var record = storage.Record!;
        switch (fault)
        {
            case "schema": record.SchemaVersion = 1; break;
            case "deadline": record.OfflineDeadlineUtc = record.OfflineDeadlineUtc.AddDays(1); break;
        }

        Assert.Equal(expected, (await manager.CheckStartupLicenseAsync()).State);
    }

    [Theory]
    [InlineData(LicenseState.Missing, LicensePlanType.Annual, null, true)]
    [InlineData(LicenseState.OfflineGrace, LicensePlanType.Annual, null, false)]
    [InlineData(LicenseState.Licensed, LicensePlanType.Annual, null, true)]
    [InlineData(LicenseState.Licensed, LicensePlanType.Lifetime, null, false)]
    [InlineData(LicenseState.Licensed, LicensePlanType.Lifetime, -1.0, false)]
    [InlineData(LicenseState.Licensed, LicensePlanType.Lifetime, 0.0, true)]
    public void UpdateEligibilityFollowsStateAndLifetimeUpdateWindow(LicenseState state, LicensePlanType plan, double? updatesDays, bool expected)
    {
        // Built directly with the positional constructor; its last argument is the updates-until
        // date.
        var snapshot = new LicenseSnapshot(state, "", "PC-AAAA-AAAA", plan, 1, 1, null, null, null, "", updatesDays is { } d ? T0.AddDays(d) : null);
        // The rows show Missing and Annual Licensed as eligible and OfflineGrace as not. Lifetime
        // needs an updates date: null or T0 - 1 day is refused, but a date equal to the check time
        // is accepted. The message is empty exactly when the snapshot is eligible.
        var (eligible, message) = UpdateEligibility.Check(snapshot, T0);
        Assert.Equal(expected, eligible);
        Assert.Equal(expected, message.Length == 0);
    }

    /// <summary>
    /// Port 0 makes the OS pick an unused loopback port. The listener is stopped so the caller can
    /// bind that port or leave it empty.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Fact]
    public async Task ServiceClientReportsTheServersRefusal()
    {
        using var server = new RefusingLicenseServer(FreePort());
        var result = await new LicenseServiceClient(server.BaseUri).ValidateAsync("KEY-1", "inst-1", ThisMachine);
        Assert.False(result.Succeeded);
        Assert.Null(result.Data);
        Assert.Equal(LicenseState.InvalidLicense, result.FailureState);
        Assert.Equal(RefusingLicenseServer.RefusalMessage, result.Message);
        // A 403 refusal becomes InvalidLicense with the server's own message and no data.
        Assert.Equal(403, result.HttpStatus);
    }

    [Fact]
    public async Task ServiceClientGivesNetworkErrorWhenNothingListens()
    {
        // Nothing listens on the freed port, so the connection fails. The client reports this as a
        // network failure with no data and does not throw.
        var result = await new LicenseServiceClient(new Uri($"http://127.0.0.1:{FreePort()}/")).ActivateAsync("KEY-1", "user@example.com", ThisMachine, "pc");
        Assert.True(result.IsNetworkFailure);
        Assert.Null(result.Data);
    }

    [Fact]
    public void StorageSavesLoadsDetectsCorruptionAndDeletes()
    {
        // A fresh directory for each run, so the file cannot exist before the first Load.
        var path = Path.Combine(Path.GetTempPath(), "lanlerel-lic-" + Guid.NewGuid().ToString("N"), "license.json");
        var storage = new LicenseStorage(path);
        Assert.False(storage.Load(ThisMachine).Exists);

        // UpdatesUntilUtc is given with a +2 h offset. DateTimeOffset equality compares instants,
        // so the later check only needs the same instant back, whatever the offset.
        storage.Save(new LicenseRecord { SchemaVersion = 2, LicenseKey = "KEY-1", PlanType = LicensePlanType.Lifetime, OfflineDeadlineUtc = T0.AddDays(30), ExpiresAtUtc = null, UpdatesUntilUtc = T0.ToOffset(TimeSpan.FromHours(2)) }, ThisMachine);
        // The file uses snake_case JSON names.
        Assert.Contains("\"offline_deadline\"", File.ReadAllText(path));
        var loaded = storage.Load(ThisMachine).Record!;
        Assert.Equal(("KEY-1", LicensePlanType.Lifetime, T0.AddDays(30), (DateTimeOffset?)null, (DateTimeOffset?)T0),
            (loaded.LicenseKey, loaded.PlanType, loaded.OfflineDeadlineUtc, loaded.ExpiresAtUtc, loaded.UpdatesUntilUtc));

        // Truncated JSON with a string schema version: Load reports the file as present and
        // corrupt, with no record.
        File.WriteAllText(path, "{\"schema_version\": \"two\"");
        var corrupt = storage.Load(ThisMachine);
        Assert.True(corrupt.Exists && corrupt.IsCorrupt && corrupt.Record == null);

        // Delete removes only the file. The test deletes the directory itself, and that call would
        // throw if the directory were already gone.
        storage.Delete();
        Assert.False(File.Exists(path));
        Directory.Delete(Path.GetDirectoryName(path)!);
    }
}

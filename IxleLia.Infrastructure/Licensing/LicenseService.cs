/*
 * Decides whether the application runs as licensed, on trial, or neither. It combines a license
 * record kept as JSON in a secret vault, a trial record held by TrialStateStore, and calls to a
 * LemonSqueezy client and an optional trial server. Every public method first loads the license
 * record: a present record wins and trial data is ignored; otherwise the trial store and the
 * trial-consumed tombstone decide the result. Only RefreshAsync validates online and enforces the
 * offline grace window. All results are LicenseStatus values built by the private helpers near the
 * end.
 */
using System.Net.Http;
using System.Text.Json;
using IxleLia.Application.Contracts;
using IxleLia.Domain.Licensing;

namespace IxleLia.Infrastructure.Licensing;

/// <summary>
/// Concrete implementation of <see cref="ILicenseService"/>. Orchestrates the
/// trial state store, the activation cached as an <see cref="ISecretVault"/>
/// entry, and the LemonSqueezy validation round-trips with offline grace.
/// </summary>
public sealed class LicenseService : ILicenseService
{
    // Offline validation grace: a cached license is honoured for this long after the last successful online validation.
    private static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(14);

    // ISecretVault entry that holds the JSON-serialised LicenseRecord; cleared
    // (empty string) to deactivate.
    private const string LicenseSecretName = "license_record";

    // Tombstone written once a trial is consumed, so that a machine that has
    // already had a trial does not receive another one after a reinstall.
    private const string TrialConsumedSecretName = "trial_consumed";

    // Trial length used by the local fallback when no server grant is available.
    private const int TrialDurationDays = 7;

    /// <summary>
    /// Shared by PersistLicenseRecordAsync and LoadLicenseRecordAsync; the camel-case names written
    /// here are the ones read back, so changing the policy changes which stored JSON the loader
    /// understands.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
    };

    /// <summary>
    /// Holds both the license_record and trial_consumed entries; the license entry counts as absent
    /// whenever it is blank.
    /// </summary>
    private readonly ISecretVault _secretVault;
    /// <summary>
    /// Trial record store read and written by the trial methods and deleted when a license is
    /// activated.
    /// </summary>
    private readonly TrialStateStore _trialStore;
    private readonly LemonSqueezyLicenseClient _client;
    /// <summary>
    /// Null means every trial start takes the local fallback in StartOrResumeTrialAsync.
    /// </summary>
    private readonly ITrialServer? _trialServer;
    /// <summary>
    /// Source of every "now" the service reads, including grace and trial expiry checks; defaults
    /// to the system clock.
    /// </summary>
    private readonly TimeProvider _clock;

    /// <param name="trialServer">
    /// Optional client for the licensing server's trial endpoints. When it
    /// returns a grant, that grant determines trial start and expiry (the local
    /// record becomes a cache). When null - or when it returns no grant - the
    /// service falls back to its local clock-rollback and tombstone guards.
    /// </param>
    public LicenseService(
        ISecretVault secretVault,
        TrialStateStore trialStore,
        LemonSqueezyLicenseClient client,
        ITrialServer? trialServer = null,
        TimeProvider? clock = null)
    {
        _secretVault = secretVault;
        _trialStore = trialStore;
        _client = client;
        _trialServer = trialServer;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Reads only local state and makes no network call; precedence is stored license, then trial
    /// record, then tombstone, then unlicensed.
    /// </summary>
    public async Task<LicenseStatus> GetStatusAsync(CancellationToken cancellationToken)
    {
        var record = await LoadLicenseRecordAsync(cancellationToken);
        if (record is not null)
        {
            // Returned as Licensed even if OfflineGraceUntilUtc has passed; only RefreshAsync
            // checks the grace window.
            return BuildActivatedStatus(record, validatedAt: record.LastValidatedUtc, message: "Cached license.");
        }

        var trial = await _trialStore.LoadAsync(cancellationToken);
        if (trial is null)
        {
            // No trial record. If the tombstone says this machine already had one,
            // reinstalling must not hand out a fresh trial - fail closed.
            if (await IsTrialConsumedAsync(cancellationToken))
            {
                return TrialEndedStatus();
            }

            return UnlicensedStatus("No license or trial found.");
        }

        // An existing trial record is reported whether or not it has expired; BuildTrialStatus
        // compares its expiry with the clock.
        return BuildTrialStatus(trial);
    }

    public async Task<LicenseStatus> RefreshAsync(CancellationToken cancellationToken)
    {
        var record = await LoadLicenseRecordAsync(cancellationToken);
        if (record is null)
        {
            // Without a stored license there is nothing to validate, so the result matches
            // GetStatusAsync.
            return await GetStatusAsync(cancellationToken);
        }

        try
        {
            var response = await _client.ValidateAsync(record.LicenseKey, record.InstanceId, cancellationToken);
            // All three checks must pass: a successful call, Valid set to true, and a key status
            // of active in any letter case.
            if (response.IsSuccess && response.Valid == true && IsKeyActive(response.LicenseKey?.Status))
            {
                // A good validation moves both timestamps forward, so grace always runs fourteen
                // days from the latest success; customer details keep their old values when the
                // response omits them.
                var refreshed = record with
                {
                    LastValidatedUtc = _clock.GetUtcNow(),
                    OfflineGraceUntilUtc = _clock.GetUtcNow().Add(OfflineGrace),
                    CustomerEmail = response.Meta?.CustomerEmail ?? record.CustomerEmail,
                    CustomerName = response.Meta?.CustomerName ?? record.CustomerName,
                };
                await PersistLicenseRecordAsync(refreshed, cancellationToken);
                return BuildActivatedStatus(refreshed, validatedAt: refreshed.LastValidatedUtc, message: "License validated.");
            }

            // Server responded but says the key is no longer valid: deactivate locally.
            if (response.IsSuccess || (response.HttpStatus >= 400 && response.HttpStatus < 500))
            {
                // Reached when the call succeeded but a check failed, or on any 4xx status; e.g. a
                // 404 clears the record here while a 503 skips this block and falls to offline
                // grace.
                await ClearLicenseRecordAsync(cancellationToken);
                // Customer and instance details come from the record read before clearing, so the
                // caller can still show what was deactivated.
                return new LicenseStatus(
                    LicenseState.Invalid,
                    TrialStartedUtc: null,
                    TrialExpiresUtc: null,
                    TrialDaysRemaining: 0,
                    LicenseCustomerEmail: record.CustomerEmail,
                    LicenseCustomerName: record.CustomerName,
                    OrderId: record.OrderId,
                    InstanceId: record.InstanceId,
                    LastValidatedUtc: record.LastValidatedUtc,
                    Message: response.Error ?? "License is no longer valid.",
                    TrialReportsUsed: 0,
                    TrialReportsLimit: 0,
                    TrialMinutesUsed: 0,
                    TrialMinuteLimit: 0);
            }
        }
        catch (HttpRequestException)
        {
            // Network failure: fall through to offline grace below.
        }
        catch (TaskCanceledException)
        {
            // Timeout: same as a network failure.
        }

        // Reached after a caught network error or timeout, and after any response that is neither
        // successful nor 4xx, such as a 5xx.
        return EvaluateOfflineGrace(record);
    }

    public async Task<LicenseActivationResult> ActivateAsync(LicenseActivationRequest request, CancellationToken cancellationToken)
    {
        // Blank keys are rejected before any network call; the key is trimmed below, so
        // surrounding spaces reach neither the server nor the stored record.
        if (string.IsNullOrWhiteSpace(request.LicenseKey))
        {
            return new LicenseActivationResult(false, UnlicensedStatus("License key cannot be empty."), "License key cannot be empty.");
        }

        try
        {
            var response = await _client.ActivateAsync(request.LicenseKey.Trim(), request.InstanceName, cancellationToken);
            // Same three-part check as RefreshAsync, using Activated instead of Valid; the
            // server's error text is shown when present.
            if (!response.IsSuccess || response.Activated != true || !IsKeyActive(response.LicenseKey?.Status))
            {
                var message = response.Error ?? "License activation failed.";
                return new LicenseActivationResult(false, UnlicensedStatus(message), message);
            }

            // RefreshAsync and DeactivateAsync send the instance id with the key, so without it
            // nothing is stored.
            if (string.IsNullOrEmpty(response.Instance?.Id))
            {
                return new LicenseActivationResult(
                    false,
                    UnlicensedStatus("Activation server did not return an instance id."),
                    "Activation server did not return an instance id.");
            }

            var now = _clock.GetUtcNow();
            // Activation, last validation and grace are anchored at one clock reading, so grace
            // ends fourteen days after activation.
            var record = new LicenseRecord(
                LicenseKey: request.LicenseKey.Trim(),
                InstanceId: response.Instance.Id,
                InstanceName: request.InstanceName,
                CustomerEmail: response.Meta?.CustomerEmail,
                CustomerName: response.Meta?.CustomerName,
                OrderId: response.Meta?.OrderId?.ToString(),
                ActivatedUtc: now,
                LastValidatedUtc: now,
                OfflineGraceUntilUtc: now.Add(OfflineGrace));
            // The license is persisted before the trial cache is deleted, so if deletion fails the
            // license is already in place; the trial_consumed tombstone is left untouched.
            await PersistLicenseRecordAsync(record, cancellationToken);

            // A real license supersedes any trial: drop the local trial cache.
            await _trialStore.DeleteAsync();

            return new LicenseActivationResult(true, BuildActivatedStatus(record, validatedAt: now, message: "License activated."));
        }
        catch (HttpRequestException ex)
        {
            // Only HttpRequestException is caught; other exception types from the client
            // propagate. The detailed text goes into the status message and a generic one into the
            // result.
            return new LicenseActivationResult(
                false,
                UnlicensedStatus($"Could not reach license server: {ex.Message}"),
                "Could not reach license server. Check your internet connection.");
        }
    }

    public async Task<LicenseStatus> DeactivateAsync(CancellationToken cancellationToken)
    {
        // With no stored license it just reports status; otherwise it notifies the server and then
        // clears locally whatever that call did.
        var record = await LoadLicenseRecordAsync(cancellationToken);
        if (record is null)
        {
            return await GetStatusAsync(cancellationToken);
        }

        try
        {
            // The empty catch below swallows every exception from this call, including
            // cancellation, so clearing always follows.
            await _client.DeactivateAsync(record.LicenseKey, record.InstanceId, cancellationToken);
        }
        catch
        {
            // Network/server failure is non-fatal: we still clear the local record so
            // the user can re-activate on the same machine.
        }

        await ClearLicenseRecordAsync(cancellationToken);
        // Status is recomputed after clearing, so the caller sees whichever trial, tombstone or
        // unlicensed state now applies.
        return await GetStatusAsync(cancellationToken);
    }

    public async Task<LicenseStatus> RecordTrialUsageAsync(int reportsDelta, double minutesDelta, CancellationToken cancellationToken)
    {
        // Trial usage only matters in the trial state. When activated, the inputs are ignored and we return the cached status.
        var record = await LoadLicenseRecordAsync(cancellationToken);
        if (record is not null)
        {
            return BuildActivatedStatus(record, validatedAt: record.LastValidatedUtc, message: "Cached license.");
        }

        var existing = await _trialStore.LoadAsync(cancellationToken);
        if (existing is null)
        {
            return UnlicensedStatus("No license or trial found.");
        }

        // Negative deltas count as zero, so counters never go down, and the outer Math.Max keeps
        // the sum at zero or above; e.g. 3 reports with a delta of -2 stay 3, with a delta of 2
        // become 5.
        var newReports = Math.Max(0, existing.ReportsUsed + Math.Max(0, reportsDelta));
        var newMinutes = Math.Max(0, existing.MeetingMinutesUsed + Math.Max(0, minutesDelta));
        // Usage is saved even after the trial has expired, and LastSeenUtc moves forward, which
        // raises the floor for the clock-rollback check in StartOrResumeTrialAsync.
        var updated = existing with
        {
            ReportsUsed = newReports,
            MeetingMinutesUsed = newMinutes,
            LastSeenUtc = _clock.GetUtcNow(),
        };
        await _trialStore.SaveAsync(updated, cancellationToken);

        return BuildTrialStatus(updated);
    }

    public async Task<LicenseStatus> StartOrResumeTrialAsync(CancellationToken cancellationToken)
    {
        // Resumes an existing trial or begins one.
        var record = await LoadLicenseRecordAsync(cancellationToken);
        if (record is not null)
        {
            return BuildActivatedStatus(record, validatedAt: record.LastValidatedUtc, message: "Already activated.");
        }

        var existing = await _trialStore.LoadAsync(cancellationToken);
        var now = _clock.GetUtcNow();

        // No local trial record. If the tombstone says this machine already had
        // one, resuming must not hand out a fresh trial.
        if (existing is null && await IsTrialConsumedAsync(cancellationToken))
        {
            // This check runs before the trial server is called, so a missing local record plus a
            // tombstone never reaches either start path.
            return TrialEndedStatus();
        }

        // Preferred path: the trial server decides when the trial started and
        // ends. The local record is just a cache of whatever the server said.
        if (_trialServer is not null)
        {
            // Exceptions from StartTrialAsync are not caught here; a null grant falls through to
            // the local fallback.
            var grant = await _trialServer.StartTrialAsync(cancellationToken);
            if (grant is not null)
            {
                // Cache tampering (extending TrialExpiresUtc on disk) must not
                // re-promote an expired server grant, so take the earlier
                // expiry / earlier start of the two when a local cache exists.
                var startedUtc = existing is null ? grant.StartedUtc : Earlier(existing.StartedUtc, grant.StartedUtc);
                // Example: a local cache expiring in three days and a grant expiring in five keeps
                // three; with no cache the grant values are used directly.
                var expiresUtc = existing is null ? grant.ExpiresUtc : Earlier(existing.ExpiresUtc, grant.ExpiresUtc);
                // A brand-new cache gets zero usage and a fresh fingerprint; an existing one keeps
                // its usage counters and fingerprint.
                var synced = existing is null
                    ? new TrialRecord(startedUtc, expiresUtc, now, NewDeviceFingerprint(), ReportsUsed: 0, MeetingMinutesUsed: 0)
                    : existing with { StartedUtc = startedUtc, ExpiresUtc = expiresUtc, LastSeenUtc = now };
                await _trialStore.SaveAsync(synced, cancellationToken);
                // The tombstone is rewritten on every granted start with the chosen start time;
                // IsTrialConsumedAsync checks only that it is non-blank.
                await MarkTrialConsumedAsync(startedUtc, cancellationToken);

                // An expired grant is still cached and tombstoned above before the ended status is
                // returned; the match ignores letter case.
                if (string.Equals(grant.Status, "expired", StringComparison.OrdinalIgnoreCase))
                {
                    return TrialEndedStatus();
                }

                // Days remaining are measured against the server's clock rather than the local
                // one.
                return BuildTrialStatus(synced, evaluatedAt: grant.ServerUtc);
            }
        }

        // Fallback without a server grant: local-only guards (clock rollback +
        // tombstone).
        if (existing is null)
        {
            // The local trial runs TrialDurationDays from this clock reading.
            var fresh = new TrialRecord(now, now.AddDays(TrialDurationDays), now, NewDeviceFingerprint(), ReportsUsed: 0, MeetingMinutesUsed: 0);
            await _trialStore.SaveAsync(fresh, cancellationToken);
            // The tombstone is written right after the save, so a later call that finds no trial
            // record gets TrialEndedStatus.
            await MarkTrialConsumedAsync(now, cancellationToken);
            return BuildTrialStatus(fresh);
        }

        // Clock-rollback detection: if "now" is wildly earlier than last seen, refuse trial reuse.
        if (now < existing.LastSeenUtc - TimeSpan.FromMinutes(5))
        {
            // Reached only when now is more than five minutes before LastSeenUtc; e.g. last seen
            // at 12:00 allows 11:56 but rejects 11:54. The record is not updated, so the check
            // repeats until the clock catches up.
            return new LicenseStatus(
                LicenseState.ClockRollbackDetected,
                TrialStartedUtc: existing.StartedUtc,
                TrialExpiresUtc: existing.ExpiresUtc,
                TrialDaysRemaining: 0,
                LicenseCustomerEmail: null,
                LicenseCustomerName: null,
                OrderId: null,
                InstanceId: null,
                LastValidatedUtc: null,
                Message: "System clock appears to have been rolled back. Please activate a license to continue.",
                TrialReportsUsed: 0,
                TrialReportsLimit: 0,
                TrialMinutesUsed: 0,
                TrialMinuteLimit: 0);
        }

        // Moving LastSeenUtc forward raises the floor for the next rollback check.
        var updated = existing with { LastSeenUtc = now };
        await _trialStore.SaveAsync(updated, cancellationToken);
        return BuildTrialStatus(updated);
    }

    private LicenseStatus EvaluateOfflineGrace(LicenseRecord record)
    {
        var now = _clock.GetUtcNow();
        // Grace is inclusive: a reading equal to OfflineGraceUntilUtc still counts as licensed,
        // while a missing grace value fails at once.
        if (record.OfflineGraceUntilUtc is { } grace && now <= grace)
        {
            return BuildActivatedStatus(
                record,
                validatedAt: record.LastValidatedUtc,
                message: $"Offline mode. Reconnect by {record.OfflineGraceUntilUtc:d} to keep your license active.");
        }

        // The stored record is left in place, so a later RefreshAsync can still validate online
        // and restore Licensed.
        return new LicenseStatus(
            LicenseState.Invalid,
            TrialStartedUtc: null,
            TrialExpiresUtc: null,
            TrialDaysRemaining: 0,
            LicenseCustomerEmail: record.CustomerEmail,
            LicenseCustomerName: record.CustomerName,
            OrderId: record.OrderId,
            InstanceId: record.InstanceId,
            LastValidatedUtc: record.LastValidatedUtc,
            Message: "Could not validate license and offline grace period has expired.",
            TrialReportsUsed: 0,
            TrialReportsLimit: 0,
            TrialMinutesUsed: 0,
            TrialMinuteLimit: 0);
    }

    private LicenseStatus BuildActivatedStatus(LicenseRecord record, DateTimeOffset? validatedAt, string message)
    {
        // Trial fields are zeroed for a licensed status; validatedAt is passed separately so each
        // caller chooses which timestamp to show.
        return new LicenseStatus(
            LicenseState.Licensed,
            TrialStartedUtc: null,
            TrialExpiresUtc: null,
            TrialDaysRemaining: 0,
            LicenseCustomerEmail: record.CustomerEmail,
            LicenseCustomerName: record.CustomerName,
            OrderId: record.OrderId,
            InstanceId: record.InstanceId,
            LastValidatedUtc: validatedAt,
            Message: message,
            TrialReportsUsed: 0,
            TrialReportsLimit: 0,
            TrialMinutesUsed: 0,
            TrialMinuteLimit: 0);
    }

    private static DateTimeOffset Earlier(DateTimeOffset a, DateTimeOffset b) => a < b ? a : b;

    /// <summary>
    /// The GUID part is random, so each call yields a different fingerprint even on the same
    /// machine and account.
    /// </summary>
    private static string NewDeviceFingerprint() =>
        $"{Environment.MachineName}|{Environment.UserName}|{Guid.NewGuid():N}";

    private LicenseStatus BuildTrialStatus(TrialRecord trial, DateTimeOffset? evaluatedAt = null)
    {
        // evaluatedAt lets a caller measure against another clock, such as the server's time;
        // otherwise the injected clock is used.
        var now = evaluatedAt ?? _clock.GetUtcNow();
        var remaining = trial.ExpiresUtc - now;
        // Zero or negative time left means expired; the record's dates and usage still appear in
        // the status.
        if (remaining <= TimeSpan.Zero)
        {
            return new LicenseStatus(
                LicenseState.TrialExpired,
                TrialStartedUtc: trial.StartedUtc,
                TrialExpiresUtc: trial.ExpiresUtc,
                TrialDaysRemaining: 0,
                LicenseCustomerEmail: null,
                LicenseCustomerName: null,
                OrderId: null,
                InstanceId: null,
                LastValidatedUtc: null,
                Message: "Your trial has ended.",
                TrialReportsUsed: trial.ReportsUsed,
                TrialReportsLimit: 5,
                TrialMinutesUsed: trial.MeetingMinutesUsed,
                TrialMinuteLimit: 180);
        }

        // Partial days round up: 2.1 days left reports 3, and 0.5 days reports 1, which selects
        // the singular "day" in the message.
        var daysRemaining = (int)Math.Ceiling(remaining.TotalDays);
        // Both branches report the same fixed limits, 5 for reports and 180 for minutes.
        return new LicenseStatus(
            LicenseState.Trial,
            TrialStartedUtc: trial.StartedUtc,
            TrialExpiresUtc: trial.ExpiresUtc,
            TrialDaysRemaining: daysRemaining,
            LicenseCustomerEmail: null,
            LicenseCustomerName: null,
            OrderId: null,
            InstanceId: null,
            LastValidatedUtc: null,
            Message: $"Trial - {daysRemaining} day{(daysRemaining == 1 ? "" : "s")} remaining.",
            TrialReportsUsed: trial.ReportsUsed,
            TrialReportsLimit: 5,
            TrialMinutesUsed: trial.MeetingMinutesUsed,
            TrialMinuteLimit: 180);
    }

    /// <summary>
    /// Used both when no license or trial exists and for activation failures, carrying the failure
    /// text as the message.
    /// </summary>
    private static LicenseStatus UnlicensedStatus(string message) => new(
        LicenseState.Unlicensed,
        TrialStartedUtc: null,
        TrialExpiresUtc: null,
        TrialDaysRemaining: 0,
        LicenseCustomerEmail: null,
        LicenseCustomerName: null,
        OrderId: null,
        InstanceId: null,
        LastValidatedUtc: null,
        Message: message,
        TrialReportsUsed: 0,
        TrialReportsLimit: 0,
        TrialMinutesUsed: 0,
        TrialMinuteLimit: 0);

    /// <summary>
    /// Carries no dates, usage or limits; used for the tombstone case and for a grant whose status
    /// is expired.
    /// </summary>
    private static LicenseStatus TrialEndedStatus() => new(
        LicenseState.TrialExpired,
        TrialStartedUtc: null,
        TrialExpiresUtc: null,
        TrialDaysRemaining: 0,
        LicenseCustomerEmail: null,
        LicenseCustomerName: null,
        OrderId: null,
        InstanceId: null,
        LastValidatedUtc: null,
        Message: "Your trial has ended.",
        TrialReportsUsed: 0,
        TrialReportsLimit: 0,
        TrialMinutesUsed: 0,
        TrialMinuteLimit: 0);

    private async Task<bool> IsTrialConsumedAsync(CancellationToken cancellationToken)
    {
        var marker = await _secretVault.GetSecretAsync(TrialConsumedSecretName, cancellationToken);
        // Any non-blank value marks the trial as used.
        return !string.IsNullOrWhiteSpace(marker);
    }

    /// <summary>
    /// Stores the start time converted to UTC in round-trip ISO 8601 form.
    /// </summary>
    private Task MarkTrialConsumedAsync(DateTimeOffset startedUtc, CancellationToken cancellationToken) =>
        _secretVault.StoreSecretAsync(TrialConsumedSecretName, startedUtc.UtcDateTime.ToString("O"), cancellationToken);

    /// <summary>
    /// A null status compares unequal, so a response without a license key counts as inactive.
    /// </summary>
    private static bool IsKeyActive(string? status) =>
        string.Equals(status, "active", StringComparison.OrdinalIgnoreCase);

    private async Task<LicenseRecord?> LoadLicenseRecordAsync(CancellationToken cancellationToken)
    {
        var raw = await _secretVault.GetSecretAsync(LicenseSecretName, cancellationToken);
        // Blank entries, including the empty string ClearLicenseRecordAsync writes, mean no
        // license.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<LicenseRecord>(raw, SerializerOptions);
        }
        catch
        {
            return null;
        }
    }

    private Task PersistLicenseRecordAsync(LicenseRecord record, CancellationToken cancellationToken)
    {
        var json = JsonSerializer.Serialize(record, SerializerOptions);
        return _secretVault.StoreSecretAsync(LicenseSecretName, json, cancellationToken);
    }

    /// <summary>
    /// Writes an empty string instead of removing the entry, which LoadLicenseRecordAsync reads as
    /// no license.
    /// </summary>
    private Task ClearLicenseRecordAsync(CancellationToken cancellationToken) =>
        _secretVault.StoreSecretAsync(LicenseSecretName, string.Empty, cancellationToken);
}

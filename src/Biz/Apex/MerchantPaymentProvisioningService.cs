/*
 * Drives a merchant's payment setup from a start request through submission to Apex and later
 * status polls. StartAsync refuses any start without terms acceptance and treats a merchant the
 * repository does not return as refused access. It then either returns or re-drives the merchant's
 * non-terminal setup, or creates a new one and hands it to TrySubmitToApexAsync. Submission and
 * polling change the same setup object in memory and save each step through
 * ReplaceSetupOrFailAsync, which throws when a write is not applied. Requests that cannot reach
 * Apex are left Pending with QueuedForResume set, and ResumePendingAsync re-drives them under
 * system scope. Audit writes go through LogAuditAsync or AuditRejectedAccessAsync, and both log
 * and swallow audit-store failures.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Biz.Apex;
using TorroZo.Data.Platform;

namespace TorroZo.Services.Platform.Biz.Apex;

/// <summary>
/// Merchant-onboarding side of the Apex M2M integration. Owns the idempotent
/// payment-setup request lifecycle: terms acceptance gate, replay handling,
/// submission to Apex, async status polling, and resume after a transient
/// Apex outage.
///
/// <para>
/// All persistence routes through repository abstractions — there is no direct
/// database work here.
/// </para>
/// </summary>
public class MerchantPaymentProvisioningService: IScopedService, IOEliteService
{
    /// <summary>
    /// These dependencies are assigned only in the constructor and never reassigned, so one service
    /// instance always talks to the same repositories, client and audit sink.
    /// </summary>
    private IMerchantRepository MerchantRepository;
    private IMerchantPaymentSetupRepository SetupRepository;
    private IApexXrefRepository XrefRepository;
    private IApexM2MClient ApexClient;
    private ILogger<MerchantPaymentProvisioningService> Logger;
    private TorroZo.Common.Security.IAuditService AuditService;

    /// <summary>
    /// AuditCategory and ResourceMerchantSetup are the category and resource type on every audit
    /// row written from this class, so all setup events can be filtered together.
    /// </summary>
    private const string AuditCategory = "ApexIntegration";
    private const string ResourceMerchantSetup = "MerchantPaymentSetup";

    /// <summary>
    /// Read only by AuditRejectedAccessAsync, to tell a cross-tenant refusal apart from a plain
    /// not-found.
    /// </summary>
    private readonly TorroZo.Common.Security.ITenantContext _tenantContext;

    public MerchantPaymentProvisioningService(
        IMerchantRepository merchantRepository,
        IMerchantPaymentSetupRepository setupRepository,
        IApexXrefRepository xrefRepository,
        IApexM2MClient apexClient,
        ILogger<MerchantPaymentProvisioningService> logger,
        TorroZo.Common.Security.IAuditService auditService,
        TorroZo.Common.Security.ITenantContext tenantContext)
    {
        MerchantRepository = merchantRepository;
        SetupRepository = setupRepository;
        XrefRepository = xrefRepository;
        ApexClient = apexClient;
        Logger = logger;
        AuditService = auditService;
        // Only the tenant context is null-checked; the other dependencies are stored as given, so
        // a null one fails at its first use instead.
        _tenantContext = tenantContext ?? throw new ArgumentNullException(nameof(tenantContext));
    }

    /// <summary>
    /// Begin payment setup for a merchant. Idempotent: if the merchant already
    /// has an in-flight request, that request is returned and its id is reused
    /// as part of the Apex idempotency key so the same submission is replayed
    /// rather than creating a second setup.
    /// </summary>
    public async Task<MerchantPaymentSetupRequest?> StartAsync(
        string merchantId,
        bool termsAccepted,
        string? termsVersion,
        string? idempotencyKey,
        CancellationToken cancellationToken = default)
    {
        // A blank merchant id throws here, while LookupLatestAsync returns a not-found lookup for
        // the same input.
        if (string.IsNullOrWhiteSpace(merchantId))
        {
            throw new ArgumentException("Merchant ID is required.", nameof(merchantId));
        }

        // Terms acceptance is enforced at Apex-contact time. Refuse before any
        // Apex call, and before any row is created, so a non-accepting caller
        // produces no partner-visible side-effect.
        if (!termsAccepted)
        {
            // The refusal is audited before the throw so a rejected start still leaves a row;
            // LogAuditAsync swallows its own failures, so the exception below is always raised.
            await LogAuditAsync(
                eventType: "TermsNotAccepted",
                resourceId: merchantId,
                action: "setup_start",
                success: false,
                errorMessage: "Terms acceptance is required before provisioning.");

            throw new TermsNotAcceptedException(
                "Terms of service must be accepted before payment setup can begin.");
        }

        // Terms are checked before the merchant lookup, so an unaccepted start for an unknown
        // merchant throws TermsNotAcceptedException instead of returning null.
        var merchant = await MerchantRepository.GetByIdAsync(merchantId);
        if (merchant is null)
        {
            // A record stored under a different tenant looks identical to one
            // that never existed; the audit records which one it is.
            await AuditRejectedAccessAsync(merchantId, "setup_start");
            // Null is returned for both the other-tenant and the missing case, so the caller
            // cannot tell them apart; only the audit row records which one it was.
            return null;
        }

        // Idempotency on the merchant: an in-flight (non-terminal) request is
        // returned as-is rather than creating a second setup.
        var existing = await SetupRepository.GetLatestByMerchantAsync(merchantId);
        // When the latest request is terminal, or there is none, control falls through and a new
        // setup request is created, so a merchant whose earlier setup ended can start again.
        if (existing is not null && !MerchantProvisioningStates.IsTerminal(existing.State))
        {
            // Crash-window recovery: if this request never got an Apex
            // provisioning request id recorded, re-drive it. The Apex
            // idempotency key is derived from the merchant and setup ids, so
            // Apex either replays the original submission or accepts it now.
            if (existing.ProvisioningRequestId is null
                && existing.State is MerchantProvisioningState.Pending
                    or MerchantProvisioningState.Validating)
            {
                // Only Pending or Validating with no ProvisioningRequestId qualifies; a request
                // that already has an Apex request id, or sits in another non-terminal state, is
                // returned untouched. A queued Pending request with no request id also matches, so
                // a repeat start re-drives it at once instead of waiting for ResumePendingAsync.
                await LogAuditAsync(
                    eventType: "CrashWindowResume",
                    resourceId: merchantId,
                    action: "setup_start",
                    success: true,
                    details: $"Re-driving in-flight setup {existing.Id} (state {existing.State}, no Apex outcome recorded).");
                // Runs without system scope, so the writes are gated by the caller's tenant;
                // existing is changed in place and returned below, so the caller sees this
                // attempt's outcome.
                await TrySubmitToApexAsync(existing, cancellationToken);
            }
            else
            {
                await LogAuditAsync(
                    eventType: "SetupReplayed",
                    resourceId: merchantId,
                    action: "setup_start",
                    success: true,
                    details: $"Returning existing setup request {existing.Id} in state {existing.State}.");
            }
            // On replay the caller's termsVersion and idempotencyKey are ignored; the values
            // stored by the first start remain.
            return existing;
        }

        // TermsAccepted is always true here because false threw above, and the acceptance time is
        // stamped by the server. The caller's idempotencyKey is stored, but the key sent to Apex
        // is built from the merchant and setup ids in TrySubmitToApexAsync.
        var setup = new MerchantPaymentSetupRequest
        {
            MerchantId = merchantId,
            State = MerchantProvisioningState.Pending,
            TermsAccepted = termsAccepted,
            TermsVersion = termsVersion,
            TermsAcceptedAtUtc = DateTime.UtcNow,
            IdempotencyKey = idempotencyKey,
            QueuedForResume = false,
            Terminal = false
        };

        var created = await SetupRepository.CreateAsync(setup);
        // This caller gets whatever the re-read returns, and writes no SetupStarted audit row and
        // makes no submission of its own.
        if (created is null)
        {
            // A concurrent caller created the merchant's in-flight request
            // first. Re-read it so both callers resolve to the same request.
            return await SetupRepository.GetLatestByMerchantAsync(merchantId);
        }

        // SetupStarted is written before submission, so it appears even when submission then
        // queues or fails the request.
        await LogAuditAsync(
            eventType: "SetupStarted",
            resourceId: merchantId,
            action: "setup_start",
            success: true,
            newValues: $"SetupId: {created.Id}, TermsVersion: {termsVersion}");

        // Submission errors are handled inside, but an InvalidOperationException from a failed
        // durable write in its fallback paths still propagates out of StartAsync.
        await TrySubmitToApexAsync(created, cancellationToken);

        // created carries whatever state submission left: Provisioning on acceptance, Pending with
        // QueuedForResume when Apex was unconfigured or unreachable, or Failed after an illegal
        // transition.
        return created;
    }

    /// <summary>
    /// Read the current state of a setup request, polling Apex for fresh data
    /// when the local copy is unresolved. Apex status stays provisional until a
    /// poll confirms finality — Nexus never sets a terminal state optimistically.
    /// </summary>
    public async Task<MerchantPaymentSetupRequest?> GetStatusAsync(
        string setupId,
        CancellationToken cancellationToken = default)
    {
        var setup = await SetupRepository.GetByIdAsync(setupId);
        // An unknown setup id returns null without any audit row, unlike the merchant-based
        // lookups.
        if (setup is null)
        {
            return null;
        }

        // Only a Validating, Provisioning, ActionRequired or Approved request with a status URL is
        // polled; every other state, including queued Pending requests, is returned as stored
        // without contacting Apex.
        if (setup.State is MerchantProvisioningState.Validating
                or MerchantProvisioningState.Provisioning
                or MerchantProvisioningState.ActionRequired
                or MerchantProvisioningState.Approved &&
            !string.IsNullOrWhiteSpace(setup.StatusUrl) &&
            ApexClient.IsConfigured)
        {
            // PollApexStatusAsync changes setup in place and catches all of its own errors, so
            // this call returns the setup rather than throwing.
            await PollApexStatusAsync(setup, cancellationToken);
        }

        return setup;
    }

    /// <summary>
    /// Lookup the latest payment-setup request for a merchant. This is the
    /// read-only sibling of <see cref="StartAsync"/>; we deliberately do not open
    /// a setup when one doesn't exist — that's a side-effectful operation reserved
    /// for the explicit start endpoint so polling clients can't accidentally create
    /// duplicates.
    ///
    /// <para>
    /// The result distinguishes "no such merchant / not authorized" from "merchant
    /// exists but no setup yet" — see <see cref="MerchantPaymentSetupLookup"/>.
    /// </para>
    /// </summary>
    public async Task<MerchantPaymentSetupLookup> LookupLatestAsync(
        string merchantId,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(merchantId))
        {
            // A blank id returns the not-found shape without an audit row, since there is no
            // merchant id to record.
            return new MerchantPaymentSetupLookup(MerchantFound: false, Setup: null);
        }

        // Resolve the merchant first so we can tell a real "this merchant has no
        // setup" from "this merchant isn't yours / doesn't exist". A merchant in
        // another tenant comes back as null here.
        var merchant = await MerchantRepository.GetByIdAsync(merchantId);
        if (merchant is null)
        {
            // The action "read" separates these audit rows from refusals raised by StartAsync,
            // which use "setup_start".
            await AuditRejectedAccessAsync(merchantId, "read");
            return new MerchantPaymentSetupLookup(MerchantFound: false, Setup: null);
        }

        // Setup may be null here, meaning the merchant exists but has no request; this path never
        // creates one.
        var setup = await SetupRepository.GetLatestByMerchantAsync(merchantId);
        return new MerchantPaymentSetupLookup(MerchantFound: true, Setup: setup);
    }

    /// <summary>
    /// Back-compat sibling: returns just the setup, conflating
    /// "missing/not-authorised merchant" with "merchant has no setup yet"
    /// (both → null). Prefer <see cref="LookupLatestAsync"/> for new callers.
    /// </summary>
    public async Task<MerchantPaymentSetupRequest?> GetLatestByMerchantAsync(
        string merchantId,
        CancellationToken cancellationToken = default)
    {
        // Both an unfound merchant and a merchant with no setup collapse to null here; the
        // rejected-access audit still happens inside LookupLatestAsync.
        var lookup = await LookupLatestAsync(merchantId, cancellationToken);
        return lookup.Setup;
    }

    /// <summary>
    /// Records that a payment-setup action was refused before any setup could be
    /// resolved, whether the merchant belongs to another tenant or is nowhere.
    /// </summary>
    private async Task AuditRejectedAccessAsync(string merchantId, string action)
    {
        var actorTenant = _tenantContext.TenantId;
        // With no tenant present the owning-region lookup is skipped and owningRegion stays null,
        // so the outcome can only be NotFound.
        var owningRegion = TorroZo.Common.Platform.Tenancy.TenantScopeValue.IsPresent(actorTenant)
            ? await MerchantRepository.GetOwningRegionAsync(merchantId)
            : null;
        // Cross-tenant needs a non-blank owning value that differs ordinally from the actor's
        // tenant id, so GetOwningRegionAsync must return a value in the same form as TenantId.
        // Example: actor "t1" and owner "t2" gives CrossTenantDenied; owner "t1" or null gives
        // NotFound.
        var crossTenant = !string.IsNullOrWhiteSpace(owningRegion)
                          && !string.Equals(owningRegion, actorTenant, StringComparison.Ordinal);

        // Only the tenant mismatch is a real isolation-boundary event.
        var outcome = crossTenant ? "CrossTenantDenied" : "NotFound";
        // Only the cross-tenant message names the owning tenant; the details string carries
        // outcome=..., and Details is the field AuditLogTenantView inspects when shaping rows for
        // non-operators.
        string message = crossTenant
            ? $"Cross-tenant {action} refused: merchant belongs to tenant {owningRegion}"
            : $"Merchant {merchantId} not found in tenant {actorTenant ?? "(none)"}";

        // The warning is written before the audit attempt, so the event survives even when the
        // audit store fails.
        Logger.LogWarning(
            "Refused payment setup {Action} for merchant {MerchantId}: outcome={Outcome} actorTenant={ActorTenant} targetTenant={TargetTenant}",
            action, merchantId, outcome, actorTenant ?? "(none)", owningRegion ?? "unknown");

        try
        {
            // Both outcomes use the same event type; the outcome and crossTenant values inside
            // details are what tell them apart.
            await AuditService.LogAsync(
                AuditCategory,
                "MerchantPaymentSetupAccessDenied",
                ResourceMerchantSetup,
                merchantId,
                action,
                success: false,
                errorMessage: message,
                details: $"actorTenant={actorTenant ?? "(none)"}; targetTenant={owningRegion ?? "unknown"}; crossTenant={crossTenant}; outcome={outcome}");
        }
        catch (Exception ex)
        {
            // An audit-store outage must not turn a cross-tenant refusal into an 5xx
            // that leaks the difference. The log line above still records the event.
            Logger.LogError(ex, "Failed to record payment setup access denial for merchant {MerchantId}", merchantId);
        }
    }

    /// <summary>
    /// Resume any queued or unresolved requests. Invoked by a background hosted
    /// service so an Apex outage doesn't strand merchants indefinitely.
    ///
    /// <para>
    /// This runs with no user — it is a system scan, so it uses the
    /// system-scoped repository calls to cross the tenant filter.
    /// </para>
    /// </summary>
    public async Task<int> ResumePendingAsync(CancellationToken cancellationToken = default)
    {
        // Requests untouched for more than 5 minutes are re-driven.
        var cutoff = DateTime.UtcNow.AddMinutes(-5);
        // The limit caps one pass at 100 requests, and any further rows wait for the next
        // invocation; which rows qualify is decided by GetResumableForSystemAsync.
        var resumable = await SetupRepository.GetResumableForSystemAsync(cutoff, limit: 100);

        var resumed = 0;
        foreach (var setup in resumable)
        {
            try
            {
                // systemScope true sends every write in this attempt through
                // ReplaceForSystemAsync, since no user tenant is present.
                await TrySubmitToApexAsync(setup, cancellationToken, systemScope: true);
                // Counted whenever TrySubmitToApexAsync returns, including attempts it queued
                // again because Apex stayed unreachable; only exceptions that escape it are
                // excluded. Example: three rows, one queued again and one whose write threw,
                // returns 2.
                resumed++;
            }
            catch (Exception ex)
            {
                // A failing request is logged and the loop continues, so one bad row cannot stop
                // the rest of the batch.
                Logger.LogError(ex, "Failed to resume setup request {SetupId}", setup.Id);
            }
        }

        return resumed;
    }

    // ------------------------------------------------------------
    // Private helpers
    // ------------------------------------------------------------

    /// <summary>
    /// Durably persists an in-memory setup mutation that must not be silently
    /// lost. A write that was not applied is escalated as an auditable,
    /// error-logged outcome and an exception rather than a swallowed one.
    /// </summary>
    /// <remarks>
    /// <paramref name="systemScope"/> must be set when the caller is the
    /// system-wide resume worker rather than a user; the write then goes through
    /// the system-scoped repository call. The public start and status-poll paths
    /// leave it false, so the user's tenant context gates the write.
    /// </remarks>
    private async Task ReplaceSetupOrFailAsync(
        MerchantPaymentSetupRequest setup,
        string context,
        bool systemScope = false)
    {
        // systemScope only chooses which repository call performs the write; both report through a
        // bool whether it was applied.
        var persisted = systemScope
            ? await SetupRepository.ReplaceForSystemAsync(setup)
            : await SetupRepository.ReplaceAsync(setup);

        // Callers never see the false result itself, only this audit row followed by an exception.
        if (!persisted)
        {
            var message = $"Setup state write was not durably applied (setup {setup.Id}, state {setup.State}, context: {context}).";
            Logger.LogError("Setup state write failed: {Message}", message);
            await LogAuditAsync(
                eventType: "SetupStateWriteFailed",
                resourceId: setup.MerchantId,
                action: "state_write",
                success: false,
                errorMessage: message,
                newValues: $"SetupId: {setup.Id}, State: {setup.State}, Context: {context}");
            // In TrySubmitToApexAsync this exception is caught by the general handler when thrown
            // inside its try, and propagates when thrown from the unconfigured branch or a catch
            // block; in PollApexStatusAsync it is logged as a warning.
            throw new InvalidOperationException(message);
        }
    }

    /// <summary>
    /// Submit the stored setup request into Apex. An unconfigured connector,
    /// an unreachable Apex or an unexpected error marks the request
    /// <see cref="MerchantPaymentSetupRequest.QueuedForResume"/> so a background
    /// task picks it up when Apex returns.
    /// </summary>
    /// <remarks>
    /// <paramref name="systemScope"/> is threaded through to the durable write so a
    /// system-initiated resume can persist its own state (see
    /// <see cref="ReplaceSetupOrFailAsync"/>).
    /// </remarks>
    private async Task TrySubmitToApexAsync(
        MerchantPaymentSetupRequest setup,
        CancellationToken ct,
        bool systemScope = false)
    {
        // This branch sits outside the try, so a failed write here propagates straight to the
        // caller.
        if (!ApexClient.IsConfigured)
        {
            setup.QueuedForResume = true;
            // Forcing Pending overwrites whatever state the request had, so the next attempt can
            // move Pending to Validating again.
            setup.State = MerchantProvisioningState.Pending;
            await ReplaceSetupOrFailAsync(setup, "queue-for-resume (unconfigured)", systemScope);

            await LogAuditAsync(
                eventType: "ApexUnavailable",
                resourceId: setup.MerchantId,
                action: "setup_submit",
                success: false,
                details: "Apex integration is not configured; request queued for resume.",
                newValues: $"SetupId: {setup.Id}");
            // No Apex call is made; the request waits for ResumePendingAsync or a repeat start.
            return;
        }

        try
        {
            // Record Validating BEFORE contacting Apex: if the process dies with
            // the outbound call in flight, the record still reflects "Nexus was
            // validating" and never reads as merely Pending/unstarted.
            //
            // Replay guard: if a crash-window resume re-enters while the request
            // is already Validating, the transition is skipped and the Apex call
            // goes ahead — the Apex idempotency key is what keeps it safe. Any
            // other illegal transition still throws.
            if (setup.State == MerchantProvisioningState.Validating)
            {
                Logger.LogInformation(
                    "Setup {SetupId} re-entered while already Validating (crash-window replay); continuing idempotently without re-transition",
                    setup.Id);
            }
            else
            {
                // EnsureTransition throws MerchantProvisioningStateException for a disallowed
                // move, and the first catch below turns that into a terminal Failed request.
                MerchantProvisioningStates.EnsureTransition(setup.State, MerchantProvisioningState.Validating);
                setup.State = MerchantProvisioningState.Validating;
                // Saved before the outbound call; if this write fails, Apex is never contacted and
                // the general catch queues the request again.
                await ReplaceSetupOrFailAsync(setup, "Validating", systemScope);
            }

            // ExternalId is the merchant id and the metadata carries the local setup id; a missing
            // TermsVersion is sent as "unknown".
            var apexRequest = new ApexMerchantProvisioningRequest
            {
                ExternalId = setup.MerchantId,
                Metadata = new Dictionary<string, string>
                {
                    ["nexus_setup_id"] = setup.Id.ToString(),
                    ["terms_version"] = setup.TermsVersion ?? "unknown"
                }
            };

            // The key is the same on every retry of one setup, for example merchant "m1" with
            // setup 42 always gives "m1:42", so Apex can treat re-drives as one submission.
            var idempotencyKey = $"{setup.MerchantId}:{setup.Id}";
            var result = await ApexClient.SubmitMerchantProvisioningAsync(apexRequest, idempotencyKey, ct);

            // Only Unavailable is handled by outcome; Ok, Replayed, Accepted and Failed all fall
            // through, and the presence of a Response alone decides what follows.
            if (result.Outcome == ApexM2MCallOutcome.Unavailable)
            {
                // Unreachable (not a clear rejection) — keep queued so the resume
                // worker re-drives it rather than marking the request failed.
                setup.QueuedForResume = true;
                // The Validating state just saved is put back to Pending, so the next attempt's
                // move to Validating is allowed again.
                setup.State = MerchantProvisioningState.Pending;
                await ReplaceSetupOrFailAsync(setup, "queue-for-resume (unreachable)", systemScope);

                await LogAuditAsync(
                    eventType: "ApexSubmissionFailed",
                    resourceId: setup.MerchantId,
                    action: "setup_submit",
                    success: false,
                    errorMessage: result.Problem,
                    newValues: $"SetupId: {setup.Id}");
                return;
            }

            // Reached for any outcome other than Unavailable that came back without a body.
            if (result.Response is null)
            {
                // No response to record — leave the request queued for the next
                // resume tick rather than treating this as a terminal failure.
                setup.QueuedForResume = true;
                setup.State = MerchantProvisioningState.Pending;
                await ReplaceSetupOrFailAsync(setup, "queue-for-resume (no response)", systemScope);

                await LogAuditAsync(
                    eventType: "ApexSubmissionFailed",
                    resourceId: setup.MerchantId,
                    action: "setup_submit",
                    success: false,
                    errorMessage: "Apex returned no response.",
                    newValues: $"SetupId: {setup.Id}");
                return;
            }

            // Once RequestId is stored, StartAsync no longer re-drives this request, because its
            // crash-window check requires ProvisioningRequestId to be null.
            setup.ProvisioningRequestId = result.Response.RequestId;
            setup.StatusUrl = result.Response.StatusUrl;
            setup.ApexMerchantId = result.Response.LocalId;
            // The queue flag is cleared because the request now has an Apex outcome, and
            // LastSyncedAtUtc records this contact.
            setup.QueuedForResume = false;
            setup.LastSyncedAtUtc = DateTime.UtcNow;

            // Submission accepted — move the local state to Provisioning so
            // GetStatusAsync knows to poll Apex. The terminal transition only
            // happens after Apex confirms in a later poll.
            MerchantProvisioningStates.EnsureTransition(setup.State, MerchantProvisioningState.Provisioning);
            // State is assigned only after EnsureTransition passes; a disallowed move jumps to the
            // Failed handler with the Apex fields already set in memory.
            setup.State = MerchantProvisioningState.Provisioning;
            // The Apex ids and the Provisioning state are saved together in this one replace.
            await ReplaceSetupOrFailAsync(setup, "provisioning-submitted", systemScope);

            // Without an Apex merchant id no cross-reference is written; PollApexStatusAsync can
            // later fill ApexMerchantId but does not create the xref.
            if (!string.IsNullOrWhiteSpace(setup.ApexMerchantId))
            {
                var xrefRecord = new ApexXref
                {
                    EntityKind = ApexXrefEntityKind.Merchant,
                    NexusEntityId = setup.MerchantId,
                    ApexEntityId = setup.ApexMerchantId,
                    CorrelationStatus = ApexXrefCorrelationStatus.Matched,
                    ProvisioningRequestId = setup.ProvisioningRequestId,
                    StatusUrl = setup.StatusUrl,
                    CreatedAtUtc = DateTime.UtcNow,
                    UpdatedAtUtc = DateTime.UtcNow
                };

                var upsertResult = await XrefRepository.UpsertAsync(xrefRecord);
                // Only Conflict is acted on, and it is audited without failing the submission,
                // which stays Provisioning.
                if (upsertResult.Status == ApexXrefUpsertStatus.Conflict)
                {
                    await LogAuditAsync(
                        eventType: "XrefConflict",
                        resourceId: setup.MerchantId,
                        action: "xref_upsert",
                        success: false,
                        errorMessage: upsertResult.ConflictReason,
                        newValues: $"SetupId: {setup.Id}, ApexMerchantId: {setup.ApexMerchantId}");
                }
            }

            // Written last, so it appears only when every earlier step completed.
            await LogAuditAsync(
                eventType: "SetupSubmitted",
                resourceId: setup.MerchantId,
                action: "setup_submit",
                success: true,
                newValues: $"SetupId: {setup.Id}, ApexRequestId: {setup.ProvisioningRequestId}, ApexMerchantId: {setup.ApexMerchantId}");
        }
        catch (MerchantProvisioningStateException stateEx)
        {
            // Catches only disallowed transitions; the request becomes terminal Failed and is not
            // queued for resume.
            Logger.LogError(stateEx, "Illegal state transition during Apex submission for setup {SetupId}", setup.Id);
            setup.FailureReason = $"State machine error: {stateEx.Message}";
            // The move to Failed is checked as well; if that is also disallowed, the new exception
            // leaves this catch and reaches the caller.
            MerchantProvisioningStates.EnsureTransition(setup.State, MerchantProvisioningState.Failed);
            setup.State = MerchantProvisioningState.Failed;
            // StartAsync decides terminality with IsTerminal on the state rather than this flag,
            // so both are set together here.
            setup.Terminal = true;
            await ReplaceSetupOrFailAsync(setup, "mark-failed (illegal transition)", systemScope);

            await LogAuditAsync(
                eventType: "SetupFailed",
                resourceId: setup.MerchantId,
                action: "setup_submit",
                success: false,
                errorMessage: stateEx.Message,
                newValues: $"SetupId: {setup.Id}");
        }
        catch (Exception ex)
        {
            // Any other error, including cancellation of ct or a failed write inside the try,
            // queues the request again as Pending.
            Logger.LogError(ex, "Unexpected error submitting setup {SetupId} to Apex", setup.Id);
            setup.QueuedForResume = true;
            setup.State = MerchantProvisioningState.Pending;
            // A failure of this write is not caught here and propagates to the caller.
            await ReplaceSetupOrFailAsync(setup, "queue-for-resume (submission error)", systemScope);

            await LogAuditAsync(
                eventType: "ApexSubmissionError",
                resourceId: setup.MerchantId,
                action: "setup_submit",
                success: false,
                errorMessage: ex.Message,
                newValues: $"SetupId: {setup.Id}");
        }
    }

    /// <summary>
    /// Refresh local state by asking Apex for the current truth. Apex emits its
    /// normalized vocabulary (e.g. <c>ACTION_REQUIRED</c>, <c>ACTIVE</c>) which
    /// we map back to the local enum. Network or unmapped-state issues leave the
    /// local record untouched so the next poll retries cleanly.
    /// </summary>
    private async Task PollApexStatusAsync(MerchantPaymentSetupRequest setup, CancellationToken ct)
    {
        try
        {
            // The null-forgiving operator relies on GetStatusAsync having checked StatusUrl before
            // calling.
            var result = await ApexClient.GetProvisioningStatusAsync(setup.StatusUrl!, ct);

            // Only a definitive Ok reading may move local state; anything else
            // is retried on the next poll.
            if (result.Outcome != ApexM2MCallOutcome.Ok || result.Response is null)
            {
                return;
            }

            // Parsing ignores case and accepts several spellings per state; an unknown word
            // returns null and leaves the record untouched.
            var apexState = ParseApexState(result.Response.State);
            if (apexState is null)
            {
                Logger.LogWarning(
                    "Apex returned unrecognized state '{State}' for setup {SetupId}",
                    result.Response.State, setup.Id);
                return;
            }

            // An unchanged state still refreshes LastSyncedAtUtc with a write, so every successful
            // poll costs one replace.
            if (apexState.Value == setup.State)
            {
                setup.LastSyncedAtUtc = DateTime.UtcNow;
                // No systemScope is passed, so poll writes always run under the caller's tenant.
                await ReplaceSetupOrFailAsync(setup, "status-poll (no change)");
                return;
            }

            // Drift detection: an Apex reading that contradicts the local state
            // contract (e.g. Apex says Pending while Nexus already recorded
            // Active) is recorded as drift rather than silently corrected or
            // forced through.
            if (!MerchantProvisioningStates.CanTransition(setup.State, apexState.Value))
            {
                // Drift leaves State, Terminal and LastSyncedAtUtc unchanged, so the next poll
                // sees the same local state and records drift again if Apex still disagrees.
                await LogAuditAsync(
                    eventType: "DriftDetected",
                    resourceId: setup.MerchantId,
                    action: "status_poll",
                    success: false,
                    errorMessage: $"Apex state {apexState.Value} contradicts local state {setup.State}; drift recorded, not corrected.",
                    newValues: $"SetupId: {setup.Id}, ApexState: {apexState.Value}, LocalState: {setup.State}");

                // Find the xref tied to this merchant's Nexus id and put a
                // drift mark on it.
                var xrefRecord = await XrefRepository.GetByNexusEntityAsync(
                    ApexXrefEntityKind.Merchant,
                    setup.MerchantId);
                // There is no xref when submission returned no Apex merchant id, and then the
                // drift is only audited.
                if (xrefRecord is not null)
                {
                    await XrefRepository.MarkDriftAsync(
                        xrefRecord.Id.ToString(),
                        $"Apex state {apexState.Value} contradicts local {setup.State}",
                        DateTime.UtcNow);
                }

                return;
            }

            // CanTransition has already passed; if EnsureTransition still threw, the outer catch
            // would log it and nothing would be saved.
            MerchantProvisioningStates.EnsureTransition(setup.State, apexState.Value);
            setup.State = apexState.Value;
            // Terminal is recomputed from the new state, so it follows whichever state Apex
            // confirmed.
            setup.Terminal = MerchantProvisioningStates.IsTerminal(apexState.Value);
            setup.LastSyncedAtUtc = DateTime.UtcNow;

            // The first Apex merchant id is kept; a later poll reporting a different id does not
            // overwrite it.
            if (!string.IsNullOrWhiteSpace(result.Response.MerchantId) && setup.ApexMerchantId is null)
            {
                setup.ApexMerchantId = result.Response.MerchantId;
            }

            // Saved before the xref and audit steps, so the xref is marked reconciled only after
            // the new state is stored.
            await ReplaceSetupOrFailAsync(setup, "status-poll (state change)");

            // A confirmed state change is the reconciliation event for this
            // merchant: stamp the linking xref as reconciled.
            var xref = await XrefRepository.GetByNexusEntityAsync(
                ApexXrefEntityKind.Merchant,
                setup.MerchantId);
            if (xref is not null)
            {
                // Marked on every confirmed state change, not only when a terminal state is
                // reached.
                await XrefRepository.MarkReconciledAsync(xref.Id.ToString(), DateTime.UtcNow);
            }

            await LogAuditAsync(
                eventType: "StateChanged",
                resourceId: setup.MerchantId,
                action: "status_poll",
                success: true,
                newValues: $"SetupId: {setup.Id}, State: {setup.State}, ApexMerchantId: {setup.ApexMerchantId}");
        }
        catch (Exception ex)
        {
            // Every poll failure, including a failed durable write, ends here as a warning, so
            // GetStatusAsync never throws from polling.
            Logger.LogWarning(ex, "Failed to poll Apex status for setup {SetupId}; local state unchanged", setup.Id);
        }
    }

    /// <summary>
    /// Map Apex's normalized vocabulary back to local enum values. Apex
    /// <c>Rejected</c> is intentionally distinct from local <c>Failed</c> — the
    /// caller learns the evidence didn't validate (corrections may help) rather
    /// than that something hard-failed.
    /// </summary>
    private static MerchantProvisioningState? ParseApexState(string? apexState)
    {
        // Null and blank both return null, which the poll treats like an unrecognised word.
        if (string.IsNullOrWhiteSpace(apexState))
        {
            return null;
        }

        // Lowering makes "ACTION_REQUIRED" and "Action_Required" match the same arm, and
        // "ActionRequired" lowers to the second alias; an unlisted spelling such as "in_review"
        // yields null.
        return apexState.ToLowerInvariant() switch
        {
            "pending" => MerchantProvisioningState.Pending,
            "validating" or "validation" => MerchantProvisioningState.Validating,
            "action_required" or "actionrequired" => MerchantProvisioningState.ActionRequired,
            "approved" => MerchantProvisioningState.Approved,
            "provisioning" => MerchantProvisioningState.Provisioning,
            "active" or "provisioned" => MerchantProvisioningState.Active,
            "failed" or "error" => MerchantProvisioningState.Failed,
            "rejected" or "denied" => MerchantProvisioningState.Rejected,
            "cancelled" or "canceled" => MerchantProvisioningState.Cancelled,
            "expired" => MerchantProvisioningState.Expired,
            _ => null
        };
    }

    /// <summary>
    /// Every setup-flow audit row except access denials goes through here with the fixed category
    /// and resource type; no caller in this class passes oldValues.
    /// </summary>
    private async Task LogAuditAsync(
        string eventType,
        string? resourceId,
        string action,
        bool success,
        string? errorMessage = null,
        string? details = null,
        string? oldValues = null,
        string? newValues = null)
    {
        try
        {
            await AuditService.LogAsync(
                AuditCategory,
                eventType,
                ResourceMerchantSetup,
                resourceId,
                action,
                success,
                errorMessage,
                details,
                oldValues,
                newValues);
        }
        catch (Exception ex)
        {
            // Audit insert failures are reported but never block the operation
            // itself — losing an audit row is preferable to failing a payment.
            Logger.LogError(
                ex,
                "Failed to record {EventType} audit event for setup {ResourceId}",
                eventType, resourceId);
        }
    }
}

/// <summary>
/// Thrown when a setup request lacks terms acceptance at Apex-contact time.
/// </summary>
public class TermsNotAcceptedException: InvalidOperationException
{
    /// <summary>
    /// Derives from InvalidOperationException, so a caller catching that type also catches a terms
    /// refusal.
    /// </summary>
    public TermsNotAcceptedException(string message) : base(message) { }
}

/*
 * Books a carrier label, reprints a stored label and polls carrier tracking for one shipment,
 * always on behalf of a named tenant. Each public method first loads the shipment through
 * RequireTenantShipmentAsync, which checks the ids and tenant ownership. It then checks the
 * shipment's state, looks up the carrier adapter by the shipment's carrier code and calls that
 * adapter. Booking and polling then save the changed shipment, while reprinting saves nothing.
 * Polled events go through ShippingWebhookService.ApplyEvent, so polls and webhooks share the same
 * duplicate check and forward-only status rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TorroZo.Biz.Shipping;
using TorroZo.Common.Platform;
using TorroZo.Common.Platform.Tenancy;
using TorroZo.Data.Platform;

namespace TorroZo.Services.Platform.Biz.Shipping;

/// <summary>
/// Shipment fulfilment service — turns locked rates into booked,
/// managed shipments. The domain follows the flow
/// Rate lock → Booking → Label → Tracking → Void/Reprint.
///
/// Booking is tenant-safe (BR-07, NFR-8): the shipment is resolved through the
/// requesting tenant — a shipment belonging to another tenant is rejected and the
/// shipment row is never written. Every carrier call happens <b>outside</b> any
/// open database operation; provider errors raised by the adapters propagate
/// unchanged.
///
/// Tracking is pull-based (BR-16-010). Polled events go through the webhook
/// service's idempotent event writer.
/// </summary>
public class ShipmentFulfillmentService : IScopedService
{
    /// <summary>
    /// Maps a shipment's carrier code to its adapter; a null lookup is turned into an
    /// InvalidOperationException at every call site before any carrier call is made.
    /// </summary>
    private readonly CarrierProviderRegistry _registry;
    private readonly IShipmentRepository _shipmentRepository;
    private readonly ICarrierAccountSettingRepository _accountSettingRepository;
    private readonly HandlingFeeService _handlingFeeService;
    private readonly ILogger<ShipmentFulfillmentService> _logger;

    public ShipmentFulfillmentService(
        CarrierProviderRegistry registry,
        IShipmentRepository shipmentRepository,
        ICarrierAccountSettingRepository accountSettingRepository,
        HandlingFeeService handlingFeeService,
        ILogger<ShipmentFulfillmentService> logger)
    {
        _registry = registry;
        _shipmentRepository = shipmentRepository;
        _accountSettingRepository = accountSettingRepository;
        _handlingFeeService = handlingFeeService;
        _logger = logger;
    }

    /// <summary>
    /// Books the carrier shipment for a tenant's shipment, locking the purchased
    /// label (FR-LBL-01–03). The carrier and service come from the locked
    /// rate (BR-16-020); the shipment is moved to <see cref="ShipmentStatus.Booked"/>
    /// and carries the tracking number, label reference and cost (BR-16-021).
    /// </summary>
    public async Task<Shipment> BookLabelAsync(
        string tenantId, string shipmentId, CancellationToken ct = default)
    {
        // Ownership is checked before any state check, so the state-specific errors below are
        // raised only for the requesting tenant's own shipment.
        Shipment shipment = await RequireTenantShipmentAsync(tenantId, shipmentId);

        if (string.IsNullOrWhiteSpace(shipment.CarrierCode))
            throw new InvalidOperationException(
                $"Shipment {shipmentId} has no locked carrier; lock a rate before booking (FR-RATE-05)");

        // These three statuses, and Exception on a shipment that already carries a tracking number,
        // count as already booked; Draft, RateLocked and any other non-cancelled status fall
        // through to the checks below.
        if (shipment.ShipmentStatus is ShipmentStatus.Booked or ShipmentStatus.InTransit or ShipmentStatus.Delivered
            || (shipment.ShipmentStatus == ShipmentStatus.Exception
                && !string.IsNullOrWhiteSpace(shipment.TrackingNumber)))
            throw new InvalidOperationException(
                $"Shipment {shipmentId} is already booked (status {shipment.ShipmentStatus})");

        if (shipment.ShipmentStatus == ShipmentStatus.Cancelled)
            throw new InvalidOperationException(
                $"Shipment {shipmentId} is cancelled and cannot be booked");

        // This check is what makes the null-forgiving Parcels assignment in the request below
        // hold.
        if (shipment.Parcels == null || shipment.Parcels.Count == 0)
            throw new InvalidOperationException(
                $"Shipment {shipmentId} has no parcels (BR-16-022)");

        // The carrier code was checked non-blank above, so a null here means no adapter is
        // registered for that code.
        var adapter = _registry.GetByCarrierCode(shipment.CarrierCode)
                      ?? throw new InvalidOperationException(
                          $"No ratified carrier adapter registered for '{shipment.CarrierCode}'");

        // Missing values get defaults: a null service code is sent as an empty string, a null
        // incoterm as Fca, and a null label format as the enum's default value. The origin is
        // fixed to "GB" with no postal code.
        var request = new BookingRequest
        {
            TenantId = tenantId,
            ShipmentId = shipmentId,
            ServiceCode = shipment.ServiceCode ?? string.Empty,
            OriginCountry = "GB",
            OriginPostalCode = null,
            Destination = shipment.Destination,
            Parcels = shipment.Parcels!,
            Incoterm = shipment.Incoterm ?? Incoterm.Fca,
            LabelFormat = shipment.LabelFormat.GetValueOrDefault()
        };

        // Carrier booking happens entirely outside any open database operation
        var result = await adapter.BookShipmentAsync(request, ct);

        // The shipment is changed in memory only after the adapter returns, so an adapter
        // exception leaves the stored shipment untouched. The label format is replaced by the one
        // the carrier actually returned.
        shipment.CarrierShipmentId = result.CarrierShipmentId;
        shipment.TrackingNumber = result.TrackingNumber;
        shipment.CarrierLabelId = result.CarrierLabelId;
        shipment.LabelObjectKey = result.LabelObjectKey;
        shipment.LabelFormat = result.LabelFormat;
        shipment.CostAmount = result.Cost;
        shipment.CostCurrency = result.Currency;
        shipment.ShipmentStatus = ShipmentStatus.Booked;
        shipment.UpdatedAt = DateTime.UtcNow;

        // A false result from the repository becomes an exception. On success the returned object
        // is the same in-memory shipment that was saved.
        if (!await _shipmentRepository.UpdateAsync(shipment))
            throw new InvalidOperationException(
                $"Failed to persist booking onto shipment {shipmentId}");

        _logger.LogInformation(
            "Label booked on shipment {ShipmentId}: {Carrier} tracking {Tracking} at {Cost} {Currency}",
            shipmentId, shipment.CarrierCode, shipment.TrackingNumber, result.Cost, result.Currency);

        return shipment;
    }

    /// <summary>
    /// Reprints a shipment's stored label without re-booking the carrier
    /// (FR-LBL-04). The stored carrier label reference is re-rendered through
    /// the adapter's PrintLabel; carrier errors propagate unchanged.
    /// </summary>
    public async Task<LabelContent> ReprintLabelAsync(
        string tenantId, string shipmentId, LabelFormat? format = null, CancellationToken ct = default)
    {
        // Reprinting reads the shipment and calls the carrier, but never writes the shipment back.
        Shipment shipment = await RequireTenantShipmentAsync(tenantId, shipmentId);

        // Both values are required because CarrierLabelId is what the adapter re-renders and
        // CarrierCode selects the adapter. BookLabelAsync is the only method here that sets
        // CarrierLabelId.
        if (string.IsNullOrWhiteSpace(shipment.CarrierLabelId)
            || string.IsNullOrWhiteSpace(shipment.CarrierCode))
            throw new InvalidOperationException(
                $"Shipment {shipmentId} has no stored label to reprint (FR-LBL-04)");

        var adapter = _registry.GetByCarrierCode(shipment.CarrierCode)
                      ?? throw new InvalidOperationException(
                          $"No ratified carrier adapter registered for '{shipment.CarrierCode}'");

        // Reprint renders the stored carrier label — no re-booking occurs
        var label = await adapter.PrintLabelAsync(
            shipment.CarrierLabelId, format ?? shipment.LabelFormat.GetValueOrDefault(), ct);

        // label.Format is the format the adapter reports, which is logged as it is rather than the
        // requested one.
        _logger.LogInformation(
            "Label reprinted for shipment {ShipmentId} from carrier {Carrier} as {Format}",
            shipmentId, shipment.CarrierCode, label.Format);

        return label;
    }

    /// <summary>
    /// Polls the carrier API for a tenant shipment's tracking history (BR-16-010
    /// — pull-based) and ingests each event through the idempotent event
    /// writer, moving the shipment's display status forward. Carrier calls
    /// happen entirely outside any open database operation; provider errors
    /// propagate unchanged.
    /// </summary>
    public async Task<Shipment> PollTrackingAsync(
        string tenantId, string shipmentId, CancellationToken ct = default)
    {
        // Polling needs a tracking number, which in this class is only set by BookLabelAsync.
        Shipment shipment = await RequireTenantShipmentAsync(tenantId, shipmentId);

        if (string.IsNullOrWhiteSpace(shipment.TrackingNumber)
            || string.IsNullOrWhiteSpace(shipment.CarrierCode))
            throw new InvalidOperationException(
                $"Shipment {shipmentId} has no carrier booking to poll (BR-16-011)");

        var adapter = _registry.GetByCarrierCode(shipment.CarrierCode)
                      ?? throw new InvalidOperationException(
                          $"No ratified carrier adapter registered for '{shipment.CarrierCode}'");

        // Carrier poll happens entirely outside any open database operation
        var events = await adapter.TrackAsync(shipment.TrackingNumber!, ct);

        // Events are applied in the order the carrier returns them. Re-polling the same history
        // adds nothing, because ApplyEvent skips events whose tracking number and status match and
        // whose times are less than a second apart. The status can only move up in rank.
        foreach (var carrierEvent in events)
        {
            // SpecifyKind marks the carrier time as UTC without converting it, so polled and
            // webhook timestamps compare in the same kind inside ApplyEvent.
            var shipmentEvent = new ShipmentEvent
            {
                TrackingNumber = carrierEvent.TrackingNumber,
                CarrierCode = shipment.CarrierCode,
                Status = carrierEvent.Status,
                Location = carrierEvent.Location,
                Description = carrierEvent.Description,
                OccurredAt = DateTime.SpecifyKind(carrierEvent.OccurredAt, DateTimeKind.Utc),
                Source = ShipmentEventSource.Poll,
            };

            ShippingWebhookService.ApplyEvent(shipment, shipmentEvent);
        }

        // The save uses the same repository method as webhook ingestion and runs even when the
        // carrier returned no events. In that case only UpdatedAt has changed.
        if (!await _shipmentRepository.UpdateFromWebhookAsync(shipment))
            throw new InvalidOperationException(
                $"Failed to persist polled tracking onto shipment {shipmentId}");

        _logger.LogInformation(
            "Polled {Carrier} tracking for shipment {ShipmentId}: {Events} events, status {Status}",
            shipment.CarrierCode, shipmentId, events.Length, shipment.ShipmentStatus);

        return shipment;
    }

    /// <summary>
    /// Shared guard for all three public methods: it rejects a missing tenant or blank shipment id,
    /// loads the shipment and compares its tenant with ordinal, case-sensitive equality. For
    /// example, a request for tenant "t1" on a shipment stored under "T1" is rejected.
    /// </summary>
    private async Task<Shipment> RequireTenantShipmentAsync(string tenantId, string shipmentId)
    {
        if (!TenantScopeValue.IsPresent(tenantId))
            throw new ArgumentException("Tenant id is required", nameof(tenantId));
        if (string.IsNullOrWhiteSpace(shipmentId))
            throw new ArgumentException("Shipment id is required", nameof(shipmentId));

        // Not-found and wrong-tenant cases both throw InvalidOperationException, differing only in
        // the message.
        var shipment = await _shipmentRepository.GetByIdAsync(shipmentId)
                       ?? throw new InvalidOperationException($"Shipment {shipmentId} was not found");

        if (!string.Equals(shipment.TenantId, tenantId, StringComparison.Ordinal))
            throw new InvalidOperationException(
                "Shipment does not belong to the requesting tenant (BR-07)");

        return shipment;
    }
}

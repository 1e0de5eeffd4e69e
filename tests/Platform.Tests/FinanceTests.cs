/*
 * Tests the finance services, each test resolving them from a host it starts itself through
 * PlatformTestHost.Start. The first two tests cover commission on one sale and the promotion
 * commission state of a product as sales settle and escalations arrive. The third covers when a
 * settlement is refused, and the last covers invoice, payment and expense storage.
 * Commission-state calls run as an HTTP request whose user carries a tenant_id claim, set on the
 * context accessor before the service is resolved. The escalation test is order-dependent: each
 * assertion reads the state left by every call before it.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using TorroZo;
using TorroZo.Biz.Finance;
using TorroZo.Biz.OmniChannel;
using TorroZo.Biz.Pricing;
using TorroZo.DTOs.Finance;
using TorroZo.Services.Platform.Biz.Finance;

namespace Platform.Tests;

public class FinanceTests
{
    /// <summary>The commission state service as a request of the given tenant (none: no tenant) calls it.</summary>
    private static CommissionStateService CommissionState(string? tenant = "t1")
    {
        var services = PlatformTestHost.Start();
        // The identity is given an authentication type, so the principal counts as authenticated.
        // A null tenant gives it no claims at all, which is how the unresolved-tenant case is
        // produced.
        services.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext
        {
            User = new ClaimsPrincipal(new ClaimsIdentity(tenant == null ? [] : [new Claim("tenant_id", tenant)], "test"))
        };
        // The context is in place before the service is resolved, so any tenant lookup it makes
        // through the accessor sees this user.
        return services.GetRequiredService<CommissionStateService>();
    }

    /// <summary>
    /// Every sale is a Marketplace promotion sale of 80, so its commission is 80 times the applied
    /// rate; for example 80 × 0.085 = 6.80.
    /// </summary>
    private static CommissionSettlementDto Sale(string productId, DateTime at, string audience = "B2c") => new()
    {
        Channel = "Marketplace", SubSource = "promotion", ProductId = productId, Audience = audience, OccurredAt = at, SaleAmount = 80m
    };

    /// <summary>
    /// Each row gives the expected rate, commission, attribution and rate basis. Rounding is half
    /// away from zero: 10.10 × 0.05 = 0.505 gives 0.51, 19.99 × 0.125 = 2.49875 gives 2.50, and
    /// 19.99 × 0.05 = 0.9995 gives 1.00. The sub-source matches in either case. An "ads" sale
    /// ignores the promotion state and falls back to the 0.05 default. An Unknown channel yields
    /// rate 0 and commission 0.
    /// </summary>
    [Theory]
    [InlineData(SalesChannelType.Marketplace, "promotion", 10.10, 0.05, 0.05, 0.51, AttributionClass.PlatformAttributed, CommissionRateBasis.PromotionState)]
    [InlineData(SalesChannelType.Marketplace, "Promotion", 19.99, 0.125, 0.125, 2.50, AttributionClass.PlatformAttributed, CommissionRateBasis.PromotionState)]
    [InlineData(SalesChannelType.Marketplace, "promotion", 19.99, null, 0.05, 1.00, AttributionClass.PlatformAttributed, CommissionRateBasis.ChannelDefault)]
    [InlineData(SalesChannelType.Marketplace, "ads", 10.10, 0.125, 0.05, 0.51, AttributionClass.MerchantReported, CommissionRateBasis.ChannelDefault)]
    [InlineData(SalesChannelType.Unknown, "promotion", 100, 0.125, 0, 0, AttributionClass.MerchantReported, CommissionRateBasis.ChannelDefault)]
    public void Commission_on_a_sale_takes_its_rate_by_channel_sub_source_and_promotion_state_and_rounds_half_away_from_zero(
        SalesChannelType channel, string subSource, double amount, double? stateRate, double rate, double commission,
        AttributionClass attribution, CommissionRateBasis basis)
    {
        var calculator = PlatformTestHost.Start().GetRequiredService<CommissionCalculationService>();
        // InlineData cannot carry decimals, so rates arrive as doubles and are cast. A null rate
        // means no promotion state is passed, and the row then expects the channel default.
        PromotionCommissionState? state = stateRate is { } r ? new PromotionCommissionState((decimal)r) : null;

        var result = calculator.Calculate(channel, subSource, (decimal)amount, state);

        // PlatformCommissionApplies is expected to be true exactly on the PlatformAttributed rows.
        Assert.Equal(((decimal)rate, (decimal)commission, attribution, basis, attribution == AttributionClass.PlatformAttributed),
            (result.CommissionRate, result.CommissionAmount, result.AttributionClass, result.RateBasis, result.PlatformCommissionApplies));
        // A negative amount, even one cent, throws on every row, whatever the channel or the
        // state.
        Assert.Throws<ArgumentOutOfRangeException>(() => calculator.Calculate(channel, subSource, -0.01m));
    }

    [Fact]
    public async Task Promotion_sales_decay_the_rate_escalations_raise_it_once_per_order_and_inactivity_resets_the_counters()
    {
        var commission = CommissionState();
        var productId = DbObjectId.NewId().ToString();
        // All events are placed 200 days in the past, so the 100-day idle gap later in the test
        // stays before now.
        var start = DateTime.UtcNow.AddDays(-200);

        await commission.SettleAsync(Sale(productId, start));
        await commission.SettleAsync(Sale(productId, start.AddDays(1)));
        var third = await commission.SettleAsync(Sale(productId, start.AddDays(2)));
        // After three daily sales the rate stands at 0.085, which is 0.015 below the initial 0.10
        // over three decay steps. A one-day gap does not reset the counters.
        Assert.Equal((0.085m, 6.80m, 3, 0.10m, false), (third.AppliedRate, third.CommissionAmount, third.State.DecaySteps, third.State.InitialRate, third.CountersReset));

        var orderId = DbObjectId.NewId().ToString();
        var refund = new CommissionEscalationEventDto
        {
            Channel = "marketplace", SubSource = "promotion", ProductId = productId, OrderId = orderId, EventType = "refund", OccurredAt = start.AddDays(3)
        };
        // The event's channel is lower-case "marketplace" and is still accepted.
        var escalated = await commission.RecordEscalationAsync(refund);
        // The escalation adds a 0.01 premium to the decayed rate: 0.085 + 0.01 = 0.095.
        Assert.Equal((true, 0.095m, 0.01m), (escalated.Recorded, escalated.State.AppliedRate, escalated.State.EscalationPremium));
        // Repeating the same order with the same event type is not recorded, so the rate stays at
        // 0.095.
        Assert.False((await commission.RecordEscalationAsync(refund)).Recorded);
        refund.EventType = "Complaint";
        refund.OccurredAt = start.AddDays(4);
        // A different event type on the same order is recorded: 0.095 + 0.01 = 0.105.
        Assert.Equal(0.105m, (await commission.RecordEscalationAsync(refund)).State.AppliedRate);
        refund.OrderId = DbObjectId.NewId().ToString();
        // The same event type on a new order is recorded again: 0.115.
        Assert.Equal(0.115m, (await commission.RecordEscalationAsync(refund)).State.AppliedRate);
        refund.EventType = "PartialRefund";
        // This escalation adds only 0.005, stopping at 0.12, which the stored state reports as its
        // cap.
        Assert.Equal(0.12m, (await commission.RecordEscalationAsync(refund)).State.AppliedRate);

        var stored = (await commission.GetStateAsync(productId, null))!;
        // The state keeps three decay steps and four recorded escalations, and the rejected repeat
        // is not counted.
        Assert.Equal((3, 4, 0.12m, 0.12m), (stored.DecaySteps, stored.EscalationEventCount, stored.AppliedRate, stored.AppliedCapRate));

        // The sale comes 96 days after the last escalation. Counters reset, the decay count
        // restarts at one, the cycle's escalation count returns to zero, the rate becomes 0.095,
        // and a B2b audience is noted on the state.
        var afterIdle = await commission.SettleAsync(Sale(productId, start.AddDays(100), "B2b"));
        Assert.Equal((true, 1, 0, 0.095m, true), (afterIdle.CountersReset, afterIdle.State.DecaySteps, afterIdle.State.EscalationCycleEventCount,
            afterIdle.AppliedRate, afterIdle.State.HasB2bAudience));
        // Asking with "v2" as the second argument finds no state for the same product.
        Assert.Null(await commission.GetStateAsync(productId, "v2"));
    }

    [Theory]
    [InlineData("t1", "Online", "promotion", "B2c", true, 400, "COMMISSION_NOT_PROMOTION_SALE")]
    [InlineData("t1", "Marketplace", "ads", "B2c", true, 400, "COMMISSION_NOT_PROMOTION_SALE")]
    [InlineData("t1", "Marketplace", "promotion", "B2c", false, 400, "INVALID_REQUEST")]
    [InlineData("t1", "Marketplace", "promotion", "7", true, 400, "INVALID_REQUEST")]
    [InlineData(null, "Marketplace", "promotion", "B2c", true, 500, "COMMISSION_TENANT_UNRESOLVED")]
    public async Task A_settlement_is_refused_off_the_promotion_charge_base_with_bad_input_or_without_a_tenant(
        string? tenant, string channel, string subSource, string audience, bool validProduct, int status, string code)
    {
        // "p-1" is not in the form DbObjectId.NewId produces, which the invalid-product row relies
        // on.
        var sale = Sale(validProduct ? DbObjectId.NewId().ToString() : "p-1", DateTime.UtcNow, audience);
        (sale.Channel, sale.SubSource) = (channel, subSource);

        // Each host is started per call, so a row without a tenant gets a request with no
        // tenant_id claim.
        var refused = await Assert.ThrowsAsync<TorroZoException>(() => CommissionState(tenant).SettleAsync(sale));

        // The exception carries both the HTTP-style status and the error code. A missing tenant
        // surfaces as 500, while bad input and a non-promotion sale are 400.
        Assert.Equal((status, code), (refused.StatusCode, refused.ErrorCode));
    }

    [Fact]
    public async Task Invoices_payments_and_expenses_are_created_read_listed_updated_and_deleted()
    {
        var finance = PlatformTestHost.Start().GetRequiredService<FinanceService>();

        var invoice = await finance.CreateInvoiceAsync(new Invoice { InvoiceNumber = "INV-1", CustomerId = "c1", Amount = 120m });
        await finance.CreateInvoiceAsync(new Invoice { InvoiceNumber = "INV-2", CustomerId = "c1", Status = "Paid" });
        await finance.CreateInvoiceAsync(new Invoice { InvoiceNumber = "INV-3", CustomerId = "c2" });
        Assert.Equal(120m, (await finance.GetInvoiceByIdAsync(invoice.Id.ToString()))!.Amount);
        // The status filter "paid" matches the stored "Paid", so status comparison ignores case.
        Assert.Equal(["INV-2"], (await finance.ListInvoicesAsync(customerId: "c1", status: "paid")).Select(i => i.InvoiceNumber));
        // With three invoices and two per page, page 2 holds only INV-3.
        Assert.Equal(["INV-3"], (await finance.ListInvoicesAsync(page: 2, pageSize: 2)).Select(i => i.InvoiceNumber));
        invoice.Status = "Sent";
        Assert.True(await finance.UpdateInvoiceAsync(invoice));
        Assert.Equal("Sent", (await finance.GetInvoiceByIdAsync(invoice.Id.ToString()))!.Status);
        Assert.True(await finance.DeleteInvoiceAsync(invoice.Id.ToString()));
        // A second delete of the same invoice reports false instead of throwing.
        Assert.False(await finance.DeleteInvoiceAsync(invoice.Id.ToString()));

        // The payment still refers to the just-deleted invoice's id, and creation succeeds.
        var payment = await finance.CreatePaymentAsync(new Payment { InvoiceId = invoice.Id.ToString(), Amount = 120m });
        await finance.CreatePaymentAsync(new Payment { InvoiceId = "other", Amount = 5m });
        Assert.Equal(120m, (await finance.GetPaymentByIdAsync(payment.Id.ToString()))!.Amount);
        // Filtering by invoice id leaves out the payment on "other".
        Assert.Equal([payment.Id], (await finance.ListPaymentsAsync(invoiceId: invoice.Id.ToString())).Select(p => p.Id));

        var expense = await finance.CreateExpenseAsync(new Expense { Category = "Travel", Amount = 40m });
        await finance.CreateExpenseAsync(new Expense { Category = "Office", Amount = 9m });
        Assert.Equal([expense.Id], (await finance.ListExpensesAsync(category: "Travel")).Select(e => e.Id));
        expense.Amount = 45m;
        Assert.True(await finance.UpdateExpenseAsync(expense));
        Assert.Equal(45m, (await finance.GetExpenseByIdAsync(expense.Id.ToString()))!.Amount);
        Assert.True(await finance.DeleteExpenseAsync(expense.Id.ToString()));
        Assert.Null(await finance.GetExpenseByIdAsync(expense.Id.ToString()));
        // After the Travel expense is deleted, only the Office expense remains.
        Assert.Single(await finance.ListExpensesAsync());
    }
}

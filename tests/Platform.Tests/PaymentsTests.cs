/*
 * Tests the payment side on fresh test hosts. It covers merchant gateway configuration with
 * encrypted credentials and audit entries, and its refusals. It also covers payments moved through
 * the mock gateway, webhooks and refunds, payout speed selection, and the payment solution
 * listing. Business-rule refusals surface as PaymentRuleRefusalException carrying a code, while a
 * missing merchant is returned as a result outcome. Payments are expected to move from Pending to
 * Completed and from Completed to Refunded, with the other moves tried here returning null or
 * leaving the status unchanged.
 */
using Microsoft.Extensions.DependencyInjection;
using TorroZo;
using TorroZo.Biz.Merchants;
using TorroZo.Biz.Payments;
using TorroZo.Common.Platform.Biz.Audit;
using TorroZo.Common.Platform.Biz.Security;
using TorroZo.Common.Platform.Payments;
using TorroZo.Data.Platform;
using TorroZo.Data.Platform.Payments;
using TorroZo.DTOs.Payments;
using TorroZo.Services.Platform.Biz.Payments;
using TorroZo.Services.Platform.Payments;
using TorroZo.Services.Platform.Platform;
using BizPaymentStatus = TorroZo.Biz.Payments.PaymentStatus;

namespace Platform.Tests;

public class PaymentsTests
{
    [Fact]
    public async Task A_gateway_is_configured_with_encrypted_credentials_listed_read_and_updated_keeping_them()
    {
        var services = PlatformTestHost.Start();
        // Gateway configuration needs a stored merchant, so one is created first.
        var merchantId = (await services.GetRequiredService<IMerchantRepository>().CreateAsync(new Merchant())).Id.ToString();
        var gateways = services.GetRequiredService<MerchantGatewayConfigService>();

        // The padded upper-case code is expected back as apex, with the display name falling back
        // to Apex Payments.
        var created = await gateways.ConfigureAsync(merchantId, new MerchantGatewayConfigRequestDto
        {
            GatewayCode = " APEX ", IsActive = true, IsSandbox = true, Credentials = new() { ["secretKey"] = "sk_live_123", ["accountId"] = "acc_9" }
        }, "create");
        // An update without credentials keeps the stored ciphertext and trims the name. IsActive,
        // which is not set in this request, comes back false.
        var updated = await gateways.ConfigureAsync(merchantId, new MerchantGatewayConfigRequestDto { GatewayCode = "apex", DisplayName = " Main " }, "update");

        Assert.Equal(GatewayConfigOutcome.Success, created.Outcome);
        Assert.Equal(("apex", "Apex Payments"), (created.Config!.GatewayCode, created.Config.DisplayName));
        // Field names come back sorted, even though secretKey was given first.
        Assert.Equal(["accountId", "secretKey"], created.Config.CredentialFieldNames);
        Assert.DoesNotContain("sk_live_123", created.Config.EncryptedCredentials);
        // The stored value is ciphertext that DataProtector.Unprotect turns back into the plain
        // secret.
        Assert.Contains("sk_live_123", DataProtector.Unprotect(created.Config.EncryptedCredentials));
        Assert.Equal((created.Config.Id, "Main", created.Config.EncryptedCredentials, false),
            (updated.Config!.Id, updated.Config.DisplayName, updated.Config.EncryptedCredentials, updated.Config.IsActive));
        // The update reused the created record, so the merchant has one config.
        Assert.Equal([updated.Config.Id], (await gateways.ListAsync(merchantId)).Select(c => c.Id));
        Assert.Equal("Main", (await gateways.GetAsync(merchantId, "apex"))!.DisplayName);
        var audits = await services.GetRequiredService<PlatformDb>().GetQuery<AuditLog>().ToListAsync();
        // Each call writes one audit entry, and neither entry's details nor its new values contain
        // the secret.
        Assert.Equal(["MerchantGatewayConfigCreate", "MerchantGatewayConfigUpdate"], audits.Select(a => a.EventType));
        Assert.DoesNotContain(audits, a => $"{a.Details}{a.NewValues}".Contains("sk_live_123"));
    }

    [Fact]
    public async Task Gateway_configuration_is_refused_for_an_unknown_merchant_an_unsupported_gateway_or_no_first_credentials()
    {
        var services = PlatformTestHost.Start();
        var merchantId = (await services.GetRequiredService<IMerchantRepository>().CreateAsync(new Merchant())).Id.ToString();
        var gateways = services.GetRequiredService<MerchantGatewayConfigService>();
        var credentials = new Dictionary<string, string> { ["key"] = "k" };

        // An unknown merchant is reported as an outcome rather than thrown.
        var unknown = await gateways.ConfigureAsync(DbObjectId.NewId().ToString(), new() { GatewayCode = "mock", Credentials = credentials }, "create");
        var unsupported = await Assert.ThrowsAsync<PaymentRuleRefusalException>(() =>
            gateways.ConfigureAsync(merchantId, new() { GatewayCode = "cash", Credentials = credentials }, "create"));
        // Creating a config without credentials is refused, even for the mock gateway.
        var noCredentials = await Assert.ThrowsAsync<PaymentRuleRefusalException>(() =>
            gateways.ConfigureAsync(merchantId, new() { GatewayCode = "mock" }, "create"));

        Assert.Equal(new GatewayConfigResult(GatewayConfigOutcome.MerchantNotFound), unknown);
        Assert.Equal(("UNSUPPORTED_GATEWAY", "GATEWAY_CREDENTIALS_REQUIRED"), (unsupported.Code, noCredentials.Code));
        // Read access is denied for a merchant that does not exist, and the refused calls stored
        // nothing.
        Assert.False(await gateways.AuthorizeReadAsync(DbObjectId.NewId().ToString()));
        Assert.Empty(await gateways.ListAsync(merchantId));
    }

    [Fact]
    public async Task A_payment_is_created_processed_through_the_mock_gateway_found_by_order_listed_and_refunded()
    {
        var services = PlatformTestHost.Start();
        var payments = services.GetRequiredService<PaymentService>();
        var gateway = services.GetRequiredService<IPaymentGateway>();
        var payment = (await payments.CreateAsync(new PaymentCreateDto { OrderId = "o1", CustomerId = "c1", Amount = 25m }))!;
        await payments.CreateAsync(new PaymentCreateDto { OrderId = "o2", CustomerId = "c1", Amount = 5m });

        // The mock gateway's result decides the expected status, so the test holds whether the
        // charge succeeds or fails.
        var charge = await gateway.ProcessPaymentAsync(new PaymentRequest { Amount = payment.Amount, CustomerId = "c1", Description = "Order o1" });
        var processed = (await payments.ProcessPaymentAsync(payment.Id.ToString(),
            new PaymentProcessDto { TransactionId = charge.TransactionId, GatewayError = charge.ErrorMessage }))!;

        Assert.IsType<MockPaymentGateway>(gateway);
        Assert.Equal((charge.IsSuccess ? BizPaymentStatus.Completed : BizPaymentStatus.Failed, charge.TransactionId),
            (processed.Status, processed.TransactionId));
        Assert.Equal(processed.Status, (await payments.GetByIdAsync(payment.Id.ToString()))!.Status);
        Assert.Equal(payment.Id, (await payments.GetByOrderIdAsync("o1"))!.Id);
        Assert.Equal(["o1"], (await payments.ListAsync(orderId: "o1")).Select(p => p.OrderId));
        Assert.Equal(2, (await payments.ListAsync(customerId: "c1")).Count);
        var refund = await payments.RefundPaymentAsync(payment.Id.ToString());
        // A refund comes back only for a completed payment; after a failed charge it is null.
        Assert.Equal(charge.IsSuccess ? BizPaymentStatus.Refunded : null, refund?.Status);
    }

    [Fact]
    public async Task Only_a_pending_payment_is_processed_or_moved_by_a_gateway_callback_and_only_a_completed_one_refunded()
    {
        var payments = PlatformTestHost.Start().GetRequiredService<PaymentService>();
        var id = (await payments.CreateAsync(new PaymentCreateDto { OrderId = "o1", Amount = 10m }))!.Id.ToString();

        // A pending payment cannot be refunded, and an unrecognised webhook status returns null.
        Assert.Null(await payments.RefundPaymentAsync(id));
        Assert.Null(await payments.HandleWebhookAsync(id, "settled"));
        Assert.Equal(BizPaymentStatus.Completed, (await payments.HandleWebhookAsync(id, "completed", "txn-1", "ref-1"))!.Status);
        // Once the payment is completed, a late failed webhook returns it with its status
        // unchanged, and processing it again returns null.
        Assert.Equal(BizPaymentStatus.Completed, (await payments.HandleWebhookAsync(id, "failed", gatewayError: "late"))!.Status);
        Assert.Null(await payments.ProcessPaymentAsync(id, new PaymentProcessDto { GatewayError = "declined" }));
        var refunded = (await payments.RefundPaymentAsync(id))!;
        // Refunding keeps the transaction id from the completed webhook. A second refund is
        // refused with null.
        Assert.Equal((BizPaymentStatus.Refunded, "txn-1"), (refunded.Status, (await payments.GetByIdAsync(id))!.TransactionId));
        Assert.Null(await payments.RefundPaymentAsync(id));
    }

    [Fact]
    public async Task Payout_speeds_offered_are_listed_one_is_selected_and_read_and_an_unsupported_or_unavailable_one_is_refused()
    {
        var services = PlatformTestHost.Start();
        var options = services.GetRequiredService<PayoutSpeedOptionRepository>();
        await options.CreateAsync(new PayoutSpeedOption { Speed = PayoutSpeed.Standard, IsEnabled = true });
        await options.CreateAsync(new PayoutSpeedOption { Speed = PayoutSpeed.Instant, IsEnabled = false });
        var payouts = services.GetRequiredService<PayoutSpeedService>();

        // Only enabled options are listed.
        Assert.Equal([PayoutSpeed.Standard], (await payouts.ListAvailableOptionsAsync()).Select(o => o.Speed));
        // A disabled speed and an undefined enum value fail with different codes, and neither
        // records a selection.
        var unavailable = await Assert.ThrowsAsync<PaymentRuleRefusalException>(() => payouts.SelectAsync(PayoutSpeed.Instant));
        var unsupported = await Assert.ThrowsAsync<PaymentRuleRefusalException>(() => payouts.SelectAsync((PayoutSpeed)9));
        Assert.Null(await payouts.GetSelectionAsync());
        var selected = await payouts.SelectAsync(PayoutSpeed.Standard);

        Assert.Equal(("PAYOUT_SPEED_UNAVAILABLE", "UNSUPPORTED_PAYOUT_SPEED"), (unavailable.Code, unsupported.Code));
        Assert.Equal((selected.Id, PayoutSpeed.Standard), ((await payouts.GetSelectionAsync())!.Id, (await payouts.GetSelectionAsync())!.Speed));
        // Selecting the same speed again returns the existing selection rather than a new one.
        Assert.Equal(selected.Id, (await payouts.SelectAsync(PayoutSpeed.Standard)).Id);
    }

    [Fact]
    public async Task Payment_solutions_are_listed()
    {
        var services = PlatformTestHost.Start();
        var stored = services.GetRequiredService<PaymentSolutionRepository>();
        var card = await stored.CreateAsync(new PaymentSolution());
        var transfer = await stored.CreateAsync(new PaymentSolution());

        var listed = await services.GetRequiredService<PaymentSolutionService>().GetPaymentSolutionsAsync(new PaymentSolutionQuery());

        // Solutions are expected back in creation order under a default query.
        Assert.Equal([card.Id, transfer.Id], listed.Select(s => s.Id));
    }
}

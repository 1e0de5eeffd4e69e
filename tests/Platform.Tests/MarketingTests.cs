/*
 * Tests the marketing services, with each test resolving them from a host it starts. The services
 * covered are customer segments, campaign analytics over stored analytics rows, email templates,
 * lead scoring with its rules and nurturing campaigns, automations, social posts and accounts, and
 * a set of budget, report, referral, dashboard and A/B-test calls. Every call is scoped by the
 * merchant id. Calls made under a fresh merchant id come back empty, false or unsuccessful rather
 * than reaching another merchant's record. Several tests are order-dependent: approval must come
 * before publishing, activation before triggering, and a dynamic segment must exist before its
 * refresh.
 */
using Microsoft.Extensions.DependencyInjection;
using TorroZo;
using TorroZo.Biz.Campaigns;
using TorroZo.Common.Platform.Biz.Marketing;
using TorroZo.Data.Platform.Biz.Campaigns;
using TorroZo.Data.Platform.Biz.Marketing;
using TorroZo.Services.Platform.Biz.Marketing;

namespace Platform.Tests;

public class MarketingTests
{
    /// <summary>
    /// These ids are fixed for the lifetime of the class and shared by every test in it.
    /// </summary>
    private static readonly DbObjectId Merchant = DbObjectId.NewId();
    private static readonly DbObjectId User = DbObjectId.NewId();

    [Fact]
    public async Task Customer_segments_are_searched_read_created_updated_refreshed_and_deleted()
    {
        var segments = PlatformTestHost.Start().GetRequiredService<CustomerSegmentService>();
        var vip = await segments.CreateAsync(new CreateCustomerSegmentRequest
        {
            Name = "VIP", IsDynamic = true, RefreshFrequency = SegmentRefreshFrequency.Daily, Tags = ["gold"]
        }, Merchant, User);
        var frozen = await segments.CreateAsync(new CreateCustomerSegmentRequest { Name = "Frozen" }, Merchant, User);
        // A second segment with an existing name for the same merchant throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => segments.CreateAsync(new CreateCustomerSegmentRequest { Name = "VIP" }, Merchant, User));

        // Only the VIP segment carries the "gold" tag.
        var found = await segments.SearchSegmentsAsync(Merchant, tags: ["gold"]);
        Assert.Equal((1, "VIP"), (found.TotalCount, found.Segments.Single().Name));
        // TotalCount counts every match, not just the one segment on the page.
        Assert.Equal(2, (await segments.SearchSegmentsAsync(Merchant, pageSize: 1)).TotalCount);
        Assert.Null(await segments.GetByIdAsync(vip.Id, DbObjectId.NewId()));
        var updated = await segments.UpdateAsync(vip.Id, new UpdateCustomerSegmentRequest { Description = "Best buyers" }, Merchant, User);
        // An update that sets only the description keeps the name and records the updating user.
        Assert.Equal(("Best buyers", "VIP", User), (updated!.Description, updated.Name, updated.UpdatedBy));

        // Only the dynamic daily segment is due, since it has never been refreshed. The segment
        // created without those settings is not listed.
        Assert.Equal(["VIP"], (await segments.GetSegmentsNeedingRefreshAsync(Merchant, SegmentRefreshFrequency.Daily)).Select(s => s.Name));
        var before = DateTime.UtcNow;
        var refreshed = (await segments.RefreshSegmentAsync(vip.Id, Merchant))!;
        // No customers belong to the segment, so both counts are zero.
        Assert.Equal((0, 0), (refreshed.PreviousCount, refreshed.NewCount));
        Assert.InRange(refreshed.RefreshedOnUtc, before, DateTime.UtcNow);
        // A refreshed segment is no longer due.
        Assert.Empty(await segments.GetSegmentsNeedingRefreshAsync(Merchant, SegmentRefreshFrequency.Daily));
        Assert.Equal(refreshed.RefreshedOnUtc, (await segments.GetByIdAsync(vip.Id, Merchant))!.LastRefreshedOnUtc);
        // The segment created without IsDynamic refuses a plain refresh. Passing forceRefresh lets
        // the refresh run anyway.
        await Assert.ThrowsAsync<InvalidOperationException>(() => segments.RefreshSegmentAsync(frozen.Id, Merchant));
        Assert.NotNull(await segments.RefreshSegmentAsync(frozen.Id, Merchant, forceRefresh: true));

        Assert.True(await segments.DeleteAsync(frozen.Id, Merchant));
        Assert.False(await segments.DeleteAsync(frozen.Id, Merchant));
    }

    [Fact]
    public async Task Campaign_analytics_are_summarised_compared_and_overviewed_from_stored_analytics()
    {
        var services = PlatformTestHost.Start();
        var campaigns = services.GetRequiredService<CampaignRepository>();
        // Both campaigns belong to Merchant, and the analytics rows reference them by id.
        var (spring, autumn) = (await campaigns.CreateAsync(new Campaign { Name = "Spring", OwnerMerchantId = Merchant }),
            await campaigns.CreateAsync(new Campaign { Name = "Autumn", OwnerMerchantId = Merchant }));
        var store = services.GetRequiredService<CampaignAnalyticsRepository>();
        var start = DateTime.UtcNow.AddDays(-10);
        // Spring's row covers days 0 to 5 of the window, with open rate 0.5.
        await store.CreateAsync(new CampaignAnalytics
        {
            CampaignId = spring.Id, OwnerMerchantId = Merchant, PeriodStartUtc = start, PeriodEndUtc = start.AddDays(5),
            EmailsSent = 100, Conversions = 4, TotalRevenue = 400, OpenRate = 0.5m, ROI = 2
        });
        // Autumn's row covers days 6 to 8, with open rate 0.1.
        await store.CreateAsync(new CampaignAnalytics
        {
            CampaignId = autumn.Id, OwnerMerchantId = Merchant, PeriodStartUtc = start.AddDays(6), PeriodEndUtc = start.AddDays(8), OpenRate = 0.1m
        });
        var analytics = services.GetRequiredService<CampaignAnalyticsService>();

        var summary = (await analytics.GetCampaignAnalyticsAsync(spring.Id, Merchant))!;
        // The summary takes its name from the campaign and its figures from the stored analytics
        // row.
        Assert.Equal(("Spring", 100, 400m), (summary.CampaignName, summary.EmailsSent, summary.TotalRevenue));
        Assert.Null(await analytics.GetCampaignAnalyticsAsync(spring.Id, DbObjectId.NewId()));
        Assert.Equal(4, (await analytics.GetCampaignAnalyticsDetailAsync(spring.Id, Merchant))!.Conversions);
        var comparison = await analytics.CompareCampaignsAsync(Merchant, new CampaignPerformanceComparisonRequest { CampaignIds = [spring.Id, autumn.Id] });
        // The comparison's order is not asserted, so the names are sorted before comparing.
        Assert.Equal(["Autumn", "Spring"], comparison.Campaigns.Select(c => c.CampaignName).Order());
        var series = await analytics.GetTimeSeriesAnalyticsAsync(spring.Id, Merchant, "weekly");
        Assert.Equal(("Spring", "weekly"), (series.CampaignName, series.Granularity));
        // A campaign id with no campaign behind it throws ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => analytics.GetTimeSeriesAnalyticsAsync(DbObjectId.NewId(), Merchant));

        var overview = await analytics.GetMerchantOverviewAsync(Merchant);
        // The average open rate is (0.5 + 0.1) / 2 = 0.3, and emails sent total only Spring's 100.
        // Exactly one of the two campaigns counts as active.
        Assert.Equal((2, 1, 100, 0.3m), (overview.TotalCampaigns, overview.ActiveCampaigns, overview.TotalEmailsSent, overview.AverageOpenRate));
        // Passing start plus six days as the second argument leaves one campaign, which fits with
        // only Autumn's period beginning that late.
        Assert.Equal(1, (await analytics.GetMerchantOverviewAsync(Merchant, start.AddDays(6))).TotalCampaigns);
    }

    [Fact]
    public async Task Email_templates_are_created_listed_updated_cloned_rendered_and_deleted()
    {
        var templates = PlatformTestHost.Start().GetRequiredService<EmailTemplateService>();
        // The HTML uses {{name}}, which is declared as a variable, and {{missing}}, which is not.
        var welcome = await templates.CreateAsync(Merchant, User, new CreateEmailTemplateRequest
        {
            Name = "Welcome", Subject = "Hi", HtmlContent = "<p>Hello {{name}}, {{missing}}</p>", Variables = ["name"], Tags = ["onboarding"]
        });
        await templates.CreateAsync(Merchant, User, new CreateEmailTemplateRequest { Name = "Sale", Category = EmailTemplateCategory.Promotional });

        Assert.Equal(["name"], (await templates.GetByIdAsync(new DbObjectId(welcome.Id), Merchant))!.Variables);
        Assert.Equal(["Welcome"], (await templates.ListAsync(Merchant, new ListEmailTemplatesRequest { Tags = ["onboarding"] })).Items.Select(t => t.Name));
        // "name_asc" orders the templates by name, so Sale comes before Welcome.
        Assert.Equal(["Sale", "Welcome"], (await templates.ListAsync(Merchant, new ListEmailTemplatesRequest { SortBy = "name_asc" })).Items.Select(t => t.Name));
        var id = new DbObjectId(welcome.Id);
        var updated = await templates.UpdateAsync(id, Merchant, User, new UpdateEmailTemplateRequest { Status = EmailTemplateStatus.Active });
        // Changing only the status keeps the subject.
        Assert.Equal((EmailTemplateStatus.Active, "Hi"), (updated!.Status, updated.Subject));

        var copy = (await templates.CloneAsync(id, Merchant, User, new CloneEmailTemplateRequest { NewName = "Welcome 2" }))!;
        // The clone starts as a draft, whatever the source's status, and keeps the subject and
        // variables.
        Assert.Equal((EmailTemplateStatus.Draft, "Hi", "name"), (copy.Status, copy.Subject, copy.Variables.Single()));
        var test = await templates.SendTestEmailAsync(id, Merchant, new SendTestEmailRequest { ToEmail = "a@x.test", TestVariables = new() { ["name"] = "Ann" } });
        // {{name}} is filled from the test variables, and {{missing}} stays literally in the
        // output.
        Assert.Equal((true, "<p>Hello Ann, {{missing}}</p>"), (test.Success, test.RenderedHtml));
        // Under another merchant the test send reports failure instead of throwing.
        Assert.False((await templates.SendTestEmailAsync(id, DbObjectId.NewId(), new SendTestEmailRequest())).Success);

        Assert.True(await templates.DeleteAsync(id, Merchant));
        Assert.Null(await templates.GetByIdAsync(id, Merchant));
    }

    /// <summary>
    /// Each row sets a total and the expected grade and engagement. 70 and 60 are both grade B but
    /// fall under High and Medium respectively. A negative total is kept and graded F.
    /// </summary>
    [Theory]
    [InlineData(85, "A", EngagementLevel.High)]
    [InlineData(70, "B", EngagementLevel.High)]
    [InlineData(60, "B", EngagementLevel.Medium)]
    [InlineData(40, "C", EngagementLevel.Medium)]
    [InlineData(20, "D", EngagementLevel.Low)]
    [InlineData(-5, "F", EngagementLevel.Low)]
    public async Task A_lead_score_change_accumulates_and_regrades_the_lead(int total, string grade, EngagementLevel engagement)
    {
        var scoring = PlatformTestHost.Start().GetRequiredService<LeadScoringService>();
        var lead = DbObjectId.NewId();

        await scoring.UpdateLeadScoreAsync(lead, Merchant, new UpdateLeadScoreRequest { ScoreChange = 10 });
        // The changes add up: 10 first, then total minus 10. For example 85 is reached as 10 + 75.
        var score = (await scoring.UpdateLeadScoreAsync(lead, Merchant, new UpdateLeadScoreRequest { ScoreChange = total - 10 }))!;

        Assert.Equal((total, grade, engagement), (score.TotalScore, score.Grade, score.EngagementLevel));
        // The score is not visible under another merchant.
        Assert.Null(await scoring.GetLeadScoreAsync(lead, DbObjectId.NewId()));
    }

    [Fact]
    public async Task Lead_scoring_rules_and_nurturing_campaigns_are_managed_and_leads_enrolled()
    {
        var scoring = PlatformTestHost.Start().GetRequiredService<LeadScoringService>();
        var rule = (await scoring.CreateRuleAsync(Merchant, new CreateLeadScoringRuleRequest { Name = "Opened", TriggerEvent = "email.open", ScoreChange = 5 }))!;
        await scoring.CreateRuleAsync(Merchant, new CreateLeadScoringRuleRequest { Name = "Visited", Category = LeadScoringRuleCategory.Behavioral });

        Assert.Equal(["Visited"], (await scoring.ListRulesAsync(Merchant, new ListLeadScoringRulesRequest { Category = LeadScoringRuleCategory.Behavioral })).Items.Select(r => r.Name));
        // ScoreChange 0 is applied, not ignored, and the trigger event not given in the update
        // stays "email.open".
        var updated = (await scoring.UpdateRuleAsync(new DbObjectId(rule.Id), Merchant, new UpdateLeadScoringRuleRequest { IsActive = false, ScoreChange = 0 }))!;
        Assert.Equal((false, 0, "email.open"), (updated.IsActive, updated.ScoreChange, updated.TriggerEvent));
        // Deactivating Opened leaves Visited as the only active rule.
        Assert.Equal(["Visited"], (await scoring.ListRulesAsync(Merchant, new ListLeadScoringRulesRequest { IsActive = true })).Items.Select(r => r.Name));

        var campaign = (await scoring.CreateCampaignAsync(Merchant, new CreateLeadNurturingCampaignRequest
        {
            Name = "Warm-up", MinScoreThreshold = 40, Steps = [new NurturingStep { DelayDays = 2, Action = "email" }]
        }))!;
        // An enrolment with an empty request succeeds.
        var enrolled = await scoring.EnrollLeadAsync(new DbObjectId(campaign.Id), Merchant, new EnrollLeadRequest());
        Assert.True(enrolled.Success);
        // The new campaign is listed under the Active status, with the enrolment counted and its
        // step kept.
        var listed = (await scoring.ListCampaignsAsync(Merchant, new ListLeadNurturingCampaignsRequest { Status = CampaignStatus.Active })).Items.Single();
        Assert.Equal((1, 2, "email"), (listed.TotalEnrolled, listed.Steps.Single().DelayDays, listed.Steps.Single().Action));
        // Enrolment under another merchant reports failure instead of throwing.
        Assert.False((await scoring.EnrollLeadAsync(new DbObjectId(campaign.Id), DbObjectId.NewId(), new EnrollLeadRequest())).Success);
    }

    [Fact]
    public async Task Marketing_automations_are_managed_and_only_an_active_one_is_triggered_and_logged()
    {
        var automations = PlatformTestHost.Start().GetRequiredService<MarketingAutomationService>();
        var welcome = (await automations.CreateAutomationAsync(Merchant, new CreateMarketingAutomationRequest { Name = "Welcome", Tags = ["new"] }, User))!;
        await automations.CreateAutomationAsync(Merchant, new CreateMarketingAutomationRequest { Name = "Win-back", AutomationType = AutomationType.Sms }, User);
        var id = new DbObjectId(welcome.Id);

        // TotalCount covers both automations even with a page size of 1.
        Assert.Equal(2, (await automations.GetAutomationsAsync(Merchant, 1, 1)).TotalCount);
        Assert.Equal(["Welcome"], (await automations.GetAutomationsAsync(Merchant, 1, 10, tags: ["new"])).Items.Select(a => a.Name));
        Assert.Equal(["Win-back"], (await automations.GetAutomationsAsync(Merchant, 1, 10, automationType: AutomationType.Sms)).Items.Select(a => a.Name));
        // A newly created automation is not active, so triggering it returns null.
        Assert.Null(await automations.TriggerAutomationAsync(id, Merchant, new TriggerAutomationRequest()));

        // The empty name does not overwrite "Welcome"; only the status change takes effect.
        await automations.UpdateAutomationAsync(id, Merchant, new UpdateMarketingAutomationRequest { Status = AutomationStatus.Active, Name = "" });
        var run = (await automations.TriggerAutomationAsync(id, Merchant, new TriggerAutomationRequest()))!;
        // One trigger gives one execution and one success, which the stored automation and its log
        // both reflect.
        Assert.Equal(("Welcome", 1, 1), (run.Name, run.ExecutionCount, run.SuccessCount));
        Assert.Equal(1, (await automations.GetAutomationAsync(id, Merchant))!.ExecutionCount);
        Assert.Equal(1, (await automations.GetAutomationLogsAsync(id, Merchant))!.TotalExecutions);

        Assert.True(await automations.DeleteAutomationAsync(id, Merchant));
        // Once the automation is deleted its logs are gone too.
        Assert.Null(await automations.GetAutomationLogsAsync(id, Merchant));
    }

    [Fact]
    public async Task A_social_post_needing_approval_is_submitted_approved_and_published_and_accounts_are_linked()
    {
        var social = PlatformTestHost.Start().GetRequiredService<SocialMediaService>();
        var post = await social.CreatePostAsync(Merchant, User, new CreateSocialMediaPostRequest
        {
            Content = "Sale!", Platforms = [SocialMediaPlatform.Instagram], RequiresApproval = true
        });
        var id = new DbObjectId(post.Id);

        // A post that requires approval cannot be published before it is approved.
        await Assert.ThrowsAsync<InvalidOperationException>(() => social.PublishPostAsync(id, Merchant, new PublishPostRequest()));
        Assert.Equal(PostStatus.PendingApproval, (await social.SubmitForApprovalAsync(id, Merchant, User, new SubmitForApprovalRequest()))!.Status);
        Assert.Equal(ApprovalStatus.Approved, (await social.ApprovePostAsync(id, Merchant, User, new ApprovePostRequest()))!.ApprovalStatus);
        Assert.Equal(PostStatus.Published, (await social.PublishPostAsync(id, Merchant, new PublishPostRequest()))!.Status);
        // The published post is found by both the status and the platform filter.
        Assert.Equal(["Sale!"], (await social.ListPostsAsync(Merchant, new ListSocialMediaPostsRequest { Status = PostStatus.Published, Platform = SocialMediaPlatform.Instagram })).Items.Select(p => p.Content));

        var account = await social.ConnectAccountAsync(Merchant, new ConnectSocialAccountRequest { Platform = SocialMediaPlatform.X, AccountHandle = "@shop", AccessToken = "t" });
        Assert.Equal(["@shop"], (await social.GetAccountsAsync(Merchant)).Where(a => a.IsConnected).Select(a => a.AccountHandle));
        Assert.True(await social.DisconnectAccountAsync(new DbObjectId(account.Id), Merchant));
        // Disconnecting keeps the account listed but marks it as not connected.
        Assert.False((await social.GetAccountsAsync(Merchant)).Single().IsConnected);
        // Under another merchant the disconnect reports false.
        Assert.False(await social.DisconnectAccountAsync(new DbObjectId(account.Id), DbObjectId.NewId()));
    }

    [Fact]
    public async Task A_rejected_post_fails_and_can_no_longer_be_published()
    {
        var social = PlatformTestHost.Start().GetRequiredService<SocialMediaService>();
        var id = new DbObjectId((await social.CreatePostAsync(Merchant, User, new CreateSocialMediaPostRequest { Content = "x", RequiresApproval = true })).Id);
        await social.SubmitForApprovalAsync(id, Merchant, User, new SubmitForApprovalRequest());

        var rejected = (await social.RejectPostAsync(id, Merchant, User, new RejectPostRequest { Reason = "tone" }))!;

        // Rejection moves the post to Failed and records the reason.
        Assert.Equal((PostStatus.Failed, ApprovalStatus.Rejected, "tone"), (rejected.Status, rejected.ApprovalStatus, rejected.RejectionReason));
        // A rejected post can be neither published nor approved afterwards.
        await Assert.ThrowsAsync<InvalidOperationException>(() => social.PublishPostAsync(id, Merchant, new PublishPostRequest()));
        await Assert.ThrowsAsync<InvalidOperationException>(() => social.ApprovePostAsync(id, Merchant, User, new ApprovePostRequest()));
    }

    [Fact]
    public async Task Budgets_reports_referrals_dashboards_and_simple_ab_tests_answer_as_their_code_builds_them()
    {
        var services = PlatformTestHost.Start();

        // No data is stored before these calls, so each expected value is what the service
        // produces on its own for this request.
        var forecast = await services.GetRequiredService<BudgetService>().GetBudgetForecastAsync(Merchant, new BudgetForecastRequest { ForecastDays = 30 });
        Assert.Equal((56000m, 22, true, 30), (forecast.ProjectedSpend, forecast.DaysUntilDepletion, forecast.WillExceedBudget, forecast.ForecastData.Count));
        Assert.Equal(1000m, (await services.GetRequiredService<BudgetService>().CreateBudgetAsync(Merchant, new CreateBudgetRequest { TotalBudget = 1000 })).RemainingAmount);
        var export = (await services.GetRequiredService<ReportingService>().ExportReportAsync(Merchant, new ExportReportRequest { ReportType = "campaign", Format = "csv" }))!;
        Assert.StartsWith("campaign_report_", export.FileName);
        Assert.Equal("friend@x.test", (await services.GetRequiredService<ReferralProgramService>().CreateReferralAsync(new CreateReferralRequest { ReferredEmail = "friend@x.test" }, Merchant, User))!.ReferredEmail);
        Assert.Equal("last-touch", (await services.GetRequiredService<ExecutiveDashboardService>().GetRevenueAttributionAsync(Merchant, new RevenueAttributionRequest())).AttributionModel);
        Assert.Equal(4.0m, (await services.GetRequiredService<ExecutiveDashboardService>().GetDashboardAsync(Merchant, null, null)).ROI);
        Assert.Equal("roi", (await services.GetRequiredService<AnalyticsService>().GenerateReportAsync(new GenerateReportRequest { ReportType = "roi" }, Merchant, User)).ReportType);
        Assert.Equal(TestStatus.Draft, (await services.GetRequiredService<ABTestingService>().CreateTestAsync(new CreateTestRequest { Name = "t" }, Merchant, User)).Status);
    }
}

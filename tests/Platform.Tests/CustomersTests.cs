/*
 * Exercises the customer services resolved from a fresh PlatformTestHost: the customer lifecycle
 * with password hashing and a read cache, erasure run in the background, wishlists, and the
 * segment, support, loyalty and review services. Erasure tests first call Tenant to put the
 * caller's tenant_id claim on the HttpContext. They then call CustomerAsync to create a t1
 * customer and load it into the cache, so later reads can show whether erasure evicted it. Erasure
 * is started, polled until it leaves the Queued and Processing states, and then checked against
 * the stored customer and the origin-auth notification.
 */
using System.Net.Http.Json;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using TorroZo;
using TorroZo.Biz.Customers;
using TorroZo.Biz.Orders;
using TorroZo.Biz.Products;
using TorroZo.Common.Exceptions;
using TorroZo.Common.Platform.Biz.Customers;
using TorroZo.Data.Platform;
using TorroZo.DTOs.Customers;
using TorroZo.Services.Platform.Biz;
using TorroZo.Services.Platform.Biz.Customers;
using TorroZo.Services.Platform.Biz.Products;

namespace Platform.Tests;

public class CustomersTests
{
    /// <summary>
    /// A new GUID in N format, 32 hex digits, gives each call its own address, so unique-email
    /// checks do not clash between tests.
    /// </summary>
    private static string Email() => $"{Guid.NewGuid():N}@mail.example";

    [Fact]
    public async Task Customers_are_created_with_a_hashed_password_read_from_the_cache_listed_updated_and_deleted()
    {
        var services = PlatformTestHost.Start();
        var customers = services.GetRequiredService<CustomerService>();
        var email = Email();

        // The plain password is passed in PasswordHash, and the test expects CreateAsync to store
        // a hash that IPasswordHasher verifies against it.
        var ann = (await customers.CreateAsync(new Customer { Email = email, FirstName = "Ann", PasswordHash = "pa55word" }))!;
        Assert.True(services.GetRequiredService<IPasswordHasher>().VerifyPassword("pa55word", ann.PasswordHash));
        // A second customer with the same email is refused with null.
        Assert.Null(await customers.CreateAsync(new Customer { Email = email, PasswordHash = "other" }));
        Assert.Equal(ann.Id, (await customers.GetByEmailAsync(email))!.Id);
        Assert.Equal("Ann", (await customers.GetByIdAsync(ann.Id))!.FirstName);
        // This write goes straight through the repository and bypasses CustomerService. The next
        // read still returns Ann, which shows that GetByIdAsync answers from its cache.
        await services.GetRequiredService<ICustomerRepository>().UpdateAsync(new Customer { Id = ann.Id, Email = email, FirstName = "Changed behind the cache" });
        Assert.Equal("Ann", (await customers.GetByIdAsync(ann.Id))!.FirstName);
        // Page 1 of up to 500 customers, searched by the email.
        Assert.Contains(ann.Id, (await customers.ListAsync(1, 500, email)).Select(c => c.Id));

        // Only LastName and Address are set in the DTO. FirstName is expected to stay Ann and the
        // following read to show Lee, so the update refreshes what the cache holds.
        var updated = await customers.UpdateAsync(ann.Id, new CustomerUpdateDto { LastName = "Lee", Address = new Address { City = "Leeds" } });
        Assert.Equal(("Ann", "Lee", "Leeds"), (updated!.FirstName, updated.LastName, updated.Address!.City));
        Assert.Equal("Lee", (await customers.GetByIdAsync(ann.Id))!.LastName);
        var bob = (await customers.CreateAsync(new Customer { Email = Email() }))!;
        // Moving bob onto an email that ann already uses throws ConflictException, whereas a
        // duplicate create returns null.
        await Assert.ThrowsAsync<ConflictException>(() => customers.UpdateAsync(bob.Id, new CustomerUpdateDto { Email = email }));

        Assert.True(await customers.DeleteAsync(ann.Id));
        // Deletion is expected to reach the cache too, so the read finds nothing.
        Assert.Null(await customers.GetByIdAsync(ann.Id));
    }

    /// <summary>The platform acting for a caller of the given tenant (set here, not in an async method, so that it flows on).</summary>
    private static IServiceProvider Tenant(string? callerTenant)
    {
        var services = PlatformTestHost.Start();
        // A null tenant leaves the identity without claims, but the authentication type still
        // marks it as authenticated.
        services.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext
        {
            User = new ClaimsPrincipal(new ClaimsIdentity(callerTenant == null ? [] : [new Claim("tenant_id", callerTenant)], "test"))
        };
        return services;
    }

    /// <summary>A customer of tenant t1, read once through the cache.</summary>
    private static async Task<Customer> CustomerAsync(IServiceProvider services)
    {
        var customers = services.GetRequiredService<CustomerService>();
        // Phone, a newsletter opt-in and Region t1 give erasure values to clear and tie the
        // customer to tenant t1.
        var customer = (await customers.CreateAsync(new Customer
            { Email = Email(), FirstName = "Ann", Phone = "0113", Region = "t1", Preferences = new CustomerPreferences { NewsletterOptIn = true } }))!;
        // This read loads the customer into the cache. The anonymised read after erasure passes
        // only if erasure evicts that entry.
        await customers.GetByIdAsync(customer.Id);
        return customer;
    }

    [Fact]
    public async Task An_erasure_request_is_accepted_reported_and_run_anonymising_the_customer_evicting_the_cache_and_notifying_origin_auth()
    {
        var services = Tenant("t1");
        var customer = await CustomerAsync(services);
        var erasure = services.GetRequiredService<ICustomerErasureService>();
        var requestId = Guid.NewGuid().ToString();

        // hardDelete is false, so the customer is anonymised rather than removed. The request is
        // accepted as queued and runs in the background.
        var accepted = await erasure.InitiateErasureAsync(customer.Id, requestId, "dpo", false, ErasureLegalBasis.ConsentWithdrawn);
        Assert.Equal((requestId, "queued"), (accepted.RequestId, accepted.Status));
        CustomerErasureStatusDto status;
        // Polls up to 100 times at 50 ms, about five seconds, while the status is Queued or
        // Processing. The assignment inside the condition leaves the last status for the
        // assertions.
        for (var tries = 0; (status = await erasure.GetErasureStatusAsync(customer.Id, requestId)).Status is "Queued" or "Processing" && tries < 100; tries++)
            await Task.Delay(50);
        Assert.Equal(("Completed", 100, false), (status.Status, status.ProgressPercent, status.OriginAuthNotificationFailed));
        // Only successful steps are kept, and they are expected in this order.
        Assert.Equal(["anonymize_pii", "withdraw_consents", "revoke_sessions_and_mfa", "notify_origin_auth"], status.Steps.Where(s => s.Success).Select(s => s.Step));
        // Repeating the request id does not start a new erasure; the call reports the finished one
        // as Completed.
        Assert.Equal("Completed", (await erasure.InitiateErasureAsync(customer.Id, requestId, "dpo", false, ErasureLegalBasis.ConsentWithdrawn)).Status);
        // The OriginAuth client from the test host is expected to answer with content that holds
        // the customer's original email, which confirms the erase notice carried it.
        var notice = await services.GetRequiredService<IHttpClientFactory>().CreateClient("OriginAuth")
            .PostAsJsonAsync("/v1.0/security/gdpr", new { action = "erase", email = "x", requestId });
        Assert.Contains(customer.Email, await notice.Content.ReadAsStringAsync());

        var erased = (await services.GetRequiredService<CustomerService>().GetByIdAsync(customer.Id))!;
        // Names, email, phone and opt-in are overwritten: the email is rebuilt from the customer
        // id and the phone is cleared.
        Assert.Equal(("Deleted User", $"deleted-{customer.Id}@anonymous.nexus", null, false), (erased.FirstName, erased.Email, erased.Phone, erased.Preferences!.NewsletterOptIn));
        Assert.Equal(requestId, erased.LastErasureRequestId);
        // Status is looked up per customer and request id, so the same request id under another
        // customer yields null.
        Assert.Null(await erasure.GetErasureStatusAsync(DbObjectId.NewId(), requestId));
    }

    /// <summary>
    /// A caller with no tenant, or with t2, gets 404 for a t1 customer rather than 403. A t1 caller
    /// asking for hard deletion of a customer who has an order gets 409.
    /// </summary>
    [Theory]
    [InlineData(null, false, 404)]
    [InlineData("t2", false, 404)]
    [InlineData("t1", true, 409)]
    public async Task Erasure_is_refused_without_the_customers_tenant_and_hard_deletion_with_orders(string? callerTenant, bool hardDelete, int statusCode)
    {
        var services = Tenant(callerTenant);
        var customer = await CustomerAsync(services);
        // This order is what makes hard deletion conflict; it is created in every case.
        await services.GetRequiredService<IOrderRepository>().CreateAsync(new Order { CustomerId = customer.Id, OrderNumber = "O-1" });

        var error = await Assert.ThrowsAsync<TorroZoException>(() => services.GetRequiredService<ICustomerErasureService>()
            .InitiateErasureAsync(customer.Id, Guid.NewGuid().ToString(), "dpo", hardDelete, ErasureLegalBasis.NoLongerNecessary));
        Assert.Equal(statusCode, error.StatusCode);
        // Reads from the repository rather than the cached service, to show that the refused
        // request changed nothing.
        Assert.Equal("Ann", (await services.GetRequiredService<ICustomerRepository>().GetByIdAsync(customer.Id))!.FirstName);
    }

    [Fact]
    public async Task A_wishlist_takes_each_stored_product_once_and_is_listed_removed_from_and_cleared_per_customer()
    {
        var services = PlatformTestHost.Start();
        var wishlist = services.GetRequiredService<WishlistService>();
        var products = services.GetRequiredService<ProductService>();
        var (merchant, ann, bob) = (DbObjectId.NewId(), DbObjectId.NewId(), DbObjectId.NewId());
        var mug = (await products.CreateAsync(new Product { Name = "Mug" }))!;
        var cup = (await products.CreateAsync(new Product { Name = "Cup" }))!;

        // The item takes its ProductName from the stored product.
        var first = await wishlist.AddItemAsync(new AddToWishlistRequest { ProductId = mug.Id }, merchant, ann);
        Assert.Equal(("Mug", ann), (first.ProductName, first.CustomerId));
        // Adding the same product again returns the existing item rather than a second one.
        Assert.Equal(first.Id, (await wishlist.AddItemAsync(new AddToWishlistRequest { ProductId = mug.Id }, merchant, ann)).Id);
        await wishlist.AddItemAsync(new AddToWishlistRequest { ProductId = cup.Id }, merchant, ann);
        // A product id that is not stored throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => wishlist.AddItemAsync(new AddToWishlistRequest { ProductId = DbObjectId.NewId() }, merchant, ann));
        var bobs = await wishlist.AddItemAsync(new AddToWishlistRequest { ProductId = mug.Id }, merchant, bob);

        // Ann has two items, so page 2 of size 1 is expected to hold Cup, the second one added,
        // and the total counts both.
        var (page, total) = await wishlist.ListItemsAsync(new ListWishlistRequest { Page = 2, PageSize = 1 }, merchant, ann);
        Assert.Equal(("Cup", 2), (Assert.Single(page).ProductName, total));
        // Removing another customer's item throws UnauthorizedAccessException, even under the same
        // merchant.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => wishlist.RemoveItemAsync(bobs.Id, merchant, ann));
        Assert.True(await wishlist.RemoveItemAsync(first.Id, merchant, ann));
        Assert.True(await wishlist.ClearWishlistAsync(merchant, ann));
        // Clearing ann's list leaves bob's mug, so the counts are 0 and 1.
        Assert.Equal((0, 1), ((await wishlist.ListItemsAsync(new(), merchant, ann)).TotalCount, (await wishlist.ListItemsAsync(new(), merchant, bob)).TotalCount));
    }

    [Fact]
    public async Task Segments_tickets_loyalty_points_and_reviews_are_made_from_the_request_and_changed_as_asked()
    {
        var services = PlatformTestHost.Start();
        var (merchant, user) = (DbObjectId.NewId(), DbObjectId.NewId());

        var segments = services.GetRequiredService<CustomerSegmentationService>();
        var segment = await segments.CreateSegmentAsync(new CreateSegmentRequest { Name = "VIP", Type = SegmentType.Behavioral }, merchant, user);
        // A new segment starts as Draft with no customers.
        Assert.Equal(("VIP", SegmentStatus.Draft, 0), (segment.Name, segment.Status, segment.CustomerCount));
        Assert.Equal(SegmentStatus.Archived, (await segments.UpdateSegmentAsync(segment.Id, new UpdateSegmentRequest { Status = SegmentStatus.Archived }, merchant, user)).Status);

        var support = services.GetRequiredService<CustomerSupportService>();
        var ticket = await support.CreateTicketAsync(new CreateTicketRequest { Subject = "Late", Priority = TicketPriority.High }, merchant, user);
        // The ticket opens as Open and records the acting user as its customer.
        Assert.Equal((TicketStatus.Open, user), (ticket.Status, ticket.CustomerId));
        var reply = await support.AddReplyAsync(ticket.Id, new AddTicketReplyRequest { Message = "On its way" }, merchant, user);
        // The reply is expected to be marked as not coming from the customer.
        Assert.Equal((ticket.Id, false), (reply.TicketId, reply.IsCustomer));
        var agent = DbObjectId.NewId();
        Assert.Equal(agent, (await support.AssignTicketAsync(ticket.Id, new AssignTicketRequest { AgentId = agent }, merchant, user)).AssignedAgentId);

        var loyalty = services.GetRequiredService<LoyaltyRewardsService>();
        var program = await loyalty.CreateProgramAsync(new CreateLoyaltyProgramRequest { Name = "Club", PointsPerDollar = 3 }, merchant, user);
        var award = await loyalty.AwardPointsAsync(program.Id, new AwardPointsRequest { Points = 40 }, merchant, user);
        Assert.Equal((TransactionType.Credit, 40), (award.Type, award.Points));
        // Redeeming is recorded as a debit whose reason is built from the reward type.
        var redeemed = await loyalty.RedeemPointsAsync(program.Id, new RedeemPointsRequest { Points = 25, RewardType = "Voucher" }, merchant, user);
        Assert.Equal((TransactionType.Debit, 25, "Redeemed for Voucher"), (redeemed.Type, redeemed.Points, redeemed.Reason));

        var reviews = services.GetRequiredService<ReviewRatingService>();
        var review = await reviews.CreateReviewAsync(new CreateReviewRequest { EntityId = DbObjectId.NewId(), Rating = 4, Title = "Good" }, merchant, user);
        // A new review waits as Pending until it is moderated.
        Assert.Equal((ReviewStatus.Pending, 4, user), (review.Status, review.Rating, review.CustomerId));
        Assert.Equal(ReviewStatus.Rejected, (await reviews.ModerateReviewAsync(review.Id, new ModerateReviewRequest { Status = ReviewStatus.Rejected }, merchant, user)).Status);
    }
}

/*
 * Handles reviews by building ReviewResponse objects in memory. GetReviewAsync returns a fixed
 * approved review under the requested id, and both UpdateReviewAsync and ModerateReviewAsync start
 * from it: the customer edit path changes content, and the moderation path changes only Status.
 * Nothing is stored, so every call begins from the same fixed data.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Platform.Biz.Customers;
using TorroZo.Data.Platform;

namespace TorroZo.Services.Platform.Biz.Customers;

public class ReviewRatingService
{
    public ReviewRatingService(ILogger<ReviewRatingService> logger)
    {
    }

    public async Task<ReviewResponse> CreateReviewAsync(CreateReviewRequest request, DbObjectId merchantId, DbObjectId customerId)
    {
        // New reviews always enter as Pending with a HelpfulCount of 0, and the rating and content
        // are copied from the request as given.
        return await Task.FromResult(new ReviewResponse
        {
            Id = DbObjectId.NewId(),
            EntityId = request.EntityId,
            Type = request.Type,
            CustomerId = customerId,
            CustomerName = "John Doe",
            Rating = request.Rating,
            Title = request.Title,
            Comment = request.Comment,
            Images = request.Images,
            Status = ReviewStatus.Pending,
            HelpfulCount = 0,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    public async Task<ReviewResponse?> GetReviewAsync(DbObjectId reviewId, DbObjectId merchantId)
    {
        // EntityId and CustomerId are generated again on every call, so two reads of the same
        // review id differ in these fields.
        return await Task.FromResult(new ReviewResponse
        {
            Id = reviewId,
            EntityId = DbObjectId.NewId(),
            Type = ReviewType.Product,
            CustomerId = DbObjectId.NewId(),
            CustomerName = "Jane Smith",
            Rating = 5,
            Title = "Excellent Product!",
            Comment = "Love it! Highly recommended.",
            Status = ReviewStatus.Approved,
            HelpfulCount = 42,
            CreatedOnUtc = DateTime.UtcNow.AddDays(-7)
        });
    }

    public async Task<(List<ReviewResponse> reviews, int total)> ListReviewsAsync(ListReviewsRequest request, DbObjectId merchantId)
    {
        var reviews = new List<ReviewResponse>
        {
            new() { Id = DbObjectId.NewId(), EntityId = DbObjectId.NewId(), Type = ReviewType.Product, CustomerName = "Alice", Rating = 5, Title = "Great!", Comment = "Loved it", Status = ReviewStatus.Approved, CreatedOnUtc = DateTime.UtcNow.AddDays(-3) },
            new() { Id = DbObjectId.NewId(), EntityId = DbObjectId.NewId(), Type = ReviewType.Product, CustomerName = "Bob", Rating = 4, Title = "Good", Comment = "Nice product", Status = ReviewStatus.Approved, CreatedOnUtc = DateTime.UtcNow.AddDays(-5) }
        };
        // The total equals the two entries built above, and the request does not filter or page
        // them.
        return await Task.FromResult((reviews, reviews.Count));
    }

    public async Task<ReviewResponse> UpdateReviewAsync(DbObjectId reviewId, UpdateReviewRequest request, DbObjectId merchantId, DbObjectId customerId)
    {
        var response = await GetReviewAsync(reviewId, merchantId);

        // Each content field changes only when supplied, and Status is left alone, so a customer
        // edit keeps the review's moderation state.
        if (request.Rating.HasValue) response.Rating = request.Rating.Value;
        if (request.Title != null) response.Title = request.Title;
        if (request.Comment != null) response.Comment = request.Comment;
        response.UpdatedOnUtc = DateTime.UtcNow;

        return response;
    }

    public async Task<ReviewResponse> ModerateReviewAsync(DbObjectId reviewId, ModerateReviewRequest request, DbObjectId merchantId, DbObjectId userId)
    {
        var response = await GetReviewAsync(reviewId, merchantId);

        // The requested Status always replaces the current one, and the time of the change is
        // stamped.
        response.Status = request.Status;
        response.UpdatedOnUtc = DateTime.UtcNow;

        return response;
    }
}

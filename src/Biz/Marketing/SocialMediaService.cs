/*
 * Stores a merchant's social media posts and connected accounts through one repository. Post
 * lookups and deletes take the merchant id alongside the record id. Posts follow a status
 * workflow. They start as Draft and may be submitted to PendingApproval. Approval sends them back
 * to Draft or on to Scheduled, and rejection moves them to Failed. Publishing accepts only Draft
 * or Scheduled posts and marks them Published with a timestamp. Each workflow method loads the
 * post, checks its status and approval state, changes fields, saves, and maps the saved entity to
 * a response.
 */
using TorroZo.Common.Platform.Biz.Marketing;
using TorroZo.Data.Platform.Biz.Marketing;
using Microsoft.Extensions.Logging;

namespace TorroZo.Services.Platform.Biz.Marketing;

public class SocialMediaService : IOEliteService
{
    /// <summary>
    /// This repository is the only dependency, and all reads and writes go through it.
    /// </summary>
    private readonly SocialMediaRepository _repository;

    public SocialMediaService(SocialMediaRepository repository)
    {
        _repository = repository;
    }

    #region Post Management

    public async Task<SocialMediaPostResponse> CreatePostAsync(DbObjectId merchantId, DbObjectId userId, CreateSocialMediaPostRequest request)
    {
        // ApprovalStatus starts as NotRequired even when RequiresApproval is true. Such a post
        // cannot be published until it is submitted and approved. A null MediaUrls becomes an
        // empty list.
        var post = new SocialMediaPost
        {
            OwnerMerchantId = merchantId,
            CreatedByUserId = userId,
            Content = request.Content,
            MediaUrls = request.MediaUrls ?? [],
            Platforms = request.Platforms,
            ScheduledPublishUtc = request.ScheduledPublishUtc,
            CampaignId = request.CampaignId,
            RequiresApproval = request.RequiresApproval,
            IsRecurring = request.IsRecurring,
            RecurrencePattern = request.RecurrencePattern,
            RecurrenceEndUtc = request.RecurrenceEndUtc,
            Status = PostStatus.Draft,
            ApprovalStatus = ApprovalStatus.NotRequired
        };

        var created = await _repository.CreatePostAsync(post);
        return MapPostToResponse(created);
    }

    /// <summary>
    /// Page and PageSize go to the repository unchanged and are echoed back, while TotalCount comes
    /// from the repository.
    /// </summary>
    public async Task<PagedSocialMediaPostsResult> ListPostsAsync(DbObjectId merchantId, ListSocialMediaPostsRequest request)
    {
        var (posts, totalCount) = await _repository.ListPostsAsync(
            merchantId,
            request.Status,
            request.Platform,
            request.CampaignId,
            request.Page,
            request.PageSize);

        return new PagedSocialMediaPostsResult
        {
            Items = posts.Select(MapPostToResponse).ToList(),
            TotalCount = totalCount,
            Page = request.Page,
            PageSize = request.PageSize
        };
    }

    public async Task<SocialMediaPostResponse?> GetPostByIdAsync(DbObjectId id, DbObjectId merchantId)
    {
        var post = await _repository.GetPostByIdAsync(id, merchantId);
        // The result is null when the repository finds no post for this id and merchant.
        return post != null ? MapPostToResponse(post) : null;
    }

    public async Task<SocialMediaPostResponse?> UpdatePostAsync(DbObjectId id, DbObjectId merchantId, UpdateSocialMediaPostRequest request)
    {
        var post = await _repository.GetPostByIdAsync(id, merchantId);
        if (post == null)
        {
            // Not found is reported as null, while invalid states in the other methods throw.
            return null;
        }

        // Update only provided fields
        if (request.Content != null)
        {
            // A null field in the request means "leave unchanged", so Content, MediaUrls and
            // Platforms cannot be cleared to null here. An empty list or string is still applied.
            post.Content = request.Content;
        }
        
        if (request.MediaUrls != null)
        {
            post.MediaUrls = request.MediaUrls;
        }
        
        if (request.Platforms != null)
        {
            post.Platforms = request.Platforms;
        }
        
        if (request.ScheduledPublishUtc.HasValue)
        {
            // A schedule can be set or moved here but not removed.
            post.ScheduledPublishUtc = request.ScheduledPublishUtc;
        }
        
        if (request.Status.HasValue)
        {
            // Status is applied as given, without the transition checks that the publish, approve
            // and reject methods make.
            post.Status = request.Status.Value;
        }

        var updated = await _repository.UpdatePostAsync(post);
        return MapPostToResponse(updated);
    }

    public async Task<bool> DeletePostAsync(DbObjectId id, DbObjectId merchantId)
    {
        return await _repository.DeletePostAsync(id, merchantId);
    }

    public async Task<SocialMediaPostResponse?> PublishPostAsync(DbObjectId id, DbObjectId merchantId, PublishPostRequest request)
    {
        var post = await _repository.GetPostByIdAsync(id, merchantId);
        if (post == null)
        {
            return null;
        }

        // Check approval
        if (post.RequiresApproval && post.ApprovalStatus != ApprovalStatus.Approved)
        {
            // The approval check runs before the status check, so an unapproved Draft fails here
            // rather than on status.
            throw new InvalidOperationException("Post must be approved before publishing");
        }

        if (post.Status != PostStatus.Scheduled && post.Status != PostStatus.Draft)
        {
            // Statuses such as Published, PendingApproval and Failed are refused.
            throw new InvalidOperationException($"Cannot publish post in {post.Status} status");
        }

        // Mark as published
        post.Status = PostStatus.Published;
        post.PublishedOnUtc = DateTime.UtcNow;

        var updated = await _repository.UpdatePostAsync(post);
        return MapPostToResponse(updated);
    }

    public async Task<SocialMediaPostResponse?> SubmitForApprovalAsync(DbObjectId id, DbObjectId merchantId, DbObjectId userId, SubmitForApprovalRequest request)
    {
        var post = await _repository.GetPostByIdAsync(id, merchantId);
        if (post == null)
        {
            return null;
        }

        // Validate post is in correct state
        if (post.Status != PostStatus.Draft)
        {
            // An approved Draft passes this check and the one below, and submitting it again sets
            // ApprovalStatus back to Pending.
            throw new InvalidOperationException($"Can only submit draft posts for approval. Current status: {post.Status}");
        }

        if (!post.RequiresApproval)
        {
            throw new InvalidOperationException("Post does not require approval");
        }

        // Update status to pending approval
        post.Status = PostStatus.PendingApproval;
        post.ApprovalStatus = ApprovalStatus.Pending;
        // The approval methods set UpdatedOnUtc explicitly, but UpdatePostAsync and
        // PublishPostAsync do not.
        post.UpdatedOnUtc = DateTime.UtcNow;

        var updated = await _repository.UpdatePostAsync(post);
        return MapPostToResponse(updated);
    }

    public async Task<SocialMediaPostResponse?> ApprovePostAsync(DbObjectId id, DbObjectId merchantId, DbObjectId userId, ApprovePostRequest request)
    {
        var post = await _repository.GetPostByIdAsync(id, merchantId);
        if (post == null)
        {
            return null;
        }

        // Validate post is pending approval
        if (post.Status != PostStatus.PendingApproval)
        {
            // Submission sets Status and ApprovalStatus together. The second check catches records
            // where the two disagree.
            throw new InvalidOperationException($"Can only approve posts in pending approval status. Current status: {post.Status}");
        }

        if (post.ApprovalStatus != ApprovalStatus.Pending)
        {
            throw new InvalidOperationException($"Post approval status must be pending. Current: {post.ApprovalStatus}");
        }

        // Approve the post
        post.ApprovalStatus = ApprovalStatus.Approved;
        post.ApprovedByUserId = userId;
        post.ApprovedOnUtc = DateTime.UtcNow;
        
        // If scheduled, set to Scheduled status, otherwise Draft (ready to publish)
        if (post.ScheduledPublishUtc.HasValue)
        {
            // A post with a ScheduledPublishUtc becomes Scheduled and one without it becomes
            // Draft. Both can then be published.
            post.Status = PostStatus.Scheduled;
        }
        else
        {
            post.Status = PostStatus.Draft;
        }
        
        post.UpdatedOnUtc = DateTime.UtcNow;

        var updated = await _repository.UpdatePostAsync(post);
        return MapPostToResponse(updated);
    }

    public async Task<SocialMediaPostResponse?> RejectPostAsync(DbObjectId id, DbObjectId merchantId, DbObjectId userId, RejectPostRequest request)
    {
        var post = await _repository.GetPostByIdAsync(id, merchantId);
        if (post == null)
        {
            return null;
        }

        // Validate post is pending approval
        if (post.Status != PostStatus.PendingApproval)
        {
            throw new InvalidOperationException($"Can only reject posts in pending approval status. Current status: {post.Status}");
        }

        if (post.ApprovalStatus != ApprovalStatus.Pending)
        {
            throw new InvalidOperationException($"Post approval status must be pending. Current: {post.ApprovalStatus}");
        }

        // Reject the post
        post.Status = PostStatus.Failed; // Rejected posts go to Failed status
        // Because Failed is neither Draft nor Scheduled, neither publishing nor submission accepts
        // the post afterwards. Only a Status change through UpdatePostAsync moves it on.
        post.ApprovalStatus = ApprovalStatus.Rejected;
        post.RejectedByUserId = userId;
        post.RejectedOnUtc = DateTime.UtcNow;
        post.RejectionReason = request.Reason;
        post.UpdatedOnUtc = DateTime.UtcNow;

        var updated = await _repository.UpdatePostAsync(post);
        return MapPostToResponse(updated);
    }

    #endregion

    #region Account Management

    public async Task<SocialMediaAccountResponse> ConnectAccountAsync(DbObjectId merchantId, ConnectSocialAccountRequest request)
    {
        // The account is marked connected at creation, and the access token is stored as received.
        // Expiry is fixed at 60 days from the call, not taken from the request.
        var account = new SocialMediaAccount
        {
            OwnerMerchantId = merchantId,
            Platform = request.Platform,
            AccountName = request.AccountName,
            AccountHandle = request.AccountHandle,
            AccessToken = request.AccessToken,
            IsConnected = true,
            TokenExpiresUtc = DateTime.UtcNow.AddDays(60) // Typical OAuth token expiry
        };

        var created = await _repository.CreateAccountAsync(account);
        return MapAccountToResponse(created);
    }

    public async Task<List<SocialMediaAccountResponse>> GetAccountsAsync(DbObjectId merchantId)
    {
        var accounts = await _repository.GetAccountsAsync(merchantId);
        // All accounts the repository returns are mapped, without filtering on IsConnected.
        return accounts.Select(MapAccountToResponse).ToList();
    }

    public async Task<bool> DisconnectAccountAsync(DbObjectId id, DbObjectId merchantId)
    {
        // The repository's boolean is passed through unchanged.
        return await _repository.DisconnectAccountAsync(id, merchantId);
    }

    #endregion

    #region Mappers

    /// <summary>
    /// Ids become strings, and a null ApprovedByUserId stays null. The rejection reason is mapped,
    /// but the rejecting user, rejection time, CampaignId and RecurrenceEndUtc are not.
    /// </summary>
    private SocialMediaPostResponse MapPostToResponse(SocialMediaPost post)
    {
        return new SocialMediaPostResponse
        {
            Id = post.Id.ToString(),
            Content = post.Content,
            MediaUrls = post.MediaUrls,
            Platforms = post.Platforms,
            Status = post.Status,
            ScheduledPublishUtc = post.ScheduledPublishUtc,
            PublishedOnUtc = post.PublishedOnUtc,
            PlatformPostIds = post.PlatformPostIds,
            Metrics = post.Metrics,
            RequiresApproval = post.RequiresApproval,
            ApprovalStatus = post.ApprovalStatus,
            ApprovedByUserId = post.ApprovedByUserId?.ToString(),
            ApprovedOnUtc = post.ApprovedOnUtc,
            RejectionReason = post.RejectionReason,
            IsRecurring = post.IsRecurring,
            RecurrencePattern = post.RecurrencePattern,
            CreatedOnUtc = post.CreatedOnUtc
        };
    }

    private SocialMediaAccountResponse MapAccountToResponse(SocialMediaAccount account)
    {
        // AccessToken is not copied into the response.
        return new SocialMediaAccountResponse
        {
            Id = account.Id.ToString(),
            Platform = account.Platform,
            AccountName = account.AccountName,
            AccountHandle = account.AccountHandle,
            ProfileImageUrl = account.ProfileImageUrl,
            IsConnected = account.IsConnected,
            TokenExpiresUtc = account.TokenExpiresUtc,
            CreatedOnUtc = account.CreatedOnUtc
        };
    }

    #endregion
}

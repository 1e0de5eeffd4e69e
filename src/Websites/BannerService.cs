using TorroZo.Common.Platform.Websites;
using TorroZo.Data.Platform.Websites;
using TorroZo.Services.Platform.Base;

namespace TorroZo.Services.Platform.Websites;

/// <summary>
    /// Service for managing website banners and promotional content.
    /// </summary>
    public class BannerService : IOEliteService
    {
        private readonly BannerRepository _bannerRepository;

        public BannerService(BannerRepository bannerRepository)
        {
            _bannerRepository = bannerRepository;
        }

        /// <summary>
        /// Gets active banners for public consumption.
        /// </summary>
        /// <param name="merchantId">Merchant to get banners from</param>
        /// <param name="placement">Banner placement filter</param>
        /// <param name="limit">Maximum number of banners to return</param>
        /// <returns>List of active banners</returns>
        public async Task<List<Banner>> GetActiveBannersAsync(DbObjectId merchantId,
            string placement = "home",
            int limit = 10)
        {
            // Only an upper bound is applied here; zero or negative limits reach the repository
            // unchanged, unlike the paging method below which resets them to 20.
            if (limit > 50) limit = 50; // Performance limit

            return await _bannerRepository.GetActiveBannersAsync(merchantId, placement, limit);
        }

        /// <summary>
        /// Gets all banners for a merchant (management interface).
        /// </summary>
        /// <param name="merchantId">Merchant ID</param>
        /// <param name="placement">Optional placement filter</param>
        /// <param name="isActive">Optional active status filter</param>
        /// <param name="page">Page number</param>
        /// <param name="limit">Items per page</param>
        /// <returns>Paginated list of banners</returns>
        public async Task<(List<Banner> banners, int totalCount)> GetBannersByMerchantAsync(
            DbObjectId merchantId,
            string placement = null,
            bool? isActive = null,
            int page = 1,
            int limit = 20)
        {
            // Out-of-range paging values are corrected rather than rejected, so page 0 becomes
            // page 1 and limit 0 becomes 20, while limit 500 is cut to 100.
            if (page < 1) page = 1;
            if (limit < 1) limit = 20;
            if (limit > 100) limit = 100;

            return await _bannerRepository.GetBannersByMerchantAsync(merchantId, placement, isActive, page, limit);
        }

        /// <summary>
        /// Gets a banner by ID.
        /// </summary>
        /// <param name="bannerId">Banner ID</param>
        /// <param name="merchantId">Merchant ID for access control</param>
        /// <returns>Banner if found and accessible</returns>
        public async Task<Banner> GetBannerByIdAsync(DbObjectId bannerId, DbObjectId merchantId)
        {
            return await _bannerRepository.GetBannerByIdAsync(bannerId, merchantId);
        }

        /// <summary>
        /// Creates a new banner.
        /// </summary>
        /// <param name="banner">Banner to create</param>
        /// <param name="createdBy">User creating the banner</param>
        /// <returns>Created banner</returns>
        public async Task<Banner> CreateBannerAsync(Banner banner, DbObjectId createdBy)
        {
            // Set audit fields
            banner.CreatedOnUtc = DateTime.UtcNow;
            // Created and updated timestamps come from separate clock reads, so they can differ by
            // a few ticks.
            banner.UpdatedOnUtc = DateTime.UtcNow;
            // Audit fields are set before validation, so the passed banner is modified even when
            // an exception follows.
            banner.CreatedBy = createdBy;
            banner.UpdatedBy = createdBy;

            // Validate dates
            if (banner.StartDate.HasValue && banner.EndDate.HasValue &&
                banner.StartDate > banner.EndDate)
            {
                throw new ArgumentException("Start date cannot be after end date");
            }

            // Validate required fields
            if (string.IsNullOrWhiteSpace(banner.ImageUrl))
            {
                throw new ArgumentException("Image URL is required");
            }

            // A banner with LinkType None may carry any LinkValue, including null or whitespace;
            // only linked types require a value.
            if (banner.LinkType != BannerLinkType.None &&
                string.IsNullOrWhiteSpace(banner.LinkValue))
            {
                throw new ArgumentException("Link value is required when link type is not 'None'");
            }

            // These checks duplicate the ones in UpdateBannerAsync; change both together to keep
            // create and update rules aligned.
            return await _bannerRepository.CreateBannerAsync(banner);
        }

        /// <summary>
        /// Updates an existing banner.
        /// </summary>
        /// <param name="banner">Banner to update</param>
        /// <param name="updatedBy">User updating the banner</param>
        /// <returns>Updated banner</returns>
        public async Task<Banner> UpdateBannerAsync(Banner banner, DbObjectId updatedBy)
        {
            // Get existing banner to preserve creation info
            var existingBanner = await _bannerRepository.GetBannerByIdAsync(banner.Id, banner.OwnerMerchantId);
            // The lookup is scoped by the banner's own OwnerMerchantId, so an id belonging to
            // another merchant is reported the same way as a missing one.
            if (existingBanner == null)
            {
                throw new UnauthorizedAccessException("Banner not found or access denied");
            }

            // Set update info
            banner.CreatedOnUtc = existingBanner.CreatedOnUtc;
            // Creation audit values are copied from the stored record so a caller cannot overwrite
            // them through the update payload.
            banner.CreatedBy = existingBanner.CreatedBy;
            banner.UpdatedOnUtc = DateTime.UtcNow;
            banner.UpdatedBy = updatedBy;

            // Validate dates
            if (banner.StartDate.HasValue && banner.EndDate.HasValue &&
                banner.StartDate > banner.EndDate)
            {
                throw new ArgumentException("Start date cannot be after end date");
            }

            // Validate required fields
            if (string.IsNullOrWhiteSpace(banner.ImageUrl))
            {
                throw new ArgumentException("Image URL is required");
            }

            // The same validation rules as creation apply; equal start and end dates are allowed
            // because only start after end is rejected.
            if (banner.LinkType != BannerLinkType.None &&
                string.IsNullOrWhiteSpace(banner.LinkValue))
            {
                throw new ArgumentException("Link value is required when link type is not 'None'");
            }

            return await _bannerRepository.UpdateBannerAsync(banner);
        }

        /// <summary>
        /// Deletes a banner.
        /// </summary>
        /// <param name="bannerId">Banner ID to delete</param>
        /// <param name="merchantId">Merchant ID for access control</param>
        /// <returns>True if deleted successfully</returns>
        public async Task<bool> DeleteBannerAsync(DbObjectId bannerId, DbObjectId merchantId)
        {
            return await _bannerRepository.DeleteBannerAsync(bannerId, merchantId);
        }

        /// <summary>
        /// Tracks banner impression for analytics.
        /// </summary>
        /// <param name="bannerId">Banner ID to track</param>
        /// <returns>True if tracked successfully</returns>
        public async Task<bool> TrackImpressionAsync(DbObjectId bannerId)
        {
            return await _bannerRepository.TrackImpressionAsync(bannerId);
        }

        /// <summary>
        /// Tracks banner click for analytics.
        /// </summary>
        /// <param name="bannerId">Banner ID to track</param>
        /// <returns>True if tracked successfully</returns>
        public async Task<bool> TrackClickAsync(DbObjectId bannerId)
        {
            return await _bannerRepository.TrackClickAsync(bannerId);
        }

        /// <summary>
        /// Gets banner analytics.
        /// </summary>
        /// <param name="bannerId">Banner ID</param>
        /// <param name="merchantId">Merchant ID for access control</param>
        /// <returns>Banner analytics data</returns>
        public async Task<BannerAnalytics> GetBannerAnalyticsAsync(DbObjectId bannerId, DbObjectId merchantId)
        {
            return await _bannerRepository.GetBannerAnalyticsAsync(bannerId, merchantId);
        }

        /// <summary>
        /// Updates banner sort order.
        /// </summary>
        /// <param name="bannerId">Banner ID</param>
        /// <param name="merchantId">Merchant ID for access control</param>
        /// <param name="sortOrder">New sort order</param>
        /// <returns>True if updated successfully</returns>
        public async Task<bool> UpdateSortOrderAsync(DbObjectId bannerId, DbObjectId merchantId, int sortOrder)
        {
            // Zero is a valid sort order; only negatives are refused.
            if (sortOrder < 0)
            {
                throw new ArgumentException("Sort order cannot be negative");
            }

            return await _bannerRepository.UpdateSortOrderAsync(bannerId, merchantId, sortOrder);
        }

        /// <summary>
        /// Toggles banner active status.
        /// </summary>
        /// <param name="bannerId">Banner ID</param>
        /// <param name="merchantId">Merchant ID for access control</param>
        /// <param name="isActive">New active status</param>
        /// <returns>True if updated successfully</returns>
        public async Task<bool> ToggleActiveStatusAsync(DbObjectId bannerId, DbObjectId merchantId, bool isActive)
        {
            return await _bannerRepository.ToggleActiveStatusAsync(bannerId, merchantId, isActive);
        }

        /// <summary>
        /// Bulk updates banner sort orders.
        /// </summary>
        /// <param name="merchantId">Merchant ID for access control</param>
        /// <param name="bannerSortOrders">Dictionary of banner ID to sort order</param>
        /// <returns>True if all updates successful</returns>
        public async Task<bool> BulkUpdateSortOrderAsync(DbObjectId merchantId, Dictionary<DbObjectId, int> bannerSortOrders)
        {
            // Updates run one at a time and are not rolled back, so a false result can leave some
            // banners already reordered.
            var allSuccess = true;

            foreach (var (bannerId, sortOrder) in bannerSortOrders)
            {
                // A negative sort order throws from UpdateSortOrderAsync and stops the loop,
                // leaving entries before it applied and entries after it untouched.
                if (!await UpdateSortOrderAsync(bannerId, merchantId, sortOrder))
                {
                    allSuccess = false;
                }
            }

            return allSuccess;
        }

        /// <summary>
        /// Gets banners that are scheduled to expire soon.
        /// </summary>
        /// <param name="merchantId">Merchant ID</param>
        /// <param name="daysAhead">Number of days to look ahead</param>
        /// <returns>List of expiring banners</returns>
        public async Task<List<Banner>> GetExpiringSoonAsync(DbObjectId merchantId, int daysAhead = 7)
        {
            // Only the first 100 active banners are examined, so a merchant with more may have
            // expiring banners that this method does not return.
            var (allBanners, _) = await GetBannersByMerchantAsync(merchantId, isActive: true, limit: 100);
            // The window runs from now to daysAhead days later; with daysAhead 7 at noon on day 1,
            // a banner ending at noon on day 8 is included but one already ended is not.
            var expiryThreshold = DateTime.UtcNow.AddDays(daysAhead);

            // The current time is read again inside the filter for each banner, so the lower bound
            // can move slightly past the moment the threshold was computed.
            return allBanners
                .Where(b => b.EndDate.HasValue &&
                           b.EndDate.Value <= expiryThreshold &&
                           b.EndDate.Value > DateTime.UtcNow)
                .OrderBy(b => b.EndDate)
                .ToList();
        }
    }

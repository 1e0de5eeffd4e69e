/*
 * Manages a merchant's customer groups, stored as tags carrying CustomerGroupData, and uses the
 * customer repository to count or detect customers that reference a group. Every operation is
 * scoped by a merchant id passed in by the caller. Search pages and sorts the groups, then fills
 * in each group's customer count. Create and update reject a name already used by another group of
 * the merchant, and delete refuses while any customer still references the group.
 */
using TorroZo.Common.Platform.Biz.Customers;
using TorroZo.Common.Platform.Directory;
using TorroZo.Data.Platform;
using TorroZo.Data.Platform.Accounts;

namespace TorroZo.Services.Platform.Accounts;



public class CustomerGroupService : IOEliteService
{
    private readonly CustomerGroupRepository _customerGroupRepository;
    private readonly CustomerRepository _customerRepository;

    public CustomerGroupService(
        CustomerGroupRepository repository,
        CustomerRepository customerRepository)
    {
        _customerGroupRepository = repository;
        _customerRepository = customerRepository;
    }

    public async Task<PagedResult<Tag<CustomerGroupData>>> SearchGroupsAsync(
        CustomerGroupSearchParams searchParams,
        DbObjectId merchantId)
    {
        // Converts the 1-based page to an offset: page 3 with page size 20 skips 40 groups, and
        // page 1 skips none.
        var skip = (searchParams.Page - 1) * searchParams.PageSize;
        // Only the exact lowercase values "name" and "description" select a column; any other
        // value, including null, sorts by Name.
        var sortBy = searchParams.SortBy switch
        {
            "name" => "Name",
            "description" => "Description",
            _ => "Name"
        };
        // Ascending unless the order is "desc" in any letter case; a null order gives ascending.
        var ascending = searchParams.SortOrder?.ToLower() != "desc";

        var totalCount = await _customerGroupRepository.CountAsync(merchantId, searchParams.Search, searchParams.IsActive);
        var groups = await _customerGroupRepository.SearchAsync(merchantId, searchParams.Search, searchParams.IsActive,
            sortBy, ascending, skip, searchParams.PageSize);

        // Add customer counts
        foreach (var group in groups)
        {
            // Fetches all of the merchant's customers again for each group on the page and counts
            // those whose group list holds this group's id.
            var customers = await _customerRepository.GetByMerchantAsync(merchantId);
            var count = customers.Count(c => c.CustomerGroups != null &&
                c.CustomerGroups.Any(g => g.Id == group.Id));
            var tagData = group.TagData;
            // A group without TagData has nowhere to store the count, so it is skipped.
            if (tagData != null)
            {
                tagData.CustomerCount = count;
            }
        }

        // TotalPages rounds up: 45 matching groups at page size 20 gives 2.25, reported as 3.
        return new PagedResult<Tag<CustomerGroupData>>
        {
            Items = groups,
            TotalCount = (int)totalCount,
            Page = searchParams.Page,
            PageSize = searchParams.PageSize,
            TotalPages = (int)Math.Ceiling(totalCount / (double)searchParams.PageSize)
        };
    }

    public async Task<Tag<CustomerGroupData>?> GetByIdAsync(DbObjectId groupId, DbObjectId merchantId)
    {
        return await _customerGroupRepository.GetByIdAsync(groupId, merchantId);
    }

    public async Task<Tag<CustomerGroupData>> CreateAsync(CreateCustomerGroupDto dto, DbObjectId merchantId)
    {
        // Check for duplicate name
        var existing = await _customerGroupRepository.GetByNameAsync(dto.Name, merchantId);
        if (existing != null)
        {
            throw new InvalidOperationException($"Customer group with name '{dto.Name}' already exists");
        }

        // The id is generated here before saving; the group's data records the merchant as owner
        // and has no customer count set.
        var group = new Tag<CustomerGroupData>
        {
            Id = DbObjectId.NewId(),
            OwnerMerchantId = merchantId,
            Name = dto.Name,
            Description = dto.Description,
            Color = dto.Color,
            TagData = new CustomerGroupData
            {
                OwnerEntityId = merchantId
            }
        };

        return await _customerGroupRepository.SaveAsync(group);
    }

    public async Task<Tag<CustomerGroupData>?> UpdateAsync(
        DbObjectId groupId,
        UpdateCustomerGroupDto dto,
        DbObjectId merchantId)
    {
        var group = await _customerGroupRepository.GetByIdAsync(groupId, merchantId);
        if (group == null)
        {
            return null;
        }

        // Check for duplicate name (excluding self)
        var existing = await _customerGroupRepository.GetByNameAsync(dto.Name, merchantId);
        // A match with the group's own id is allowed, so saving an unchanged name does not throw.
        if (existing != null && existing.Id != groupId)
        {
            throw new InvalidOperationException($"Customer group with name '{dto.Name}' already exists");
        }

        // Only name, description and color change; TagData is left as loaded.
        group.Name = dto.Name;
        group.Description = dto.Description;
        group.Color = dto.Color;

        return await _customerGroupRepository.SaveAsync(group);
    }

    public async Task<bool> DeleteAsync(DbObjectId groupId, DbObjectId merchantId)
    {
        // Check if any customers are assigned to this group
        var customers = await _customerRepository.GetByMerchantAsync(merchantId);
        var assignedCustomers = customers.Where(c =>
            c.CustomerGroups != null && c.CustomerGroups.Any(g => g.Id == groupId));

        if (assignedCustomers.Any())
        {
            throw new InvalidOperationException("Cannot delete customer group that has customers assigned to it");
        }

        // Reached only when no customer references the group; returns the repository's result for
        // the delete.
        return await _customerGroupRepository.DeleteAsync(groupId, merchantId);
    }
}

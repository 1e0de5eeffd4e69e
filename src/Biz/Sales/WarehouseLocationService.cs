/*
 * Answers warehouse and storage-location requests by building response objects in memory; nothing
 * is read from or written to a store. Create echoes the request with a fresh id and zeroed
 * counters, get returns a fixed sample record under the requested id, update applies the request
 * on top of that sample, and list returns two fixed records. Nothing is kept between calls, so a
 * warehouse or location created here is never what a later get or list returns. Each method logs
 * its action and then awaits an already completed task, so the async methods finish without
 * yielding.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Platform.Biz.Sales;

namespace TorroZo.Services.Platform.Biz.Sales;

public class WarehouseLocationService
{
    private readonly ILogger<WarehouseLocationService> _logger;

    public WarehouseLocationService(ILogger<WarehouseLocationService> logger)
    {
        _logger = logger;
    }

    // ==================== WAREHOUSE OPERATIONS ====================

    public async Task<WarehouseResponse?> CreateWarehouseAsync(
        CreateWarehouseRequest request,
        DbObjectId merchantId)
    {
        _logger.LogInformation("Creating warehouse {WarehouseName}", request.Name);

        // A new warehouse starts with zero locations, products and inventory value. Name, Code,
        // Address, Contact and the flags are copied from the request as given.
        var warehouse = new WarehouseResponse
        {
            Id = DbObjectId.NewId(),
            Name = request.Name,
            Code = request.Code,
            Description = request.Description,
            Address = request.Address,
            Contact = request.Contact,
            IsActive = request.IsActive,
            IsPrimary = request.IsPrimary,
            TotalLocations = 0,
            TotalProducts = 0,
            TotalInventoryValue = 0,
            CreatedOnUtc = DateTime.UtcNow
        };

        // The result is always non-null despite the nullable return type.
        await Task.CompletedTask;
        return warehouse;
    }

    public async Task<WarehouseResponse?> GetWarehouseByIdAsync(
        string id,
        DbObjectId merchantId)
    {
        _logger.LogInformation("Getting warehouse {WarehouseId}", id);

        // The record always carries an id built from the caller's string by new DbObjectId, while
        // every other field is the same fixed sample. CreatedOnUtc is recomputed as six months
        // before the current time on each call.
        var warehouse = new WarehouseResponse
        {
            Id = new DbObjectId(id),
            Name = "Main Warehouse",
            Code = "WH-001",
            Description = "Primary distribution center",
            Address = new AddressInfo
            {
                Street1 = "123 Warehouse Blvd",
                City = "Los Angeles",
                StateProvince = "CA",
                PostalCode = "90001",
                Country = "USA"
            },
            Contact = new ContactInfo
            {
                ContactName = "John Smith",
                Phone = "+1-555-0100",
                Email = "warehouse@company.example"
            },
            IsActive = true,
            IsPrimary = true,
            TotalLocations = 50,
            TotalProducts = 1200,
            TotalInventoryValue = 2500000m,
            CreatedOnUtc = DateTime.UtcNow.AddMonths(-6)
        };

        await Task.CompletedTask;
        return warehouse;
    }

    public async Task<WarehouseResponse?> UpdateWarehouseAsync(
        string id,
        UpdateWarehouseRequest request,
        DbObjectId merchantId)
    {
        _logger.LogInformation("Updating warehouse {WarehouseId}", id);

        // Fields the request leaves out come from the fixed sample, not from any earlier create or
        // update.
        var warehouse = await GetWarehouseByIdAsync(id, merchantId);

        if (warehouse != null)
        {
            // Name is replaced only when non-empty, but Description, Address and Contact are
            // replaced whenever they are non-null. So an empty Description clears the description,
            // while an empty Name is ignored. The nullable IsActive and IsPrimary flags apply only
            // when they have a value.
            if (!string.IsNullOrEmpty(request.Name)) warehouse.Name = request.Name;
            if (request.Description != null) warehouse.Description = request.Description;
            if (request.Address != null) warehouse.Address = request.Address;
            if (request.Contact != null) warehouse.Contact = request.Contact;
            if (request.IsActive.HasValue) warehouse.IsActive = request.IsActive.Value;
            if (request.IsPrimary.HasValue) warehouse.IsPrimary = request.IsPrimary.Value;

            // Because the get always returns a warehouse, every update stamps ModifiedOnUtc.
            warehouse.ModifiedOnUtc = DateTime.UtcNow;
        }

        await Task.CompletedTask;
        return warehouse;
    }

    public async Task<(List<WarehouseResponse> Items, int TotalRecords)> ListWarehousesAsync(
        ListWarehousesRequest request,
        DbObjectId merchantId)
    {
        _logger.LogInformation("Listing warehouses");

        // Both sample warehouses get new ids on each call, so ids from one listing will not match
        // the next or the id of any single get.
        var items = new List<WarehouseResponse>
        {
            new()
            {
                Id = DbObjectId.NewId(),
                Name = "Main Warehouse",
                Code = "WH-001",
                Description = "Primary distribution center",
                Address = new AddressInfo
                {
                    City = "Los Angeles",
                    StateProvince = "CA",
                    Country = "USA"
                },
                IsActive = true,
                IsPrimary = true,
                TotalLocations = 50,
                TotalProducts = 1200,
                TotalInventoryValue = 2500000m,
                CreatedOnUtc = DateTime.UtcNow.AddMonths(-6)
            },
            new()
            {
                Id = DbObjectId.NewId(),
                Name = "East Coast Warehouse",
                Code = "WH-002",
                Description = "Secondary distribution center",
                Address = new AddressInfo
                {
                    City = "New York",
                    StateProvince = "NY",
                    Country = "USA"
                },
                IsActive = true,
                IsPrimary = false,
                TotalLocations = 30,
                TotalProducts = 800,
                TotalInventoryValue = 1500000m,
                CreatedOnUtc = DateTime.UtcNow.AddMonths(-3)
            }
        };

        await Task.CompletedTask;
        // TotalRecords is the length of the returned list, which is 2.
        return (items, items.Count);
    }

    // ==================== LOCATION OPERATIONS ====================

    public async Task<LocationResponse?> CreateLocationAsync(
        CreateLocationRequest request,
        DbObjectId merchantId)
    {
        _logger.LogInformation("Creating location {LocationName} in warehouse {WarehouseId}",
            request.Name, request.WarehouseId);

        // WarehouseId is built from the request's string, but WarehouseName is fixed.
        // UtilizationPercentage starts at 0 because CurrentQuantity starts at 0.
        var location = new LocationResponse
        {
            Id = DbObjectId.NewId(),
            WarehouseId = new DbObjectId(request.WarehouseId),
            WarehouseName = "Main Warehouse",
            Name = request.Name,
            Code = request.Code,
            Type = request.Type,
            Aisle = request.Aisle,
            Rack = request.Rack,
            Shelf = request.Shelf,
            Bin = request.Bin,
            Capacity = request.Capacity,
            CurrentQuantity = 0,
            UtilizationPercentage = 0,
            IsActive = request.IsActive,
            CreatedOnUtc = DateTime.UtcNow
        };

        await Task.CompletedTask;
        return location;
    }

    public async Task<LocationResponse?> GetLocationByIdAsync(
        string id,
        DbObjectId merchantId)
    {
        _logger.LogInformation("Getting location {LocationId}", id);

        // The sample holds 75 of 100, so its stored 75 percent agrees with the formula in
        // UpdateLocationAsync. Its WarehouseId is new on each call and matches no warehouse
        // returned above.
        var location = new LocationResponse
        {
            Id = new DbObjectId(id),
            WarehouseId = DbObjectId.NewId(),
            WarehouseName = "Main Warehouse",
            Name = "Aisle A - Rack 1 - Shelf 3",
            Code = "A1S3",
            Type = LocationType.Storage,
            Aisle = "A",
            Rack = "1",
            Shelf = "3",
            Bin = "B01",
            Capacity = 100,
            CurrentQuantity = 75,
            UtilizationPercentage = 75,
            IsActive = true,
            CreatedOnUtc = DateTime.UtcNow.AddMonths(-2)
        };

        await Task.CompletedTask;
        return location;
    }

    public async Task<LocationResponse?> UpdateLocationAsync(
        string id,
        UpdateLocationRequest request,
        DbObjectId merchantId)
    {
        _logger.LogInformation("Updating location {LocationId}", id);

        // Update builds on the fixed sample location, so CurrentQuantity is always 75 here.
        var location = await GetLocationByIdAsync(id, merchantId);

        if (location != null)
        {
            // Name is replaced only when non-empty. The strings Aisle, Rack, Shelf and Bin are
            // replaced whenever non-null, so an empty string clears them. The nullable Type,
            // Capacity and IsActive apply only when they have a value.
            if (!string.IsNullOrEmpty(request.Name)) location.Name = request.Name;
            if (request.Type.HasValue) location.Type = request.Type.Value;
            if (request.Aisle != null) location.Aisle = request.Aisle;
            if (request.Rack != null) location.Rack = request.Rack;
            if (request.Shelf != null) location.Shelf = request.Shelf;
            if (request.Bin != null) location.Bin = request.Bin;
            if (request.Capacity.HasValue) location.Capacity = request.Capacity.Value;
            if (request.IsActive.HasValue) location.IsActive = request.IsActive.Value;

            location.ModifiedOnUtc = DateTime.UtcNow;

            // Utilization is recomputed only for a capacity above zero, which avoids dividing by
            // zero. A capacity of 0 or none keeps the earlier percentage. For example, 75 with
            // Capacity changed to 120 gives 75 / 120.0 * 100 = 62.5, and the int cast truncates it
            // to 62. A capacity below the quantity gives over 100: 75 of 50 yields 150.
            if (location.Capacity.HasValue && location.Capacity.Value > 0)
            {
                location.UtilizationPercentage = (int)(location.CurrentQuantity / (double)location.Capacity.Value * 100);
            }
        }

        await Task.CompletedTask;
        return location;
    }

    public async Task<(List<LocationResponse> Items, int TotalRecords)> ListLocationsAsync(
        ListLocationsRequest request,
        DbObjectId merchantId)
    {
        _logger.LogInformation("Listing locations");

        // There are two fixed locations: a storage slot at 75 of 100 and a receiving dock at 20 of
        // 50, which is 40 percent. The dock has no aisle, rack or shelf. Every id, including each
        // WarehouseId, is new on each call.
        var items = new List<LocationResponse>
        {
            new()
            {
                Id = DbObjectId.NewId(),
                WarehouseId = DbObjectId.NewId(),
                WarehouseName = "Main Warehouse",
                Name = "Aisle A - Rack 1 - Shelf 3",
                Code = "A1S3",
                Type = LocationType.Storage,
                Aisle = "A",
                Rack = "1",
                Shelf = "3",
                Capacity = 100,
                CurrentQuantity = 75,
                UtilizationPercentage = 75,
                IsActive = true,
                CreatedOnUtc = DateTime.UtcNow.AddMonths(-2)
            },
            new()
            {
                Id = DbObjectId.NewId(),
                WarehouseId = DbObjectId.NewId(),
                WarehouseName = "Main Warehouse",
                Name = "Receiving Dock 1",
                Code = "RD-01",
                Type = LocationType.Receiving,
                Capacity = 50,
                CurrentQuantity = 20,
                UtilizationPercentage = 40,
                IsActive = true,
                CreatedOnUtc = DateTime.UtcNow.AddMonths(-1)
            }
        };

        await Task.CompletedTask;
        // TotalRecords equals the list length, which is 2.
        return (items, items.Count);
    }
}

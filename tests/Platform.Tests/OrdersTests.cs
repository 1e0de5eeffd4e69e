/*
 * Covers OrderService on fresh test hosts: creation, lookup by id and by order number, filtered
 * listing, update and delete. It also checks which statuses allow cancelling or fulfilling, and
 * the order and payment events INotificationService sends to in-memory queues.
 */
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Biz.Orders;
using TorroZo.Data.Platform;
using TorroZo.Restme;
using TorroZo.Restme.Abstractions;
using TorroZo.Services.Platform.Biz.Notifications;
using TorroZo.Services.Platform.Biz.Orders;

namespace Platform.Tests;

public class OrdersTests
{
    [Fact]
    public async Task Orders_are_created_read_by_id_and_number_listed_updated_and_deleted()
    {
        var services = PlatformTestHost.Start();
        var orders = services.GetRequiredService<OrderService>();
        // A GUID-based number keeps this test's orders apart from any others.
        var number = $"ORD-{Guid.NewGuid():N}";
        var order = (await orders.CreateAsync(new Order { OrderNumber = number, CustomerId = "c1", TotalAmount = 20 }))!;
        await orders.CreateAsync(new Order { OrderNumber = $"{number}-2", CustomerId = "c1", Status = OrderStatus.Paid });
        await orders.CreateAsync(new Order { OrderNumber = $"{number}-3", CustomerId = "c2" });

        Assert.Equal(number, (await orders.GetByIdAsync(order.Id.ToString()))!.OrderNumber);
        // Writes 99 through the repository, bypassing the service. The number lookup is expected
        // to keep reporting 20 until the service's own update.
        await services.GetRequiredService<IOrderRepository>().UpdateAsync(new Order { Id = order.Id, OrderNumber = number, CustomerId = "c1", TotalAmount = 99 });
        Assert.Equal(20, (await orders.GetByOrderNumberAsync(number))!.TotalAmount);
        // Adding Paid narrows c1's orders to the second; filtering on the customer alone returns
        // both.
        Assert.Equal([$"{number}-2"], (await orders.ListAsync(customerId: "c1", status: OrderStatus.Paid)).Select(o => o.OrderNumber));
        Assert.Equal(2, (await orders.ListAsync(customerId: "c1")).Count);

        order.TotalAmount = 25;
        Assert.True(await orders.UpdateAsync(order));
        Assert.Equal(25, (await orders.GetByOrderNumberAsync(number))!.TotalAmount);
        // Deletion must clear both the id lookup and the order-number lookup.
        Assert.True(await orders.DeleteAsync(order.Id.ToString()));
        Assert.Null(await orders.GetByIdAsync(order.Id.ToString()));
        Assert.Null(await orders.GetByOrderNumberAsync(number));
    }

    /// <summary>
    /// Pending, Paid and Processing can be cancelled. For Fulfilled, Canceled and Refunded the call
    /// returns null and the status stays as it was.
    /// </summary>
    [Theory]
    [InlineData(OrderStatus.Pending, true)]
    [InlineData(OrderStatus.Paid, true)]
    [InlineData(OrderStatus.Processing, true)]
    [InlineData(OrderStatus.Fulfilled, false)]
    [InlineData(OrderStatus.Canceled, false)]
    [InlineData(OrderStatus.Refunded, false)]
    public async Task An_order_is_cancelled_only_where_its_status_allows(OrderStatus status, bool cancelled)
    {
        var orders = PlatformTestHost.Start().GetRequiredService<OrderService>();
        var order = (await orders.CreateAsync(new Order { OrderNumber = Guid.NewGuid().ToString(), Status = status }))!;

        var result = await orders.CancelOrderAsync(order.Id.ToString());

        Assert.Equal(cancelled, result != null);
        Assert.Equal(cancelled ? OrderStatus.Canceled : status, (await orders.GetByIdAsync(order.Id.ToString()))!.Status);
    }

    [Fact]
    public async Task Only_a_paid_order_is_fulfilled()
    {
        var orders = PlatformTestHost.Start().GetRequiredService<OrderService>();
        var pending = (await orders.CreateAsync(new Order { OrderNumber = Guid.NewGuid().ToString() }))!;
        var paid = (await orders.CreateAsync(new Order { OrderNumber = Guid.NewGuid().ToString(), Status = OrderStatus.Paid }))!;

        // A pending order and an unknown id both give null rather than an error.
        Assert.Null(await orders.FulfillOrderAsync(pending.Id.ToString()));
        Assert.Null(await orders.FulfillOrderAsync(TorroZo.DbObjectId.NewId().ToString()));
        // Fulfilment is persisted, as the number lookup confirms.
        Assert.Equal(OrderStatus.Fulfilled, (await orders.FulfillOrderAsync(paid.Id.ToString()))!.Status);
        Assert.Equal(OrderStatus.Fulfilled, (await orders.GetByOrderNumberAsync(paid.OrderNumber))!.Status);
    }

    [Fact]
    public async Task Order_and_payment_events_are_published_to_their_queues()
    {
        var services = PlatformTestHost.Start();
        var events = services.GetRequiredService<INotificationService>();

        await events.SendOrderStatusChangedAsync("o1", "Paid", "c1");
        await events.SendPaymentConfirmedAsync("p1", "o1");
        await events.SendPaymentFailedAsync("p2", "o1", "declined");

        // The default queue provider is the in-memory one, so sent messages can be read back by
        // queue name.
        var queue = (MemoryQueueProvider)services.GetRequiredService<IRestme>().GetProvider<IQueueProvider>("default")!;
        // Messages are read by reflection, taking a named property as text.
        string Read(object? message, string property) => message!.GetType().GetProperty(property)!.GetValue(message)!.ToString()!;
        // Order events go to notifications.orders. Payment events go to notifications.payments,
        // confirmed then failed, in the order they were sent.
        Assert.Equal(["OrderStatusChanged:Paid"], queue.Messages("notifications.orders").Select(m => $"{Read(m, "Type")}:{Read(m, "NewStatus")}"));
        Assert.Equal(["PaymentConfirmed:p1", "PaymentFailed:p2"], queue.Messages("notifications.payments").Select(m => $"{Read(m, "Type")}:{Read(m, "PaymentId")}"));
    }
}

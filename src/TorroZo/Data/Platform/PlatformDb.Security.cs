/*
 * Adds named query properties to PlatformDb for merchants, contacts, credentials, addresses, sales
 * orders, payment transactions and subscriptions. Each property calls GetQuery for its entity type
 * every time it is read.
 */
using TorroZo.Common.Platform.Accounts;
using TorroZo.Common.Platform.Biz.Sales;
using TorroZo.Common.Platform.Biz.Subscriptions;
using TorroZo.Common.Platform.Directory;
using TorroZo.Common.Platform.Payments;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform;

public partial class PlatformDb
{
    public MongoDbQuery<Merchant> Merchants => GetQuery<Merchant>();
    public MongoDbQuery<Contact> Contacts => GetQuery<Contact>();
    public MongoDbQuery<AuthCredentials> AuthCredentials => GetQuery<AuthCredentials>();
    public MongoDbQuery<Address> Addresses => GetQuery<Address>();
    public MongoDbQuery<SalesOrder> SalesOrders => GetQuery<SalesOrder>();
    public MongoDbQuery<PaymentTransaction> PaymentTransactions => GetQuery<PaymentTransaction>();
    public MongoDbQuery<Subscription> Subscriptions => GetQuery<Subscription>();
}

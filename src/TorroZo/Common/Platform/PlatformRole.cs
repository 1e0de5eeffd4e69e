namespace TorroZo.Common.Platform;

/// <summary>The platform-wide roles that carry a permission template.</summary>
public enum PlatformRole
{
    Admin,
    Merchant,
    Customer,
    GlobalAdmin,

    // The contact roles of sign-in (Accounts/NativeAuthService), lowest to highest: a token's
    // permission hash is taken for the highest role it carries.
    CustomerContact,
    MerchantSalesOperator,
    MerchantSalesAdmin,
    MerchantCustomerOperator,
    MerchantCustomerAdmin,
    MerchantMarketingOperator,
    MerchantMarketingAdmin,
    MerchantInventoryOperator,
    MerchantInventoryAdmin,
    MerchantWebsiteOperator,
    MerchantWebsiteAdmin,
    MerchantFinanceOperator,
    MerchantFinanceAdmin,
    MerchantAdmin,
    MerchantOwner,
    TorroZoSupport,
    TorroZoAdmin,
    GlobalSuperAdmin
}

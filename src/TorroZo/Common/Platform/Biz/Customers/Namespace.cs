// The customers area's shared namespace, imported by Security/DataProtectionComplianceService.cs;
// it holds no type yet.
namespace TorroZo.Common.Platform.Biz.Customers
{
}

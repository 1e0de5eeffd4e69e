namespace TorroZo.Services.Platform.Core.Accounts;

/// <summary>A merchant's formats, notifications and security settings.</summary>
public class MerchantSettings
{
    public string DefaultLanguage { get; set; } = string.Empty;
    public string DefaultCurrency { get; set; } = string.Empty;
    public string DefaultTimeZone { get; set; } = string.Empty;
    public string DefaultDatetimeFormat { get; set; } = string.Empty;
    public string DefaultNumberFormat { get; set; } = string.Empty;
    public string DateFormat { get; set; } = string.Empty;
    public string TimeFormat { get; set; } = string.Empty;
    public string WeekStartDay { get; set; } = string.Empty;
    public string FiscalYearStart { get; set; } = string.Empty;
    public decimal DefaultTaxRate { get; set; }
    public bool EmailNotifications { get; set; }
    public bool SmsNotifications { get; set; }
    public bool SystemAlerts { get; set; }
    public bool TwoFactorAuth { get; set; }
    public string[] IpWhitelist { get; set; } = [];
    public int SessionTimeout { get; set; }
}

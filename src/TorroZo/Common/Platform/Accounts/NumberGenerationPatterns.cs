namespace TorroZo.Common.Platform.Accounts;

/// <summary>The kinds of document that get numbers.</summary>
public enum DocumentType
{
    SalesOrder,
    Invoice,
    PaymentTransaction,
    Quote,
    CreditNote,
    Customer,
    ProductStockOperationLog,
    Shipment,
    Subscription,
    Manufacturer
}

/// <summary>
/// How one document type is numbered: a template of tokens ({PREFIX}, {YYYY}, {####}...), the
/// first number, the sequence width and when the sequence starts again.
/// </summary>
public class NumberPattern
{
    public string Template { get; set; } = string.Empty;

    public string? Prefix { get; set; }

    public int StartNumber { get; set; } = 1;

    public int SequenceDigits { get; set; } = 4;

    public bool ResetDaily { get; set; }

    public bool ResetMonthly { get; set; }

    public bool ResetAnnually { get; set; }

    public bool IsEnabled { get; set; }
}

/// <summary>A merchant's number pattern for each document type.</summary>
public class NumberGenerationPatterns
{
    public NumberPattern? SalesOrderPattern { get; set; }
    public NumberPattern? InvoicePattern { get; set; }
    public NumberPattern? PaymentTransactionPattern { get; set; }
    public NumberPattern? QuotePattern { get; set; }
    public NumberPattern? CreditNotePattern { get; set; }
    public NumberPattern? CustomerPattern { get; set; }
    public NumberPattern? ProductStockOperationLogPattern { get; set; }
    public NumberPattern? ShipmentPattern { get; set; }
    public NumberPattern? SubscriptionPattern { get; set; }
    public NumberPattern? ManufacturerPattern { get; set; }
}

namespace TorroZo.Common.Platform.Documents;

/// <summary>The kinds of document the PDF worker renders.</summary>
public enum PdfDocumentType
{
    SubscriptionInvoice,
    PaymentReceipt,
    Contract
}

namespace TorroZo.DTOs.Customers;

/// <summary>The lawful ground (GDPR Art. 17(1)) on which a customer's data is erased.</summary>
public enum ErasureLegalBasis
{
    ConsentWithdrawn,
    NoLongerNecessary,
    ObjectionToProcessing,
    UnlawfulProcessing,
    LegalObligation
}

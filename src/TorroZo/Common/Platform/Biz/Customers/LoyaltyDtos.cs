namespace TorroZo.Common.Platform.Biz.Customers;

/// <summary>A loyalty tier.</summary>
public enum TierLevel
{
    Bronze,
    Silver,
    Gold,
    Platinum
}

/// <summary>Whether points were credited or debited.</summary>
public enum TransactionType
{
    Credit,
    Debit
}

/// <summary>A loyalty programme to create.</summary>
public class CreateLoyaltyProgramRequest
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int PointsPerDollar { get; set; }

    /// <summary>What each tier gives, as text.</summary>
    public string? TierBenefits { get; set; }
}

/// <summary>A loyalty programme.</summary>
public class LoyaltyProgramResponse
{
    public DbObjectId Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int PointsPerDollar { get; set; }
    public string? TierBenefits { get; set; }
    public int TotalMembers { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

/// <summary>The programme fields to change; null leaves a field as it is.</summary>
public class UpdateLoyaltyProgramRequest
{
    public string? Name { get; set; }
    public int? PointsPerDollar { get; set; }
}

/// <summary>Which members of a programme to list.</summary>
public class CustomerLoyaltyRequest
{
}

/// <summary>A member of a loyalty programme and their points.</summary>
public class CustomerLoyaltyResponse
{
    public DbObjectId CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public int TotalPoints { get; set; }
    public int PointsRedeemed { get; set; }
    public TierLevel CurrentTier { get; set; }
    public DateTime JoinedOnUtc { get; set; }
}

/// <summary>Points to award, and why.</summary>
public class AwardPointsRequest
{
    public int Points { get; set; }
    public string Reason { get; set; } = string.Empty;
}

/// <summary>Points to redeem, and for what.</summary>
public class RedeemPointsRequest
{
    public int Points { get; set; }
    public string RewardType { get; set; } = string.Empty;
}

/// <summary>A credit or debit of points.</summary>
public class PointsTransactionResponse
{
    public DbObjectId Id { get; set; }
    public TransactionType Type { get; set; }
    public int Points { get; set; }
    public string Reason { get; set; } = string.Empty;
    public DateTime TransactionDateUtc { get; set; }
}

using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Platform.Accounts;
using TorroZo.Data.Platform.Accounts;
using TorroZo.Data.Platform.Biz.Sales;

namespace TorroZo.Services.Platform.Accounts;

/// <summary>
/// Service for generating unique numbers for different document types using merchant-defined patterns.
/// Supports various number generation strategies including date-based, sequential, and custom patterns.
/// </summary>
public class NumberGenerationService : IOEliteService
{
    private readonly MerchantRepository _merchantRepository;
    private readonly SalesOrderRepository _salesOrderRepository;
    private readonly IMemoryCache _cache;
    private readonly ILogger<NumberGenerationService> _logger;
    
    // Cache key prefixes
    private const string SequenceCachePrefix = "number_sequence_";
    private const int CacheExpirationMinutes = 30;
    private static readonly SemaphoreSlim SequenceLock = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Initializes a new instance of <see cref="NumberGenerationService"/>.
    /// </summary>
    /// <param name="merchantRepository">Repository for merchant data access.</param>
    /// <param name="salesOrderRepository">Repository for sales order data access.</param>
    /// <param name="cache">Memory cache for performance optimization.</param>
    /// <param name="logger">Logger instance.</param>
    public NumberGenerationService(
        MerchantRepository merchantRepository,
        SalesOrderRepository salesOrderRepository,
        IMemoryCache cache,
        ILogger<NumberGenerationService> logger)
    {
        _merchantRepository = merchantRepository;
        _salesOrderRepository = salesOrderRepository;
        _cache = cache;
        _logger = logger;
    }

    /// <summary>
    /// Generates a sales order number using the merchant's configured pattern.
    /// </summary>
    /// <param name="merchantId">The merchant ID.</param>
    /// <returns>Generated sales order number.</returns>
    public async Task<string> GenerateSalesOrderNumberAsync(DbObjectId merchantId)
    {
        return await GenerateNumberAsync(merchantId, DocumentType.SalesOrder);
    }

    /// <summary>
    /// Generates an invoice number using the merchant's configured pattern.
    /// </summary>
    /// <param name="merchantId">The merchant ID.</param>
    /// <returns>Generated invoice number.</returns>
    public async Task<string> GenerateInvoiceNumberAsync(DbObjectId merchantId)
    {
        return await GenerateNumberAsync(merchantId, DocumentType.Invoice);
    }

    /// <summary>
    /// Generates a payment transaction number using the merchant's configured pattern.
    /// </summary>
    /// <param name="merchantId">The merchant ID.</param>
    /// <returns>Generated payment transaction number.</returns>
    public async Task<string> GeneratePaymentTransactionNumberAsync(DbObjectId merchantId)
    {
        return await GenerateNumberAsync(merchantId, DocumentType.PaymentTransaction);
    }

    /// <summary>
    /// Generates a quote number using the merchant's configured pattern.
    /// </summary>
    /// <param name="merchantId">The merchant ID.</param>
    /// <returns>Generated quote number.</returns>
    public async Task<string> GenerateQuoteNumberAsync(DbObjectId merchantId)
    {
        return await GenerateNumberAsync(merchantId, DocumentType.Quote);
    }

    /// <summary>
    /// Generates a credit note number using the merchant's configured pattern.
    /// </summary>
    /// <param name="merchantId">The merchant ID.</param>
    /// <returns>Generated credit note number.</returns>
    public async Task<string> GenerateCreditNoteNumberAsync(DbObjectId merchantId)
    {
        return await GenerateNumberAsync(merchantId, DocumentType.CreditNote);
    }

    /// <summary>
    /// Generates a customer number using the merchant's configured pattern.
    /// </summary>
    /// <param name="merchantId">The merchant ID.</param>
    /// <returns>Generated customer number.</returns>
    public async Task<string> GenerateCustomerNumberAsync(DbObjectId merchantId)
    {
        return await GenerateNumberAsync(merchantId, DocumentType.Customer);
    }

    /// <summary>
    /// Generates a product stock operation log number using the merchant's configured pattern.
    /// </summary>
    /// <param name="merchantId">The merchant ID.</param>
    /// <returns>Generated product stock operation log number.</returns>
    public async Task<string> GenerateProductStockOperationLogNumberAsync(DbObjectId merchantId)
    {
        return await GenerateNumberAsync(merchantId, DocumentType.ProductStockOperationLog);
    }

    /// <summary>
    /// Generates a shipment number using the merchant's configured pattern.
    /// </summary>
    /// <param name="merchantId">The merchant ID.</param>
    /// <returns>Generated shipment number.</returns>
    public async Task<string> GenerateShipmentNumberAsync(DbObjectId merchantId)
    {
        return await GenerateNumberAsync(merchantId, DocumentType.Shipment);
    }

    /// <summary>
    /// Generates a subscription number using the merchant's configured pattern.
    /// </summary>
    /// <param name="merchantId">The merchant ID.</param>
    /// <returns>Generated subscription number.</returns>
    public async Task<string> GenerateSubscriptionNumberAsync(DbObjectId merchantId)
    {
        return await GenerateNumberAsync(merchantId, DocumentType.Subscription);
    }

    /// <summary>
    /// Generates a manufacturer number using the merchant's configured pattern.
    /// </summary>
    /// <param name="merchantId">The merchant ID.</param>
    /// <returns>Generated manufacturer number.</returns>
    public async Task<string> GenerateManufacturerNumberAsync(DbObjectId merchantId)
    {
        return await GenerateNumberAsync(merchantId, DocumentType.Manufacturer);
    }
    

    /// <summary>
    /// Pre-configures default number generation patterns for a merchant if they don't exist.
    /// </summary>
    /// <param name="merchantId">The merchant ID.</param>
    /// <returns>Task representing the async operation.</returns>
    public async Task EnsureDefaultPatternsAsync(DbObjectId merchantId)
    {
        try
        {
            var merchant = await _merchantRepository.GetMerchantAccountAsync(merchantId);
            if (merchant == null)
            {
                throw new InvalidOperationException($"Merchant not found: {merchantId}");
            }

            // Defaults are written only when the merchant has no pattern set at all. A set that
            // lacks some document types is left as it is, and those types fall back to
            // GetDefaultPattern when numbers are generated.
            if (merchant.NumberGenerationPatterns == null)
            {
                merchant.NumberGenerationPatterns = NumberPatternExamples.GetEcommercePatterns();
                await _merchantRepository.SaveAsync(merchant);

                _logger.LogInformation(
                    "Set up default number generation patterns for merchant {MerchantId}",
                    merchantId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error ensuring default patterns for merchant {MerchantId}",
                merchantId);
            // The exception is logged and then rethrown unchanged, so callers still see the
            // original type.
            throw;
        }
    }

    /// <summary>
    /// Generates a deterministic sales order number based on the source entity ID.
    /// This ensures that the same source entity always generates the same order number.
    /// </summary>
    public async Task<string> GenerateDeterministicSalesOrderNumberAsync(DbObjectId merchantId, string sourceEntityId)
    {
        try
        {
            var merchant = await _merchantRepository.GetMerchantAccountAsync(merchantId);
            if (merchant == null)
            {
                throw new InvalidOperationException($"Merchant not found: {merchantId}");
            }

            var pattern = GetPatternForDocumentType(merchant.NumberGenerationPatterns, DocumentType.SalesOrder);
            if (pattern == null || !pattern.IsEnabled)
            {
                pattern = GetDefaultPattern(DocumentType.SalesOrder);
            }

            var deterministicNumber = GenerateDeterministicNumberFromPattern(pattern, sourceEntityId, merchantId);
            
            // Check if this number already exists
            var existingOrder = await _salesOrderRepository.GetByOrderNumberAsync(deterministicNumber, merchantId);
            if (existingOrder != null)
            {
                _logger.LogWarning("Deterministic order number {OrderNumber} already exists for merchant {MerchantId}. This should not happen.", 
                    deterministicNumber, merchantId);
                
                // If this number already exists, we need to add uniqueness
                // This could happen in race conditions, but deterministic patterns should prevent this
                deterministicNumber = $"{deterministicNumber}-{sourceEntityId.Substring(Math.Max(0, sourceEntityId.Length - 4))}";
            }
            
            return deterministicNumber;
        }
        catch (Exception ex)
        {
            // Every failure, including a missing merchant, reaches the caller as an
            // InvalidOperationException with the original exception as its inner exception.
            throw new InvalidOperationException($"Failed to generate deterministic sales order number for merchant {merchantId} and source {sourceEntityId}", ex);
        }
    }

    private async Task<string> GenerateNumberAsync(DbObjectId merchantId, DocumentType documentType)
    {
        try
        {
            // Get merchant's number generation patterns  
            var merchant = await _merchantRepository.GetMerchantAccountAsync(merchantId);
            if (merchant == null)
            {
                throw new InvalidOperationException($"Merchant not found: {merchantId}");
            }

            var pattern = GetPatternForDocumentType(merchant.NumberGenerationPatterns, documentType);
            // A disabled pattern is treated the same as a missing one, and the built-in default
            // for the document type is used instead.
            if (pattern == null || !pattern.IsEnabled)
            {
                // Use default pattern if not configured
                pattern = GetDefaultPattern(documentType);
                _logger.LogDebug("Using default pattern for {DocumentType} for merchant {MerchantId}: {Pattern}",
                    documentType, merchantId, pattern.Template);
            }

            // The sequence is consumed here even if the number later needs a uniqueness suffix.
            var generatedNumber = await GenerateNumberFromPatternAsync(merchantId, pattern, documentType);

            // Ensure uniqueness
            return await EnsureUniquenessAsync(merchantId, generatedNumber, documentType);
        }
        catch (Exception ex)
        {
            // Every failure, including a missing merchant, is rethrown as an
            // InvalidOperationException that names the document type.
            throw new InvalidOperationException($"Failed to generate {documentType} number for merchant {merchantId}", ex);
        }
    }

    private async Task<string> GenerateNumberFromPatternAsync(DbObjectId merchantId, NumberPattern pattern, DocumentType documentType)
    {
        // A single UTC timestamp is used for every date token and for the sequence period, so the
        // date in the number and the counter's period always agree.
        var now = DateTime.UtcNow;
        var result = pattern.Template;

        // Process date tokens
        result = result.Replace("{YYYY}", now.Year.ToString());
        // Drops the first two digits of the year, so 2031 becomes "31". This assumes a four-digit
        // year.
        result = result.Replace("{YY}", now.Year.ToString().Substring(2));
        result = result.Replace("{MM}", now.Month.ToString("D2"));
        result = result.Replace("{MMM}", now.ToString("MMM"));
        result = result.Replace("{MMMM}", now.ToString("MMMM"));
        result = result.Replace("{DD}", now.Day.ToString("D2"));
        result = result.Replace("{YYYYMMDD}", now.ToString("yyyyMMdd"));
        result = result.Replace("{YYYYMM}", now.ToString("yyyyMM"));
        result = result.Replace("{YYMMDD}", now.ToString("yyMMdd"));

        // Process prefix
        result = result.Replace("{PREFIX}", pattern.Prefix ?? GetDefaultPrefix(documentType));

        // Process merchant code
        var merchantCode = await GetMerchantCodeAsync(merchantId);
        result = result.Replace("{MERCHANT_CODE}", merchantCode);

        // Generate and process sequence number
        var sequenceNumber = await GetNextSequenceNumberAsync(merchantId, pattern, documentType, now);
        // The "D" format gives a minimum width only. With SequenceDigits 4, a value of 12345
        // prints as "12345" and is not cut to four digits.
        result = result.Replace("{####}", sequenceNumber.ToString($"D{pattern.SequenceDigits}"));
        result = result.Replace("{#}", sequenceNumber.ToString()); // No padding for minimal digits

        // Process random component
        if (result.Contains("{RANDOM}"))
        {
            // The upper bound of Next is exclusive, so the value runs 1000 to 9998.
            var random = new Random().Next(1000, 9999); // 4-digit random
            result = result.Replace("{RANDOM}", random.ToString());
        }

        return result;
    }

    private async Task<int> GetNextSequenceNumberAsync(DbObjectId merchantId, NumberPattern pattern, DocumentType documentType, DateTime now)
    {
        var cacheKey = GetSequenceCacheKey(merchantId, pattern, documentType, now);
        
        await SequenceLock.WaitAsync();
        try
        {
            // Try to get from cache first
            if (_cache.TryGetValue(cacheKey, out int cachedSequence))
            {
                var nextSequence = cachedSequence + 1;
                // Each write sets a new 30-minute expiry measured from now. Once an entry expires, the
                // next number is computed from GetLastSequenceNumberAsync again.
                _cache.Set(cacheKey, nextSequence, TimeSpan.FromMinutes(CacheExpirationMinutes));
                return nextSequence;
            }

            // Get last sequence from database
            var lastSequence = await GetLastSequenceNumberAsync(merchantId, pattern, documentType, now);
            // StartNumber acts as a floor. With no earlier number recorded (0) and StartNumber 1000,
            // the first issued value is 1000 and not 1.
            var nextSeq = Math.Max(lastSequence + 1, pattern.StartNumber);
            
            // Cache the result
            _cache.Set(cacheKey, nextSeq, TimeSpan.FromMinutes(CacheExpirationMinutes));
            
            return nextSeq;
        }
        finally
        {
            SequenceLock.Release();
        }
    }

    private async Task<int> GetLastSequenceNumberAsync(DbObjectId merchantId, NumberPattern pattern, DocumentType documentType, DateTime now)
    {
        var patternPrefix = GetPatternPrefix(pattern, now);

        // Return 0 for new patterns that haven't been used yet
        return 0;
    }

    private async Task<string> EnsureUniquenessAsync(DbObjectId merchantId, string generatedNumber, DocumentType documentType)
    {
        var isUnique = await CheckUniquenessAsync(merchantId, generatedNumber, documentType);
        
        if (isUnique)
        {
            return generatedNumber;
        }
        
        // If not unique, add suffix and check again
        var counter = 1;
        string uniqueNumber;
        
        // Tries suffixes "-01" through "-99" in order. The counter reaches 100 after "-99" has
        // been checked, which ends the loop.
        do
        {
            uniqueNumber = $"{generatedNumber}-{counter:D2}";
            isUnique = await CheckUniquenessAsync(merchantId, uniqueNumber, documentType);
            counter++;
        }
        while (!isUnique && counter < 100); // Prevent infinite loop
        
        // Reached only when all 99 suffixed forms are also taken.
        if (!isUnique)
        {
            throw new InvalidOperationException($"Unable to generate unique {documentType} number for merchant {merchantId}");
        }
        
        return uniqueNumber;
    }

    private async Task<bool> CheckUniquenessAsync(DbObjectId merchantId, string number, DocumentType documentType)
    {
        // Check uniqueness based on document type
        switch (documentType)
        {
            case DocumentType.SalesOrder:
                var existingOrder = await _salesOrderRepository.GetByOrderNumberAsync(number, merchantId);
                return existingOrder == null;
                
            // Only sales order numbers are looked up in a repository. Every other document type is
            // treated as unique without a check, so it never gets a suffix.
            default:
                return true; // Skip uniqueness check for unknown document types
        }
    }

    private string GenerateDeterministicNumberFromPattern(NumberPattern pattern, string sourceEntityId, DbObjectId merchantId)
    {
        // Use a fixed base date for deterministic generation (doesn't change with actual date)
        var baseDate = new DateTime(2025, 1, 1); // Fixed base date for deterministic numbering
        var result = pattern.Template;

        // Process date tokens using fixed base date (deterministic)
        result = result.Replace("{YYYY}", baseDate.Year.ToString());
        result = result.Replace("{YY}", baseDate.Year.ToString().Substring(2));
        result = result.Replace("{MM}", baseDate.Month.ToString("D2"));
        result = result.Replace("{MMM}", baseDate.ToString("MMM"));
        result = result.Replace("{MMMM}", baseDate.ToString("MMMM"));
        result = result.Replace("{DD}", baseDate.Day.ToString("D2"));
        result = result.Replace("{YYYYMMDD}", baseDate.ToString("yyyyMMdd"));
        result = result.Replace("{YYYYMM}", baseDate.ToString("yyyyMM"));
        result = result.Replace("{YYMMDD}", baseDate.ToString("yyMMdd"));

        // Process prefix
        result = result.Replace("{PREFIX}", pattern.Prefix ?? GetDefaultPrefix(DocumentType.SalesOrder));

        // Process merchant code (use first 3 letters of merchant ID or a code)
        var merchantCode = merchantId.ToString().Substring(0, Math.Min(3, merchantId.ToString().Length)).ToUpper();
        result = result.Replace("{MERCHANT_CODE}", merchantCode);

        // Generate deterministic sequence based on source entity ID
        // This ensures the same source entity always gets the same sequence part
        var deterministicSequence = GenerateDeterministicSequence(sourceEntityId, pattern.SequenceDigits);
        result = result.Replace("{####}", deterministicSequence);
        // The unpadded form strips the leading zeros of the padded sequence, so "0003" becomes
        // "3". The sequence is never zero, so the result is never empty.
        result = result.Replace("{#}", deterministicSequence.TrimStart('0')); // No padding for minimal digits

        // Process deterministic random component based on source entity ID
        if (result.Contains("{RANDOM}"))
        {
            // Derived from the same hash as the sequence, so repeated calls for one source give
            // the same value.
            var deterministicRandom = GenerateDeterministicRandom(sourceEntityId);
            result = result.Replace("{RANDOM}", deterministicRandom);
        }

        return result;
    }

    private string GenerateDeterministicSequence(string sourceEntityId, int sequenceDigits)
    {
        // Use hash of source entity ID to generate a deterministic but seemingly random sequence
        var hash = GetStableHash(sourceEntityId);
        // The hash is non-negative, so the remainder runs 0 to 9998 and the sequence 1 to 9999. A
        // hash of 20000 gives 20000 % 9999 = 2, so 3, padded to "0003" when SequenceDigits is 4.
        var sequence = (hash % 9999) + 1; // Generate number between 1-9999
        return sequence.ToString($"D{sequenceDigits}");
    }

    private string GenerateDeterministicRandom(string sourceEntityId)
    {
        // Use different part of hash for random component to distribute values
        var hash = GetStableHash(sourceEntityId);
        // The remainder runs 0 to 8999, so the value is always four digits, 1000 to 9999. It is
        // taken from the same hash as the sequence part.
        var random = (hash % 9000) + 1000; // Generate 4-digit number between 1000-9999
        return random.ToString();
    }

    private static int GetStableHash(string value)
    {
        // FNV-1a hash, stable across processes, limited to non-negative values
        unchecked
        {
            // The FNV-1a offset basis does not fit in an int, so it is cast inside the unchecked
            // block. The value depends only on the string's characters, so it is the same in every
            // process, unlike string.GetHashCode.
            var hash = (int)2166136261;
            foreach (var ch in value)
            {
                hash = (hash ^ ch) * 16777619;
            }
            // Masking with int.MaxValue clears the sign bit, so the modulo steps that use this
            // hash never see a negative value. The unchecked block lets the multiply wrap around
            // instead of throwing on overflow.
            return hash & int.MaxValue;
        }
    }

    private NumberPattern? GetPatternForDocumentType(NumberGenerationPatterns? patterns, DocumentType documentType)
    {
        // Document types with no mapped property return null, so the caller uses the default
        // pattern.
        return documentType switch
        {
            DocumentType.SalesOrder => patterns?.SalesOrderPattern,
            DocumentType.Invoice => patterns?.InvoicePattern,
            DocumentType.PaymentTransaction => patterns?.PaymentTransactionPattern,
            DocumentType.Quote => patterns?.QuotePattern,
            DocumentType.CreditNote => patterns?.CreditNotePattern,
            DocumentType.Customer => patterns?.CustomerPattern,
            DocumentType.ProductStockOperationLog => patterns?.ProductStockOperationLogPattern,
            DocumentType.Shipment => patterns?.ShipmentPattern,
            DocumentType.Subscription => patterns?.SubscriptionPattern,
            DocumentType.Manufacturer => patterns?.ManufacturerPattern,
            _ => null
        };
    }

    private NumberPattern GetDefaultPattern(DocumentType documentType)
    {
        // These defaults are built fresh on each call and are never saved to the merchant.
        return documentType switch
        {
            DocumentType.SalesOrder => new NumberPattern
            {
                Template = "ORD-{YYYYMMDD}-{####}",
                StartNumber = 1,
                SequenceDigits = 4,
                ResetDaily = true,
                IsEnabled = true
            },
            DocumentType.Invoice => new NumberPattern
            {
                Template = "INV-{YYYY}-{####}",
                StartNumber = 1,
                SequenceDigits = 4,
                ResetAnnually = true,
                IsEnabled = true
            },
            DocumentType.PaymentTransaction => new NumberPattern
            {
                Template = "PAY-{YYYYMMDD}-{####}",
                StartNumber = 1,
                SequenceDigits = 4,
                ResetDaily = true,
                IsEnabled = true
            },
            DocumentType.Quote => new NumberPattern
            {
                Template = "QUO-{YYYY}-{####}",
                StartNumber = 1,
                SequenceDigits = 4,
                ResetAnnually = true,
                IsEnabled = true
            },
            DocumentType.CreditNote => new NumberPattern
            {
                Template = "CRN-{YYYY}-{####}",
                StartNumber = 1,
                SequenceDigits = 4,
                ResetAnnually = true,
                IsEnabled = true
            },
            DocumentType.Customer => new NumberPattern
            {
                Template = "CUS-{YYYY}-{####}",
                StartNumber = 1,
                SequenceDigits = 4,
                ResetAnnually = true,
                IsEnabled = true
            },
            DocumentType.ProductStockOperationLog => new NumberPattern
            {
                Template = "SOP-{YYYYMMDD}-{####}",
                StartNumber = 1,
                SequenceDigits = 4,
                ResetDaily = true,
                IsEnabled = true
            },
            DocumentType.Shipment => new NumberPattern
            {
                Template = "SHP-{YYYYMMDD}-{####}",
                StartNumber = 1,
                SequenceDigits = 4,
                ResetDaily = true,
                IsEnabled = true
            },
            DocumentType.Subscription => new NumberPattern
            {
                Template = "SUB-{YYYY}-{####}",
                StartNumber = 1,
                SequenceDigits = 4,
                ResetAnnually = true,
                IsEnabled = true
            },
            DocumentType.Manufacturer => new NumberPattern
            {
                Template = "MFG-{YYYY}-{####}",
                StartNumber = 1,
                SequenceDigits = 4,
                ResetAnnually = true,
                IsEnabled = true
            },
            _ => new NumberPattern
            {
                Template = "DOC-{YYYYMMDD}-{####}",
                StartNumber = 1,
                SequenceDigits = 4,
                ResetDaily = true,
                IsEnabled = true
            }
        };
    }

    /// <summary>
    /// Used only when a template contains {PREFIX} and the pattern has no Prefix of its own.
    /// </summary>
    private string GetDefaultPrefix(DocumentType documentType)
    {
        return documentType switch
        {
            DocumentType.SalesOrder => "ORD",
            DocumentType.Invoice => "INV",
            DocumentType.PaymentTransaction => "PAY",
            DocumentType.Quote => "QUO",
            DocumentType.CreditNote => "CRN",
            DocumentType.Customer => "CUS",
            DocumentType.ProductStockOperationLog => "SOP",
            DocumentType.Shipment => "SHP",
            DocumentType.Subscription => "SUB",
            DocumentType.Manufacturer => "MFG",
            _ => "DOC"
        };
    }

    private async Task<string> GetMerchantCodeAsync(DbObjectId merchantId)
    {
        // Uses the first 3 characters of the merchant ID
        return merchantId.ToString().Substring(0, Math.Min(3, merchantId.ToString().Length)).ToUpper();
    }

    private string GetPatternPrefix(NumberPattern pattern, DateTime now)
    {
        // Generate a prefix string for the current period (for sequence tracking)
        return pattern.Template
            .Replace("{YYYY}", now.Year.ToString())
            .Replace("{YY}", now.Year.ToString().Substring(2))
            .Replace("{MM}", now.Month.ToString("D2"))
            .Replace("{DD}", now.Day.ToString("D2"))
            .Replace("{YYYYMMDD}", now.ToString("yyyyMMdd"))
            .Replace("{YYMMDD}", now.ToString("yyMMdd"))
            .Replace("{####}", "")
            .Replace("{#}", "")
            .Replace("{RANDOM}", "")
            .TrimEnd('-', '_', ' ');
    }

    private string GetSequenceCacheKey(DbObjectId merchantId, NumberPattern pattern, DocumentType documentType, DateTime now)
    {
        // Create a cache key that represents the current sequence period
        var periodKey = pattern.ResetDaily ? now.ToString("yyyyMMdd") : 
                       pattern.ResetMonthly ? now.ToString("yyyyMM") : 
                       pattern.ResetAnnually ? now.Year.ToString() : "never";
        
        // The template is not part of the key, so two patterns for the same merchant and document
        // type within one period share a counter.
        return $"{SequenceCachePrefix}{merchantId}_{documentType}_{periodKey}";
    }
}

/// <summary>
/// Utility class for creating common number pattern examples for different merchant types.
/// </summary>
public static class NumberPatternExamples
{
    /// <summary>
    /// Gets number patterns for a typical e-commerce merchant.
    /// </summary>
    public static NumberGenerationPatterns GetEcommercePatterns()
    {
        // The same templates as the built-in defaults, except that no quote or credit note pattern
        // is set. Those types therefore fall back to GetDefaultPattern.
        return new NumberGenerationPatterns
        {
            SalesOrderPattern = new NumberPattern
            {
                Template = "ORD-{YYYYMMDD}-{####}",
                StartNumber = 1,
                SequenceDigits = 4,
                ResetDaily = true,
                IsEnabled = true
            },
            InvoicePattern = new NumberPattern
            {
                Template = "INV-{YYYY}-{####}",
                StartNumber = 1,
                SequenceDigits = 4,
                ResetAnnually = true,
                IsEnabled = true
            },
            PaymentTransactionPattern = new NumberPattern
            {
                Template = "PAY-{YYYYMMDD}-{####}",
                StartNumber = 1,
                SequenceDigits = 4,
                ResetDaily = true,
                IsEnabled = true
            },
            CustomerPattern = new NumberPattern
            {
                Template = "CUS-{YYYY}-{####}",
                StartNumber = 1,
                SequenceDigits = 4,
                ResetAnnually = true,
                IsEnabled = true
            },
            ProductStockOperationLogPattern = new NumberPattern
            {
                Template = "SOP-{YYYYMMDD}-{####}",
                StartNumber = 1,
                SequenceDigits = 4,
                ResetDaily = true,
                IsEnabled = true
            },
            ShipmentPattern = new NumberPattern
            {
                Template = "SHP-{YYYYMMDD}-{####}",
                StartNumber = 1,
                SequenceDigits = 4,
                ResetDaily = true,
                IsEnabled = true
            },
            SubscriptionPattern = new NumberPattern
            {
                Template = "SUB-{YYYY}-{####}",
                StartNumber = 1,
                SequenceDigits = 4,
                ResetAnnually = true,
                IsEnabled = true
            },
            ManufacturerPattern = new NumberPattern
            {
                Template = "MFG-{YYYY}-{####}",
                StartNumber = 1,
                SequenceDigits = 4,
                ResetAnnually = true,
                IsEnabled = true
            }
        };
    }

    /// <summary>
    /// Gets number patterns for a B2B merchant.
    /// </summary>
    public static NumberGenerationPatterns GetB2BPatterns()
    {
        return new NumberGenerationPatterns
        {
            SalesOrderPattern = new NumberPattern
            {
                Template = "SO-{YYYY}-{####}",
                StartNumber = 1,
                SequenceDigits = 5,
                ResetAnnually = true,
                IsEnabled = true
            },
            InvoicePattern = new NumberPattern
            {
                Template = "INV-{YYYY}-{####}",
                StartNumber = 1,
                SequenceDigits = 5,
                ResetAnnually = true,
                IsEnabled = true
            },
            QuotePattern = new NumberPattern
            {
                Template = "QUO-{YYYY}-{####}",
                StartNumber = 1,
                SequenceDigits = 4,
                ResetAnnually = true,
                IsEnabled = true
            },
            CustomerPattern = new NumberPattern
            {
                Template = "CLI-{YYYY}-{####}",
                StartNumber = 1,
                SequenceDigits = 5,
                ResetAnnually = true,
                IsEnabled = true
            },
            ManufacturerPattern = new NumberPattern
            {
                Template = "SUP-{YYYY}-{####}",
                StartNumber = 1,
                SequenceDigits = 4,
                ResetAnnually = true,
                IsEnabled = true
            }
        };
    }

    /// <summary>
    /// Gets number patterns for a service-based merchant.
    /// </summary>
    public static NumberGenerationPatterns GetServicePatterns()
    {
        return new NumberGenerationPatterns
        {
            SalesOrderPattern = new NumberPattern
            {
                Template = "SVC-{YYYYMM}-{####}",
                StartNumber = 1,
                SequenceDigits = 4,
                ResetMonthly = true,
                IsEnabled = true
            },
            InvoicePattern = new NumberPattern
            {
                Template = "INV-{YYYYMM}-{####}",
                StartNumber = 1,
                SequenceDigits = 4,
                ResetMonthly = true,
                IsEnabled = true
            }
        };
    }

    /// <summary>
    /// Gets number patterns for a retail merchant with location prefixes.
    /// </summary>
    public static NumberGenerationPatterns GetRetailPatterns()
    {
        return new NumberGenerationPatterns
        {
            SalesOrderPattern = new NumberPattern
            {
                Template = "{PREFIX}-{YYYYMMDD}-{####}",
                Prefix = "RTL",
                StartNumber = 1,
                SequenceDigits = 4,
                ResetDaily = true,
                IsEnabled = true
            },
            InvoicePattern = new NumberPattern
            {
                Template = "INV-{YYYYMMDD}-{####}",
                StartNumber = 1,
                SequenceDigits = 4,
                ResetDaily = true,
                IsEnabled = true
            }
        };
    }

    /// <summary>
    /// Gets number patterns for international merchants with merchant code prefixes.
    /// </summary>
    public static NumberGenerationPatterns GetInternationalPatterns()
    {
        return new NumberGenerationPatterns
        {
            SalesOrderPattern = new NumberPattern
            {
                Template = "{MERCHANT_CODE}-ORD-{YYYY}-{####}",
                StartNumber = 1,
                SequenceDigits = 5,
                ResetAnnually = true,
                IsEnabled = true
            },
            InvoicePattern = new NumberPattern
            {
                Template = "{MERCHANT_CODE}-INV-{YYYY}-{####}",
                StartNumber = 1,
                SequenceDigits = 5,
                ResetAnnually = true,
                IsEnabled = true
            }
        };
    }

    /// <summary>
    /// Gets simple sequential patterns without date information.
    /// </summary>
    public static NumberGenerationPatterns GetSimplePatterns()
    {
        // The sales order template has no date part but still resets each year. This makes the
        // period cache key change yearly, so numbers from different years can share the same text.
        return new NumberGenerationPatterns
        {
            SalesOrderPattern = new NumberPattern
            {
                Template = "{####}",
                StartNumber = 1,
                SequenceDigits = 4,
                ResetAnnually = true,
                IsEnabled = true
            },
            InvoicePattern = new NumberPattern
            {
                Template = "INV-{####}",
                StartNumber = 1,
                SequenceDigits = 4,
                ResetAnnually = false,
                IsEnabled = true
            }
        };
    }
}

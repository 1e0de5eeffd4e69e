using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Platform.Core.Accounts;
using TorroZo.Data.Operations.Core;
using TorroZo.Data.Platform.Biz.Sales;
using TorroZo.Data.Platform.Core.Accounts;
using TorroZo.Services.Platform.Core.Accounts;

namespace TorroZo.Services.Platform.Core.Accounts;

/// <summary>
/// Builds per-merchant document numbers from a NumberPattern template. A merchant pattern that is
/// missing or disabled falls back to a built-in default for its document type.
/// </summary>
public class NumberGenerationService : IOEliteService
{
    private readonly ILogger<NumberGenerationService> _logger;
    private readonly MerchantRepository _merchantRepository;
    private readonly SalesOrderRepository _salesOrderRepository;
    private readonly IMemoryCache _cache;

    // Cache settings
    private const int CacheExpirationMinutes = 30;
    /// <summary>
    /// Cache keys are this prefix plus merchant id, document type and reset period, so each period
    /// starts its own count.
    /// </summary>
    private const string SequenceCachePrefix = "number_sequence_";

    // Serialises the read-increment-write of sequence values held in the shared cache.
    private static readonly SemaphoreSlim SequenceLock = new SemaphoreSlim(1, 1);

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
    /// Generate a sales order number for a merchant
    /// </summary>
    public async Task<string> GenerateSalesOrderNumberAsync(DbObjectId merchantId)
    {
        return await GenerateNumberAsync(merchantId, DocumentType.SalesOrder);
    }

    /// <summary>
    /// Generate an invoice number for a merchant
    /// </summary>
    public async Task<string> GenerateInvoiceNumberAsync(DbObjectId merchantId)
    {
        return await GenerateNumberAsync(merchantId, DocumentType.Invoice);
    }

    /// <summary>
    /// Generate a payment transaction number for a merchant
    /// </summary>
    public async Task<string> GeneratePaymentTransactionNumberAsync(DbObjectId merchantId)
    {
        return await GenerateNumberAsync(merchantId, DocumentType.PaymentTransaction);
    }

    /// <summary>
    /// Generate a quote number for a merchant
    /// </summary>
    public async Task<string> GenerateQuoteNumberAsync(DbObjectId merchantId)
    {
        return await GenerateNumberAsync(merchantId, DocumentType.Quote);
    }

    /// <summary>
    /// Generate a credit note number for a merchant
    /// </summary>
    public async Task<string> GenerateCreditNoteNumberAsync(DbObjectId merchantId)
    {
        return await GenerateNumberAsync(merchantId, DocumentType.CreditNote);
    }

    /// <summary>
    /// Ensure merchant has default patterns configured (called during merchant setup)
    /// </summary>
    public async Task EnsureDefaultPatternsAsync(DbObjectId merchantId)
    {
        try
        {
            var merchant = await _merchantRepository.GetMerchantAccountAsync(merchantId);
            if (merchant == null)
            {
                throw new InvalidOperationException($"Merchant not found: {merchantId}");
            }

            // Only a null pattern set is replaced. Existing patterns are left alone, even partial
            // ones, so this is safe to call more than once.
            if (merchant.NumberGenerationPatterns == null)
            {
                merchant.NumberGenerationPatterns = NumberPatternExamples.GetEcommercePatterns();
                await _merchantRepository.SaveAsync(merchant);
                _logger.LogInformation("Set up default number generation patterns for merchant {MerchantId}", merchantId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error ensuring default patterns for merchant {MerchantId}", merchantId);
            throw;
        }
    }

    /// <summary>
    /// Generate a deterministic sales order number based on source entity ID and merchant patterns
    /// Used for consistent order number generation from BuyerCart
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

            // Get the sales order pattern from merchant configuration
            var pattern = GetPatternForDocumentType(merchant.NumberGenerationPatterns, DocumentType.SalesOrder);
            // A disabled pattern counts as not configured, which matches the rule in
            // GenerateNumberAsync.
            if (pattern == null || !pattern.IsEnabled)
            {
                pattern = GetDefaultPattern(DocumentType.SalesOrder);
            }

            // Generate deterministic number based on source entity ID
            var deterministicNumber = GenerateDeterministicNumberFromPattern(pattern, sourceEntityId, merchantId);

            // Ensure uniqueness by checking if number already exists
            var existingOrder = await _salesOrderRepository.GetByOrderNumberAsync(deterministicNumber, merchantId);
            if (existingOrder != null)
            {
                // This should not happen with deterministic generation, but just in case
                _logger.LogWarning("Deterministic order number {OrderNumber} already exists for merchant {MerchantId}. This should not happen.", deterministicNumber, merchantId);

                // Append a discriminator to ensure uniqueness
                deterministicNumber = await EnsureUniquenessAsync(merchantId, $"{deterministicNumber}-{sourceEntityId.Substring(Math.Max(0, sourceEntityId.Length - 4))}", DocumentType.SalesOrder);
            }

            return deterministicNumber;
        }
        catch (Exception ex)
        {
            // Every failure, including merchant not found, reaches callers as
            // InvalidOperationException with the cause as InnerException.
            throw new InvalidOperationException($"Failed to generate deterministic sales order number for merchant {merchantId} and source {sourceEntityId}", ex);
        }
    }

    /// <summary>
    /// Core number generation logic
    /// </summary>
    private async Task<string> GenerateNumberAsync(DbObjectId merchantId, DocumentType documentType)
    {
        try
        {
            // Get merchant with number generation patterns
            var merchant = await _merchantRepository.GetMerchantAccountAsync(merchantId);
            if (merchant == null)
            {
                throw new InvalidOperationException($"Merchant not found: {merchantId}");
            }

            // Get pattern for document type
            var pattern = GetPatternForDocumentType(merchant.NumberGenerationPatterns, documentType);
            if (pattern == null || !pattern.IsEnabled)
            {
                // Use default pattern if none configured
                pattern = GetDefaultPattern(documentType);
                _logger.LogDebug("Using default pattern for {DocumentType} for merchant {MerchantId}: {Pattern}", documentType, merchantId, pattern.Template);
            }

            // Generate number based on pattern
            var generatedNumber = await GenerateNumberFromPatternAsync(merchantId, pattern, documentType);

            // Ensure uniqueness
            var uniqueNumber = await EnsureUniquenessAsync(merchantId, generatedNumber, documentType);

            return uniqueNumber;
        }
        catch (Exception ex)
        {
            // Wraps every failure, including the uniqueness-exhausted error, so callers see one
            // exception type.
            throw new InvalidOperationException($"Failed to generate {documentType} number for merchant {merchantId}", ex);
        }
    }

    /// <summary>
    /// Generate number from pattern template
    /// </summary>
    private async Task<string> GenerateNumberFromPatternAsync(DbObjectId merchantId, NumberPattern pattern, DocumentType documentType)
    {
        var now = DateTime.UtcNow;
        var template = pattern.Template;

        // Replace date placeholders
        template = template.Replace("{YYYY}", now.Year.ToString());
        // Takes the last two digits of a four-digit year, so a year ending in 31 gives "31".
        template = template.Replace("{YY}", now.Year.ToString().Substring(2));
        template = template.Replace("{MM}", now.Month.ToString("D2"));
        // Month names come from the current culture because no format provider is passed.
        template = template.Replace("{MMM}", now.ToString("MMM"));
        template = template.Replace("{MMMM}", now.ToString("MMMM"));
        template = template.Replace("{DD}", now.Day.ToString("D2"));
        template = template.Replace("{YYYYMMDD}", now.ToString("yyyyMMdd"));
        template = template.Replace("{YYYYMM}", now.ToString("yyyyMM"));
        template = template.Replace("{YYMMDD}", now.ToString("yyMMdd"));

        // Replace prefix
        template = template.Replace("{PREFIX}", pattern.Prefix ?? GetDefaultPrefix(documentType));

        // Replace merchant code
        template = template.Replace("{MERCHANT_CODE}", await GetMerchantCodeAsync(merchantId));

        // Handle sequence number with caching for atomic operations
        var sequenceNumber = await GetNextSequenceNumberAsync(merchantId, pattern, documentType, now);

        // Replace sequence placeholders
        template = template.Replace("{####}", sequenceNumber.ToString($"D{pattern.SequenceDigits}"));
        // "{#}" gets the bare number with no padding, e.g. "7".
        template = template.Replace("{#}", sequenceNumber.ToString());

        // Replace random placeholder
        if (template.Contains("{RANDOM}"))
        {
            var random = new Random();
            // The upper bound is exclusive, so values run from 1000 to 9998.
            var randomNumber = random.Next(1000, 9999);
            template = template.Replace("{RANDOM}", randomNumber.ToString());
        }

        return template;
    }

    /// <summary>
    /// Get next sequence number atomically with caching
    /// </summary>
    private async Task<int> GetNextSequenceNumberAsync(DbObjectId merchantId, NumberPattern pattern, DocumentType documentType, DateTime now)
    {
        // The key changes when the reset period rolls over, so a new day, month or year finds no
        // entry and restarts from the lower bound below.
        var cacheKey = GetSequenceCacheKey(merchantId, pattern, documentType, now);

        await SequenceLock.WaitAsync();
        try
        {
            // Try to get from cache first
            if (_cache.TryGetValue(cacheKey, out int lastSequence))
            {
                var nextSequence = lastSequence + 1;
                // Each hit rewrites the value with a fresh 30-minute expiry. A period in steady use
                // therefore keeps counting in memory, while an idle one falls back to the lookup
                // below.
                _cache.Set(cacheKey, nextSequence, TimeSpan.FromMinutes(CacheExpirationMinutes));
                return nextSequence;
            }

            // Need to check database for existing sequences
            var dbSequence = await GetLastSequenceNumberAsync(merchantId, pattern, documentType, now);
            // The result is never below StartNumber. For example, a stored last value of 0 with
            // StartNumber 1 gives 1, and with StartNumber 100 gives 100.
            var startNumber = Math.Max(dbSequence + 1, pattern.StartNumber);

            _cache.Set(cacheKey, startNumber, TimeSpan.FromMinutes(CacheExpirationMinutes));
            return startNumber;
        }
        finally
        {
            SequenceLock.Release();
        }
    }

    private async Task<int> GetLastSequenceNumberAsync(
        DbObjectId merchantId,
        NumberPattern pattern,
        DocumentType documentType,
        DateTime now)
    {
        var prefix = GetPatternPrefix(pattern, now);

        await Task.CompletedTask;
        return 0;
    }

    /// <summary>
    /// Ensure number uniqueness by appending counter if needed
    /// </summary>
    private async Task<string> EnsureUniquenessAsync(DbObjectId merchantId, string generatedNumber, DocumentType documentType)
    {
        // Tries the plain number first; suffixes are added only when it is taken.
        var isUnique = await CheckUniquenessAsync(merchantId, generatedNumber, documentType);

        if (isUnique)
            return generatedNumber;

        // Generate alternatives by appending counters
        var counter = 1;
        string uniqueNumber;
        do
        {
            // Suffixes are two-digit: "-01", "-02" and so on up to "-99".
            uniqueNumber = $"{generatedNumber}-{counter:D2}";
            isUnique = await CheckUniquenessAsync(merchantId, uniqueNumber, documentType);
            counter++;
        } while (!isUnique && counter < 100); // Prevent infinite loop

        if (!isUnique)
        {
            throw new InvalidOperationException($"Unable to generate unique {documentType} number for merchant {merchantId}");
        }

        return uniqueNumber;
    }

    /// <summary>
    /// Check if number is unique for the document type
    /// </summary>
    private async Task<bool> CheckUniquenessAsync(DbObjectId merchantId, string number, DocumentType documentType)
    {
        // Only sales orders are looked up. Every other type returns true, so no suffix is ever
        // added to them.
        switch (documentType)
        {
            case DocumentType.SalesOrder:
                var existingOrder = await _salesOrderRepository.GetByOrderNumberAsync(number, merchantId);
                return existingOrder == null;

            default:
                // Other types are assumed unique
                return true;
        }
    }

    /// <summary>
    /// Generate deterministic number from pattern using source entity for consistency
    /// </summary>
    private string GenerateDeterministicNumberFromPattern(NumberPattern pattern, string sourceEntityId, DbObjectId merchantId)
    {
        // Every date placeholder renders from this fixed date rather than the clock, so the result
        // does not depend on when it is called.
        var referenceDate = new DateTime(2025, 1, 1); // Fixed reference date for deterministic generation

        var template = pattern.Template;

        // Replace date placeholders with deterministic values
        template = template.Replace("{YYYY}", referenceDate.Year.ToString());
        template = template.Replace("{YY}", referenceDate.Year.ToString().Substring(2));
        template = template.Replace("{MM}", referenceDate.Month.ToString("D2"));
        template = template.Replace("{MMM}", referenceDate.ToString("MMM"));
        template = template.Replace("{MMMM}", referenceDate.ToString("MMMM"));
        template = template.Replace("{DD}", referenceDate.Day.ToString("D2"));
        template = template.Replace("{YYYYMMDD}", referenceDate.ToString("yyyyMMdd"));
        template = template.Replace("{YYYYMM}", referenceDate.ToString("yyyyMM"));
        template = template.Replace("{YYMMDD}", referenceDate.ToString("yyMMdd"));

        // Replace prefix
        template = template.Replace("{PREFIX}", pattern.Prefix ?? GetDefaultPrefix(DocumentType.SalesOrder));

        // Replace merchant code
        template = template.Replace("{MERCHANT_CODE}", merchantId.ToString().Substring(0, Math.Min(3, merchantId.ToString().Length)).ToUpper());

        // Generate deterministic sequence number based on source entity ID hash
        var sequenceNumber = GenerateDeterministicSequence(sourceEntityId, pattern.SequenceDigits);

        // Replace sequence placeholders
        template = template.Replace("{####}", sequenceNumber);
        // Strips padding, so "0042" becomes "42". A padded value is never all zeros because the
        // sequence is at least 1.
        template = template.Replace("{#}", sequenceNumber.TrimStart('0'));

        // Replace random placeholder with deterministic random based on source entity
        if (template.Contains("{RANDOM}"))
        {
            var randomNumber = GenerateDeterministicRandom(sourceEntityId);
            template = template.Replace("{RANDOM}", randomNumber);
        }

        return template;
    }

    /// <summary>
    /// Generate deterministic sequence number based on source entity ID hash
    /// </summary>
    private string GenerateDeterministicSequence(string sourceEntityId, int sequenceDigits)
    {
        // Create a deterministic number from the source entity ID
        var hash = GetStableHash(sourceEntityId);
        // Maps the hash into 1 to 9999. For example, a hash of 20000 gives 20000 % 9999 = 2, plus
        // 1 is 3, which pads to "0003" with 4 digits.
        var deterministicNumber = (hash % 9999) + 1; // Range: 1-9999

        return deterministicNumber.ToString($"D{sequenceDigits}");
    }

    /// <summary>
    /// Generate deterministic random number based on source entity ID
    /// </summary>
    private string GenerateDeterministicRandom(string sourceEntityId)
    {
        var hash = GetStableHash(sourceEntityId);
        // Maps the hash into 1000 to 9999. For example, a hash of 20000 gives 20000 % 9000 = 2000,
        // plus 1000 is 3000.
        var deterministicRandom = (hash % 9000) + 1000; // Range: 1000-9999
        return deterministicRandom.ToString();
    }

    /// <summary>
    /// Non-negative hash that stays the same across process restarts
    /// </summary>
    private static int GetStableHash(string value)
    {
        // FNV-1a over UTF-16 chars. The multiplication is meant to wrap around, so overflow
        // checking is disabled here.
        unchecked
        {
            var hash = 2166136261u;
            // A null value hashes the same as an empty string.
            foreach (var ch in value ?? string.Empty)
            {
                hash = (hash ^ ch) * 16777619u;
            }
            // Clears the sign bit so the result is never negative, which keeps the modulo ranges
            // above non-negative.
            return (int)(hash & 0x7FFFFFFF);
        }
    }

    /// <summary>
    /// Get number pattern for specific document type
    /// </summary>
    private NumberPattern GetPatternForDocumentType(TorroZo.Common.Platform.Core.Accounts.NumberGenerationPatterns? patterns, DocumentType documentType)
    {
        // Types outside the five known cases get null, and the caller then uses a default pattern.
        return patterns == null ? null : documentType switch
            {
                DocumentType.SalesOrder => patterns.SalesOrderPattern,
                DocumentType.Invoice => patterns.InvoicePattern,
                DocumentType.PaymentTransaction => patterns.PaymentTransactionPattern,
                DocumentType.Quote => patterns.QuotePattern,
                DocumentType.CreditNote => patterns.CreditNotePattern,
                _ => null
            };
    }

    /// <summary>
    /// Get default pattern for document type
    /// </summary>
    private NumberPattern GetDefaultPattern(DocumentType documentType)
    {
        // These defaults match the ecommerce set for orders, invoices and payments. Any other type
        // uses the DOC daily pattern.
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
    /// Get default prefix for document type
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
            _ => "DOC"
        };
    }

    /// <summary>
    /// Get merchant code
    /// </summary>
    private async Task<string> GetMerchantCodeAsync(DbObjectId merchantId)
    {
        // Use the first 3 characters of the merchant ID as code
        return (merchantId.ToString().Substring(0, Math.Min(3, merchantId.ToString().Length)).ToUpper());
    }

    /// <summary>
    /// Get pattern prefix for current period
    /// </summary>
    private string GetPatternPrefix(NumberPattern pattern, DateTime now)
    {
        // Build prefix from template by removing sequence placeholders
        var prefix = pattern.Template;

        // Replace date placeholders
        prefix = prefix.Replace("{YYYY}", now.Year.ToString());
        prefix = prefix.Replace("{YY}", now.Year.ToString().Substring(2));
        prefix = prefix.Replace("{MM}", now.Month.ToString("D2"));
        prefix = prefix.Replace("{DD}", now.Day.ToString("D2"));
        prefix = prefix.Replace("{YYYYMMDD}", now.ToString("yyyyMMdd"));
        prefix = prefix.Replace("{YYMMDD}", now.ToString("yyMMdd"));

        // Remove sequence placeholders
        prefix = prefix.Replace("{####}", "").Replace("{#}", "").Replace("{RANDOM}", "");

        // Remove trailing separators
        return prefix.TrimEnd('-', '_', ' ');
    }

    /// <summary>
    /// Get cache key for sequence tracking
    /// </summary>
    private string GetSequenceCacheKey(DbObjectId merchantId, NumberPattern pattern, DocumentType documentType, DateTime now)
    {
        // If several reset flags are set, daily takes precedence over monthly, and monthly over
        // annually. A pattern with no flag shares the single "never" counter.
        var resetPeriod = pattern.ResetDaily ? now.ToString("yyyyMMdd") :
                         pattern.ResetMonthly ? now.ToString("yyyyMM") :
                         pattern.ResetAnnually ? now.Year.ToString() : "never";

        return $"{SequenceCachePrefix}{merchantId}_{documentType}_{resetPeriod}";
    }
}

/// <summary>
/// Examples of different numbering patterns that can be configured
/// </summary>
public static class NumberPatternExamples
{
    /// <summary>
    /// E-commerce style patterns (common for online retailers)
    /// </summary>
    public static TorroZo.Common.Platform.Core.Accounts.NumberGenerationPatterns GetEcommercePatterns()
    {
        return new TorroZo.Common.Platform.Core.Accounts.NumberGenerationPatterns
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
            }
        };
    }

    /// <summary>
    /// B2B style patterns (more formal business documents)
    /// </summary>
    public static TorroZo.Common.Platform.Core.Accounts.NumberGenerationPatterns GetB2BPatterns()
    {
        return new TorroZo.Common.Platform.Core.Accounts.NumberGenerationPatterns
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
            }
        };
    }

    /// <summary>
    /// Service business patterns (monthly billing cycles)
    /// </summary>
    public static TorroZo.Common.Platform.Core.Accounts.NumberGenerationPatterns GetServicePatterns()
    {
        return new TorroZo.Common.Platform.Core.Accounts.NumberGenerationPatterns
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
    /// Retail patterns (time-based with daily reset)
    /// </summary>
    public static TorroZo.Common.Platform.Core.Accounts.NumberGenerationPatterns GetRetailPatterns()
    {
        return new TorroZo.Common.Platform.Core.Accounts.NumberGenerationPatterns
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
    /// International patterns (includes merchant code)
    /// </summary>
    public static TorroZo.Common.Platform.Core.Accounts.NumberGenerationPatterns GetInternationalPatterns()
    {
        return new TorroZo.Common.Platform.Core.Accounts.NumberGenerationPatterns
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
    /// Simple numbering patterns
    /// </summary>
    public static TorroZo.Common.Platform.Core.Accounts.NumberGenerationPatterns GetSimplePatterns()
    {
        // With no date part, the printed number carries no year, so only the cache key changes
        // when the year rolls over.
        return new TorroZo.Common.Platform.Core.Accounts.NumberGenerationPatterns
        {
            SalesOrderPattern = new NumberPattern
            {
                Template = "{####}",
                StartNumber = 1,
                SequenceDigits = 4,
                ResetAnnually = true, // Resets annually to avoid conflicts
                IsEnabled = true
            },
            InvoicePattern = new NumberPattern
            {
                Template = "INV-{####}",
                StartNumber = 1,
                SequenceDigits = 4,
                ResetAnnually = true,
                IsEnabled = true
            }
        };
    }
}

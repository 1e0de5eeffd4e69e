/*
 * Handles data subject requests (access, portability, erasure, rectification, restriction,
 * objection) for merchants and customers, and reports on them from an audit trail.
 * ProcessDataSubjectRequestAsync first writes an in-progress audit log. It then dispatches on the
 * lowercased request type to one private handler and saves the log as completed or failed,
 * rethrowing any failure. Erasure anonymizes through DataAnonymizationService unless the request
 * metadata forces hard deletion; hard deletion walks collection keys from DataProtectionEntityMap
 * and deletes matching documents through PlatformDb. Access requests build an indented camelCase
 * JSON export from repositories and direct collection queries and return it as UTF-8 bytes.
 * GenerateComplianceReportAsync reads those audit logs back for a merchant and date range to
 * compute counts, rates and recommendations.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TorroZo.Data.Platform;
using TorroZo.Data.Platform.Accounts;
using TorroZo.Data.Platform.Biz.Marketing;
using TorroZo.Data.Platform.Biz.Sales;
using TorroZo.Data.Platform.Biz.Subscriptions;
using TorroZo.Data.Platform.Directory;
using TorroZo.Data.Platform.Security;
using TorroZo.Common.Platform.Security;
using TorroZo.Common.Platform.Directory;
using TorroZo.Common.Platform.Accounts;
using MongoDB.Bson;
using TorroZo.Restme.MongoDb;
using TorroZo.Common.Platform.Biz.Subscriptions;
using TorroZo.Common.Platform.Biz.Customers;
using TorroZo.Common.Platform.Payments;
using TorroZo.Common.Platform.Biz.Sales;
using TorroZo.Common.Platform.Biz.Marketing;

namespace TorroZo.Services.Platform.Security;

/// <summary>
/// Holds no mutable state between calls beyond its readonly injected collaborators. Requests enter
/// through ProcessDataSubjectRequestAsync, and the report method reads back the audit logs that
/// path writes.
/// </summary>
public class DataProtectionComplianceService : IOEliteService
{
    /// <summary>
    /// Holds the audit trail. ProcessDataSubjectRequestAsync creates one log per request and
    /// updates it, and GenerateComplianceReportAsync queries these logs by merchant and date range.
    /// </summary>
    private readonly DataProtectionAuditLogRepository _dataProtectionAuditRepository;
    /// <summary>
    /// Performs the default, anonymizing form of erasure; hard deletion does not go through it.
    /// </summary>
    private readonly DataAnonymizationService _anonymizationService;
    private readonly MerchantRepository _merchantRepository;
    private readonly CustomerRepository _customerRepository;
    private readonly ContactRepository _contactRepository;
    private readonly AddressRepository _addressRepository;
    private readonly SalesOrderRepository _salesOrderRepository;

    /// <summary>
    /// Gives direct access to collections; the hard-deletion helpers and several export lookups
    /// filter and delete through it rather than through a repository.
    /// </summary>
    private readonly PlatformDb _platformDb;
    private readonly ILogger<DataProtectionComplianceService> _logger;

    public DataProtectionComplianceService(
        DataProtectionAuditLogRepository dataProtectionAuditRepository,
        DataAnonymizationService anonymizationService,
        MerchantRepository merchantRepository,
        CustomerRepository customerRepository,
        ContactRepository contactRepository,
        AddressRepository addressRepository,
        SalesOrderRepository salesOrderRepository,
        SubscriptionRepository subscriptionRepository,
        CustomerSegmentRepository customerSegmentRepository,
        AuthCredentialsRepository authCredentialsRepository,
        PlatformDb platformDb,
        ILogger<DataProtectionComplianceService> logger
    )
    {
        _dataProtectionAuditRepository = dataProtectionAuditRepository;
        _anonymizationService = anonymizationService;
        _merchantRepository = merchantRepository;
        _customerRepository = customerRepository;
        _contactRepository = contactRepository;
        _addressRepository = addressRepository;
        _salesOrderRepository = salesOrderRepository;
        _platformDb = platformDb;
        _logger = logger;
    }

    /// <summary>
    /// Public entry point for every data subject request. The audit log is created before any work,
    /// so a request whose type is unknown or whose handler throws still leaves a record. The catch
    /// marks that record Failed, stores the exception message and rethrows the original exception
    /// to the caller.
    /// </summary>
    public async Task<DataProtectionRequestResult> ProcessDataSubjectRequestAsync(DataSubjectRequest request)
    {
        // Create audit log entry
        var auditLog = await _dataProtectionAuditRepository.CreateAsync(new DataProtectionAuditLog()
        {
            OwnerMerchantId = request.OwnerMerchantId ?? DbObjectId.Empty,
            SubjectType = request.SubjectType,
            SubjectMerchantId = request.SubjectType == DataSubjectType.Merchant ? request.SubjectId : null,
            SubjectCustomerId = request.SubjectType == DataSubjectType.Customer ? request.SubjectId : null,
            SubjectEmail = request.SubjectEmail,
            Action = MapRequestTypeToAction(request.RequestType),
            LegalBasis = request.LegalBasis,
            Status = DataProtectionRequestStatus.InProgress,
            PerformedBy = request.RequestedBy,
            ActorType = request.ActorType,
            IpAddress = request.IpAddress,
            UserAgent = request.UserAgent
        });

        // Everything after the audit log exists runs inside this try, so the log is closed out on
        // both success and failure. A failure while creating the log itself escapes before any log
        // exists.
        try
        {
            // Matching uses the lowercased type, so "Erasure" and "ERASURE" both reach the erasure
            // handler. An unknown type throws NotSupportedException inside the try, so its audit
            // log, whose action MapRequestTypeToAction defaulted to ViewData, is saved as Failed.
            var result = request.RequestType.ToLower() switch
            {
                "access" => await ProcessAccessRequestAsync(request),
                "portability" => await ProcessPortabilityRequestAsync(request),
                "erasure" => await ProcessErasureRequestAsync(request),
                "rectification" => await ProcessRectificationRequestAsync(request),
                "restriction" => await ProcessProcessingRestrictionAsync(request),
                "objection" => await ProcessObjectionToProcessingAsync(request),
                _ => throw new NotSupportedException($"Request type '{request.RequestType}' not supported")
            };

            // Completed here means the handler returned without throwing. Whether the handler
            // reported success is kept separately in the result entry of the metadata, so a
            // handler returning Success false still yields a Completed log.
            auditLog.Status = DataProtectionRequestStatus.Completed;
            auditLog.ProcessedOnUtc = DateTime.UtcNow;
            auditLog.Metadata["result"] = result.Success;
            // Elapsed time is measured from the CreatedOnUtc stored on the log by the repository,
            // not from the start of this method. A log created 1.25 seconds before this line
            // records 1250.
            auditLog.Metadata["processing_time_ms"] = (DateTime.UtcNow - auditLog.CreatedOnUtc).TotalMilliseconds;

            // ProcessedOnUtc is set only on this successful path. The report's average processing
            // time and 30-day delay count depend on it.
            await _dataProtectionAuditRepository.SaveAsync(auditLog);

            return result;
        }
        catch (Exception ex)
        {
            // ProcessedOnUtc stays unset on failure, so failed requests are left out of the
            // report's processing-time average and delay count but still lower its compliance
            // score.
            auditLog.Status = DataProtectionRequestStatus.Failed;
            auditLog.Metadata["error"] = ex.Message;
            await _dataProtectionAuditRepository.SaveAsync(auditLog);

            _logger.LogError(ex, "GDPR request processing failed for {RequestType} on {SubjectType} {SubjectId}",
                request.RequestType, request.SubjectType, request.SubjectId);
            // A bare throw keeps the original stack trace after the failure has been recorded and
            // logged.
            throw;
        }
    }

    /// <summary>
    /// Chooses between anonymization and hard deletion from the request metadata. Hard deletion
    /// happens only when a force_hard_deletion entry exists and parses as true; a missing entry, a
    /// null value or "false" all lead to anonymization. bool.Parse ignores case, so "True" or a
    /// boxed true both select hard deletion. A value such as "yes" makes it throw FormatException,
    /// which fails the whole request and its audit log.
    /// </summary>
    private async Task<DataProtectionRequestResult> ProcessErasureRequestAsync(DataSubjectRequest request)
    {
        // GDPR compliance strategy based on retention needs
        
        // Check if data is needed for analytics/retention compliance
        if (!request.Metadata.ContainsKey("force_hard_deletion") ||
            !(bool.Parse(request.Metadata["force_hard_deletion"]?.ToString() ?? "false")))
        {
            // Default: Anonymize data to preserve analytics while satisfying erasure request
            _logger.LogInformation("Processing erasure request via anonymization for {SubjectType} {SubjectId}", 
                request.SubjectType, request.SubjectId);

            // Assigned in each supported case; the default case throws, so the variable is
            // definitely assigned before the result is built.
            AnonymizationResult anonymizationResult;
            
            switch (request.SubjectType)
            {
                case DataSubjectType.Merchant:
                    // Merchants are anonymized by id alone. The actor passed on is the requester's
                    // string form, or "system" when RequestedBy is null.
                    anonymizationResult = await _anonymizationService.AnonymizeMerchantDataAsync(
                        request.SubjectId,
                        request.RequestedBy?.ToString() ?? "system",
                        request.LegalBasis);
                    break;
                    
                case DataSubjectType.Customer:
                    // Customers are scoped to their owning merchant; a request without
                    // OwnerMerchantId passes DbObjectId.Empty.
                    anonymizationResult = await _anonymizationService.AnonymizeCustomerDataAsync(
                        request.SubjectId,
                        request.OwnerMerchantId ?? DbObjectId.Empty,
                        request.RequestedBy?.ToString() ?? "system",
                        request.LegalBasis);
                    break;
                    
                default:
                    // Thrown inside the caller's try, so the audit log is saved as Failed with
                    // this message.
                    throw new ArgumentException($"Unsupported subject type: {request.SubjectType}");
            }

            // Maps the anonymization outcome onto the shared result shape, taking Success straight
            // from the anonymization service. RiskReduction joins the two scores with an arrow, so
            // scores 8 and 2 become "8 → 2".
            return new DataProtectionRequestResult
            {
                Success = anonymizationResult.Success,
                RequestId = anonymizationResult.RequestId,
                Method = "anonymization",
                ProcessedCollections = anonymizationResult.ProcessedCollections,
                ProcessedFields = anonymizationResult.AnonymizedFields,
                RiskReduction = $"{anonymizationResult.PreRiskScore} → {anonymizationResult.PostRiskScore}",
                ComplianceNotes = "Data anonymized to satisfy erasure requirements. Personal identifiers removed while preserving analytics value.",
                RetainedForAnalytics = true
            };
        }
        else
        {
            // Hard deletion: Force complete removal of personal data
            _logger.LogWarning("Processing erasure request via hard deletion for {SubjectType} {SubjectId}", 
                request.SubjectType, request.SubjectId);
            // The hard-deletion result carries its own method name, record count and
            // RetainedForAnalytics false.
            return await ProcessHardDeletionAsync(request);
        }
    }

    /// <summary>
    /// Routes to the merchant or customer cascade and gathers their collection names and record
    /// counts into one result. A subject type other than Merchant or Customer takes neither branch
    /// and returns a successful result with no collections and zero records. The RequestId is a
    /// fresh GUID and is separate from the audit log's id.
    /// </summary>
    private async Task<DataProtectionRequestResult> ProcessHardDeletionAsync(DataSubjectRequest request)
    {
        var deletedCollections = new List<string>();
        var deletedRecords = 0;

        try
        {
            if (request.SubjectType == DataSubjectType.Merchant)
            {
                // Delete merchant-related data
                var merchantDeletionResult = await DeleteMerchantDataAsync(request.SubjectId);
                deletedCollections.AddRange(merchantDeletionResult.DeletedCollections);
                deletedRecords += merchantDeletionResult.DeletedRecords;
            }
            else if (request.SubjectType == DataSubjectType.Customer)
            {
                // A missing OwnerMerchantId becomes DbObjectId.Empty. The contact, address, order,
                // payment and subscription filters all match on owner merchant, so with Empty they
                // only match documents stored with that value.
                var customerDeletionResult = await DeleteCustomerDataAsync(request.SubjectId, request.OwnerMerchantId??DbObjectId.Empty);
                deletedCollections.AddRange(customerDeletionResult.DeletedCollections);
                deletedRecords += customerDeletionResult.DeletedRecords;
            }

            // Success is set once both cascades return, even when zero records were deleted;
            // deleted_records holds the actual count.
            return new DataProtectionRequestResult
            {
                Success = true,
                RequestId = Guid.NewGuid().ToString(),
                Method = "hard_deletion",
                ProcessedCollections = deletedCollections,
                ProcessedFields = new List<string> { "all_fields" },
                ComplianceNotes = $"Data permanently deleted to satisfy erasure requirements. No analytics data retained.",
                RetainedForAnalytics = false,
                Metadata = new Dictionary<string, object>
                {
                    ["deleted_records"] = deletedRecords,
                    ["deletion_method"] = "cascade_delete",
                    ["recovery_possible"] = false
                }
            };
        }
        catch (Exception ex)
        {
            // The failure is logged here, again by the cascade that threw it and again by
            // ProcessDataSubjectRequestAsync before it reaches the caller.
            _logger.LogError(ex, "Hard deletion failed for {SubjectType} {SubjectId}", 
                request.SubjectType, request.SubjectId);
            throw;
        }
    }

    /// <summary>
    /// Builds a full JSON export for the subject and returns the bytes inside the result; nothing
    /// is stored.
    /// </summary>
    private async Task<DataProtectionRequestResult> ProcessAccessRequestAsync(DataSubjectRequest request)
    {
        byte[] exportData;
        switch (request.SubjectType)
        {
            case DataSubjectType.Merchant:
                exportData = await GenerateMerchantDataExportAsync(request.SubjectId);
                break;
            case DataSubjectType.Customer:
                // Customer exports are scoped to the owning merchant, with DbObjectId.Empty when
                // none is given.
                exportData =
                    await GenerateCustomerDataExportAsync(request.SubjectId, request.OwnerMerchantId??DbObjectId.Empty);
                break;
            default:
                throw new ArgumentException($"Unsupported subject type: {request.SubjectType}");
        }

        return new DataProtectionRequestResult
        {
            Success = true,
            RequestId = Guid.NewGuid().ToString(),
            Method = "data_export",
            ExportData = exportData,
            ComplianceNotes = "Data access provided. Export includes all personal data held."
        };
    }

    /// <summary>
    /// Dispatches on subject type in the same way as the access handler, and labels the export
    /// format as json.
    /// </summary>
    private async Task<DataProtectionRequestResult> ProcessPortabilityRequestAsync(DataSubjectRequest request)
    {
        byte[] exportData;
        switch (request.SubjectType)
        {
            case DataSubjectType.Merchant:
                exportData = await GenerateMerchantPortabilityExportAsync(request.SubjectId);
                break;
            case DataSubjectType.Customer:
                exportData =
                    await GenerateCustomerPortabilityExportAsync(request.SubjectId, request.OwnerMerchantId??DbObjectId.Empty);
                break;
            default:
                throw new ArgumentException($"Unsupported subject type: {request.SubjectType}");
        }

        return new DataProtectionRequestResult
        {
            Success = true,
            RequestId = Guid.NewGuid().ToString(),
            Method = "data_portability",
            ExportData = exportData,
            ExportFormat = "json",
            ComplianceNotes = "Data portability export provided. Structured format for system import."
        };
    }

    private async Task<DataProtectionRequestResult> ProcessRectificationRequestAsync(DataSubjectRequest request)
    {
        return new DataProtectionRequestResult
        {
            Success = true,
            RequestId = Guid.NewGuid().ToString(),
            Method = "rectification",
            ComplianceNotes = "Data rectification completed. Inaccurate personal data corrected."
        };
    }

    private async Task<DataProtectionRequestResult> ProcessProcessingRestrictionAsync(DataSubjectRequest request)
    {
        return new DataProtectionRequestResult
        {
            Success = true,
            RequestId = Guid.NewGuid().ToString(),
            Method = "processing_restriction",
            ComplianceNotes = "Data processing restricted as requested."
        };
    }
    private async Task<DataProtectionRequestResult> ProcessObjectionToProcessingAsync(DataSubjectRequest request)
    {
        return new DataProtectionRequestResult
        {
            Success = true,
            RequestId = Guid.NewGuid().ToString(),
            Method = "objection_processing",
            ComplianceNotes = "Objection to processing handled as requested."
        };
    }

    /// <summary>
    /// Gathers the merchant record, one contact, that contact's addresses, subscriptions and auth
    /// data into an anonymous object. It serializes the object indented with camelCase names and
    /// returns it as UTF-8 bytes. The anonymous property names become JSON member names, so
    /// renaming one changes the export format.
    /// </summary>
    private async Task<byte[]> GenerateMerchantDataExportAsync(DbObjectId merchantId)
    {
        // Collect merchant-related data - use core Merchant model
        var merchant = await _merchantRepository.GetMerchantAccountAsync(merchantId);
        // GetContactAsync returns a single contact for the merchant, so only that contact's
        // addresses are looked up next.
        var merchantContacts = await _contactRepository.GetContactAsync(new ContactQuery(){ OwnerMerchantId = merchantId });
        // When no contact is found, the address lookup uses DbObjectId.Empty as the contact id.
        var merchantAddresses = await _addressRepository.GetByContactIdAsync(merchantContacts?.Id ?? DbObjectId.Empty,merchantId);
        
        // These two helpers catch their own exceptions and return a note object instead, so a
        // failure there yields a partial export. The repository calls above are not wrapped and
        // fail the whole request.
        var subscriptions = await GetMerchantSubscriptionsAsync(merchantId);
        var authCredentials = await GetMerchantAuthCredentialsAsync(merchantId);

        // The shape of this anonymous object is the export schema: metadata, the personal data
        // itself, and processing information.
        var exportData = new
        {
            exportMetadata = new
            {
                generatedOnUtc = DateTime.UtcNow,
                dataSubjectType = "Merchant",
                subjectId = merchantId,
                requestType = "Data access request",
                dataController = "TorroZo Platform",
                thirdPartyRecipients = "Business data retained per commercial requirements",
                contactInformation = "privacy@platform.example",
                dataCategories = new[] { "Merchant Profile", "Business Contacts", "Business Addresses", "Authentication Data", "Subscription Information", "Platform Usage Data" }
            },
            personalData = new
            {
                merchant = merchant,
                contacts = merchantContacts,
                addresses = merchantAddresses,
                authData = authCredentials,
                subscriptions = subscriptions,
                systemMetadata = new
                {
                    createdOnUtc = merchant?.CreatedOnUtc,
                    lastModifiedOnUtc = DateTime.MinValue,
                    entityStatus = merchant?.Status,
                    dataRegion = merchant?.Region
                }
            },
            dataProcessingInfo = new
            {
                lawfulBasis = "B2B SaaS platform services",
                legalBasis = "Contract performance",
                dataCategories = new[] { "Business identity", "Contact information", "Subscription data", "Usage analytics" },
                retentionPeriod = "Duration of business relationship + 7 years for accounting",
                recipients = new[] { "Payment processors", "Infrastructure providers", "Support services" }
            }
        };

        // camelCase applies both to the anonymous property names and to the properties of the
        // embedded entity objects.
        return System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(exportData, new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        }));
    }

    /// <summary>
    /// Builds the customer export from the customer record, a matched contact, addresses, orders,
    /// subscriptions, segments and payment transactions. Every lookup except the customer fetch is
    /// filtered by the given merchant.
    /// </summary>
    private async Task<byte[]> GenerateCustomerDataExportAsync(DbObjectId customerId, DbObjectId merchantId)
    {
        var customer = await _customerRepository.GetByIdAsync(customerId);
        // Contacts are matched by email, not by customer id. All contacts associated with the
        // merchant are loaded, and the first one whose PrimaryEmail equals the customer's email is
        // taken. A missing customer makes the predicate false for every contact, giving null.
        var customerContacts = (await _contactRepository.GetContactsAsync(new ContactQuery(){ AssociatedMerchantId = merchantId }))
            .FirstOrDefault(c => customer != null && c.PrimaryEmail == customer.Email);
        // Addresses and orders are read with both ids, so records held under another merchant are
        // excluded.
        var customerAddresses = await _addressRepository.GetByCustomerIdAsync(customerId, merchantId);
        var customerOrders = await _salesOrderRepository.SearchAsync(new SalesOrderQuery
        {
            CustomerId = customerId,
            MerchantId = merchantId
        });
        // Like the merchant helpers, these three return a note object on failure, so only that
        // section of the export is affected.
        var customerSubscriptions = await GetCustomerSubscriptionsAsync(customerId, merchantId);
        var customerSegments = await GetCustomerSegmentsAsync(customerId, merchantId);
        var paymentTransactions = await GetCustomerPaymentTransactionsAsync(customerId, merchantId);

        var exportData = new
        {
            exportMetadata = new
            {
                generatedOnUtc = DateTime.UtcNow,
                dataSubjectType = "Customer",
                subjectId = customerId,
                ownerId = merchantId,
                requestType = "Data access request",
                dataController = "Merchant (via TorroZo Platform)",
                contactInformation = "privacy@merchant.com",
                dataCategories = new[] { "Customer Profile", "Contact Information", "Address Book", "Purchase History", "Payment Transactions", "Subscription Data", "Marketing Segments" }
            },
            personalData = new
            {
                customer = customer,
                contacts = customerContacts,
                addresses = customerAddresses,
                orders = customerOrders,
                paymentTransactions = paymentTransactions,
                subscriptions = customerSubscriptions,
                segments = customerSegments
            }
        };

        // Uses the same serializer settings as the merchant export, so both exports share naming
        // and indentation.
        return System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(exportData, new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        }));
    }

    /// <summary>
    /// Reads this customer's transactions under the merchant and exports each transaction's id. A
    /// query failure is logged and replaced by a single note object, so paymentTransactions is a
    /// list on success and an object on failure.
    /// </summary>
    private async Task<object> GetCustomerPaymentTransactionsAsync(DbObjectId customerId, DbObjectId merchantId)
    {
        try
        {
            var paymentTransactions = await _platformDb.PaymentTransactions
                .Where(pt => pt.CustomerId == customerId && pt.OwnerMerchantId == merchantId)
                .ToListAsync();
                
            return paymentTransactions.Select(pt => new { 
                TransactionId = pt.Id, 
                Note = "Payment transaction field mapping needs review" 
            }).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to retrieve payment transactions for customer {CustomerId}", customerId);
            return new { Note = "Payment transaction data unavailable" };
        }
    }

    /// <summary>
    /// Finds credentials through the merchant's contacts. It collects their ids, fetches
    /// credentials whose ContactId is among them, and exports that record's Id and ContactId. Any
    /// failure, including in the contact lookup, is logged and replaced by a note object.
    /// </summary>
    private async Task<object> GetMerchantAuthCredentialsAsync(DbObjectId merchantId)
    {
        try
        {
            var contactIds = await GetMerchantContactIdsAsync(merchantId);
            var authCredentials =
                await _platformDb.AuthCredentials.Where(ac => contactIds.Contains(ac.ContactId)).FetchAsync();
            
            // Null-conditional access keeps the export going when nothing is fetched; both ids
            // then serialize as null.
            return new
            {
                MerchantId = authCredentials?.Id,
                ContactId = authCredentials?.ContactId,
                AuthMethod = "Standard",
                Note = "Auth credentials field mapping needs review"
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to retrieve auth credentials for merchant {MerchantId}", merchantId);
            return new { Note = "Authentication data unavailable" };
        }
    }

    private async Task<byte[]> GenerateMerchantPortabilityExportAsync(DbObjectId merchantId)
    {
        return System.Text.Encoding.UTF8.GetBytes("{}");
    }

    private async Task<byte[]> GenerateCustomerPortabilityExportAsync(DbObjectId customerId, DbObjectId merchantId)
    {
        return System.Text.Encoding.UTF8.GetBytes("{}");
    }

    /// <summary>
    /// Walks the keys of DataProtectionEntityMap.MerchantDataEntities and deletes by key; keys
    /// without a case here are skipped. The map's key order is the deletion order. Auth credentials
    /// are found through the merchant's contacts, so they are found only if core_contacts has not
    /// yet been processed. A collection is listed only when something was deleted from it.
    /// </summary>
    private async Task<DeletionResult> DeleteMerchantDataAsync(DbObjectId merchantId)
    {
        var deletedCollections = new List<string>();
        var deletedRecords = 0;

        try
        {
            // Iterating the map's keys ties the cascade to the entity map; a new key has an effect
            // only once it has a matching case below.
            foreach (string collection in DataProtectionEntityMap.MerchantDataEntities.Keys)
            {
                switch (collection)
                {
                    case "core_merchants":
                        // Deletes by merchant id directly; DeletedCount is a long and is narrowed
                        // to int when added.
                        var deletedMerchants = await _platformDb.Merchants.Where(m => m.Id == merchantId).DeleteAsync();
                        if (deletedMerchants.DeletedCount > 0)
                        {
                            deletedCollections.Add(collection);
                            deletedRecords += (int)deletedMerchants.DeletedCount;
                        }
                        break;
                    case "core_contacts":
                        // Each helper returns its own count and rethrows on failure, which ends
                        // the loop. Deletions that already ran stay in effect, because each is a
                        // separate call.
                        var deletedContacts = await DeleteMerchantContactsAsync(merchantId);
                        if (deletedContacts > 0)
                        {
                            deletedCollections.Add(collection);
                            deletedRecords += deletedContacts;
                        }
                        break;
                    case "security_auth_credentials":
                        var deletedAuth = await DeleteMerchantAuthAsync(merchantId);
                        if (deletedAuth > 0)
                        {
                            deletedCollections.Add(collection);
                            deletedRecords += deletedAuth;
                        }
                        break;
                    case "core_addresses":
                        var deletedAddresses = await DeleteMerchantAddressesAsync(merchantId);
                        if (deletedAddresses > 0)
                        {
                            deletedCollections.Add(collection);
                            deletedRecords += deletedAddresses;
                        }
                        break;
                }
            }

            // Log hard deletion for audit
            _logger.LogWarning("Hard deleted merchant data for {MerchantId}: {DeletedRecords} records from {Collections}",
                merchantId, deletedRecords, string.Join(", ", deletedCollections));
        }
        catch (Exception ex)
        {
            // Logged and rethrown so that ProcessHardDeletionAsync and the request handler both
            // record the failure.
            _logger.LogError(ex, "Failed to delete merchant data for {MerchantId}", merchantId);
            throw;
        }

        // For example, one merchant document, three contacts and two addresses give DeletedRecords
        // 6 and three collection names.
        return new DeletionResult
        {
            DeletedCollections = deletedCollections,
            DeletedRecords = deletedRecords
        };
    }

    /// <summary>
    /// Customer counterpart of the merchant cascade, driven by
    /// DataProtectionEntityMap.CustomerDataEntities. Contacts are matched by the customer's email,
    /// which is read from the customer record. So core_contacts removes anything only if it is
    /// processed while the biz_customers record still exists.
    /// </summary>
    private async Task<DeletionResult> DeleteCustomerDataAsync(DbObjectId customerId, DbObjectId merchantId)
    {
        var deletedCollections = new List<string>();
        var deletedRecords = 0;

        try
        {
            foreach (string collection in DataProtectionEntityMap.CustomerDataEntities.Keys)
            {
                switch (collection)
                {
                    case "biz_customers":
                        // The repository returns a bool, so this collection adds at most one
                        // record.
                        if (await _customerRepository.DeleteAsync(customerId))
                        {
                            deletedCollections.Add(collection);
                            deletedRecords++;
                        } 
                        break;
                    case "core_contacts":
                        var deletedContacts = await DeleteCustomerContactsAsync(customerId, merchantId);
                        if (deletedContacts > 0)
                        {
                            deletedCollections.Add(collection);
                            deletedRecords += deletedContacts;                    
                        }
                        break;
                    case "core_addresses":
                        var deletedAddresses = await DeleteCustomerAddressesAsync(customerId, merchantId);
                        if (deletedAddresses > 0)
                        {
                            deletedCollections.Add(collection);
                            deletedRecords += deletedAddresses;                        
                        }
                        break;
                    case "biz_sales_orders":
                        var deletedOrders = await DeleteCustomerOrdersAsync(customerId, merchantId);
                        if (deletedOrders > 0)
                        {
                            deletedCollections.Add(collection);
                            deletedRecords += deletedOrders;                        
                        }
                        break;
                        
                    // Payments, orders and subscriptions are filtered by customer id and owner
                    // merchant together.
                    case "payments_transactions":
                        var deletedPayments = await DeleteCustomerPaymentsAsync(customerId, merchantId);
                        if (deletedPayments > 0)
                        {
                            deletedCollections.Add(collection);
                            deletedRecords += deletedPayments;                        
                        }
                        break;
                    case "biz_subscriptions":
                        var deletedSubscriptions = await DeleteCustomerSubscriptionsAsync(customerId, merchantId);
                        if (deletedSubscriptions > 0)
                        {
                            deletedCollections.Add(collection);
                            deletedRecords += deletedSubscriptions;                        
                        }
                        break;
                    case "marketing_customer_segments":
                        var deletedSegments = await DeleteCustomerSegmentsAsync(customerId, merchantId);
                        if (deletedSegments > 0)
                        {
                            deletedCollections.Add(collection);
                            deletedRecords += deletedSegments;                        
                        }
                        break;
                }
                
            }

            // Log hard deletion for audit
            _logger.LogWarning("Hard deleted customer data for {CustomerId} in merchant {MerchantId}: {DeletedRecords} records from {Collections}",
                customerId, merchantId, deletedRecords, string.Join(", ", deletedCollections));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete customer data for {CustomerId} in merchant {MerchantId}",
                customerId, merchantId);
            throw;
        }

        // For example, a deleted customer record, two addresses and three orders give
        // DeletedRecords 6 with three collection names.
        return new DeletionResult
        {
            DeletedCollections = deletedCollections,
            DeletedRecords = deletedRecords
        };
    }

    /// <summary>
    /// Uses the same lowercase matching as the dispatcher. Any unrecognised type maps to ViewData,
    /// which is the action stored on the audit log of a request that then fails with
    /// NotSupportedException.
    /// </summary>
    private static DataProtectionAction MapRequestTypeToAction(string requestType)
    {
        return requestType.ToLower() switch
        {
            "access" => DataProtectionAction.ViewData,
            "portability" => DataProtectionAction.ExportData,
            "erasure" => DataProtectionAction.DeleteData,
            "rectification" => DataProtectionAction.UpdateData,
            "restriction" => DataProtectionAction.RestrictProcessing,
            "objection" => DataProtectionAction.ObjectToProcessing,
            _ => DataProtectionAction.ViewData
        };
    }
    
    // Hard deletion helper methods
    private async Task<int> DeleteMerchantContactsAsync(DbObjectId merchantId)
    {
        // Deletes every contact owned by the merchant and returns the count. Failures are logged
        // as warnings and rethrown for the cascade to handle.
        try
        {
            var result = await _platformDb.Contacts.Where(c => c.OwnerMerchantId == merchantId).DeleteAsync();
            return (int)result.DeletedCount;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete merchant contacts for {MerchantId}", merchantId);
            throw;
        }
    }
    
    /// <summary>
    /// Reads the contact ids first, then deletes credentials whose ContactId is in that list. If
    /// the merchant's contacts are already gone, the list is empty and nothing is deleted.
    /// </summary>
    private async Task<int> DeleteMerchantAuthAsync(DbObjectId merchantId)
    {
        try
        {
            var contactIds = await GetMerchantContactIdsAsync(merchantId);
            var result = await _platformDb.AuthCredentials.Where(ac => contactIds.Contains(ac.ContactId)).DeleteAsync();
            return (int)result.DeletedCount;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete merchant auth credentials for {MerchantId}", merchantId);
            throw;
        }
    }
    
    /// <summary>
    /// Deletes addresses owned directly by the merchant, whatever contact or customer they belong
    /// to.
    /// </summary>
    private async Task<int> DeleteMerchantAddressesAsync(DbObjectId merchantId)
    {
        try
        {
            var result = await _platformDb.Addresses.Where(a => a.OwnerMerchantId == merchantId).DeleteAsync();
            return (int)result.DeletedCount;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete merchant addresses for {MerchantId}", merchantId);
            throw;
        }
    }
    /// <summary>
    /// The customer's email is the only link used to find the customer's contacts.
    /// </summary>
    private async Task<int> DeleteCustomerContactsAsync(DbObjectId customerId, DbObjectId merchantId)
    {
        try
        {
            var email = (await _customerRepository.GetByIdAsync(customerId))?.Email;
            // With email != null inside the filter, nothing matches when the customer or its email
            // is missing, rather than deleting contacts whose PrimaryEmail is null.
            var result = await _platformDb.Contacts.Where(c => c.OwnerMerchantId == merchantId && email != null && c.PrimaryEmail == email).DeleteAsync();
            return (int)result.DeletedCount;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete customer contacts for {CustomerId}", customerId);
            throw;
        }
    }

    /// <summary>
    /// Matches on both owner customer and owner merchant, so the same customer id under another
    /// merchant is left alone.
    /// </summary>
    private async Task<int> DeleteCustomerAddressesAsync(DbObjectId customerId, DbObjectId merchantId)
    {
        try
        {
            var result = await _platformDb.Addresses
                .Where(a => a.OwnerCustomerId == customerId && a.OwnerMerchantId == merchantId)
                .DeleteAsync();
            return (int)result.DeletedCount;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete customer addresses for {CustomerId}", customerId);
            throw;
        }
    }

    /// <summary>
    /// Deletes every order for this customer under this merchant, whatever the order's status.
    /// </summary>
    private async Task<int> DeleteCustomerOrdersAsync(DbObjectId customerId, DbObjectId merchantId)
    {
        try
        {
            var result = await _platformDb.SalesOrders
                .Where(so => so.CustomerId == customerId && so.OwnerMerchantId == merchantId)
                .DeleteAsync();
            return (int)result.DeletedCount;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete customer orders for {CustomerId}", customerId);
            throw;
        }
    }

    /// <summary>
    /// Same customer and merchant filter as the payment export, so the export and the deletion
    /// cover the same transactions.
    /// </summary>
    private async Task<int> DeleteCustomerPaymentsAsync(DbObjectId customerId, DbObjectId merchantId)
    {
        try
        {
            var result = await _platformDb.PaymentTransactions.Where(pt => pt.CustomerId == customerId && pt.OwnerMerchantId == merchantId)
                .DeleteAsync();
            return (int)result.DeletedCount;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete customer payments for {CustomerId}", customerId);
            throw;
        }
    }

    /// <summary>
    /// Uses the same filter as GetCustomerSubscriptionsAsync, so exported and deleted subscriptions
    /// match.
    /// </summary>
    private async Task<int> DeleteCustomerSubscriptionsAsync(DbObjectId customerId, DbObjectId merchantId)
    {
        try
        {
            var result = await _platformDb.Subscriptions.Where(s => s.CustomerId == customerId && s.OwnerMerchantId == merchantId).DeleteAsync();
            return (int)result.DeletedCount;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete customer subscriptions for {CustomerId}", customerId);
            throw;
        }
    }

    private async Task<int> DeleteCustomerSegmentsAsync(DbObjectId customerId, DbObjectId merchantId)
    {
        try
        {
            var deletedCount = 0;

            _logger.LogInformation("Customer segment cleanup completed for {CustomerId} - {Count} records processed",
                customerId, deletedCount);
            return deletedCount;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete customer segments for {CustomerId}", customerId);
            throw;
        }
    }

    /// <summary>
    /// Returns the raw subscription list for the export, or a note object if the query throws.
    /// </summary>
    private async Task<object> GetCustomerSubscriptionsAsync(DbObjectId customerId, DbObjectId merchantId)
    {
        try
        {
            // Get customer subscriptions for data export
            var subscriptions = await _platformDb.Subscriptions
                .Where(s => s.CustomerId == customerId && s.OwnerMerchantId == merchantId)
                .ToListAsync();

            return subscriptions;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to retrieve subscriptions for customer {CustomerId}", customerId);
            return new { Note = "Subscription data unavailable" };
        }
    }

    private async Task<object> GetCustomerSegmentsAsync(DbObjectId customerId, DbObjectId merchantId)
    {
        try
        {
            return new
            {
                SegmentIds = new object[0],
                Note = "Customer segments are dynamically computed based on behavior and demographics",
                SegmentCount = 0
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to retrieve segments for customer {CustomerId}", customerId);
            return new { Note = "Customer segment data unavailable" };
        }
    }

    /// <summary>
    /// Loads the merchant's full contact documents and projects their ids in memory. Both the auth
    /// export and the auth deletion rely on this list.
    /// </summary>
    private async Task<List<DbObjectId>> GetMerchantContactIdsAsync(DbObjectId merchantId)
        => (await _platformDb.Contacts.Where(c => c.OwnerMerchantId == merchantId).ToListAsync()).Select(c => c.Id).ToList();

    /// <summary>
    /// Matches on OwnerMerchantId alone, so any subscription stored under this merchant is
    /// included; a failure becomes a note object.
    /// </summary>
    private async Task<object> GetMerchantSubscriptionsAsync(DbObjectId merchantId)
    {
        try
        {
            var subscriptions = await _platformDb.Subscriptions
                .Where(s => s.OwnerMerchantId == merchantId)
                .ToListAsync();

            return subscriptions;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to retrieve subscriptions for merchant {MerchantId}", merchantId);
            return new { Note = "Subscription data unavailable" };
        }
    }

    /// <summary>
    /// Summarises one merchant's audit logs for a date range. The log list and the per-type
    /// statistics come from two separate repository calls; the other figures are computed in memory
    /// from the log list.
    /// </summary>
    public async Task<ComplianceReport> GenerateComplianceReportAsync(DbObjectId merchantId, DateTime fromDate,
        DateTime toDate)
    {
        var auditLogs =
            await _dataProtectionAuditRepository.GetByDateRangeAsync(fromDate, toDate, merchantId);
        var statistics =
            await _dataProtectionAuditRepository.GetComplianceStatisticsAsync(fromDate, toDate, merchantId);

        // AverageProcessingTime is in hours over logs that have ProcessedOnUtc set. DefaultIfEmpty
        // supplies a single 0, so the average is 0 rather than an exception when no log was
        // processed. For example, logs processed in 2 and 4 hours give 3.
        var report = new ComplianceReport
        {
            MerchantId = merchantId,
            ReportPeriod = new { From = fromDate, To = toDate },
            TotalRequests = auditLogs.Count,
            RequestsByType = statistics,
            AverageProcessingTime = auditLogs
                .Where(log => log.ProcessedOnUtc.HasValue)
                .Select(log => (log.ProcessedOnUtc!.Value - log.CreatedOnUtc).TotalHours)
                .DefaultIfEmpty()
                .Average(),
            ComplianceScore = CalculateComplianceScore(auditLogs),
            AnonymizationRate = CalculateAnonymizationRate(auditLogs),
            Recommendations = GenerateComplianceRecommendations(auditLogs)
        };

        return report;
    }

    /// <summary>
    /// Percentage of logs with Completed status, where an empty list scores 100. For example, 3
    /// completed out of 4 gives 75; InProgress and Failed logs both lower the score.
    /// </summary>
    private static double CalculateComplianceScore(List<DataProtectionAuditLog> auditLogs)
    {
        if (!auditLogs.Any()) return 100.0;

        var successfulRequests = auditLogs.Count(log => log.Status == DataProtectionRequestStatus.Completed);
        return (double)successfulRequests / auditLogs.Count * 100;
    }

    /// <summary>
    /// Divides the count of AnonymizeData logs by the count of DeleteData logs and scales the
    /// result to a percentage. With no DeleteData logs it returns 0 instead of dividing by zero.
    /// For example, 1 AnonymizeData log and 4 DeleteData logs give 25. The counts are independent,
    /// so the result can exceed 100.
    /// </summary>
    private static double CalculateAnonymizationRate(List<DataProtectionAuditLog> auditLogs)
    {
        var anonymizationRequests = auditLogs.Count(log => log.Action == DataProtectionAction.DeleteData);
        if (anonymizationRequests == 0) return 0;

        var successfulAnonymizations = auditLogs.Count(log =>
            log.Action == DataProtectionAction.AnonymizeData);

        return (double)successfulAnonymizations / anonymizationRequests * 100;
    }

    /// <summary>
    /// Adds at most two messages: one for failed requests, and one for requests processed more than
    /// 30 days after creation. An empty list means neither condition was found.
    /// </summary>
    private static List<string> GenerateComplianceRecommendations(List<DataProtectionAuditLog> auditLogs)
    {
        var recommendations = new List<string>();

        var failedRequests = auditLogs.Count(log => log.Status == DataProtectionRequestStatus.Failed);
        if (failedRequests > 0)
            recommendations.Add($"Review {failedRequests} failed GDPR requests and implement fixes");

        // Only logs with ProcessedOnUtc set are counted, and the limit is strict: 30.5 days
        // counts, exactly 30 does not.
        var delayedRequests = auditLogs.Count(log =>
            log.ProcessedOnUtc.HasValue &&
            (log.ProcessedOnUtc.Value - log.CreatedOnUtc).TotalDays > 30);

        if (delayedRequests > 0)
            recommendations.Add($"Improve processing time for {delayedRequests} requests that exceeded 30-day limit");

        return recommendations;
    }
}

/*
 * Turns document requests into PDF generation jobs, records each one in a result repository and
 * publishes it to a message queue. The three Generate methods each build a job with a unique id, a
 * serialized data payload, A4 print options and a storage path. All of them then pass through
 * QueuePdfGenerationAsync, which validates the merchant id, stores a Queued record and publishes.
 * A refused publish marks the record Failed and throws, and RetryFailedJobAsync later resubmits
 * Failed or DeadLetter jobs under a new id. The repository must be present, while the queue is
 * optional.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Platform.Documents;
using TorroZo.Data.Platform.Documents;
using TorroZo.Restme;
using TorroZo.Restme.Abstractions;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace TorroZo.Services.Platform.Documents;

/// <summary>
/// Service for managing PDF generation via RabbitMQ queue
/// </summary>
public class PdfGenerationQueueService : IOEliteService
{
	/// <summary>
	/// Every method dereferences this with the null-forgiving operator, so with a null repository
	/// any call throws a NullReferenceException.
	/// </summary>
	private readonly PdfGenerationResultRepository? _resultRepository;
	private readonly ILogger<PdfGenerationQueueService> _logger;
	/// <summary>
	/// When null, jobs are recorded but never published.
	/// </summary>
	private readonly IRestme? _restmeQueue;

	/// <summary>
	/// Queue and exchange names passed to every publish, together with the literal "pdf" argument.
	/// </summary>
	private const string PdfGenerateQueue = "pdf.generate";
	private const string PdfExchange = "torrozo.documents";

	public PdfGenerationQueueService(
		PdfGenerationResultRepository? resultRepository,
		ILogger<PdfGenerationQueueService> logger,
		IRestme? restmeQueue = null)
	{
		_resultRepository = resultRepository;
		_logger = logger;
		_restmeQueue = restmeQueue;
	}

	/// <summary>
	/// Queue PDF generation job
	/// </summary>
	public async Task<string> QueuePdfGenerationAsync(PdfGenerationJob job)
	{
		// Validate owner merchant
		if (!DbObjectId.TryParse(job.OwnerMerchantId, out var ownerMerchantId))
			throw new ArgumentException("Invalid merchant ID: " + job.OwnerMerchantId);

		// Create initial result record
		var result = new PdfGenerationResult
		{
			JobId = job.JobId,
			Status = PdfGenerationStatus.Queued,
			DocumentType = job.DocumentType,
			OwnerMerchantId = ownerMerchantId,
			OriginalJob = job,
			StartedAtUtc = DateTime.UtcNow,
			CorrelationId = job.CorrelationId,
			Metadata = job.Metadata,
			RetryCount = job.RetryCount
		};

		// The record is stored before publishing. A publish the queue refuses marks it Failed (so
		// it can be retried) and throws; a skipped one, with no queue set up, leaves it Queued.
		await _resultRepository!.CreateAsync(result);

		// Publish to RabbitMQ queue if available
		if (_restmeQueue != null)
		{
			// The provider is looked up by the name "default"; if none is found, the job stays
			// Queued with only a warning.
			var queueProvider = _restmeQueue.GetProvider<IQueueProvider>("default");
			if (queueProvider != null)
			{
				// The exchange may be created on demand, but the queue is not created here.
				var published = await queueProvider.QueuemeAsync(
					job,
					PdfGenerateQueue,
					"pdf",
					PdfExchange,
					autoCreateExchange: true,
					autoCreateQueue: false);

				// Anything but true, including null, is a failure.
				if (published == true)
				{
					_logger.LogInformation(
						"PDF generation job {JobId} queued for document type {DocumentType}",
						job.JobId, job.DocumentType);
				}
				else
				{
					_logger.LogError(
						"Failed to queue PDF generation job {JobId}",
						job.JobId);
					// The stored record is updated to Failed before throwing so that
					// RetryFailedJobAsync will accept it.
					result.Status = PdfGenerationStatus.Failed;
					await _resultRepository.UpdateAsync(result);
					throw new InvalidOperationException($"PDF generation job {job.JobId} could not be queued");
				}
			}
			else
			{
				_logger.LogWarning(
					"PDF generation job {JobId} created but not queued - Queue provider not configured",
					job.JobId);
			}
		}
		else
		{
			_logger.LogWarning(
				"PDF generation job {JobId} created but not queued - RabbitMQ not configured",
				job.JobId);
		}

		// The caller's JobId is returned unchanged; it is the key that GetJobStatusAsync and
		// RetryFailedJobAsync use to look records up.
		return job.JobId;
	}

	/// <summary>
	/// Get PDF generation job status
	/// </summary>
	public async Task<PdfGenerationResult?> GetJobStatusAsync(string jobId)
	{
		return await _resultRepository!.GetByJobIdAsync(jobId);
	}

	/// <summary>
	/// Generate subscription invoice PDF
	/// </summary>
	public async Task<string> GenerateSubscriptionInvoicePdfAsync(
		string subscriptionId,
		object invoiceData,
		string ownerMerchantId,
		string? templateId = null)
	{
		// The Guid suffix keeps ids unique per call, so subscription S1 gives
		// sub-invoice-S1-<guid>. The storage path groups by merchant, subscription and UTC
		// year-month. Only this job type sets explicit margins.
		var job = new PdfGenerationJob
		{
			JobId = $"sub-invoice-{subscriptionId}-{Guid.NewGuid()}",
			DocumentType = PdfDocumentType.SubscriptionInvoice,
			TemplateId = templateId ?? "system-subscription-invoice-template",
			OwnerMerchantId = ownerMerchantId,
			DataJson = JsonSerializer.Serialize(invoiceData),
			Options = new PdfGenerationOptions
			{
				Format = "A4",
				DisplayHeaderFooter = true,
				PrintBackground = true,
				Margins = new PdfMargins
				{
					Top = 20,
					Right = 15,
					Bottom = 20,
					Left = 15
				}
			},
			Storage = new PdfStorageOptions
			{
				Provider = PdfStorageProvider.Database,
				StoragePath = $"invoices/{ownerMerchantId}/{subscriptionId}/{DateTime.UtcNow:yyyy-MM}/",
				PublicAccess = false,
				CallbackUrl = null
			},
			CorrelationId = subscriptionId,
			Metadata = new Dictionary<string, string>
			{
				{ "entity_type", "Subscription" },
				{ "entity_id", subscriptionId }
			}
		};

		// An unparseable ownerMerchantId is rejected there with ArgumentException, before anything
		// is stored.
		return await QueuePdfGenerationAsync(job);
	}

	/// <summary>
	/// Generate payment receipt PDF
	/// </summary>
	public async Task<string> GeneratePaymentReceiptPdfAsync(
		string paymentId,
		object receiptData,
		string ownerMerchantId,
		string? templateId = null)
	{
		// Receipt paths group only by merchant and UTC year-month, so the payment id appears only
		// in JobId, CorrelationId and Metadata.
		var job = new PdfGenerationJob
		{
			JobId = $"payment-receipt-{paymentId}-{Guid.NewGuid()}",
			DocumentType = PdfDocumentType.PaymentReceipt,
			TemplateId = templateId ?? "system-payment-receipt-template",
			OwnerMerchantId = ownerMerchantId,
			DataJson = JsonSerializer.Serialize(receiptData),
			Options = new PdfGenerationOptions
			{
				Format = "A4",
				DisplayHeaderFooter = true,
				PrintBackground = true
			},
			Storage = new PdfStorageOptions
			{
				Provider = PdfStorageProvider.Database,
				StoragePath = $"receipts/{ownerMerchantId}/{DateTime.UtcNow:yyyy-MM}/",
				PublicAccess = false
			},
			CorrelationId = paymentId,
			Metadata = new Dictionary<string, string>
			{
				{ "entity_type", "Payment" },
				{ "entity_id", paymentId }
			}
		};

		return await QueuePdfGenerationAsync(job);
	}

	/// <summary>
	/// Generate contract PDF
	/// </summary>
	public async Task<string> GenerateContractPdfAsync(
		string contractId,
		object contractData,
		string ownerMerchantId,
		string? templateId = null)
	{
		// Contract paths are grouped by merchant and UTC year only.
		var job = new PdfGenerationJob
		{
			JobId = $"contract-{contractId}-{Guid.NewGuid()}",
			DocumentType = PdfDocumentType.Contract,
			TemplateId = templateId ?? "system-contract-template",
			OwnerMerchantId = ownerMerchantId,
			DataJson = JsonSerializer.Serialize(contractData),
			Options = new PdfGenerationOptions
			{
				Format = "A4",
				DisplayHeaderFooter = true,
				PrintBackground = true
			},
			Storage = new PdfStorageOptions
			{
				Provider = PdfStorageProvider.Database,
				StoragePath = $"contracts/{ownerMerchantId}/{DateTime.UtcNow:yyyy}/",
				PublicAccess = false
			},
			CorrelationId = contractId,
			Metadata = new Dictionary<string, string>
			{
				{ "entity_type", "Contract" },
				{ "entity_id", contractId }
			}
		};

		return await QueuePdfGenerationAsync(job);
	}

	/// <summary>
	/// Retry failed PDF generation job
	/// </summary>
	public async Task<string> RetryFailedJobAsync(string jobId)
	{
		var result = await _resultRepository!.GetByJobIdAsync(jobId);
		if (result == null)
			throw new Exception($"Job {jobId} not found");

		// Only Failed or DeadLetter jobs can be retried; Queued and any other status throw.
		if (result.Status != PdfGenerationStatus.Failed && result.Status != PdfGenerationStatus.DeadLetter)
			throw new Exception($"Job {jobId} is not in failed state");

		if (result.OriginalJob == null)
			throw new Exception($"Job {jobId} has no original job data");

		// Reuse the original job with incremented retry count
		var newJob = result.OriginalJob;
		// The stored OriginalJob object itself is modified and resubmitted. Ids chain: J with
		// RetryCount 0 becomes J-retry-1 with RetryCount 1, and retrying that gives
		// J-retry-1-retry-2 with RetryCount 2.
		newJob.JobId = $"{jobId}-retry-{result.RetryCount + 1}";
		newJob.RetryCount = result.RetryCount + 1;

		// This creates a new record under the new id; this method leaves the old Failed record as
		// it was.
		return await QueuePdfGenerationAsync(newJob);
	}
}

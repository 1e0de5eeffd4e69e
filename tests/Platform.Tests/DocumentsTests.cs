/*
 * Tests the PDF generation queue service. Each generate call records a job in the result
 * repository, publishes a PdfGenerationJob to the "pdf.generate" queue and returns the job id.
 * GetJobStatusAsync reads that record back. A retry is only allowed once a record is marked
 * Failed, and it queues a new job under a derived id. When the broker refuses a message, the call
 * throws and the stored record is left marked Failed.
 */
using Microsoft.Extensions.DependencyInjection;
using TorroZo;
using TorroZo.Common.Platform.Documents;
using TorroZo.Data.Platform.Documents;
using TorroZo.Restme;
using TorroZo.Restme.Abstractions;
using TorroZo.Services.Platform.Documents;

namespace Platform.Tests;

public class DocumentsTests
{
    [Fact]
    public async Task Invoice_receipt_and_contract_jobs_are_recorded_and_queued_for_the_pdf_worker()
    {
        var services = PlatformTestHost.Start();
        var pdf = services.GetRequiredService<PdfGenerationQueueService>();
        var merchantId = DbObjectId.NewId().ToString();

        // The ids are collected in call order, and the queued messages are expected in the same
        // order.
        string[] jobIds =
        [
            await pdf.GenerateSubscriptionInvoicePdfAsync("s1", new { Total = 12 }, merchantId),
            await pdf.GeneratePaymentReceiptPdfAsync("p1", new { Paid = 5 }, merchantId, "my-receipt"),
            await pdf.GenerateContractPdfAsync("c1", new { Party = "A" }, merchantId)
        ];

        // The in-memory provider exposes the published messages, so the test can see exactly what
        // the worker would receive.
        var queued = ((MemoryQueueProvider)services.GetRequiredService<IQueueProvider>()).Messages("pdf.generate").Cast<PdfGenerationJob>().ToList();
        Assert.Equal(jobIds, queued.Select(j => j.JobId));
        // The data is serialised with its original property names. The invoice gets the system
        // template. The receipt uses the template passed to it. The contract is stored under the
        // merchant id and the current UTC year.
        Assert.Equal(("""{"Total":12}""", "system-subscription-invoice-template", "my-receipt", $"contracts/{merchantId}/{DateTime.UtcNow:yyyy}/"),
            (queued[0].DataJson, queued[0].TemplateId, queued[1].TemplateId, queued[2].Storage.StoragePath));
        // The status record keeps the document type, the owning merchant and the source id as its
        // correlation id.
        var status = (await pdf.GetJobStatusAsync(jobIds[1]))!;
        Assert.Equal((PdfGenerationStatus.Queued, PdfDocumentType.PaymentReceipt, merchantId, "p1"),
            (status.Status, status.DocumentType, status.OwnerMerchantId.ToString(), status.CorrelationId));
        Assert.Null(await pdf.GetJobStatusAsync("unknown"));
        // The merchant id must parse as an object id, or the call throws before any job is queued.
        await Assert.ThrowsAsync<ArgumentException>(() => pdf.GenerateContractPdfAsync("c2", new { }, "not-an-id"));
    }

    [Fact]
    public async Task Only_a_failed_job_is_retried_under_a_new_id_with_its_retry_count()
    {
        var services = PlatformTestHost.Start();
        var pdf = services.GetRequiredService<PdfGenerationQueueService>();
        var jobId = await pdf.GenerateContractPdfAsync("c1", new { }, DbObjectId.NewId().ToString());
        // Both a job that is still queued and an unknown id are refused for retry.
        await Assert.ThrowsAnyAsync<Exception>(() => pdf.RetryFailedJobAsync(jobId));
        await Assert.ThrowsAnyAsync<Exception>(() => pdf.RetryFailedJobAsync("unknown"));

        var repository = services.GetRequiredService<PdfGenerationResultRepository>();
        var failed = (await repository.GetByJobIdAsync(jobId))!;
        // The record is marked Failed directly through the repository, which is the state a retry
        // requires.
        failed.Status = PdfGenerationStatus.Failed;
        await repository.UpdateAsync(failed);
        var retryId = await pdf.RetryFailedJobAsync(jobId);

        var retry = (await pdf.GetJobStatusAsync(retryId))!;
        // The retry id is the original id with "-retry-1" appended. The original record's retry
        // count also becomes 1.
        Assert.Equal(($"{jobId}-retry-1", PdfGenerationStatus.Queued, 1, 1), (retryId, retry.Status, retry.RetryCount, retry.OriginalJob!.RetryCount));
        // The original message and the retry message are both on the queue.
        Assert.Equal(2, ((MemoryQueueProvider)services.GetRequiredService<IQueueProvider>()).Messages("pdf.generate").Count);
    }

    [Fact]
    public async Task A_job_the_queue_refuses_is_reported_and_marked_failed_for_a_retry()
    {
        // The provider set is replaced so that its default broker is RefusingQueue.
        var services = PlatformTestHost.Start(s => s.AddSingleton<IRestme>(new RestmeProviders(("default", new RefusingQueue()))));

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            services.GetRequiredService<PdfGenerationQueueService>().GenerateContractPdfAsync("c1", new { }, DbObjectId.NewId().ToString()));

        // The record was saved before publishing and is left as Failed, so it can be retried
        // later.
        var record = (await services.GetRequiredService<TorroZo.Data.Platform.PlatformDb>().GetQuery<PdfGenerationResult>().ToListAsync()).Single();
        Assert.Equal(PdfGenerationStatus.Failed, record.Status);
    }

    /// <summary>A broker that takes no message.</summary>
    private sealed class RefusingQueue : IQueueProvider
    {
        /// <summary>
        /// Each overload refuses the message, either by throwing or by returning false.
        /// </summary>
        public Task PublishAsync<T>(T message, string queueName, string? uid, string? routingKey, bool durable, bool exclusive,
            bool autoDelete, string type, bool passive) => throw new NotSupportedException();

        public Task<bool> PublishAsync<T>(T message, string queueName, string? routingKey, string? exchangeName, bool persistMessages,
            bool createQueueIfNotExist, bool createExchangeIfNotExist, string exchangeType, bool jsonSerialiseAllStringValues,
            CancellationToken cancellation) => Task.FromResult(false);

        public Task<bool?> QueuemeAsync<T>(T message, string queueName, string? routingKey, string? exchangeName,
            bool autoCreateExchange, bool autoCreateQueue) => Task.FromResult<bool?>(false);
    }
}

using TorroZo.Common.Platform.Documents;

namespace TorroZo.Data.Platform.Documents;

/// <summary>The records of PDF jobs, by job id.</summary>
public class PdfGenerationResultRepository(PlatformDb db) : PlatformRepository<PdfGenerationResult>(db)
{
    public Task<PdfGenerationResult?> GetByJobIdAsync(string jobId)
        => Db.GetQuery<PdfGenerationResult>().Where(r => r.JobId == jobId).FetchAsync();
}

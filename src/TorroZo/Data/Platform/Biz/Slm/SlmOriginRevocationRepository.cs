/*
 * Answers whether a principal id is revoked by counting stored revocation records with exactly
 * that id; any count above zero means revoked.
 */
using TorroZo.Biz.Slm;

namespace TorroZo.Data.Platform.Biz.Slm;

/// <summary>The durable record of revoked Origin principals.</summary>
public interface ISlmOriginRevocationRepository
{
    Task<bool> IsRevokedAsync(string originPrincipalId);
}

public class SlmOriginRevocationRepository(PlatformDb db) : PlatformRepository<SlmOriginRevocation>(db), ISlmOriginRevocationRepository
{
    public async Task<bool> IsRevokedAsync(string originPrincipalId)
        => await Db.GetQuery<SlmOriginRevocation>().Where(r => r.OriginPrincipalId == originPrincipalId).CountAsync() > 0;
}

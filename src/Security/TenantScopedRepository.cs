/*
 * Base for MongoDB repositories whose queries are limited to the current tenant. Subclasses get
 * the collection for their entity type and pass their LINQ predicates through WithTenantFilter.
 * That method ANDs a check that the entity's Region equals the tenant id from the tenant context
 * into the predicate.
 */
using TorroZo.Common.Security;
using TorroZo.Data.Platform;
using TorroZo.Restme.MongoDb;
using System.Linq.Expressions;

namespace TorroZo.Services.Platform.Security;

public abstract class TenantScopedRepository<T> where T : BaseEntity
{
    protected readonly PlatformDb DbCentre;
    protected readonly ITenantContext TenantContext;

    protected TenantScopedRepository(PlatformDb dbCentre, ITenantContext tenantContext)
    {
        DbCentre = dbCentre;
        TenantContext = tenantContext;
    }

    /// <summary>
    /// Read on each access, so it reflects the tenant context at the moment of the call.
    /// </summary>
    protected string CurrentTenantId => TenantContext.TenantId;

    protected IMongoDbCollection<T> GetCollection()
        => DbCentre.GetMongoDbCollection<T>();

    /// <summary>
    /// Add tenant_id filter to any LINQ predicate.
    /// </summary>
    protected Expression<Func<T, bool>> WithTenantFilter(
        Expression<Func<T, bool>> predicate)
    {
        // With no tenant id in the context, the predicate is returned unfiltered, and the query
        // then spans every tenant.
        if (string.IsNullOrEmpty(CurrentTenantId))
            return predicate;

        // Copied into a local so the filter captures this value, rather than reading the tenant
        // context again when the expression is translated.
        var tenantId = CurrentTenantId;

        // e => e.Region == tenantId && <original predicate>
        Expression<Func<T, bool>> tenantPredicate = e =>
            e.Region == tenantId;

        // Combine: Expression.AndAlso(tenantPredicate.Body, predicate.Body)
        var parameter = Expression.Parameter(typeof(T), "e");

        // The two lambdas have different parameter objects; both bodies are rewritten onto the one
        // shared "e", because a body still pointing at its old parameter would be out of scope in
        // the combined lambda and fail when compiled or translated.
        var left = ReplaceParameter(tenantPredicate.Body, tenantPredicate.Parameters[0], parameter);
        var right = ReplaceParameter(predicate.Body, predicate.Parameters[0], parameter);

        return Expression.Lambda<Func<T, bool>>(
            Expression.AndAlso(left, right),
            parameter
        );
    }

    private static Expression ReplaceParameter(Expression body, ParameterExpression oldParameter, ParameterExpression newParameter)
    {
        return new ParameterReplacer(oldParameter, newParameter).Visit(body);
    }

    /// <summary>
    /// Swaps one parameter object for another by reference, leaving every other node, including
    /// parameters of nested lambdas, unchanged.
    /// </summary>
    private sealed class ParameterReplacer : ExpressionVisitor
    {
        private readonly ParameterExpression _oldParameter;
        private readonly ParameterExpression _newParameter;

        public ParameterReplacer(ParameterExpression oldParameter, ParameterExpression newParameter)
        {
            _oldParameter = oldParameter;
            _newParameter = newParameter;
        }

        protected override Expression VisitParameter(ParameterExpression node)
        {
            return node == _oldParameter ? _newParameter : base.VisitParameter(node);
        }
    }
}

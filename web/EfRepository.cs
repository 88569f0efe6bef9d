/*
 * Every query starts from the context's set for T, and all reads that take a specification go
 * through ApplySpecification. Each write method calls SaveChangesAsync at once, so one call is one
 * save. The context is shared within a scope, so that save also writes any other change it is
 * tracking. The named repositories create this class over their own context and call
 * ApplySpecification to refine its query.
 */
using System.Linq.Expressions;
using ApplicationCore.Interfaces;
using Ardalis.Specification;
using Microsoft.EntityFrameworkCore;

namespace Web;

/// <summary>
/// The generic repository on the program's database. A specification's criteria, order and
/// paging are applied with Ardalis.Specification's evaluators; its includes become EF Core
/// Include paths, so that the navigations the services read are loaded.
/// </summary>
public class EfRepository<T> : IAsyncRepository<T> where T : class
{
    protected readonly SecurityDbContext _dbContext;

    public EfRepository(SecurityDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <summary>
    /// FindAsync returns an entity the context already tracks without querying, and gives null when
    /// no row has that key.
    /// </summary>
    public async Task<T> GetByIdAsync(int id) => await _dbContext.Set<T>().FindAsync(id);

    /// <summary>
    /// The values must come in the order of the key's properties in the model, as FindAsync matches
    /// them by position.
    /// </summary>
    public async Task<T> GetByCompositeKey(params object[] keyValues) => await _dbContext.Set<T>().FindAsync(keyValues);

    public async Task<IReadOnlyList<T>> ListAllAsync() => await _dbContext.Set<T>().ToListAsync();

    public async Task<IReadOnlyList<T>> ListAsync(ISpecification<T> spec) => await ApplySpecification(spec).ToListAsync();

    public async Task<T> AddAsync(T entity)
    {
        await _dbContext.Set<T>().AddAsync(entity);
        // SaveChangesAsync flushes every pending change in the shared context, not only this
        // entity.
        await _dbContext.SaveChangesAsync();
        return entity;
    }

    public async Task AddRangeAsync(IEnumerable<T> entities)
    {
        await _dbContext.Set<T>().AddRangeAsync(entities);
        await _dbContext.SaveChangesAsync();
    }

    public async Task UpdateAsync(T entity)
    {
        // Update marks the entity and the graph reachable from it as Modified, so all their
        // columns are written, not only the changed ones.
        _dbContext.Update(entity);
        await _dbContext.SaveChangesAsync();
    }

    public async Task DeleteAsync(T entity)
    {
        _dbContext.Set<T>().Remove(entity);
        await _dbContext.SaveChangesAsync();
    }

    public async Task DeleteRangeAsync(IEnumerable<T> entites)
    {
        _dbContext.Set<T>().RemoveRange(entites);
        await _dbContext.SaveChangesAsync();
    }

    /// <summary>
    /// Paging is left out so the count covers every match; a spec that takes 10 of 25 matching rows
    /// still counts 25.
    /// </summary>
    public async Task<int> CountAsync(ISpecification<T> spec) => await ApplySpecification(spec, paging: false).CountAsync();

    public async Task<T> FirstAsync(ISpecification<T> spec) => await ApplySpecification(spec).FirstAsync();

    public async Task<T> FirstOrDefaultAsync(ISpecification<T> spec) => await ApplySpecification(spec).FirstOrDefaultAsync();

    /// <summary>
    /// SingleAsync throws when no row or more than one row matches; SingleOrDefaultAsync throws
    /// only on more than one.
    /// </summary>
    public async Task<T> SingleAsync(ISpecification<T> spec) => await ApplySpecification(spec).SingleAsync();

    public async Task<T> SingleOrDefaultAsync(ISpecification<T> spec) => await ApplySpecification(spec).SingleOrDefaultAsync();

    public async Task<bool> AnyAsync(ISpecification<T> spec) => await ApplySpecification(spec, paging: false).AnyAsync();

    /// <summary>
    /// The query the spec describes, for the named repositories to refine further.
    /// </summary>
    internal IQueryable<T> ApplySpecification(ISpecification<T> spec, bool paging = true)
    {
        IQueryable<T> query = _dbContext.Set<T>();
        // previousPath holds the last include path, so each ThenInclude extends the include before
        // it.
        string previousPath = null;
        foreach (var include in spec.IncludeExpressions)
        {
            var member = MemberPath(include.LambdaExpression.Body);
            // Include(x => x.Token) gives "Token", and a following ThenInclude(t =>
            // t.TokenProduct) gives "Token.TokenProduct". The next plain Include starts a new
            // path.
            previousPath = include.Type == IncludeTypeEnum.ThenInclude ? previousPath + "." + member : member;
            query = query.Include(previousPath);
        }
        foreach (var includeString in spec.IncludeStrings)
        {
            query = query.Include(includeString);
        }
        // Criteria come first and ordering second, and paging is applied last, so Skip and Take
        // work on the filtered and ordered rows.
        query = WhereEvaluator.Instance.GetQuery(query, spec);
        query = OrderEvaluator.Instance.GetQuery(query, spec);
        return paging ? PaginationEvaluator.Instance.GetQuery(query, spec) : query;
    }

    /// <summary>
    /// "x => x.A.B" gives "A.B"; a cast such as "x => ((Sub)x).A" is looked through.
    /// </summary>
    private static string MemberPath(Expression expression)
    {
        // The walk runs from the last member back to the parameter. For x.A.B it meets B first and
        // then A, so each name is inserted at the front.
        var names = new List<string>();
        while (true)
        {
            switch (expression)
            {
                case MemberExpression memberExpression:
                    names.Insert(0, memberExpression.Member.Name);
                    expression = memberExpression.Expression;
                    continue;
                // Convert and cast nodes are unary; stepping into their operand lets a path
                // continue through a cast to a derived type.
                case UnaryExpression unaryExpression:
                    expression = unaryExpression.Operand;
                    continue;
            }
            // Any other node, normally the lambda's parameter, ends the walk.
            return string.Join(".", names);
        }
    }
}

/*
 * Declares a generic asynchronous repository over T: lookup by integer id or by composite key
 * values, listing all entities, adding, updating and deleting single entities or ranges, and
 * Ardalis.Specification queries that filter, count, test for any match, or pick a first or single
 * match.
 */
using Ardalis.Specification;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ApplicationCore.Interfaces;

public interface IAsyncRepository<T>
{
    Task<T> GetByIdAsync(int id);

    /// <summary>
    /// keyValues is a params array, so callers pass each part of the key as a separate argument.
    /// </summary>
    Task<T> GetByCompositeKey(params object[] keyValues);

    Task<IReadOnlyList<T>> ListAllAsync();

    Task<IReadOnlyList<T>> ListAsync(ISpecification<T> spec);

    Task<T> AddAsync(T entity);

    Task AddRangeAsync(IEnumerable<T> entities);

    Task UpdateAsync(T entity);

    Task DeleteAsync(T entity);

    Task<int> CountAsync(ISpecification<T> spec);

    Task<T> FirstAsync(ISpecification<T> spec);

    Task<T> FirstOrDefaultAsync(ISpecification<T> spec);

    Task<T> SingleAsync(ISpecification<T> spec);

    Task<T> SingleOrDefaultAsync(ISpecification<T> spec);

    Task<bool> AnyAsync(ISpecification<T> spec);

    Task DeleteRangeAsync(IEnumerable<T> entites);
}

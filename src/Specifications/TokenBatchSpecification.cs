/*
 * Builds TokenBatch specifications that look batches up by case-insensitive name, by product, or
 * by product plus a serial that falls inside a batch's range. A name-contains filter comes both
 * with and without Skip/Take paging.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications
{
    public class TokenBatchByNameSpecification : Specification<TokenBatch>
    {
        public TokenBatchByNameSpecification(string batchName)
        {
            Query.Where(x => x.BatchName.ToLower() == batchName.ToLower());
        }
    }

    public class TokenBatchByProductIdSpecification : Specification<TokenBatch>
    {
        public TokenBatchByProductIdSpecification(int tokenProductId)
        {
            Query.Where(x => x.TokenProductId == tokenProductId);
        }
    }

    public class TokenBatchByTokenProductIdSAndSerialNumberSpecification : Specification<TokenBatch>
    {
        public TokenBatchByTokenProductIdSAndSerialNumberSpecification(int tokenProductId, long serialNumber)
        {
            // Both bounds are inclusive: a batch spanning 1000 to 1999 matches serials 1000 and
            // 1999 but not 2000, and overlapping batches would all match.
            Query.Where(x => x.TokenProductId == tokenProductId && x.StartSerialNumber <= serialNumber && x.EndSerialNumber >= serialNumber);
        }
    }

    public class TokenBatchFilterPaginatedSpecification : Specification<TokenBatch>
    {
        public TokenBatchFilterPaginatedSpecification(int skip, int take, string batchName)
        {
            // A null, empty or whitespace-only name applies no filter, so every batch is paged.
            if (!string.IsNullOrWhiteSpace(batchName))
            {
                Query.Where(x => x.BatchName.ToLower().Contains(batchName.ToLower()))
                    .Skip(skip).Take(take);
            }
            else
            {
                // Skip runs before Take: with skip 20 and take 10, this returns the 21st to 30th
                // rows.
                Query.Skip(skip).Take(take);
            }
        }
    }

    public class TokenBatchFilterSpecification : Specification<TokenBatch>
    {
        public TokenBatchFilterSpecification(string batchName)
        {
            if (!string.IsNullOrWhiteSpace(batchName))
            {
                // Uses the same filter as the paginated form, unpaged, so it covers every batch
                // that form can step through.
                Query.Where(x => x.BatchName.ToLower().Contains(batchName.ToLower()));
            }
        }
    }
}

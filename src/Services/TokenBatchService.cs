/*
 * Validates and persists token batches, each a named, inclusive range of numeric serial numbers
 * for one token product, through the batch and product repositories. Create and edit share the
 * same checks: a non-blank name, a start-end range of two parseable longs that each match the
 * product's serial regex, reversed bounds swapped, a unique name and no overlap with other batches
 * of the same product.
 */
using ApplicationCore.Entities;
using ApplicationCore.Interfaces;
using ApplicationCore.Specifications;
using System.Text.RegularExpressions;

namespace ApplicationCore.Services;

public class TokenBatchService : ITokenBatchService
{
    private readonly IAsyncRepository<TokenBatch> _asyncTokenBatchRepository;
    private readonly IAsyncRepository<TokenProduct> _asyncTokenProductRepository;

    public TokenBatchService(IAsyncRepository<TokenBatch> asyncTokenBatchRepository, IAsyncRepository<TokenProduct> asyncTokenProductRepository)
    {
        _asyncTokenBatchRepository = asyncTokenBatchRepository;
        _asyncTokenProductRepository = asyncTokenProductRepository;
    }

    public async Task CreateTokenBatch(string batchName, int tokenProductId, string batchRange, DateTime dateOfBirth, int averageTimeSkewInSecondsPerYear)
    {
        if (string.IsNullOrWhiteSpace(batchName))
        {
            throw new ArgumentException("Error batch name cannot be empty");
        }

        if (string.IsNullOrWhiteSpace(batchRange))
        {
            throw new ArgumentException("A range must be provided");
        }

        // The range must split into exactly two parts on the hyphen, e.g. 100-200; both
        // 100-200-300 and 100 are rejected.
        string[] batchParts = batchRange.Trim().Split("-");

        if (batchParts.Length != 2)
        {
            throw new ArgumentException("Range invalid");
        }

        // Either side failing to parse as a long rejects the range, e.g. A1-B2.
        if (!long.TryParse(batchParts[0], out long start) || !long.TryParse(batchParts[1], out long end))
        {
            throw new ArgumentException("Range invalid");
        }

        TokenProduct? tokenProduct = await _asyncTokenProductRepository.GetByIdAsync(tokenProductId);
        if (tokenProduct == null)
        {
            throw new ArgumentException("Token Product not found");
        }

        // Both textual parts, not the parsed numbers, must match the product's SerialNumberRegEx.
        if (!Regex.IsMatch(batchParts[0], tokenProduct.SerialNumberRegEx) || !Regex.IsMatch(batchParts[1], tokenProduct.SerialNumberRegEx))
        {
            throw new ArgumentException("Serial number(s) in range not valid for the selected product");
        }

        // Reversed input is accepted: 500-100 is stored as start 100, end 500.
        if(start > end)
        {
            (start, end) = (end, start);
        }

        //check batch naming
        if (await _asyncTokenBatchRepository.AnyAsync(new TokenBatchByNameSpecification(batchName.Trim())))
        {
            throw new ArgumentException("An existing batch has been found with the same name");
        }

        //check the serial number range sits within an existing batch for the product type
        TokenBatch? overlappingBatch = (await _asyncTokenBatchRepository.ListAsync(new TokenBatchByProductIdSpecification(tokenProductId))).FirstOrDefault(x => x.StartSerialNumber <= end && x.EndSerialNumber >= start);
        // Bounds are inclusive: with an existing 100-200, a new 150-300 overlaps (100<=300 and
        // 200>=150) while 201-300 does not (200>=201 fails). Only batches of the same product are
        // compared.
        if (overlappingBatch != null)
        {
            throw new ArgumentException("An existing batch, " + overlappingBatch.BatchName + ", overlaps with the range provided for this new batch.");
        }

        await _asyncTokenBatchRepository.AddAsync(new TokenBatch
        {
            AverageTimeSkewInSecondsPerYear = averageTimeSkewInSecondsPerYear,
            BatchName = batchName.Trim(),
            DateOfBirth = dateOfBirth,
            EndSerialNumber = end,
            StartSerialNumber = start,
            TokenProductId = tokenProductId
        });
    }

    /// <summary>
    /// Applies the same validation as CreateTokenBatch, then updates the existing batch in place,
    /// excluding the batch itself from the overlap test.
    /// </summary>
    public async Task EditTokenBatch(int tokenBatchId, string batchName, int tokenProductId, string batchRange, DateTime dateOfBirth, int averageTimeSkewInSecondsPerYear)
    {
        if (string.IsNullOrWhiteSpace(batchName))
        {
            throw new ArgumentException("Error batch name cannot be empty");
        }

        if (string.IsNullOrWhiteSpace(batchRange))
        {
            throw new ArgumentException("A range must be provided");
        }

        string[] batchParts = batchRange.Trim().Split("-");

        if (batchParts.Length != 2)
        {
            throw new ArgumentException("Range invalid");
        }

        if (!long.TryParse(batchParts[0], out long start) || !long.TryParse(batchParts[1], out long end))
        {
            throw new ArgumentException("Range invalid");
        }

        TokenProduct? tokenProduct = await _asyncTokenProductRepository.GetByIdAsync(tokenProductId);
        if (tokenProduct == null)
        {
            throw new ArgumentException("Token Product not found");
        }

        if (!Regex.IsMatch(batchParts[0], tokenProduct.SerialNumberRegEx) || !Regex.IsMatch(batchParts[1], tokenProduct.SerialNumberRegEx))
        {
            throw new ArgumentException("Serial number(s) in range not valid for the selected product");
        }

        if (start > end)
        {
            (start, end) = (end, start);
        }

        //check that the token batch provided exists and that it is a part of the product type provided!
        IReadOnlyList<TokenBatch> tokenProductBatches = await _asyncTokenBatchRepository.ListAsync(new TokenBatchByProductIdSpecification(tokenProductId));
        
        // The batch is looked up among the given product's batches, so an id belonging to another
        // product fails as not existing, and a batch cannot be moved to a different product here.
        TokenBatch? tokenBatch = tokenProductBatches.FirstOrDefault(x => x.TokenBatchId == tokenBatchId);
        if (tokenBatch == null)
        {
            throw new ArgumentException("Token Batch does not exist");
        }

        //check batch naming
        if (tokenBatch.BatchName.ToLower() != batchName.ToLower().Trim())
        {
            // The name lookup runs only when the name changes by more than case or surrounding
            // spaces, so renaming Batch A to batch a skips it and cannot clash with itself.
            if (await _asyncTokenBatchRepository.AnyAsync(new TokenBatchByNameSpecification(batchName.Trim())))
            {
                throw new ArgumentException("An existing batch has been found with the same name");
            }
        }        

        //check the serial number range sits within an existing batch for the product type
        TokenBatch? overlappingBatch = tokenProductBatches.FirstOrDefault(x => x.TokenBatchId != tokenBatchId && x.StartSerialNumber <= end && x.EndSerialNumber >= start);
        // The batch being edited is skipped, so shrinking or shifting its own range never
        // conflicts with its old values.
        if (overlappingBatch != null)
        {
            throw new ArgumentException("An existing batch, " + overlappingBatch.BatchName + ", overlaps with the range provided for this new batch.");
        }

        //do the update
        tokenBatch.AverageTimeSkewInSecondsPerYear = averageTimeSkewInSecondsPerYear;
        tokenBatch.BatchName = batchName.Trim();
        tokenBatch.DateOfBirth = dateOfBirth;
        tokenBatch.EndSerialNumber = end;
        tokenBatch.StartSerialNumber = start;
        // This is always the batch's current product, given the lookup above.
        tokenBatch.TokenProductId = tokenProductId;
        await _asyncTokenBatchRepository.UpdateAsync(tokenBatch);
    }
}

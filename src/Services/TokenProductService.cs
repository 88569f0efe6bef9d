/*
 * Wraps two repositories: one adds token products, the other fetches OathOtpTokenProduct entities
 * by id.
 */
using ApplicationCore.Entities;
using ApplicationCore.Interfaces;

namespace ApplicationCore.Services
{
    public class TokenProductService : ITokenProductService
    {
        private readonly IAsyncRepository<TokenProduct> _asyncTokenProductRepository;
        private readonly IAsyncRepository<OathOtpTokenProduct> _asyncOathTokenProductRepository;

        public TokenProductService(
            IAsyncRepository<TokenProduct> asyncTokenProductRepository,
            IAsyncRepository<OathOtpTokenProduct> asyncOathTokenProductRepository
        )
        {
            _asyncTokenProductRepository = asyncTokenProductRepository;
            _asyncOathTokenProductRepository = asyncOathTokenProductRepository;
        }

        /// <summary>
        /// Products are added through the general token product repository, while the read below
        /// goes through the separate OathOtpTokenProduct repository.
        /// </summary>
        public async Task CreateTokenProduct(TokenProduct tokenProduct)
        {
            await _asyncTokenProductRepository.AddAsync(tokenProduct);
        }

        public async Task<OathOtpTokenProduct> GetOathTokenProductById(int tokenProductId)
        {
            return await _asyncOathTokenProductRepository.GetByIdAsync(tokenProductId);
        }
    }
}

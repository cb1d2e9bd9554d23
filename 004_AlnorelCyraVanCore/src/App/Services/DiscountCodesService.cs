/*
 * Forwards discount code lookups and redemptions straight to the repository and adds no checks of
 * its own. Whatever the repository returns for an unknown code, a repeated redemption or a failed
 * write reaches the caller unchanged.
 */
using Microsoft.Extensions.Logging;
using Alnorel.CyraVan.Core.App.Data;
using Alnorel.CyraVan.Core.App.Entities;

namespace Alnorel.CyraVan.Core.App.Services
{
    internal class DiscountCodesService : IDiscountCodesService
    {
        private readonly IDiscountCodesRepository _discountCodesRepository;
        private readonly ILogger<DiscountCodesService> _logger;

        public DiscountCodesService(IDiscountCodesRepository discountCodesRepository, ILogger<DiscountCodesService> logger)
        {
            _discountCodesRepository = discountCodesRepository;
            _logger = logger;
        }

        public Task<DiscountCode> FindDiscountCodeAsync(string code)
        {
            return _discountCodesRepository.FindDiscountCodeAsync(code);
        }

        public Task<bool> RedeemCodeAsync(string redeemCode, string userId)
        {
            return _discountCodesRepository.RedeemCodeAsync(redeemCode, userId);
        }
    }
}

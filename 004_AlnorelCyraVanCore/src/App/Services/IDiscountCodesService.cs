/*
 * Declares a lookup of a discount code that may return null, and its redemption for a user id
 * reported as a bool.
 */
using Alnorel.CyraVan.Core.App.Entities;
using System.Threading.Tasks;

namespace Alnorel.CyraVan.Core.App.Services
{
    public interface IDiscountCodesService
    {
        Task<DiscountCode?> FindDiscountCodeAsync(string code);
        Task<bool> RedeemCodeAsync(string redeemCode, string userId);
    }
}

/*
 * Adds discount code lookup by code string and redemption of a code by a user id, which returns a
 * bool.
 */
using Alnorel.CyraVan.Core.App.Entities;

namespace Alnorel.CyraVan.Core.App.Data;

public interface IDiscountCodesRepository : IRepository<DiscountCode, Guid>
{
    Task<DiscountCode> FindDiscountCodeAsync(string code);
    Task<bool> RedeemCodeAsync(string redeemCode, string userId);
}

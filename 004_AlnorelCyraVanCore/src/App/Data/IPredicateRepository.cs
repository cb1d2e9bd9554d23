/*
 * Reads, updates, deletes and toggles basic predicates by Guid; GetPredicateByPredicateId takes a
 * nullable id, separate from the item id that GetPredicate takes.
 */
using Alnorel.CyraVan.Core.App.Entities;
using System;
using System.Threading.Tasks;

namespace Alnorel.CyraVan.Core.App.Data
{
    public interface IPredicateRepository
    {
        Task<BasicPredicate> GetPredicate(Guid itemId);
        Task<BasicPredicate> GetPredicateByPredicateId(Guid? predicateId);
        Task UpdatePredicate(BasicPredicate predicateInfo);
        Task DeletePredicate(Guid Id);
        Task PredicateChange(Guid Id, bool enabled);
        Task PredicateNotify(Guid Id, bool notify);
    }
}

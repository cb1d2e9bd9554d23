/*
 * Inventory item access on top of the generic Guid-keyed repository, with filtered listing and
 * lookups of server names and of the databases on a server.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Alnorel.CyraVan.Core.App.Entities;

namespace Alnorel.CyraVan.Core.App.Data
{
    /// <summary>
    /// It has no access modifier, so it is internal to its assembly, while every other repository
    /// interface here is public.
    /// </summary>
    interface IInventoryRepository : IRepository<InventoryItem, Guid>
    {
        /// <summary>
        /// By default dismissed items are hidden; null filters apply no restriction.
        /// </summary>
        Task<IEnumerable<InventoryItem>> GetAllAsync(bool hideDismissed=true, string groupName = null
            , int? searchCategory = null, string tag = null);
        Task<IEnumerable<string>> GetServersAsync();
        Task<IEnumerable<string>> GetDatabasesAsync(string server);

        /// <summary>
        /// Every parameter is optional: itemId defaults to Guid.Empty (new Guid()) and both names
        /// default to null, so a call can give only the id or only the server and database names.
        /// </summary>
        Task<InventoryItem> GetInventoryItemAsync(Guid itemId=new Guid(),
            string ServerName=null,string DatabaseName=null);
    }
}

/*
 * Passes inventory, category, server, database and group lookups to the repositories given to the
 * constructor, returning their results unchanged. Only UpdateInventoryAsync has logic of its own.
 * It fetches the stored item that matches the incoming item's Server and Name, copies the
 * descriptive fields onto it and saves it. It never inserts a new item.
 */
using System;
using System.Collections.Generic;
using Alnorel.CyraVan.Core.App.Data;
using Alnorel.CyraVan.Core.App.Entities;

namespace Alnorel.CyraVan.Core.App.Services
{
    internal class InventoryService : IInventoryService
    {
        private readonly IServerGroupsRepository _groupsRepository;
        private readonly IInventoryRepository _inventoryRepository;
        private readonly IInventoryCategoryRepository _categoryRepository;

        public InventoryService(IInventoryRepository inventoryRepository, IInventoryCategoryRepository categoryRepository, IServerGroupsRepository groupsRepository)
        {
            _groupsRepository = groupsRepository;
            _inventoryRepository = inventoryRepository;
            _categoryRepository = categoryRepository;
        }

        /// <summary>
        /// By default dismissed items are hidden and the group, category and tag filters are null;
        /// all four values go to the repository as given.
        /// </summary>
        public Task<IEnumerable<InventoryItem>> GetInventoryAsync(bool hideDismissed = true, string? groupName = null, int? searchCategory = null, string? tag = null)
        {
            return _inventoryRepository.GetAllAsync(hideDismissed, groupName, searchCategory, tag);
        }

        public Task<IEnumerable<InventoryItemCategory>> GetCategoriesAsync()
        {
            return _categoryRepository.GetAllAsync();
        }

        public async Task<bool> UpdateInventoryAsync(InventoryItem item)
        {
            // Guid.Empty is passed as the id together with the incoming item's Server and Name, so
            // the incoming item's own Id plays no part in the lookup.
            var existing = await _inventoryRepository.GetInventoryItemAsync(itemId: Guid.Empty, item.Server, item.Name);
            if (existing != null)
            {

                // Only these seven fields are copied. Server, Name and every other value stay as
                // stored, whatever the incoming item holds.
                existing.Description = item.Description;
                existing.CategoryId = item.CategoryId;
                existing.ITContact = item.ITContact;
                existing.BusinessContact = item.BusinessContact;
                existing.Vendor = item.Vendor;
                existing.Notes = item.Notes;
                existing.Tags = item.Tags;
                await _inventoryRepository.UpdateAsync(existing);
                return true;
            }
            else
            {
                // When no stored item matches, nothing is written and the caller gets false.
                return false;
            }
        }

        public Task<IEnumerable<string>> GetServersAsync()
        {
            return _inventoryRepository.GetServersAsync();
        }

        public Task<IEnumerable<string>> GetDatabasesAsync(string server)
        {
            return _inventoryRepository.GetDatabasesAsync(server);
        }

        /// <summary>
        /// Looks up a single item by id and returns the repository result without changing it.
        /// </summary>
        public Task<InventoryItem> GetInventoryItemAsync(Guid itemId)
        {
            return _inventoryRepository.GetInventoryItemAsync(itemId);
        }

        public Task<IEnumerable<ServerGroup>> GetGroupsAsync()
        {
            return _groupsRepository.GetAllAsync();
        }
    }
}

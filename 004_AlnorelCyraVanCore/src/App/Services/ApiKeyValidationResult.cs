/*
 * Pairs a key-validation status with the matched key; IsValid is true only for Valid.
 */
using Alnorel.CyraVan.Core.App.Entities;

namespace Alnorel.CyraVan.Core.App.Services
{
    public sealed record ApiKeyValidationResult(ApiKeyValidationStatus Status, AgentApiKey? Key)
    {
        public bool IsValid => Status == ApiKeyValidationStatus.Valid;
    }
}

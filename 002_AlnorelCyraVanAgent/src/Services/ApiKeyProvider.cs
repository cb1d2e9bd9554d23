/*
 * Holds the current API key; Rotate swaps it atomically, so readers see the newest value.
 */
using System.Threading;

namespace Alnorel.CyraVan.Agent.Services;

public class ApiKeyProvider : IApiKeyProvider
{
    private volatile string _currentKey;
    public string CurrentKey => _currentKey;

    public void Rotate(string newKey)
    {
        Interlocked.Exchange(ref _currentKey, newKey);
    }
}

/*
 * Attaches an X-Api-Key header to each request passing through this HTTP handler. It reads the
 * provider's key at send time, so a rotated key takes effect on the next request.
 */
using Microsoft.Extensions.Configuration;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Alnorel.CyraVan.Agent.Services
{
    public class ApiKeyHandler : DelegatingHandler
    {
        private readonly IApiKeyProvider _keyProvider;

        public ApiKeyHandler(IApiKeyProvider keyProvider)
        {
            _keyProvider = keyProvider;
        }

        protected override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken ct)
        {
            var key = _keyProvider.CurrentKey;
            if (!string.IsNullOrWhiteSpace(key))
            {
                // Removing first keeps the header to one value; a blank key leaves the request
                // untouched.
                request.Headers.Remove("X-Api-Key");
                request.Headers.Add("X-Api-Key", key);
            }
            return base.SendAsync(request, ct);
        }
    }
}

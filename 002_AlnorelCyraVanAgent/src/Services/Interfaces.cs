/*
 * Declares contracts for providing and rotating the current API key and for writing, reading and
 * deleting credentials by target name; a read returns user name, note and key together.
 */
using System.Security;
using Microsoft.AspNetCore.Http;
using Alnorel.CyraVan.API.DTO;
using Alnorel.CyraVan.Core;

namespace Alnorel.CyraVan.Agent.Services
{
    public interface IApiKeyProvider
    {
        string CurrentKey { get; }
        void Rotate(string newKey);
    }

    public interface ICredentialService
    {
        bool DeleteCredential(string target);
        (string userName, string note, string key) ReadCredential(string target);
        void WriteCredential(string target, string username, string password);
    }
}

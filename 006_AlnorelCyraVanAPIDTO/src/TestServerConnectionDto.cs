/*
 * Extends a server description with connection-test results: whether the connection worked, the
 * sysadmin and XE session checks, per-permission results and an error message. Read-only
 * properties combine these into configured verdicts for standard, Azure and RDS servers. The
 * standard verdict also depends on the major version parsed from ProductVersion.
 */
using System;

namespace Alnorel.CyraVan.API.DTO
{
    public class TestServerConnectionDto : ServerDto
    {
        public ServerPermissionDto CheckPermission { get; set; } = new ServerPermissionDto();
        public TestServerConnectionDto()
        {
        }
        /// <summary>
        /// Copies the server's settings and starts CheckPermission empty, so every permission flag
        /// begins false.
        /// </summary>
        public TestServerConnectionDto(ServerDto serverDto)
        {
            Id = serverDto.Id;
            Name = serverDto.Name;
            ConnectionString = serverDto.ConnectionString;
            EngineEdition = serverDto.EngineEdition;
            EditionID = serverDto.EditionID;
            ProductVersion = serverDto.ProductVersion;
            AzurePool = serverDto.AzurePool;
            IsVerified = serverDto.IsVerified;
            CheckPermission = new ServerPermissionDto();
            AcknowledgedSysAdmin = serverDto.AcknowledgedSysAdmin;
            ObfuscateConstants = serverDto.ObfuscateConstants;
            UseQueryStore = serverDto.UseQueryStore;
            IsContainerized = serverDto.IsContainerized;
        }

        public bool CheckSysAdmin { get; set; }
        public bool CheckXeSession { get; set; }
        public bool CheckConnection { get; set; }
        public bool IsConfigured { 
            get {
                // Needs a working connection plus either sysadmin or every standard permission.
                // For major version 11 or newer, the XE check also decides the result. Example:
                // "15.0.2000" gives 15, so CheckXeSession decides, while "10.50.1600" gives 10 and
                // returns true.
                if (CheckConnection && (CheckSysAdmin || CheckPermission.All))
                    return !IsModernVersion(ProductVersion) ? true 
                            : CheckXeSession;
                return false;
            }
        }
        public bool IsAzureConfigured { get => CheckConnection && CheckPermission.AllAzure && CheckXeSession; }
        public bool IsRDSConfigured { get => CheckConnection && CheckPermission.AllRDS; }
        public string? ErrorMessage { get; set; }
        private enum Versions : int
        {
            V2000 = 8,
            V2005 = 9,
            V2008 = 10,
            V2008R2 = 1050,
            V2012 = 11,
            V2014 = 12,
            V2016 = 13,
            V2017 = 14,
            V2019 = 15,
            V2022 = 16,
            V2025 = 17
        }
        /// <summary>
        /// Takes the text before the first dot as the major version and compares it with 11. Null,
        /// empty or non-numeric text returns false.
        /// </summary>
        private static bool IsModernVersion(string version)
        {
            if (version == null)
                return false;

            try
            {
                return int.Parse(version.Split('.')[0]) >= (int)Versions.V2012;
            } catch {
                return false;    
            }            
        }
    }
}

/*
 * Reports this agent's own state, checks a SQL Server target before registering it, and packages
 * the agent's log files for download. The status and telegraf checks read the organization and
 * agent name from configuration and look for them in the command lines of running telegraf
 * processes. The connection test runs a fixed series of queries, mostly on one open connection. It
 * fills a TestServerConnectionDto for the caller and a ServerUpdateDto that goes through
 * ApiProxyService only when every blocking check passes. Log retrieval either returns the tail of
 * one file or builds a zip capped in size, sizing each candidate with a byte-counting deflate pass
 * before anything is written. Most failures are logged and become flags, messages or fallback
 * values instead of exceptions for the caller.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Alnorel.CyraVan.API.DTO;
using Alnorel.CyraVan.Core;
using Alnorel.CyraVan.Core.Util;
using System.Diagnostics;
using System.IO.Compression;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;

namespace Alnorel.CyraVan.Agent.Services
{
    /// <summary>
    /// Its only fields are the three injected services, all read-only, so calls share no
    /// per-request state and each method can run on its own.
    /// </summary>
    public class AgentService
    {
        /// <summary>
        /// Keys read from here are CyraVan:Api:Organization, CyraVan:AgentName and
        /// CyraVan:Api:BaseUrl. A missing key yields null, and null joins string concatenation as
        /// empty text, so a pattern such as organization + "_" + agentName still forms but with
        /// empty parts.
        /// </summary>
        private readonly IConfiguration _configuration;
        private readonly ILogger<AgentService> _logger;

        /// <summary>
        /// Used only at the end of a successful connection test, to push the ServerUpdateDto, and
        /// by PingCyraVan.
        /// </summary>
        private readonly ApiProxyService apiProxyService;

        public AgentService(IConfiguration configuration, ILogger<AgentService> logger, ApiProxyService apiProxyService)
        {
            _configuration = configuration;
            _logger = logger;
            this.apiProxyService = apiProxyService;
        }

        /// <summary>
        /// Builds a fresh snapshot on every call and caches nothing, so each status request also
        /// pays for a full telegraf process scan and an owner lookup of the current process.
        /// </summary>
        public AgentDetailsDto GetAgentStatus()
        {
            // Version joins the platform label and OSUtil.GetVersion with a slash, so a deb
            // install reads "Linux/deb/" followed by that version text. ServiceAccount is resolved
            // from this process's own PID.
            var output = new AgentDetailsDto
            {
                Organization = _configuration["CyraVan:Api:Organization"],
                Name = _configuration["CyraVan:AgentName"],
                HostName = Environment.MachineName,
                Version = GetPlatformLabel() + "/" + OSUtil.GetVersion(),
                PID = Process.GetCurrentProcess().Id,
                ServiceAccount = GetProcessUser(Process.GetCurrentProcess().Id),
                IsDataCollectionRunning = GetTelegrafStatus(),
                IsApiOnlyMode = Program.IsApiOnlyMode
            };

            return output;
        }

        /// <summary>
        /// The CYRAVAN_PACKAGE_FORMAT variable wins over the package-format file, and "docker" is
        /// recognised only from the variable. Any unreadable or unknown value falls back to plain
        /// "Linux".
        /// </summary>
        private static string GetPlatformLabel()
        {
            // Windows is checked first, so on Windows neither the environment variable nor the
            // package-format file is consulted.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return "Windows";
            }

            // Null when the variable is unset, which routes the method to the file lookup below.
            var packageFormat = Environment.GetEnvironmentVariable("CYRAVAN_PACKAGE_FORMAT");

            // The comparison ignores case, so "Docker" or "DOCKER" also yields "Linux/docker".
            if (string.Equals(packageFormat, "docker", StringComparison.OrdinalIgnoreCase))
            {
                return "Linux/docker";
            }

            // The file is read only when the variable is absent or blank. A variable set to an
            // unrecognised value, such as "snap", skips the file and ends as plain "Linux".
            if (string.IsNullOrWhiteSpace(packageFormat))
            {
                // Read failures are swallowed on purpose. packageFormat stays blank, and the
                // comparisons below then fall through to "Linux".
                try
                {
                    if (File.Exists("/usr/local/CyraVan/package-format"))
                    {
                        // Trim strips the trailing newline a file usually ends with, so a file
                        // holding "rpm\n" still matches "rpm".
                        packageFormat = File.ReadAllText("/usr/local/CyraVan/package-format").Trim();
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            if (string.Equals(packageFormat, "deb", StringComparison.OrdinalIgnoreCase))
            {
                return "Linux/deb";
            }

            if (string.Equals(packageFormat, "rpm", StringComparison.OrdinalIgnoreCase))
            {
                return "Linux/rpm";
            }

            return "Linux";
        }

        /// <summary>
        /// Data collection counts as running when any telegraf process has
        /// "&lt;organization&gt;_&lt;agentName&gt;" anywhere in its command line. For organization
        /// "org1" and agent "agentA" the pattern is "org1_agentA". The substring may sit inside any
        /// argument.
        /// </summary>
        public bool GetTelegrafStatus()
        {
            string organization = _configuration["CyraVan:Api:Organization"];
            string agentName = _configuration["CyraVan:AgentName"];
            string searchPattern = organization + "_" + agentName;

            // WMI supplies the full command line of every process named telegraf.exe, which the
            // Process class does not expose for other processes.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Windows
                string queryText = "SELECT CommandLine FROM Win32_Process WHERE Name = 'telegraf.exe'";

                // The searcher is disposed with using. This branch has no catch, so a WMI failure
                // reaches the caller, unlike the Linux branch, which logs and returns false.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(queryText))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        // CommandLine can come back null for a process whose details can't be
                        // read. That becomes an empty string, which never contains the pattern.
                        string cmdLine = obj["CommandLine"]?.ToString() ?? "";
                        if (cmdLine.Contains(searchPattern))
                        {
                            return true;
                        }
                    }
                    // Reached when no telegraf.exe exists or none of them carries the pattern.
                    return false;
                }
            }
            else
            {
                // Linux
                try
                {
                    // GetProcessesByName takes the bare name, so this finds processes named
                    // exactly "telegraf".
                    var processes = Process.GetProcessesByName("telegraf");

                    foreach (var process in processes)
                    {
                        // /proc/<pid>/cmdline stores the arguments separated by NUL bytes.
                        // Contains on the whole text finds the pattern inside any single argument.
                        string cmdLinePath = $"/proc/{process.Id}/cmdline";
                        // A process can exit between the listing and this check. File.Exists
                        // filters the common case, and any read error still falls into the catch
                        // below.
                        if (File.Exists(cmdLinePath))
                        {
                            string cmdLine = File.ReadAllText(cmdLinePath);
                            if (cmdLine.Contains(searchPattern))
                            {
                                return true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any Linux-side failure is only a warning, and the method reports false as if
                    // telegraf were not running.
                    _logger.LogWarning("Error checking telegraf process on Linux: " + ex.Message);
                }

                return false;
            }
        }

        /// <summary>
        /// Runs the checks in a set order: open, container detection, instance properties and
        /// naming, RDS detection, Azure pool, listener check, permissions, XE session, and then
        /// verification and the API update. Failure to open returns at once. The naming, instance,
        /// listener and permission failures throw to the outer catch, which puts the message in
        /// ErrorMessage and returns the partly filled reply. Container, RDS, pool and XE failures
        /// are only logged.
        /// </summary>
        public async Task<TestServerConnectionDto> TestConnectionAsync(ServerDto serverDto)
        {
            // tcServerDto is the reply to the caller. serverUpdateDto gathers the detected
            // properties and is sent to the API only at the very end, after every blocking check
            // has passed.
            TestServerConnectionDto? tcServerDto = new TestServerConnectionDto(serverDto);
            ServerUpdateDto serverUpdateDto = new ServerUpdateDto();

            try
            {
                _logger.LogDebug("Checking connection for server " + serverDto.Name);

                // Only whether a connection string was supplied is logged, never its content.
                _logger.LogDebug("Connection string received: " + (string.IsNullOrEmpty(serverDto.ConnectionString) ? "(empty)" : "(redacted)"));

                // Detect Azure SQL Database
                SqlConnectionInfo sqlConnectionInfo = new SqlConnectionInfo(serverDto.ConnectionString);
                // This first Azure guess comes only from the host name. It sets the connect
                // timeout and the container override. Once the instance query returns a row,
                // isAzure is replaced by the EngineEdition check.
                bool isAzure = sqlConnectionInfo.DataSource.Contains("database.windows.net");
                // Stays false on Azure and whenever RDS detection fails. The XE check and the
                // verification step then treat the server as non-RDS.
                bool isRds = false;

                // Aggressive timeout for local probes: don't block the config page if the SQL instance is unreachable.
                // Azure databases can take longer to connect than local, but still need to be able to respond to our
                // queries, so we give it a longer timeout. For local, if the connection can't be established within 3
                // seconds, we fail fast and give the user an error instead of hanging the web page.
                sqlConnectionInfo.ConnectTimeout = isAzure ? 15 : 3;

                // All later queries except RDS detection share this one connection, opened with
                // the timeout chosen above.
                using (SqlConnection connection = new SqlConnection(sqlConnectionInfo.ConnectionString))
                {
                    try
                    {
                        // CheckConnection becomes true only after OpenAsync succeeds. On failure
                        // the driver's message is returned with no further checks.
                        await connection.OpenAsync();
                        tcServerDto.CheckConnection = true;
                        _logger.LogDebug($"[{serverDto.Name}] Connection opened to '{sqlConnectionInfo.DataSource}'. isAzure={isAzure}");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError($"[{serverDto.Name}] Connection check failed: '{ex.Message}'");
                        tcServerDto.ErrorMessage = ex.Message;

                        return tcServerDto;
                    }

                    // Detect SQL container
                    bool isContainerized = false;
                    // Container detection is best effort. Any error here is logged,
                    // isContainerized stays false, and the test goes on.
                    try
                    {
                        // The script reads container_type through sp_executesql only after finding
                        // that column in sys.dm_os_sys_info. A server without the column then
                        // returns 0 instead of failing to compile the batch. It always yields one
                        // row, whose raw value drives the decision.
                        string containerCheckSql = @"DECLARE @ContainerType INT;
DECLARE @SQL NVARCHAR(MAX);
SET @ContainerType = 0; 
IF EXISTS (
    SELECT 1 
    FROM sys.all_columns 
    WHERE object_id = OBJECT_ID('sys.dm_os_sys_info') 
    AND name = 'container_type'
)
BEGIN
    SET @SQL = N'SELECT @Val = container_type FROM sys.dm_os_sys_info';

    EXEC sp_executesql 
        @stmt = @SQL, 
        @params = N'@Val INT OUTPUT', 
        @Val = @ContainerType OUTPUT;
END
SELECT 
    @@VERSION AS SQLVersion,
    @ContainerType AS ContainerTypeRawValue,
    CASE @ContainerType
        WHEN 0 THEN 'NONE (Physical/Virtual Machine)'
        WHEN 1 THEN 'LINUX CONTAINER'
        WHEN 2 THEN 'WINDOWS SERVER CONTAINER'
        WHEN 3 THEN 'HYPER-V CONTAINER'
        ELSE 'UNKNOWN'
    END AS ContainerDescription;";

                        using (SqlCommand command = new SqlCommand(containerCheckSql, connection))
                        using (SqlDataReader reader = await command.ExecuteReaderAsync())
                        {
                            if (await reader.ReadAsync())
                            {
                                int containerRawValue = 0;
                                // A value that can't be converted leaves containerRawValue at 0,
                                // so the server is treated as not containerized.
                                try { containerRawValue = Convert.ToInt32(reader["ContainerTypeRawValue"]); } catch { }

                                // Any non-zero container type counts as containerized. For
                                // example, 1 gives true and 0 gives false.
                                isContainerized = containerRawValue != 0;
                                if (isAzure)
                                {
                                    // Azure databases are not containerized by definition. whatever SQL Server tells you
                                    isContainerized = false;
                                }
                                // Chained assignment keeps the reply and the update in step. Later
                                // steps repeat this pattern for every detected property.
                                serverUpdateDto.IsContainerized = tcServerDto.IsContainerized = isContainerized;

                                // The description column is used only for logging. The decision
                                // rests on the raw number.
                                string containerDescription = reader["ContainerDescription"]?.ToString() ?? "UNKNOWN";
                                _logger.LogDebug($"[{serverDto.Name}] IsContainerized={isContainerized}, container_type_desc={containerDescription}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning("[" + serverDto.Name + "] Container detection failed: " + ex.Message);
                    }

                    // Check instance, sysadmin and edition
                    var sql = @"SELECT 
    SERVERPROPERTY('ProductVersion') AS ProductVersion,
    SERVERPROPERTY('EngineEdition') AS EngineEdition,
    SERVERPROPERTY('EditionID') AS EditionID,
    IS_SRVROLEMEMBER('sysadmin') AS IsAdmin,
    SERVERPROPERTY('MachineName') AS MachineName,
    CASE 
        WHEN CAST(SERVERPROPERTY('EngineEdition') as INT) IN (5) 
        THEN @@SERVERNAME + '\' + DB_NAME()
        ELSE @@SERVERNAME 
    END AS ServerName";

                    // Any exception in this block is caught below and rethrown with an "Instance
                    // check failed" prefix. That includes the naming-coherence exception thrown
                    // further down. A naming failure therefore reaches ErrorMessage nested, as
                    // "[srv] Instance check failed: '[srv] Incoherent naming: ...'".
                    try
                    {
                        using (SqlCommand command = new SqlCommand(sql, connection))
                        using (SqlDataReader reader = await command.ExecuteReaderAsync())
                        {
                            if (await reader.ReadAsync())
                            {
                                // The Id is copied only when the instance query returns a row. It
                                // must be set before the update is sent at the end.
                                serverUpdateDto.Id = tcServerDto.Id;
                                // EngineEdition is narrowed to a byte, and later RDS detection may
                                // overwrite it in both DTOs.
                                serverUpdateDto.EngineEdition = tcServerDto.EngineEdition = Convert.ToByte(reader["EngineEdition"]);
                                serverUpdateDto.EditionID = tcServerDto.EditionID = Convert.ToInt32(reader["EditionID"]);

                                // From here isAzure means EngineEdition 5 only. A Managed Instance
                                // whose host is under database.windows.net reports 8, so isAzure
                                // turns false. The naming, RDS and listener checks and the
                                // non-Azure verification then apply to it.
                                isAzure = new byte[] { 5 }.Any(edition => edition == serverUpdateDto.EngineEdition);

                                if (serverUpdateDto.EngineEdition == 8)
                                {
                                    // Azure Managed Instance is never treated as containerized
                                    isContainerized = false;
                                    serverUpdateDto.IsContainerized = tcServerDto.IsContainerized = false;
                                }

                                // ProductVersion is stored as the server's text form, unparsed.
                                serverUpdateDto.ProductVersion = tcServerDto.ProductVersion = reader["ProductVersion"].ToString();
                                // The sysadmin flag decides further down whether permissions are
                                // granted wholesale or queried one by one.
                                serverUpdateDto.IsSysAdmin = tcServerDto.CheckSysAdmin = Convert.ToBoolean(reader["IsAdmin"]);
                                // The reply's name is replaced by the server-reported name when
                                // they differ. For edition 5 that is @@SERVERNAME plus "\" and the
                                // database name. The configured name is restored near the end if
                                // the server is not verified.
                                serverUpdateDto.ServerName = tcServerDto.Name = tcServerDto.Name != reader["ServerName"].ToString() ? reader["ServerName"].ToString() : tcServerDto.Name;

                                _logger.LogDebug($"[{serverDto.Name}] SysAdmin/ProductVersion query results: ProductVersion='{tcServerDto.ProductVersion}', EngineEdition='{serverUpdateDto.EngineEdition}', EditionID='{serverUpdateDto.EditionID}', IsSysAdmin='{tcServerDto.CheckSysAdmin}', MachineName='{reader["MachineName"]}', ServerName='{reader["ServerName"]}'");

                                // Uses the isAzure value recomputed above and the container flag
                                // as it stands after detection and the edition-8 override.
                                if (!isAzure && !isContainerized)
                                {
                                    // A NULL machine or server name becomes an empty string. An
                                    // empty machineName is contained in any string, so that case
                                    // passes the check.
                                    string machineName = reader["MachineName"]?.ToString() ?? string.Empty;
                                    string serverName = reader["ServerName"]?.ToString() ?? string.Empty;

                                    // Check coherency between server and machine name, but only for non-Azure and non-containerized instances,
                                    // as those are the cases where the server name can be anything and doesn't necessarily match the machine name.
                                    if (!serverName.Contains(machineName, StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Example: MachineName "NODE1" with @@SERVERNAME
                                        // "NODE1\SQL" passes, since the comparison ignores case.
                                        // @@SERVERNAME "OTHERHOST" with MachineName "NODE1" blocks
                                        // registration.
                                        string errorMessage = $"[{serverDto.Name}] Incoherent naming: @@SERVERNAME='{serverName}' doesn't match MachineName='{machineName}', registration blocked.";
                                        _logger.LogWarning(errorMessage);

                                        // Marks the reachable server as failed in the reply before
                                        // throwing, so the caller sees CheckConnection false
                                        // together with the error.
                                        tcServerDto.CheckConnection = false;
                                        throw new Exception(errorMessage);
                                    }
                                }

                                // RDS detection doesn't depend on the sysadmin check, so it can run outside the sysadmin branch
                                if (!isAzure)
                                {
                                    // RDS detection opens a second connection with the same
                                    // connection string and timeout. Any failure, including the
                                    // open, is logged and leaves isRds false.
                                    try
                                    {
                                        using (SqlConnection rdsConnection = new SqlConnection(sqlConnectionInfo.ConnectionString))
                                        {
                                            await rdsConnection.OpenAsync();
                                            using (SqlCommand rdsCmd = new SqlCommand(@"
                                            SELECT CASE 
                                                WHEN EXISTS (
                                                    SELECT 1
                                                    FROM msdb.dbo.sysobjects 
                                                    WHERE name LIKE 'rds_%'
                                                    HAVING COUNT(*) > 10
                                                ) THEN 1
                                                ELSE 0
                                            END AS IsRds;", rdsConnection))
                                            {
                                                // The script returns 1 only when msdb holds more
                                                // than 10 objects whose names match 'rds_%', and
                                                // otherwise 0.
                                                object? scalar = await rdsCmd.ExecuteScalarAsync();
                                                isRds = Convert.ToInt32(scalar) == 1;
                                                _logger.LogDebug($"[{serverDto.Name}] RDS detection result: isRds={isRds}");

                                                if (isRds)
                                                {
                                                    // The server-reported EngineEdition is overwritten
                                                    // with 100 in both DTOs. isRds now skips the XE
                                                    // check and selects the RDS verification rule.
                                                    serverUpdateDto.EngineEdition = tcServerDto.EngineEdition = 100;
                                                    _logger.LogDebug("[" + serverDto.Name + "] EngineEdition forced to 100 (RDS).");
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception rdsEx)
                                    {
                                        _logger.LogWarning("[" + serverDto.Name + "] RDS detection failed: " + rdsEx.Message);
                                    }
                                }

                                // A sysadmin gets every msdb and server permission flag set
                                // without querying. The permission query further down is skipped
                                // for them. The three database-scoped flags are not assigned here.
                                if (tcServerDto.CheckSysAdmin)
                                {
                                    tcServerDto.CheckPermission = new ServerPermissionDto
                                    {
                                        AgentDatetime = true,
                                        ConnectAnyDatabase = true,
                                        Sysalerts = true,
                                        Syscategories = true,
                                        Sysjobs = true,
                                        Sysjobschedules = true,
                                        Syssessions = true,
                                        Sysjobactivity = true,
                                        Sysjobhistory = true,
                                        SysmailConfiguration = true,
                                        Sysschedules = true,
                                        ViewAnyDefinition = true,
                                        ViewServerState = true
                                    };
                                    _logger.LogDebug($"[{serverDto.Name}] User is sysadmin - granted full permissions in CheckPermission.");
                                }

                                // These settings come from the caller's request, not from the
                                // server, and travel unchanged to the API.
                                serverUpdateDto.AcknowledgedSysAdmin = serverDto.AcknowledgedSysAdmin;
                                serverUpdateDto.ObfuscateConstants = serverDto.ObfuscateConstants;
                                serverUpdateDto.UseQueryStore = serverDto.UseQueryStore;
                            }
                        }
                    }
                    catch (Exception instEx)
                    {
                        _logger.LogWarning($"[{serverDto.Name}] Instance check failed: '{instEx.Message}'");
                        // Rethrowing ends the test. The outer catch turns this message into the
                        // reply's ErrorMessage, and no API update is sent.
                        throw new Exception($"[{serverDto.Name}] Instance check failed: '{instEx.Message}'");
                    }

                    // Only in Azure: Check Pool name
                    if (isAzure)
                    {
                        // Joins each database with its service objective to read the elastic pool
                        // name. Only the first row is used.
                        sql = $@"    SELECT d.database_id, d.name, elastic_pool_name
    FROM sys.databases d
    JOIN sys.database_service_objectives dso 
	    ON d.database_id = dso.database_id";

                        try
                        {
                            using (SqlCommand command = new SqlCommand(sql, connection))
                            using (SqlDataReader reader = await command.ExecuteReaderAsync())
                            {
                                // A NULL elastic_pool_name becomes an empty string through
                                // DBNull's ToString, so a database outside any pool reports an
                                // empty AzurePool.
                                if (reader.Read())
                                {
                                    serverUpdateDto.AzurePool = tcServerDto.AzurePool = reader["elastic_pool_name"].ToString();
                                    _logger.LogDebug($"[{serverDto.Name}] Azure pool detected: '{tcServerDto.AzurePool}'");
                                }
                                else
                                {
                                    _logger.LogDebug("[" + serverDto.Name + "] Azure pool query returned no rows.");
                                }
                            }
                        }
                        catch (Exception elasticEx)
                        {
                            // A pool lookup failure is only a warning, and registration goes on
                            // without AzurePool.
                            _logger.LogWarning("Error while reading Azure Pool: '" + elasticEx.Message + "'");
                        }

                    }

                    // Check if listener (not on Azure)
                    if (!isAzure)
                    {
                        // Compares the local address of this session's connection with every
                        // listener IP. A match means the connection string points at a listener,
                        // not a node. On servers without the listener catalog view the batch
                        // returns 'NODE'.
                        sql = @"    IF OBJECT_ID('sys.availability_group_listeners') IS NOT NULL
    BEGIN
    SELECT 
        c.local_net_address AS Current_Local_Address,
        CASE 
            WHEN EXISTS (
                SELECT 1
                FROM sys.availability_group_listeners l
                JOIN sys.availability_group_listener_ip_addresses i
                    ON l.listener_id = i.listener_id
                WHERE i.ip_address = c.local_net_address
            )
            THEN 'LISTENER'
            ELSE 'NODE'
        END AS ConnectionStatus
    FROM sys.dm_exec_connections c
    WHERE c.session_id = @@SPID;
    END
    ELSE
    BEGIN
        SELECT 'NODE' AS ConnectionStatus
    END";

                        // This step has no catch of its own. A query error and the listener
                        // exception both go straight to the outer catch, without the "Instance
                        // check failed" prefix.
                        using (SqlCommand command = new SqlCommand(sql, connection))
                        using (SqlDataReader reader = await command.ExecuteReaderAsync())
                        {
                            if (await reader.ReadAsync())
                            {
                                string connectionStatus = reader["ConnectionStatus"]?.ToString();
                                if (string.Equals(connectionStatus, "LISTENER", StringComparison.OrdinalIgnoreCase))
                                {
                                    string errorMessage = $"[{serverDto.Name}] The target endpoint is an Availability Group LISTENER. Connect to a specific SQL Server node instead of the listener.";
                                    _logger.LogWarning(errorMessage);
                                    // As with the naming check, the reply is flagged as not
                                    // connected before the error ends the test.
                                    tcServerDto.CheckConnection = false;
                                    throw new Exception(errorMessage);
                                }
                            }
                        }
                    }

                    // Check permissions (not available on Azure)
                    if (!tcServerDto.CheckSysAdmin)
                    {
                        // Runs for every non-sysadmin login, Azure included. HAS_PERMS_BY_NAME
                        // gives 1, 0 or NULL, and ISNULL turns NULL into 0, so every column reads
                        // as an int.
                        sql = @"
                                SELECT
                                ---- database permissions (not available on Azure)
                                ISNULL(HAS_PERMS_BY_NAME('msdb.dbo.sysschedules', 'OBJECT', 'SELECT'), 0) AS [sysschedules],
                                ISNULL(HAS_PERMS_BY_NAME('msdb.dbo.sysjobschedules', 'OBJECT', 'SELECT'), 0) AS [sysjobschedules],
                                ISNULL(HAS_PERMS_BY_NAME('msdb.dbo.syscategories', 'OBJECT', 'SELECT'), 0) AS [syscategories],
                                ISNULL(HAS_PERMS_BY_NAME('msdb.dbo.sysjobs', 'OBJECT', 'SELECT'), 0) AS [sysjobs],
                                ISNULL(HAS_PERMS_BY_NAME('msdb.dbo.sysalerts', 'OBJECT', 'SELECT'), 0) AS [sysalerts],
                                ISNULL(HAS_PERMS_BY_NAME('msdb.dbo.sysmail_configuration', 'OBJECT', 'SELECT'), 0) AS [sysmail_configuration],
                                ISNULL(HAS_PERMS_BY_NAME('msdb.dbo.syssessions', 'OBJECT', 'SELECT'), 0) AS [syssessions],
                                ISNULL(HAS_PERMS_BY_NAME('msdb.dbo.sysjobactivity', 'OBJECT', 'SELECT'), 0) AS [sysjobactivity],
                                ISNULL(HAS_PERMS_BY_NAME('msdb.dbo.sysjobhistory', 'OBJECT', 'SELECT'), 0) AS [sysjobhistory],
                                ISNULL(HAS_PERMS_BY_NAME('msdb.dbo.agent_datetime', 'OBJECT', 'EXECUTE'), 0) AS [agent_datetime],
                                ---- server permissions (NO AZURE)
                                ISNULL(HAS_PERMS_BY_NAME(NULL, NULL, 'CONNECT ANY DATABASE'), 0) AS [CONNECT ANY DATABASE],
                                ISNULL(HAS_PERMS_BY_NAME(NULL, NULL, 'VIEW SERVER STATE'), 0) AS [VIEW SERVER STATE],
                                ISNULL(HAS_PERMS_BY_NAME(NULL, NULL, 'VIEW ANY DEFINITION'), 0) AS [VIEW ANY DEFINITION],
                                ---- database permissions (AZURE)
                                ISNULL(HAS_PERMS_BY_NAME(NULL, 'DATABASE', 'VIEW DATABASE STATE'), 0) AS [VIEW DATABASE STATE],
                                ISNULL(HAS_PERMS_BY_NAME(NULL, 'DATABASE', 'VIEW DEFINITION'), 0) AS [VIEW DEFINITION],
                                ISNULL(HAS_PERMS_BY_NAME(NULL, 'DATABASE', 'VIEW DATABASE PERFORMANCE STATE'), 0) AS [VIEW DATABASE PERFORMANCE STATE]
                            ";

                        try
                        {
                            using (SqlCommand command = new SqlCommand(sql, connection))
                            using (SqlDataReader reader = await command.ExecuteReaderAsync())
                            {
                                if (reader.Read())
                                {
                                    // Columns are found by alias through GetOrdinal, so each alias
                                    // in the query text must match the name passed here exactly,
                                    // spaces included. Each 1 or 0 becomes true or false.
                                    tcServerDto.CheckPermission = new ServerPermissionDto
                                    {
                                        AgentDatetime = Convert.ToBoolean(reader.GetInt32(reader.GetOrdinal("agent_datetime"))),
                                        ConnectAnyDatabase = Convert.ToBoolean(reader.GetInt32(reader.GetOrdinal("CONNECT ANY DATABASE"))),
                                        Sysalerts = Convert.ToBoolean(reader.GetInt32(reader.GetOrdinal("sysalerts"))),
                                        Syscategories = Convert.ToBoolean(reader.GetInt32(reader.GetOrdinal("syscategories"))),
                                        Sysjobs = Convert.ToBoolean(reader.GetInt32(reader.GetOrdinal("sysjobs"))),
                                        Sysjobschedules = Convert.ToBoolean(reader.GetInt32(reader.GetOrdinal("sysjobschedules"))),
                                        Syssessions = Convert.ToBoolean(reader.GetInt32(reader.GetOrdinal("syssessions"))),
                                        Sysjobhistory = Convert.ToBoolean(reader.GetInt32(reader.GetOrdinal("sysjobhistory"))),
                                        Sysjobactivity = Convert.ToBoolean(reader.GetInt32(reader.GetOrdinal("sysjobactivity"))),
                                        SysmailConfiguration = Convert.ToBoolean(reader.GetInt32(reader.GetOrdinal("sysmail_configuration"))),
                                        Sysschedules = Convert.ToBoolean(reader.GetInt32(reader.GetOrdinal("sysschedules"))),
                                        ViewAnyDefinition = Convert.ToBoolean(reader.GetInt32(reader.GetOrdinal("VIEW ANY DEFINITION"))),
                                        ViewServerState = Convert.ToBoolean(reader.GetInt32(reader.GetOrdinal("VIEW SERVER STATE"))),
                                        ViewDatabaseState = Convert.ToBoolean(reader.GetInt32(reader.GetOrdinal("VIEW DATABASE STATE"))),
                                        ViewDefinition = Convert.ToBoolean(reader.GetInt32(reader.GetOrdinal("VIEW DEFINITION"))),
                                        ViewDatabasePerformanceState = Convert.ToBoolean(reader.GetInt32(reader.GetOrdinal("VIEW DATABASE PERFORMANCE STATE")))
                                    };
                                    // Held in a local only to keep the long log line below short.
                                    var permSnapshot = tcServerDto.CheckPermission;
                                    _logger.LogDebug($"[{serverDto.Name}] Permission check results: " +
                                        $"AgentDatetime={permSnapshot.AgentDatetime}, " +
                                        $"ConnectAnyDatabase={permSnapshot.ConnectAnyDatabase}, " +
                                        $"Sysalerts={permSnapshot.Sysalerts}, " +
                                        $"Syscategories={permSnapshot.Syscategories}, " +
                                        $"Sysjobs={permSnapshot.Sysjobs}, " +
                                        $"Sysjobschedules={permSnapshot.Sysjobschedules}, " +
                                        $"Syssessions={permSnapshot.Syssessions}, " +
                                        $"Sysjobhistory={permSnapshot.Sysjobhistory}, " +
                                        $"Sysjobactivity={permSnapshot.Sysjobactivity}, " +
                                        $"SysmailConfiguration={permSnapshot.SysmailConfiguration}, " +
                                        $"Sysschedules={permSnapshot.Sysschedules}, " +
                                        $"ViewAnyDefinition={permSnapshot.ViewAnyDefinition}, " +
                                        $"ViewServerState={permSnapshot.ViewServerState}, " +
                                        $"ViewDatabaseState={permSnapshot.ViewDatabaseState}, " +
                                        $"ViewDefinition={permSnapshot.ViewDefinition}, " +
                                        $"ViewDatabasePerformanceState={permSnapshot.ViewDatabasePerformanceState}");
                                }
                            }
                        }
                        catch (Exception permEx)
                        {
                            _logger.LogWarning($"[{serverDto.Name}] Permission check failed: '{permEx.Message}'");
                            // A failed permission query is fatal: the test ends and no update is
                            // sent.
                            throw new Exception($"[{serverDto.Name}] Permission check failed: '{permEx.Message}'");
                        }
                    }

                    // Check XE session
                    if (!isRds)
                    {
                        // Azure SQL Database (edition 5) lists event sessions in a database-scoped
                        // view; other editions use the server view. The session name 'cyravan'
                        // must match whatever creates the session.
                        sql = @"
                        IF CAST(SERVERPROPERTY('EngineEdition') AS int) = 5 
                        BEGIN 
                            SELECT COUNT(*) AS cnt FROM sys.dm_xe_database_sessions WHERE name = 'cyravan'
                        END
                        ELSE
                        BEGIN 
                            SELECT COUNT(*) AS cnt FROM sys.dm_xe_sessions WHERE name = 'cyravan'
                        END
                        ";


                        // Counts sessions named 'cyravan'. Any error leaves CheckXeSession false
                        // without ending the test.
                        try
                        {
                            using (SqlCommand command = new SqlCommand(sql, connection))
                            {
                                object? result = await command.ExecuteScalarAsync();
                                // COUNT(*) returns an int, so the boxed scalar unboxes directly.
                                // The flag is only ever set to true here and never reset on a zero
                                // count.
                                if ((int)result > 0)
                                {
                                    tcServerDto.CheckXeSession = true;
                                }
                                _logger.LogDebug($"[{serverDto.Name}] XE session check result: count={result}, CheckXeSession={tcServerDto.CheckXeSession}");
                            }
                        }
                        catch (Exception xeEx)
                        {
                            _logger.LogWarning($"[{serverDto.Name}] XE Session check failed: '{xeEx.Message}'");
                            // Sets the flag back to false explicitly after a failed check.
                            tcServerDto.CheckXeSession = false;
                        }
                    }

                    #region Verification for configuration

                    // The platform picks the verification property: Azure first, then RDS, then
                    // all others. The chosen value goes to both DTOs.
                    if (isAzure)
                    {
                        serverUpdateDto.IsVerified = tcServerDto.IsVerified = tcServerDto.IsAzureConfigured;
                    }
                    else if (isRds)
                    {
                        serverUpdateDto.IsVerified = tcServerDto.IsVerified = tcServerDto.IsRDSConfigured;
                    }
                    else
                    {
                        serverUpdateDto.IsVerified = tcServerDto.IsVerified = tcServerDto.IsConfigured;
                    }

                    // Keep the configured name if server is not verified 
                    if (!serverUpdateDto.IsVerified)
                    {
                        // An unverified server keeps the name the caller configured in the reply,
                        // undoing the server-reported name set during the instance check.
                        tcServerDto.Name = serverDto.Name;
                    }

                    _logger.LogDebug($"[{serverDto.Name}] IsVerified={serverUpdateDto.IsVerified}, IsConfigured={tcServerDto.IsConfigured}, IsAzureConfigured={tcServerDto.IsAzureConfigured}, IsRdsConfigured={tcServerDto.IsRDSConfigured}, IsContainerized={tcServerDto.IsContainerized}");
                    // Reached only when no blocking check threw. An exception from UpdateServers
                    // still lands in the outer catch, which sets ErrorMessage while
                    // CheckConnection stays true.
                    await apiProxyService.UpdateServers(new List<ServerUpdateDto> { serverUpdateDto });
                    _logger.LogDebug("Connection to server " + serverUpdateDto.ServerName + " verified");
                    #endregion
                }
            }
            catch (Exception ex)
            {
                // The method never throws to its caller. Every failure comes back as the reply
                // with ErrorMessage set and whatever flags were filled before it.
                tcServerDto.ErrorMessage = ex.Message;
                return tcServerDto;
            }

            return tcServerDto;
        }

        /// <summary>
        /// Returns raw bytes whatever the outcome. Errors and "not found" cases come back as UTF-8
        /// text instead of exceptions, so the caller gets a log file, a zip or a message in the
        /// same byte form.
        /// </summary>
        public byte[] GetAgentLogs(string filter = "")
        {
            string organization = _configuration["CyraVan:Api:Organization"];
            string agentName = _configuration["CyraVan:AgentName"];

            // The log directory comes from Program and is searched for files belonging to this
            // organization and agent.
            string logPath = Program.LogsDirectory;

            string searchPattern;

            if (!Directory.Exists(logPath))
            {
                string error = "Log directory " + logPath + " not found";
                return Encoding.UTF8.GetBytes(error);
            }

            // The filter is matched exactly and is case-sensitive. Any other value, including the
            // empty default, returns the main agent logs zipped.
            switch (filter)
            {
                case "postsetup":
                    // A fixed name with no wildcard, so GetFiles below finds at most that one
                    // file.
                    searchPattern = "PostSetup.log";
                    break;

                case "configwizard":
                    searchPattern = "ConfigWizard.log";
                    break;

                case "telegraf":
                    // Example: organization "org1" and agent "agentA" give prefix
                    // "telegraf_org1_agentA". That matches "telegraf_org1_agentA.log" and its
                    // rotated or zipped siblings, as IsRotatedLog defines.
                    string telegrafPrefix = "telegraf_" + organization + "_" + agentName;
                    byte[]? telegrafZip = ZipLogsFolder(
                        logPath,
                        file => IsRotatedLog(file, telegrafPrefix, ".log")
                    );
                    // ZipLogsFolder returns null when no file matched, and that becomes this
                    // message.
                    return telegrafZip ?? Encoding.UTF8.GetBytes("No log files found for this agent");

                case "xesmarttarget":
                    string xeSmartTargetPrefix = "xesmarttarget_" + organization + "_" + agentName;
                    byte[]? xeZip = ZipLogsFolder(
                        logPath,
                        file => IsRotatedLog(file, xeSmartTargetPrefix, ".log")
                    );
                    return xeZip ?? Encoding.UTF8.GetBytes("No log files found for this agent");

                default:
                    // Main logs are "<organization>-<agentName>-log-*.txt". For org1 and agentA,
                    // "org1-agentA-log-0001.txt" matches, while "org1-agentA-log-0001.log" does
                    // not.
                    string mainLogPrefix = organization + "-" + agentName + "-log-";
                    byte[]? defaultZip = ZipLogsFolder(
                        logPath,
                        file => file.Name.StartsWith(mainLogPrefix, StringComparison.OrdinalIgnoreCase) &&
                                file.Extension.Equals(".txt", StringComparison.OrdinalIgnoreCase)
                    );
                    return defaultZip ?? Encoding.UTF8.GetBytes("No log files found for this agent");
            }

            // Searches only the top level of the log directory. ZipLogsFolder, by contrast, walks
            // subdirectories.
            string[] files = Directory.GetFiles(logPath, searchPattern);

            if (files.Length == 0)
            {
                string error = "No log files found for this agent";
                return Encoding.UTF8.GetBytes(error);
            }

            // When several files match, the most recently written one is returned.
            string? latestFile = files.OrderByDescending(f => new FileInfo(f).LastWriteTime).FirstOrDefault();

            if (latestFile == null)
            {
                string error = "No valid log files found";
                return Encoding.UTF8.GetBytes(error);
            }

            FileInfo fileInfo = new FileInfo(latestFile);
            try
            {
                // Files up to 5 MB (5,242,880 bytes) are returned whole. Larger ones return only
                // their last 5 MB. For a 12 MB file the read starts 7 MB in.
                if (fileInfo.Length <= 5 * 1024 * 1024)
                {
                    // FileShare.ReadWrite lets the file be read while a logger still holds it open
                    // for writing.
                    using (FileStream fs = new FileStream(latestFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        // The buffer is sized from the length taken earlier. If the file shrinks
                        // in between, ReadExactly throws, and the catch below returns that as an
                        // error message.
                        byte[] buffer = new byte[fileInfo.Length];
                        fs.ReadExactly(buffer);
                        return buffer;
                    }
                }
                else
                {
                    using (FileStream fs = new FileStream(latestFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        byte[] buffer = new byte[5 * 1024 * 1024];

                        // A negative offset from the end places the read at the start of the final
                        // 5 MB.
                        fs.Seek(-buffer.Length, SeekOrigin.End);
                        fs.ReadExactly(buffer, 0, buffer.Length);

                        return buffer;
                    }
                }
            }
            catch (Exception ex)
            {
                // Read errors come back as text, in the same byte form as a log.
                string error = "Error reading log file: " + ex.Message;
                return Encoding.UTF8.GetBytes(error);
            }
        }

        // Maximum size of a log archive returned to the caller (7 MB).
        private const long MaxLogArchiveSize = 7 * 1024 * 1024;

        /// <summary>
        /// Builds a zip from every matching file under logPath, newest first, keeping the result
        /// under MaxLogArchiveSize. Each file is sized before any entry is written. Files that
        /// don't fit or can't be read are listed in a "_TRUNCATED.txt" manifest. Returns null only
        /// when no file matched the filter.
        /// </summary>
        private byte[] ZipLogsFolder(string logPath, Func<FileInfo, bool> fileFilter)
        {
            // Searches all subdirectories and sorts by UTC write time, newest first. That order
            // decides which files fit under the cap.
            List<FileInfo> filesToZip = new DirectoryInfo(logPath)
                .GetFiles("*", SearchOption.AllDirectories)
                .Where(fileFilter)
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .ToList();

            if (filesToZip.Count == 0)
            {
                // The null return tells callers that nothing matched, and they replace it with
                // their own message.
                return null;
            }

            // Measure every candidate's deflated size BEFORE writing anything, so the cap is enforced
            // without writing a partial, unreadable archive. Newest-first ordering means the cap
            // (or the "any single file" fallback below) keeps the most recent content.
            List<FileInfo> includedFiles = new List<FileInfo>();
            // Despite its name, this list holds the files left out or cut short. It becomes the
            // manifest.
            List<string> includedFileNames = new List<string>();
            // Running total of the estimated compressed sizes of the files accepted so far.
            long totalBytes = 0;
            foreach (FileInfo file in filesToZip)
            {
                long entrySize;
                try
                {
                    // +256 per entry covers zip local-file header + central-directory record + name length
                    entrySize = GetDeflatedSize(file.FullName) + 256;
                }
                catch (Exception sizeException)
                {
                    _logger.LogWarning(
                        "Skipping log file {file} while sizing: {message}",
                        file.FullName,
                        sizeException.Message);
                    // A file that can't be sized is listed as omitted, just like one too large for
                    // the cap.
                    includedFileNames.Add(file.Name);
                    continue;
                }

                // A greedy fit: one file that doesn't fit doesn't stop older, smaller ones. With
                // estimates of 3, 5 and 2 MB against a 7 MB cap, the first and third go in (5 MB
                // total) and the second is listed as omitted.
                if (totalBytes + entrySize <= MaxLogArchiveSize)
                {
                    includedFiles.Add(file);
                    totalBytes += entrySize;
                }
                else
                {
                    includedFileNames.Add(file.Name);
                }
            }

            using MemoryStream archiveStream = new MemoryStream();
            // leaveOpen is true so archiveStream can still be read after the ZipArchive is
            // disposed. Disposing the archive is what writes the central directory.
            using (ZipArchive zip = new ZipArchive(archiveStream, ZipArchiveMode.Create, true))
            {
                if (includedFiles.Count > 0)
                {
                    // Preserve the folder structure in the archive (e.g. hook\logfile.txt)
                    // so files with the same name in different folders do not overwrite each other
                    foreach (FileInfo file in includedFiles)
                    {
                        try
                        {
                            // Paths relative to logPath with forward slashes give portable entry
                            // names, such as "hook/app.txt".
                            string relativePath = Path.GetRelativePath(logPath, file.FullName).Replace('\\', '/');
                            ZipArchiveEntry entry = zip.CreateEntry(relativePath, CompressionLevel.Optimal);

                            using (Stream entryStream = entry.Open())
                            using (FileStream fileStream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                fileStream.CopyTo(entryStream);
                            }
                        }
                        catch (Exception entryException)
                        {
                            _logger.LogWarning(
                                "Skipping log file {file} while zipping: {message}",
                                file.FullName,
                                entryException.Message);
                            // A file that fails while being copied is added to the manifest, and
                            // the rest are still archived.
                            includedFileNames.Add(file.Name);
                        }
                    }
                }
                else
                {
                    // No file fits within the cap.
                    // Write the last MaxLogArchiveSize bytes of the newest one so a download always succeeds
                    // with the freshest content.
                    FileInfo newestFile = filesToZip[0];
                    // The tail is copied raw into one entry. Compression can only make it smaller,
                    // so it stays within the cap.
                    try
                    {
                        string relativePath = Path.GetRelativePath(logPath, newestFile.FullName).Replace('\\', '/');
                        ZipArchiveEntry entry = zip.CreateEntry(relativePath, CompressionLevel.Optimal);

                        using (Stream entryStream = entry.Open())
                        using (FileStream fileStream = new FileStream(newestFile.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            // For a 20 MB newest file, keep is 7,340,032 and the last 7 MB are
                            // copied. For a smaller file that merely failed sizing, the whole file
                            // is kept.
                            long keep = Math.Min(fileStream.Length, MaxLogArchiveSize);
                            fileStream.Seek(-keep, SeekOrigin.End);
                            fileStream.CopyTo(entryStream);

                            // The plain name was added while sizing, so it is removed and replaced
                            // at the front by an annotated one. Integer division rounds down, so a
                            // 7 MB tail reads "(truncated to last 7 MB)".
                            includedFileNames.Remove(newestFile.Name);
                            includedFileNames.Insert(0, $"{newestFile.Name} (truncated to last {keep / (1024 * 1024)} MB)");
                        }
                    }
                    catch (Exception entryException)
                    {
                        _logger.LogWarning(
                            "Skipping log file {file} while zipping tail: {message}",
                            newestFile.FullName,
                            entryException.Message);
                    }
                }

                // The manifest is written only when something was omitted or cut, so an archive
                // where everything fit has no extra entry.
                if (includedFileNames.Count > 0)
                {
                    // Manifest so the operator knows what was left out — either size-cap truncation
                    // or a per-file read/compress failure
                    ZipArchiveEntry manifestEntry = zip.CreateEntry("_TRUNCATED.txt");

                    using StreamWriter writer = new StreamWriter(manifestEntry.Open());
                    // Lines are joined with CRLF, so the manifest keeps its line breaks when
                    // opened on Windows.
                    writer.Write(
                        "The following files were omitted or truncated (archive size limit reached, or file unreadable):\r\n" +
                        string.Join("\r\n", includedFileNames));
                }
            }

            // Called after the using block has closed the ZipArchive, so the bytes include the
            // finished central directory and the archive is readable.
            return archiveStream.ToArray();
        }

        // A rotated file either IS an archive (prefix.extension.zip → <stem without .zip> ends with
        // the extension) or has the extension as a dotted suffix (prefix.date.extension). Either way
        // it must be the exact prefix or a dotted extension of it — a bare StartsWith(prefix) would
        // also pull in a different agent whose name extends this one (e.g. cyravan vs cyravan2).
        private static bool IsRotatedLog(FileInfo file, string prefix, params string[] extensions)
        {
            // With prefix "telegraf_org1_agentA" and extension ".log", "telegraf_org1_agentA.log",
            // "telegraf_org1_agentA.1.log" and "telegraf_org1_agentA.1.log.zip" all match.
            // "telegraf_org1_agentA2.log" fails, because it neither equals prefix plus extension
            // nor starts with prefix plus a dot.
            return extensions.Any(extension =>
                MatchesExtensionOrArchive(file, extension) &&
                (file.Name.Equals(prefix + extension, StringComparison.OrdinalIgnoreCase) ||
                 file.Name.StartsWith(prefix + ".", StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// True when the file's last extension is the wanted one, or when the name without its last
        /// extension ends with it. Any second extension passes, not only ".zip". For ".log", both
        /// "a.log" and "a.log.gz" match, but "a.txt" does not.
        /// </summary>
        private static bool MatchesExtensionOrArchive(FileInfo file, string extension)
        {
            return file.Extension.Equals(extension, StringComparison.OrdinalIgnoreCase) ||
                   Path.GetFileNameWithoutExtension(file.Name)
                       .EndsWith(extension, StringComparison.OrdinalIgnoreCase);
        }

        // Deflate-compressed size of a single file, counted without buffering the compressed output
        private static long GetDeflatedSize(string filePath)
        {
            // The compressed output goes into a stream that only counts bytes, so sizing a large
            // log uses no memory for the compressed data.
            CountingStream counter = new CountingStream();

            // leaveOpen keeps the counter usable after the DeflateStream is disposed. The disposal
            // flushes the final deflate block, so the count is complete only once this using block
            // ends.
            using (DeflateStream deflate = new DeflateStream(counter, CompressionLevel.Optimal, leaveOpen: true))
            using (FileStream source = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                source.CopyTo(deflate);
            }

            // Raw deflate size with no zip framing. The caller adds its own per-entry overhead.
            return counter.BytesWritten;
        }

        /// <summary>
        /// A write-only sink that throws away the data and keeps only a running byte count. Read,
        /// Seek, SetLength and setting Position all throw NotSupportedException.
        /// </summary>
        private sealed class CountingStream : Stream
        {
            /// <summary>
            /// Grows by the length of every write, whichever Write overload the writer calls.
            /// </summary>
            public long BytesWritten { get; private set; }

            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            /// <summary>
            /// Length and Position both report the running count, since nothing is stored and the
            /// stream only ever moves forward.
            /// </summary>
            public override long Length => BytesWritten;
            public override long Position
            {
                get => BytesWritten;
                set => throw new NotSupportedException();
            }

            public override void Flush() { }

            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

            public override void SetLength(long value) => throw new NotSupportedException();

            /// <summary>
            /// Only the count is used. The buffer contents and the offset are ignored.
            /// </summary>
            public override void Write(byte[] buffer, int offset, int count)
            {
                BytesWritten += count;
            }

            /// <summary>
            /// The span overload is overridden too, so span-based writes are counted the same way
            /// as array-based ones.
            /// </summary>
            public override void Write(ReadOnlySpan<byte> buffer)
            {
                BytesWritten += buffer.Length;
            }
        }

        /// <summary>
        /// Sends a Ping to CyraVan to verify if is alive.
        /// </summary>
        public async Task<bool> PingCyraVan()
        {
            // false covers both a negative answer from the API and any exception, which is logged
            // instead of thrown.
            try
            {
                bool response = await apiProxyService.PingCyraVan(_configuration["CyraVan:Api:Organization"], _configuration["CyraVan:AgentName"]);
                return response;
            }
            catch (Exception ex)
            {
                _logger.LogError("Can't ping CyraVan: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Only the scheme and authority of the configured base URL are kept, and any path on it is
        /// dropped. The organization goes in the user-info position and the agent name at the end,
        /// giving
        /// "&lt;scheme&gt;://&lt;organization&gt;@&lt;authority&gt;/api/v1/configuration/xesmarttarget/&lt;agentName&gt;".
        /// </summary>
        public string GetXeSmartTargetCredString()
        {
            string baseUrl = _configuration["CyraVan:Api:BaseUrl"];
            string agentName = _configuration["CyraVan:AgentName"];
            string organization = _configuration["CyraVan:Api:Organization"];

            // Compose credentials
            Uri smartTargetURL = new Uri(baseUrl);
            string connectionString = $"{smartTargetURL.Scheme}://{organization}@{smartTargetURL.Authority}/api/v1/configuration/xesmarttarget/{agentName}";
            return connectionString;
        }

        private string GetProcessUser(int pid)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                try
                {
                    // The WMI object path selects the process by its PID. Get loads it before the
                    // method call.
                    using var mo = new ManagementObject($"Win32_Process.Handle='{pid}'");
                    mo.Get();

                    string[] args = new string[2];
                    // GetOwner writes the user name and the domain into the two slots of the
                    // argument array in place. That is why the array is read back after the call.
                    mo.InvokeMethod("GetOwner", (object[])args);

                    string user = args[0];
                    string domain = args[1];

                    // Without a domain only the bare user name is returned.
                    return string.IsNullOrEmpty(domain) ? user : $"{domain}\\{user}";
                }
                catch (Exception ex)
                {
                    _logger.LogWarning($"Impossibile ottenere l’utente del processo Windows {pid}: {ex.Message}");

                    return "Unknown";
                }
            }
            else
            {
                try
                {
                    // /proc/<pid>/status holds a "Uid:" line listing the real, effective, saved
                    // and filesystem UIDs.
                    string[] lines = File.ReadAllLines($"/proc/{pid}/status");
                    string uidLine = lines.FirstOrDefault(l => l.StartsWith("Uid:"));

                    if (uidLine == null)
                        return "Unknown";

                    // Splitting on tabs and spaces, and dropping empty pieces, makes parts[0]
                    // "Uid:" and parts[1] the real UID. For "Uid:\t1000\t1000\t1000\t1000" the
                    // result is "1000".
                    string[] parts = uidLine.Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    string uid = parts[1];

                    // Only the local /etc/passwd is searched. A user defined in any other name
                    // service is reported as "UID n".
                    string[] passwdLines = File.ReadAllLines("/etc/passwd");
                    foreach (var line in passwdLines)
                    {
                        var fields = line.Split(':');
                        // The third colon-separated field of a passwd line is the numeric UID. The
                        // first field, the login name, is returned on the first match.
                        if (fields.Length > 2 && fields[2] == uid)
                        {
                            return fields[0];
                        }
                    }

                    return $"UID {uid}";
                }
                catch (Exception ex)
                {
                    _logger.LogWarning($"Impossibile ottenere l’utente del processo Linux {pid}: {ex.Message}");
                    return "Unknown";
                }
            }
        }
    }
}

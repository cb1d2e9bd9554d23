/*
 * Builds an HTML database-assessment report for a named organization and writes it to a configured
 * output folder. GenerateAssessment loads servers, policy evaluation results and issues from the
 * repositories, keeps only results tied to an open issue, and hands them to GenerateHTML.
 * GenerateHTML appends a header, an introduction and host summaries, then one block of sections
 * for each enabled server, each filled from a compliance table filtered to that server. Two
 * mutable fields carry state between these calls: _issues must be loaded before GetIssueUrl runs,
 * and currentInstance must be set before a server's sections are built, because GetComplianceTable
 * and several sections filter on it. Highlighted cells link to issue pages, and PrintMds appends
 * markdown explanations chosen from each failing policy's compliance JSON.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Alnorel.CyraVan.Core.App.Data;
using Alnorel.CyraVan.Core.App.Entities;
using Alnorel.CyraVan.Core.Util;
using System.Text;
using Westwind.AspNetCore.Markdown;
using YamlDotNet.RepresentationModel;

namespace Alnorel.CyraVan.Core.App.Services {
    public class AssessmentGeneratorService : IAssessmentGeneratorService {

        private readonly IConfiguration _configuration;
        private readonly IIssuesRepository _issuesRepository;
        private readonly IServersRepository _serversRepository;
        private readonly IOrganizationsRepository _organizazionsRepository;
        /// <summary>
        /// Every issue, open or closed, loaded by GenerateAssessment; GetIssueUrl searches it to
        /// turn an evaluation result id into an issue link, so it stays unset until
        /// GenerateAssessment has run.
        /// </summary>
        private List<Issue> _issues;
        /// <summary>
        /// Name of the server whose sections are being built, with backslashes turned into colons;
        /// GenerateHTML sets it for each enabled server, and GetComplianceTable,
        /// GenerateDiskPerformance, GenerateSecurity and the performance queries compare the
        /// sql_instance column or SqlInstance property against it.
        /// </summary>
        private string currentInstance = string.Empty;


        /// <summary>
        /// Only stores the injected dependencies; all repository and file work happens in
        /// GenerateAssessment.
        /// </summary>
        public AssessmentGeneratorService(IConfiguration configuration, IIssuesRepository issuesRepository,
            IServersRepository serversRepository, IOrganizationsRepository organizazionsRepository) {
            _configuration = configuration;
            _issuesRepository = issuesRepository;
            _serversRepository = serversRepository;
            _organizazionsRepository = organizazionsRepository;
        }

        /// <summary>
        /// Returns null when the organization is unknown, otherwise the path of the written HTML
        /// file; cancellation is checked between the repository loads and after rendering, but not
        /// during the file write.
        /// </summary>
        public async Task<string?> GenerateAssessment(string organizationName, CancellationToken cancellationToken = default) {


            if (await _organizazionsRepository.GetAsync(organizationName) == null) {
                // Organization not found, return null or handle it accordingly
                return null;
            }

            // Loads every server in the repository, with no filter by organization, so the report
            // covers all of them.
            List<Server> instances = (await _serversRepository.GetAllAsync()).ToList();
            cancellationToken.ThrowIfCancellationRequested();

            List<PolicyEvaluationResult> policyEvaluationResults =
                (await _issuesRepository.GetAllPolicyEvaluationResultsAsync()).ToList();
            cancellationToken.ThrowIfCancellationRequested();

            // Issues are loaded last because the next filter needs them: a policy result is kept
            // only if some issue with no ClosedDate has the same EvaluationResultId, so a result
            // whose only issue is closed is dropped and its row renders without highlighting.
            _issues = (await _issuesRepository.GetAllAsync()).ToList();
            cancellationToken.ThrowIfCancellationRequested();

            // Keep only policy results that are linked to an open issue
            policyEvaluationResults = policyEvaluationResults
                .Where(result => _issues
                    .Any(issue => issue.ClosedDate.HasValue == false && issue.EvaluationResultId == result.EvaluationResultId))
                .ToList();

            string html = await GenerateHTML(policyEvaluationResults, organizationName, instances, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            // If this setting is empty, IsWithinFolder treats the folder as the current directory.
            string outputPath = _configuration["Assessment:OutputPath"];
            string filePath = Path.Combine(outputPath, $"Assessment_{organizationName}.html");
            // Rejects organization names that would place the file outside the output folder, for
            // example a name with separators and ".." segments that climb above it; a plain name
            // such as Acme yields Assessment_Acme.html inside the folder and passes.
            if (!IsWithinFolder(outputPath, filePath)) {
                throw new ArgumentException("The organization name does not produce a valid file name.", nameof(organizationName));
            }
            // An existing report for the same organization name is overwritten.
            File.WriteAllText(filePath, html);

            return filePath;
        }

        /// <summary>
        /// Concatenates the report in a fixed order: header, introduction, the all-server
        /// summaries, then one block per enabled server, then the footer. Each await runs in turn,
        /// so sections are fetched one after another.
        /// </summary>
        private async Task<string> GenerateHTML(List<PolicyEvaluationResult> policyResults, string organizationName, List<Server> instances,
            CancellationToken cancellationToken) {
            var sb = new StringBuilder();

            sb.Append($$"""
                    {{GenerateHtmlHeader()}}
                    {{GenerateDocumentIntroduction(organizationName)}}
                    {{await GenerateInitialSituation(instances)}}
                    {{await GenerateSystemCharacteristics()}}
                    """);

            // Disabled servers get no section block here, although GenerateInitialSituation still
            // lists them.
            foreach (Server instance in instances) {
                cancellationToken.ThrowIfCancellationRequested();
                if (instance.Enabled) {
                    // A server stored as HOST\SQL01 becomes HOST:SQL01, the form the compliance
                    // tables and policy results use in their instance columns.
                    currentInstance = instance.Name.Replace("\\", ":");

                    // Keeps only the latest evaluation for each combination of query, compliance
                    // object, database, property and object, so two evaluations of the same check
                    // made at different times leave just the more recent one. The query is
                    // deferred, so each ToList below runs it again.
                    var filteredPolicyResults = policyResults
                        .Where(pr => pr.SqlInstance == currentInstance)
                        .GroupBy(pr => new { pr.QueryName, pr.ComplianceObject, pr.DatabaseName, pr.PropertyName, pr.ObjectName })
                        .Select(g => g.OrderByDescending(pr => pr.EvaluationDateUtc)
                        .First());

                    // currentInstance was set just above, and every section in this block reads
                    // it, so the heading and the sections refer to the same server.
                    sb.Append($$"""
                        <h1>{{currentInstance}}</h1>
                        {{await GenerateSystemSpecifications()}}
                        {{await GenerateServerConfiguration(filteredPolicyResults.ToList())}}
                        {{await GenerateTraceFlagsSection()}}
                        {{await GenerateVLFInfo()}}
                        {{await GenerateDatabaseConfiguration(filteredPolicyResults.ToList())}}
                        {{await GenerateDiskSpace()}}
                        {{await GenerateDiskPerformance(filteredPolicyResults.ToList())}}
                        {{await GeneratePerformanceAnalysis()}}
                        {{await GenerateMissingIndexes()}}
                        {{await GenerateBadIndexes()}}
                        {{await GenerateBackupAnalysis(filteredPolicyResults.ToList())}}
                        {{await GenerateCheckdbConsistency(filteredPolicyResults.ToList())}}
                        {{await GenerateSecurity(filteredPolicyResults.ToList())}}
                        """);
                }

            }
            sb.Append(GenerateHtmlFooter());



            return sb.ToString();
        }

        /// <summary>
        /// The organization name is HTML-encoded because it is inserted into markup; the date is
        /// the local current day in day/month/year form.
        /// </summary>
        private string GenerateDocumentIntroduction(string organizationName) {
            var sb = new StringBuilder();
            sb.Append($"""
                <h1>{System.Net.WebUtility.HtmlEncode(organizationName)} Database Assessment</h1>
                <div class='intro'>
                <h2>Scope of the Document</h2>
                <p>This document summarizes the elements collected during the intervention on {DateTime.Today.ToString("dd/MM/yyyy")} and proposes a tuning methodology to improve the system's performance.</p>
                </div>
                """);
            return sb.ToString();
        }

        /// <summary>
        /// Lists every server passed in, enabled or not, and adds host details when qHostInfo has a
        /// row for it. The table is read without an instance filter because it serves all servers
        /// at once.
        /// </summary>
        private async Task<string> GenerateInitialSituation(List<Server> instances) {
            var sb = new StringBuilder();
            sb.Append("<div class='situation'>\r\n<h2>Initial Situation</h2>");

            List<Dictionary<string, object>> hostInfoItems = await _issuesRepository.RetrieveComplianceTableAsync("qHostInfo");
            sb.Append("<p>Instances under review:</p>");
            sb.Append("<ul>");
            foreach (Server instance in instances) {
                var currentInstance = instance.Name.Replace("\\", ":");
                // Uses the first qHostInfo row whose sql_instance equals the converted name;
                // GetValueOrDefault supplies N/A only when a column key is absent, not when its
                // value is null.
                Dictionary<string, object>? hostInfo = hostInfoItems?.FirstOrDefault(row => row["sql_instance"].ToString() == currentInstance);
                if (hostInfo != null) {
                    var platform = hostInfo.GetValueOrDefault("host_platform", "N/A");
                    var distribution = hostInfo.GetValueOrDefault("host_distribution", "N/A");
                    var release = hostInfo.GetValueOrDefault("host_release", "N/A");
                    sb.Append($"<li>{currentInstance} ({platform}, {distribution} version {release})</li>");
                } else {
                    sb.Append($"<li>{currentInstance}</li>");
                }

            }
            sb.Append("</ul>");

            // The summary sentence is built from the first qHostInfo row alone, whichever server
            // that is, and reads its columns directly, so those keys must be present.
            if (hostInfoItems.Any()) {
                var firstHostInfo = hostInfoItems.FirstOrDefault();

                if (firstHostInfo != null) {
                    sb.Append($"""
                        <p>The system under review ({firstHostInfo["sql_instance"]}) is running on {firstHostInfo["host_platform"]} 
                        with {firstHostInfo["host_distribution"]} version {firstHostInfo["host_release"]}.</p>
                        <p>We conducted an investigation to identify opportunities for improvement in the current environment, 
                        and the following findings emerged.</p>
                        """);
                }

            } else {
                sb.Append("<p>Host information not available.</p>");
            }
            sb.Append("</div>");

            return sb.ToString();
        }

        /// <summary>
        /// Shows one row per qHostInfo row across all servers, since this table is not filtered by
        /// currentInstance; returns nothing when the table is empty, and null cells print as N/A.
        /// </summary>
        private async Task<string> GenerateSystemCharacteristics() {

            List<Dictionary<string, object>> hostInfoItems = await _issuesRepository.RetrieveComplianceTableAsync("qHostInfo");
            if (!hostInfoItems.Any()) {
                return string.Empty;
            }

            var sb = new StringBuilder();
            sb.Append(
                """
                <div class='table-style'>
                    <h2>System Characteristics</h2>
                    <table>
                    <tr>
                        <th>SQL Instance</th>
                        <th>Host Platform</th>
                        <th>Host Distribution</th>
                        <th>Host Release</th>
                        <th>Host Service Pack Level</th>
                        <th>Host SKU</th>
                        <th>OS Language Version</th>
                    </tr>
                """);
            foreach (Dictionary<string, object> row in hostInfoItems) {
                sb.Append($"""
                    <tr>
                        <td>{row["sql_instance"]?.ToString() ?? "N/A"}</td>
                        <td>{row["host_platform"]?.ToString() ?? "N/A"}</td>
                        <td>{row["host_distribution"]?.ToString() ?? "N/A"}</td>
                        <td>{row["host_release"]?.ToString() ?? "N/A"}</td>
                        <td>{row["host_service_pack_level"]?.ToString() ?? "N/A"}</td>
                        <td>{row["host_sku"]?.ToString() ?? "N/A"}</td>
                        <td>{row["os_language_version"]?.ToString() ?? "N/A"}</td>
                    </tr>
                """);
            }
            sb.Append("</table></div>");
            return sb.ToString();
        }

        
        /// <summary>
        /// Dumps the current server's qServerProperties rows as parameter/value pairs through
        /// GenerateTable; returns nothing when the server has no rows.
        /// </summary>
        private async Task<string> GenerateSystemSpecifications() {
            List<Dictionary<string, object>> hostInfoItems = await GetComplianceTable("qServerProperties");

            if (!hostInfoItems.Any()) {
                return string.Empty;
            }

            var sb = new StringBuilder();
            sb.Append($$"""
                <div class='table-style'>
                    <h2>System Specifications</h2>
                    {{GenerateTable(hostInfoItems)}}
                </div>
                """);

            return sb.ToString();
        }

        /// <summary>
        /// One row per server setting from qServerConfiguration. A setting with a matching failing
        /// policy is highlighted and shows the policy's actual and expected values; the others show
        /// their value in use in both columns.
        /// </summary>
        private async Task<string> GenerateServerConfiguration(List<PolicyEvaluationResult> policyResults) {

            List<Dictionary<string, object>> rows = await GetComplianceTable("qServerConfiguration");
            if (!rows.Any()) {
                return string.Empty;
            }

            policyResults = policyResults.Where(pr => pr.QueryName == "qServerConfiguration").ToList();
            var dDepedencies = new Dictionary<string, string>();
            var sb = new StringBuilder();
            sb.Append("""
                <div class='qServerConfiguration'>
                <h2>Server Configuration</h2>
                <table>
                <tr><th>Property</th><th>Actual Value</th><th>Expected Value</th></tr>
            """);
            foreach (Dictionary<string, object> row in rows) {

                var propertyName = row["name"].ToString();
                // Matching is a substring test on the compliance JSON text, so the first
                // qServerConfiguration result whose ComplianceObject contains the setting name
                // anywhere is taken.
                PolicyEvaluationResult? policy = policyResults.FirstOrDefault(pr => pr.ComplianceObject.Contains(propertyName));

                var actualValue = string.Empty;
                var expectedValue = string.Empty;
                var cssClass = string.Empty;

                if (policy != null) {
                    // The actual value becomes a link to the issue raised for this evaluation.
                    actualValue = GetIssueUrl(policy.EvaluationResultId, policy.Actual);
                    expectedValue = policy.Expected;
                    cssClass = "highlight";

                    // TryAdd keeps one explanation per distinct compliance object; PrintMds later
                    // removes repeats of the same markdown file.
                    dDepedencies.TryAdd(policy.ComplianceObject, ExtractMdFileName(policy.ComplianceObject));
                } else {
                    // With no failing policy, both columns show value_in_use, so the row reads as
                    // compliant.
                    actualValue = expectedValue = row["value_in_use"].ToString();
                }

                sb.Append($"""
                    <tr class='{cssClass}'>
                    <td>{propertyName}</td>
                    <td>{actualValue}</td>
                    <td>{expectedValue}</td>
                    </tr>
                    """);
            }
            sb.Append("</table>");
            sb.Append(await PrintMds(dDepedencies));

            return sb.ToString();
        }

        /// <summary>
        /// Returns nothing whenever the server has at least one global trace flag row; the fixed
        /// table of recommended flags appears only when the query found none.
        /// </summary>
        private async Task<string> GenerateTraceFlagsSection() {
            List<Dictionary<string, object>> tfItems = await GetComplianceTable("qGlobalTraceFlags");
            if (tfItems.Any()) {
                return string.Empty;
            }

            var sb = new StringBuilder();

            sb.Append($"""
                <h2>Trace Flags</h2>
                <p>No trace flag is active on the instance. The following trace flags are recommended:</p>
                <table>
                <tr><th>TF</th><th>Description</th></tr>
                <tr><td>1118</td><td>Forces the use of uniform extents. Particularly useful for temporary tables.</td></tr>
                <tr><td>1117</td><td>Forces uniform growth of data files. Useful to ensure uniform distribution of tempdb data files.</td></tr>
                <tr><td>3226</td><td>Disables the writing of an entry in the error log for each backup log.</td></tr>
                <tr><td>2371</td><td>Modifies the threshold for the activation of automatic statistics for large tables. The threshold changes from rows * 0.2 to SQRT(rows * 1000).</td></tr>
                <tr><td>2389</td><td>Statistics on ascending keys. Statistics branding.</td></tr>
                <tr><td>2390</td><td>Force statistics branding for all columns.</td></tr>
                <tr><td>4199</td><td>Enables all available fixes for the query optimizer.</td></tr>
                </table>
                """);

            return sb.ToString();
        }

        /// <summary>
        /// Lists the virtual log file count per database for the current server and highlights
        /// databases above 1,000.
        /// </summary>
        private async Task<string> GenerateVLFInfo() {
            List<Dictionary<string, object>> rows = await GetComplianceTable("qVLFInfo");

            if (!rows.Any()) {
                return string.Empty;
            }

            var sb = new StringBuilder();
            sb.Append("""
                <div class='table-style'>
                <h2>Virtual Log Files (VLF)</h2>
                <p>Setting a percentage growth or an overly small growth size for database files negatively affects the number of Virtual Log Files (VLFs) in the log file. An excessive number of VLFs slows down backup, restore, and recovery operations. Ideally, there should be fewer than 1,000 VLFs.</p>
                <table>
                <tr><th>Database</th><th>VLF Count</th></tr>
                """);
            foreach (Dictionary<string, object> row in rows) {
                // vlf_count must parse as an int or this throws; the test is strictly greater
                // than, so 1001 is highlighted and 1000 is not.
                string cssClass = int.Parse(row["vlf_count"].ToString()) > 1000 ? "highlight" : string.Empty;
                sb.Append($"""
                    <tr class='{cssClass}'>
                    <td>{row["database_name"].ToString()}</td>
                    <td>{row["vlf_count"].ToString()}</td>
                    </tr>
                    """);
            }

            sb.Append("</table></div>");


            return sb.ToString();
        }

        /// <summary>
        /// One row per database from qDatabaseInfo with seven fixed columns. A cell is highlighted
        /// when a qDatabaseInfo policy result names both that column and that database.
        /// </summary>
        private async Task<string> GenerateDatabaseConfiguration(List<PolicyEvaluationResult> policyResults) {
            List<Dictionary<string, object>> rows = await GetComplianceTable("qDatabaseInfo");

            if (!rows.Any()) {
                return string.Empty;
            }

            policyResults = policyResults.Where(pr => pr.QueryName == "qDatabaseInfo").ToList();

            var dDepedencies = new Dictionary<string, string>();

            var sb = new StringBuilder();
            sb.Append("""
                <div class='table-style'>
                <h2>Database Configuration</h2>
                <p>The main configurations of the databases on the instance are listed below. Non-optimal values are highlighted in red.</p>
                <table>
                <tr><th>Database</th><th>Recovery</th><th>Compat</th><th>Verify</th><th>RCSI</th><th>Auto Close</th><th>Auto Shrink</th></tr>
                """);

            foreach (Dictionary<string, object> row in rows) {
                var databaseName = row["database_name"].ToString();

                sb.Append("<tr>");

                // Evaluate and format each column
                foreach (var column in new[] { "database_name", "recovery_model", "db_compatibility_level", "page_verify_option",
                    "is_read_committed_snapshot_on", "is_auto_close_on", "is_auto_shrink_on" }) {
                    var cssClass = string.Empty;
                    // A policy applies to a cell only when its PropertyName equals the column key
                    // and its DatabaseName equals the row's database, so each failure highlights
                    // exactly its own cell.
                    PolicyEvaluationResult? policy = policyResults.FirstOrDefault(element => element.PropertyName == column && element.DatabaseName == databaseName);
                    // The raw value is encoded before insertion; a null value formats as an empty
                    // string.
                    var value = System.Net.WebUtility.HtmlEncode($"{row[column]}");
                    if (policy != null) {
                        // A failing cell shows the policy's Actual value as an issue link instead
                        // of the table value.
                        value = GetIssueUrl(policy.EvaluationResultId, policy.Actual);

                        cssClass = "highlight";
                        dDepedencies.TryAdd(policy.ComplianceObject, ExtractMdFileName(policy.ComplianceObject));
                    }

                    sb.Append($"<td class='{cssClass}'>{value}</td>");
                }

                sb.Append("</tr>");
            }

            sb.Append("</table></div>");

            sb.Append(await PrintMds(dDepedencies));

            return sb.ToString();

        }

        /// <summary>
        /// Shows the newest reading per volume for the current server and highlights volumes with
        /// less than 10 percent free space.
        /// </summary>
        private async Task<string> GenerateDiskSpace() {

            List<Dictionary<string, object>> volumeData = await GetComplianceTable("qVolumeInfo");

            if (!volumeData.Any()) {
                return string.Empty;
            }

            // Rows are grouped by mount point and the one with the latest time is kept, so
            // repeated samples of the same volume collapse to one row; time and the size columns
            // are parsed with the current culture.
            List<Dictionary<string, object>> uniqueRows = volumeData
                .GroupBy(v => v["volume_mount_point"].ToString())
                .Select(g => g.OrderByDescending(v => DateTime.Parse(v["time"].ToString())).First())
                .ToList();

            if (!uniqueRows.Any()) {
                return string.Empty;
            }

            var sb = new StringBuilder();

            sb.Append("""
                <div class='table-style'>
                <h2>Disk Space</h2>
                <table>
                <tr><th>Volume Mount Point</th><th>Logical Volume Name</th><th>Total Size (GB)</th><th>Available Size (GB)</th><th>Space Free %</th></tr>
                """);

            foreach (Dictionary<string, object> row in uniqueRows) {
                var volumeMountPoint = row["volume_mount_point"].ToString();
                var logicalVolumeName = row["logical_volume_name"].ToString();
                var totalSizeGb = double.Parse(row["total_size_gb"].ToString());
                var availableSizeGb = double.Parse(row["available_size_gb"].ToString());
                var spaceFree = double.Parse(row["space_free"].ToString());
                // spaceFree is compared as a percentage: 9.5 is highlighted, 10 is not.
                var cssClass = spaceFree < 10 ? "highlight" : string.Empty;

                sb.Append($"""
                    <tr class='{cssClass}'>
                    <td>{volumeMountPoint}</td>
                    <td>{logicalVolumeName}</td>
                    <td>{totalSizeGb}</td>
                    <td>{availableSizeGb}</td>
                    <td>{spaceFree.ToString("F2")}</td>
                    </tr>
                    """);
            }

            sb.Append("</table></div>");

            return sb.ToString();

        }

        /// <summary>
        /// Built from policy results alone, with no compliance table, so it shows only drives with
        /// a qWriteLatency result linked to an open issue.
        /// </summary>
        private async Task<string> GenerateDiskPerformance(List<PolicyEvaluationResult> policyResults) {

            // Keeps the latest result per drive; with two results for the same drive at different
            // times, only the later one appears.
            policyResults = policyResults.Where(pr => pr.QueryName == "qWriteLatency" && pr.SqlInstance == currentInstance)
                .GroupBy(pr => pr.ObjectName)
                .Select(g => g.OrderByDescending(pr => pr.EvaluationDateUtc)
                .First())
                .ToList();

            if (!policyResults.Any()) {
                return string.Empty;
            }

            var sb = new StringBuilder();
            sb.Append("""
            <div class='table-style'>
            <h2>Disk Performance</h2>
            <p>The following table shows the actual versus expected latency values for the disks connected to the instance.</p>
            <table>
            <tr><th>Drive</th><th>Actual Latency</th><th>Expected Latency</th></tr>
            """);

            var dDepedencies = new Dictionary<string, string>();
            foreach (PolicyEvaluationResult row in policyResults) {
                var drive = row.ObjectName;
                var actualLatency = row.Actual;
                var expectedLatency = row.Expected;
                // Actual and Expected must be integer strings or int.Parse throws; for example
                // actual 25 against expected 20 is highlighted, while 20 against 20 is not.
                var cssClass = int.Parse(actualLatency) > int.Parse(expectedLatency) ? "highlight" : string.Empty;
                sb.Append($"""
                    <tr class='{cssClass}'>
                    <td>{drive}</td>
                    <td>{actualLatency}</td>
                    <td>{expectedLatency}</td>
                    </tr>
                    """);

                // Only highlighted drives add an explanation, so a table with no highlights prints
                // none.
                if (!string.IsNullOrEmpty(cssClass)) {
                    dDepedencies.TryAdd(row.ComplianceObject, ExtractMdFileName(row.ComplianceObject));
                }
            }

            sb.Append("</table>");

            if (dDepedencies.Any()) {
                sb.Append(await PrintMds(dDepedencies));
            }

            sb.Append("</div>");

            return sb.ToString();
        }

        /// <summary>
        /// Gathers memory, NUMA, processor, CPU and I/O tables for the current server. Unlike the
        /// other sections it always returns its wrapper and subheadings, even when every table is
        /// empty.
        /// </summary>
        private async Task<string> GeneratePerformanceAnalysis() {
            var sb = new StringBuilder();
            sb.Append($"""
                <div class='table-style'>
                <h2>Performance Analysis</h2>
                <h3>Wait Analysis</h3>
                <p>TODO</p>
                """);

            // Rows are ordered by buffer_pool_rank parsed as an int, so rank 2 comes before rank
            // 10.
            List<Dictionary<string, object>>? bpData = (await _issuesRepository.RetrieveComplianceTableAsync("qMemoryUsageByDatabase")).Where(element => element["sql_instance"].ToString() == currentInstance)
                .OrderBy(row => int.Parse(row["buffer_pool_rank"].ToString())).ToList();

            if (bpData.Any()) {
                sb.Append("""
                    <h3>RAM usage by single database</h3>
                    <table>
                    <tr><th>Rank</th><th>Database</th><th>Cached Size (MB)</th><th>Buffer Pool Percent</th></tr>
                    """);
                foreach (Dictionary<string, object> row in bpData) {
                    sb.Append($"""
                        <tr>
                        <td>{row["buffer_pool_rank"]}</td>
                        <td>{System.Net.WebUtility.HtmlEncode(row["database_name"].ToString())}</td>
                        <td>{row["cached_size_mb"]}</td>
                        <td>{row["buffer_pool_percent"]}</td>
                        </tr>
                        """);
                }
                sb.Append("</table>");
            }

            List<Dictionary<string, object>> mcDataRaw = (await _issuesRepository.RetrieveComplianceTableAsync("qMemoryClerks"))
                .Where(element => element["sql_instance"].ToString() == currentInstance)
                .ToList();

            // Memory clerks are ordered by size_kb, largest first; the size_kb value is printed
            // unchanged.
            List<Dictionary<string, object>> mcData = mcDataRaw.OrderByDescending(row => int.Parse(row["size_kb"].ToString())).ToList();

            if (mcData.Any()) {
                sb.Append("""
                    <h3>RAM usage by memory clerk</h3>
                    <table>
                    <tr><th>Memory Clerk Type</th><th>Memory Usage (MB)</th></tr>
                    """);
                foreach (Dictionary<string, object> row in mcData) {
                    sb.Append($"""
                        <tr>
                        <td>{row["clerk_type"]}</td>
                        <td>{row["size_kb"]}</td>
                        </tr>
                        """);
                }
                sb.Append("</table>");
            }

            // NUMA and processor rows are printed as parameter/value pairs through GenerateTable.
            List<Dictionary<string, object>> numaData = (await GetComplianceTable("qNUMAInfo"));
            if (numaData.Any()) {
                sb.Append("""
                <h3>Page Life Expectancy per NUMA node</h3>
                """);
                sb.Append(GenerateTable(numaData));
            }

            List<Dictionary<string, object>> cpuData = (await GetComplianceTable("qProcessMemory"));
            if (cpuData.Any()) {
                sb.Append("""
                <h3>Processor</h3>
                """);
                sb.Append(GenerateTable(cpuData));
            }

            // CPU rows are ordered by cpu_rank parsed as an int, so rank 2 comes before rank 10.
            List<Dictionary<string, object>>? cpuByDatabase = (await _issuesRepository.RetrieveComplianceTableAsync("qCpuUsageByDatabase")).Where(element => element["sql_instance"].ToString() == currentInstance)
                .OrderBy(row => int.Parse(row["cpu_rank"].ToString())).ToList();

            if (cpuByDatabase.Any()) {
                sb.Append("""
                    <h3>CPU usage by single database</h3>
                    <table>
                    <tr><th>CPU Rank</th><th>Database</th><th>CPU time (ms)</th><th>CPU %</th></tr>
                    """);
                foreach (Dictionary<string, object> row in cpuByDatabase) {
                    sb.Append($"""
                        <tr>
                        <td>{row["cpu_rank"]}</td>
                        <td>{System.Net.WebUtility.HtmlEncode(row["database_name"].ToString())}</td>
                        <td>{row["cpu_time_ms"]}</td>
                        <td>{row["cpu_percent"]}</td>
                        </tr>
                        """);
                }
                sb.Append("</table>");
            }

            sb.Append("""
                <h3>Disk</h3>
                <p>TODO</p>
                """);

            // I/O rows are ordered by io_rank parsed as an int, the same way as the CPU and memory
            // tables.
            List<Dictionary<string, object>>? ioData = (await _issuesRepository.RetrieveComplianceTableAsync("qIOUsageByDatabase")).Where(element => element["sql_instance"].ToString() == currentInstance)
                .OrderBy(row => int.Parse(row["io_rank"].ToString())).ToList();

            if (ioData.Any()) {
                sb.Append("""
                    <h3>I/O usage by single database</h3>
                    <table>
                    <tr><th>I/O Rank</th><th>Database</th><th>Total I/O (MB)</th><th>Total I/O %</th></tr>
                    """);
                foreach (Dictionary<string, object> row in ioData) {
                    sb.Append($"""
                        <tr>
                        <td>{row["io_rank"]}</td>
                        <td>{System.Net.WebUtility.HtmlEncode(row["database_name"].ToString())}</td>
                        <td>{row["total_io_mb"]}</td>
                        <td>{row["total_io_percent"]}</td>
                        </tr>
                        """);
                }
                sb.Append("</table>");
            }

            sb.Append("</div>");


            return sb.ToString();

        }

        /// <summary>
        /// Shows at most twenty missing indexes, those with the highest index_advantage, while the
        /// text reports how many exist for the server.
        /// </summary>
        private async Task<string> GenerateMissingIndexes() {
            List<Dictionary<string, object>> allMissingIndexes = (await _issuesRepository.RetrieveComplianceTableAsync("qMissingIndexes")).Where(element => element["sql_instance"].ToString() == currentInstance)
                .ToList();
            // With 35 rows for the server, the 20 with the largest index_advantage are shown and
            // the text says 35 were found; index_advantage must parse as a double.
            List<Dictionary<string, object>> missingIndexes = allMissingIndexes
                .OrderByDescending(row => double.Parse(row["index_advantage"].ToString()))
                .Take(20)
                .ToList();

            if (!missingIndexes.Any()) {
                return string.Empty;
            }

            var sb = new StringBuilder();

            sb.Append($"""
                <div class='table-style'>
                <h2>Missing Indexes</h2>
                <p>Some indexes are identified as missing and their creation would be beneficial to the workload (only first most impactful 20 elements are shown, but we've found {allMissingIndexes.Count}).</p>
                <table>
                <tr><th>Advantage</th><th>Database.Schema.Table</th><th>Key Columns</th><th>Included Columns</th><th>Impact</th></tr>
                """);

            foreach (Dictionary<string, object> row in missingIndexes) {

                sb.Append($"""
                    <tr>
                    <td>{row["index_advantage"]}</td>
                    <td>{row["database_schema_table"]}</td>
                    <td>{row["equality_columns"]}</td>
                    <td>{row["included_columns"]}</td>
                    <td>{row["avg_user_impact"]}</td>
                    </tr>
                    """);
            }

            sb.Append("</table></div>");


            return sb.ToString();
        }

        /// <summary>
        /// Shows at most twenty indexes with the largest difference value, and the text reports the
        /// full count for the server.
        /// </summary>
        private async Task<string> GenerateBadIndexes() {
            List<Dictionary<string, object>> allBadIndexes = (await _issuesRepository.RetrieveComplianceTableAsync("qPossibleBadIndexes")).Where(element => element["sql_instance"].ToString() == currentInstance)
                .ToList();
            List<Dictionary<string, object>> badIndexes = allBadIndexes
                .OrderByDescending(row => double.Parse(row["difference"].ToString()))
                .Take(20)
                .ToList();

            if (!badIndexes.Any()) {
                return string.Empty;
            }

            var sb = new StringBuilder();

            sb.Append($"""
                <div class='table-style'>
                <h2>Bad Indexes</h2>
                <p>Some indexes have an unfavorable read-write ratio (more writes than reads). Here's the first 20, but we've found {allBadIndexes.Count}.</p>
                <table>
                <tr><th>Table Name</th><th>Index Name</th><th>Total Writes</th><th>Total Reads</th><th>Diff</th></tr>
                """);
            foreach (Dictionary<string, object> row in badIndexes) {

                sb.Append($"""
                    <tr>
                    <td>{row["table_name"]}</td>
                    <td>{row["index_name"]}</td>
                    <td>{row["total_writes"]}</td>
                    <td>{row["total_reads"]}</td>
                    <td>{row["difference"]}</td>
                    </tr>
                    """);
            }
            sb.Append("</table></div>");

            return sb.ToString();

        }

        /// <summary>
        /// One row per database from qLastBackup with six fixed columns, highlighting a cell when a
        /// qLastBackup policy result names that column and database.
        /// </summary>
        private async Task<string> GenerateBackupAnalysis(List<PolicyEvaluationResult> policyResults) {
            List<Dictionary<string, object>> rows = await GetComplianceTable("qLastBackup");
            if (!rows.Any()) {
                return string.Empty;
            }

            policyResults = policyResults.Where(pr => pr.QueryName == "qLastBackup").ToList();

            var dDepedencies = new Dictionary<string, string>();
            var sb = new StringBuilder();
            sb.Append("""
                <div class='table-style'>
                <h2>Backup Analysis</h2>
                <table>
                <tr><th>Database</th><th>Recovery</th><th>Log reuse wait</th><th>Last full</th><th>Last diff</th><th>Last log</th></tr>
                """);

            foreach (Dictionary<string, object> row in rows) {
                var databaseName = row["database_name"].ToString();

                sb.Append("<tr>");

                // Evaluate and format each column
                foreach (var column in new[] { "database_name", "recovery_model", "log_reuse_wait_desc", "last_full_backup",
                    "last_differential_backup", "last_log_backup" }) {
                    var cssClass = string.Empty;
                    PolicyEvaluationResult? policy = policyResults.FirstOrDefault(element => element.PropertyName == column && element.DatabaseName == databaseName);
                    var value = System.Net.WebUtility.HtmlEncode($"{row[column]}");
                    if (policy != null) {
                        value = GetIssueUrl(policy.EvaluationResultId, policy.Actual);
                        cssClass = "highlight";
                        dDepedencies.TryAdd(policy.ComplianceObject, ExtractMdFileName(policy.ComplianceObject));
                    }
                    sb.Append($"<td class='{cssClass}'>{value}</td>");
                }

                sb.Append("</tr>");
            }

            sb.Append("</table></div>");

            sb.Append(await PrintMds(dDepedencies));

            return sb.ToString();
        }

        /// <summary>
        /// One row per database from qLastKnownCheckdb, highlighting the last check date when a
        /// qLastKnownCheckdb policy result names that database.
        /// </summary>
        private async Task<string> GenerateCheckdbConsistency(List<PolicyEvaluationResult> policyResults) {
            List<Dictionary<string, object>> rows = await GetComplianceTable("qLastKnownCheckdb");

            if (!rows.Any()) {
                return string.Empty;
            }

            policyResults = policyResults.Where(pr => pr.QueryName == "qLastKnownCheckdb").ToList();

            var dDepedencies = new Dictionary<string, string>();
            var sb = new StringBuilder();
            sb.Append("""
                <div class='table-style'>
                <h2>Consistency Check</h2>
                <p>Databases must undergo regular consistency checks to identify any corruption issues before they spread to a large number of data pages and before the corruption-free backup copies fall out of the retention window.</p>
                <table>
                <tr><th>Database Name</th><th>Last Check</th></tr>
                """);

            foreach (Dictionary<string, object> row in rows) {
                var databaseName = row["database_name"].ToString();

                sb.Append("<tr>");

                // Evaluate and format each column
                foreach (var column in new[] { "database_name", "last_check" }) {
                    var cssClass = string.Empty;
                    PolicyEvaluationResult? policy = policyResults.FirstOrDefault(element => element.PropertyName == column && element.DatabaseName == databaseName);
                    var value = System.Net.WebUtility.HtmlEncode($"{row[column]}");
                    if (policy != null) {
                        value = GetIssueUrl(policy.EvaluationResultId, policy.Actual);
                        cssClass = "highlight";
                        dDepedencies.TryAdd(policy.ComplianceObject, ExtractMdFileName(policy.ComplianceObject));
                    }
                    sb.Append($"<td class='{cssClass}'>{value}</td>");
                }

                sb.Append("</tr>");
            }

            sb.Append("</table></div>");

            sb.Append(await PrintMds(dDepedencies));

            return sb.ToString();
        }

        /// <summary>
        /// One row per server principal from qServerPrincipals with six fixed columns.
        /// </summary>
        private async Task<string> GenerateSecurity(List<PolicyEvaluationResult> policyResults) {

            List<Dictionary<string, object>> rows = await GetComplianceTable("qServerPrincipals");

            if (!rows.Any()) {
                return string.Empty;
            }

            policyResults = policyResults.Where(pr => pr.QueryName == "qServerPrincipals" && pr.SqlInstance == currentInstance).ToList();

            var dDepedencies = new Dictionary<string, string>();
            var sb = new StringBuilder();
            sb.Append("""
                <div class='table-style'>
                <h2>Security</h2>
                <table>
                <tr><th>Name</th><th>Type</th><th>Disabled</th><th>Policy Checked</th><th>Bad Password</th><th>Sysadmin</th></tr>
                """);

            foreach (Dictionary<string, object> row in rows) {
                sb.Append("<tr>");

                // Evaluate and format each column
                foreach (var column in new[] { "name", "type_desc", "is_disabled", "is_policy_checked", "has_bad_password", "is_sysadmin", }) {
                    var cssClass = string.Empty;
                    // Principals have no database, so a policy is matched on PropertyName and on
                    // ObjectName equal to the principal's name.
                    PolicyEvaluationResult? policy = policyResults.FirstOrDefault(pr => pr.PropertyName == column && pr.ObjectName == row["name"].ToString());
                    var value = System.Net.WebUtility.HtmlEncode($"{row[column]}");
                    if (policy != null) {
                        value = GetIssueUrl(policy.EvaluationResultId, policy.Actual);
                        cssClass = "highlight";
                        dDepedencies.TryAdd(policy.ComplianceObject, ExtractMdFileName(policy.ComplianceObject));
                    }
                    sb.Append($"<td class='{cssClass}'>{value}</td>");
                }

                sb.Append("</tr>");
            }

            sb.Append("</table></div>");

            sb.Append(await PrintMds(dDepedencies));

            return sb.ToString();

        }
        
        

        /// <summary>
        /// Opens the document and defines the styles; the highlight class is the one the sections
        /// set on failing rows and cells.
        /// </summary>
        private string GenerateHtmlHeader() {
            return """
                <html><head><style>
                body { font-family: Arial, sans-serif; }
                h1, h2, h3 { color: #2E74B5; }
                .intro, .situation, .table-style { margin-bottom: 20px; }
                .intro { font-size: 14px; }
                table { width: 100%; border-collapse: collapse; margin-bottom: 20px; }
                table, th, td { border: 1px solid #ddd; padding: 8px; }
                th { background-color: #f2f2f2; }
                .highlight { background-color: #ffcccc; }
                </style></head><body>
                """;
        }


        private string GenerateHtmlFooter() {
            return "</body></html>";
        }

        /// <summary>
        /// Turns each key of each row into its own parameter/value line, so two rows with three
        /// keys each produce six lines with no break between rows; keys such as sql_instance appear
        /// as well.
        /// </summary>
        private string GenerateTable(List<Dictionary<string, object>> data) {
            var sb = new StringBuilder();
            sb.Append("<table>");

            // Table header
            sb.Append("<tr><th>Parameter</th><th>Value</th></tr>");

            // Table rows
            foreach (Dictionary<string, object> row in data) {
                foreach (KeyValuePair<string, object> kvp in row) {
                    sb.Append($"<tr><td>{kvp.Key}</td><td>{kvp.Value}</td></tr>");
                }
            }

            sb.Append("</table>");
            return sb.ToString();
        }

        /// <summary>
        /// Reads a whole compliance table and keeps the rows whose sql_instance matches
        /// currentInstance, so it returns nothing for any server until GenerateHTML has set that
        /// field.
        /// </summary>
        private async Task<List<Dictionary<string, object>>> GetComplianceTable(string tableName) {
            return (await _issuesRepository.RetrieveComplianceTableAsync(tableName)).Where(element => element["sql_instance"].ToString() == currentInstance).ToList();
        }

        /// <summary>
        /// Keys are compliance-object JSON strings and values are markdown file names; returns
        /// nothing for an empty dictionary, otherwise a heading and a list with one item per
        /// distinct readable file.
        /// </summary>
        private async Task<string> PrintMds(Dictionary<string, string> mds) {
            var sb = new StringBuilder();
            // Holds file names already printed, so two compliance objects that map to the same
            // markdown file yield a single explanation.
            var cache = new List<string>();
            if (mds.Count > 0) {
                sb.Append("<h3>Explanations for highlighted rows:</h3>");
                sb.Append("<ul>");

                foreach (KeyValuePair<string, string> item in mds) {
                    // The folder is read from configuration for each item; an empty setting makes
                    // IsWithinFolder check against the current directory.
                    var mdFolder = _configuration["Assessment:MDPath"];
                    var completeMdPath = Path.Combine(mdFolder, item.Value);
                    // An empty file name combines to the folder itself, which File.Exists does not
                    // report as a file, so that entry is skipped; names leading outside the folder
                    // are skipped as well.
                    if (IsWithinFolder(mdFolder, completeMdPath) && File.Exists(completeMdPath) && !cache.Contains(item.Value)) {
                        var fileContent = await File.ReadAllTextAsync(completeMdPath);

                        // The compliance JSON is flattened by JsonHelper and its values are
                        // substituted into the file text by StringHelper before the markdown is
                        // turned into HTML.
                        Dictionary<string, object>? flattenedJson = JsonHelper.DeserializeAndFlatten(item.Key);
                        var fileContentWithArguments = StringHelper.ReplaceTokens(fileContent, flattenedJson);
                        var parsedMd = Markdown.Parse(fileContentWithArguments, false, false, true);
                        sb.Append($"<li>{parsedMd}</li>");
                        cache.Add(item.Value);
                    }
                }

                sb.Append("</ul>");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Both paths are made absolute, and the folder gets a trailing separator before the prefix
        /// test, so a folder of /data/out does not accept /data/outside/x.
        /// </summary>
        private static bool IsWithinFolder(string folder, string path) {
            var fullFolder = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!Path.EndsInDirectorySeparator(fullFolder)) {
                fullFolder += Path.DirectorySeparatorChar;
            }
            // The comparison is ordinal and therefore case-sensitive, even on file systems that
            // ignore case.
            return Path.GetFullPath(path).StartsWith(fullFolder, StringComparison.Ordinal);
        }

        /// <summary>
        /// Reads a YAML file whose root is a sequence of mappings and collects every scalar key and
        /// value pair into one dictionary.
        /// </summary>
        private static Dictionary<string, string> ReadQueriesConfig(string queriesYamlPath) {
            var config = new Dictionary<string, string>();

            var yaml = File.ReadAllText(queriesYamlPath);
            using (var reader = new StringReader(yaml)) {
                var yamlStream = new YamlStream();
                yamlStream.Load(reader);

                // The casts throw if the root is not a sequence or an entry is not a mapping of
                // scalars.
                var yamlSequence = (YamlSequenceNode)yamlStream.Documents[0].RootNode;
                foreach (YamlNode item in yamlSequence.Children) {
                    var yamlMapping = (YamlMappingNode)item;
                    foreach (KeyValuePair<YamlNode, YamlNode> entry in yamlMapping.Children) {
                        var key = (YamlScalarNode)entry.Key;
                        var value = (YamlScalarNode)entry.Value;

                        if (key.Value != null && value.Value != null) {
                            // Pairs with a null key or value are skipped, and a key repeated in
                            // any mapping makes Add throw.
                            config.Add(key.Value, value.Value);
                        }
                    }
                }

                return config;
            }
        }

        /// <summary>
        /// Reads Predicate.Name from the compliance JSON and appends .md, so a Predicate named
        /// Checks gives Checks.md; missing fields or invalid JSON give an empty string, which
        /// PrintMds then skips.
        /// </summary>
        private string ExtractMdFileName(string complianceObject) {
            try {
                // Parse the JSON string
                JObject jsonObj = JObject.Parse(complianceObject);

                // Extract the value of "Predicate"."Name"
                var predicateName = jsonObj["Predicate"]?["Name"]?.ToString();

                // Return the markdown file name, if found
                return predicateName != null ? predicateName + ".md" : string.Empty;
            } catch {
                // Return an empty string if there's an error during extraction
                return string.Empty;
            }
        }

        /// <summary>
        /// Wraps value in an anchor to the issue whose EvaluationResultId matches evalId. The base
        /// URL prefers PublicBaseUrl and falls back to BaseUrl.
        /// </summary>
        private string GetIssueUrl(Guid evalId, string value) {
            // When no issues are loaded at all, the cell gets an empty string instead of the
            // value.
            if (_issues.Any()) {
                Issue? issue = _issues.Where(i => i.EvaluationResultId == evalId).FirstOrDefault();
                // Doubled slashes in the finished anchor are collapsed, such as the one left when
                // the base URL ends with a slash.
                var url = $"<a href='{_configuration["PublicBaseUrl"] ?? _configuration["BaseUrl"]}/issues/Details/{issue!.Id}'>{value}</a>".Replace("//", "/");
                return url;
            }
            return string.Empty;
        }
    }
}

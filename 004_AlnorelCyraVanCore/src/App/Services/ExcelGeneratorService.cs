/*
 * Exports servers, inventory items and issues as single-sheet Excel workbooks returned as bytes,
 * and imports servers and inventory back from such sheets. Every export goes through
 * GenerateExcel, which writes a header row and then one row per item from a per-type mapping
 * delegate, then sizes the columns. Imports read the first worksheet into a DataTable keyed by
 * header text, so columns can be in any order as long as every expected header is present. Each
 * imported row is then written through the server or inventory service. The instance export masks
 * credentials, so an imported sheet's connection strings are only used for servers that do not
 * exist yet.
 */
using ClosedXML.Excel;
using Microsoft.Extensions.Logging;
using Alnorel.CyraVan.API.DTO;
using Alnorel.CyraVan.Core.App.Entities;
using System.Data;

namespace Alnorel.CyraVan.Core.App.Services
{
    public class ExcelGeneratorService : IExcelGeneratorService
    {
        private readonly ILogger<ExcelGeneratorService> _logger;
        private readonly IServersService _serversService;
        private readonly IInventoryService _inventoryService;
        private readonly IAgentCommandService _agentCommandService;
        public ExcelGeneratorService(ILogger<ExcelGeneratorService> logger,
            IServersService serversService,
            IAgentCommandService agentCommandService,
            IInventoryService inventoryService)
        {
            _logger = logger;
            _serversService = serversService;
            _agentCommandService = agentCommandService;
            _inventoryService = inventoryService;
        }

        /// <summary>
        /// Fetches the agent for every server row, so the export makes one agent lookup per server.
        /// </summary>
        public async Task<byte[]> GenerateInstancesExcel()
        {
            var items = await _serversService.GetServersAsync();
            var headers = new List<string> { "Instance", "Connection String", "Description", "Agent", "Engine Edition", "Product Version", "Group", "Tags" };
            return await GenerateExcel(items, "Instances", headers, async item =>
            {
                var agent = await _serversService.GetAgentAsync(item.AgentId);
                // Maps the numeric engine edition to a label, for example 3 becomes "Enterprise"
                // and 100 becomes "AWS RDS". Any code not listed, such as 7, becomes "Unknown".
                string edition = item.EngineEdition switch
                {
                    1 => "PersonalOrDesktop",
                    2 => "Standard",
                    3 => "Enterprise",
                    4 => "Express",
                    5 => "SQLDatabase",
                    6 => "MicrosoftAzureSynapseAnalytics",
                    8 => "AzureSQLManagedInstance",
                    9 => "AzureSQLEdge",
                    11 => "AzureSynapseServerlessSQLPool",
                    100 => "AWS RDS",
                    _ => "Unknown"
                };
                return new List<object>
                {
                    item.Name,
                    MaskConnectionStringCredentials(item.ConnectionStringTextOrDefault),
                    item.Description,
                    agent.Name,
                    edition,
                    item.ProductVersion,
                    item.GroupName,
                    string.Join(',', item.Tags)
                };
            });
        }

        /// <summary>
        /// Replaces a non-empty user id or password with six asterisks and leaves other settings as
        /// they are. A connection string the builder cannot parse throws, and that aborts the whole
        /// instance export.
        /// </summary>
        private static string MaskConnectionStringCredentials(string connectionString)
        {
            var builder = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(connectionString);
            
            if (!string.IsNullOrEmpty(builder.UserID))
            {
                builder.UserID = "******";
            }
            
            if (!string.IsNullOrEmpty(builder.Password))
            {
                builder.Password = "******";
            }
            
            return builder.ConnectionString;
        }

        /// <summary>
        /// The column order here must match the header names that ImportInventoryExcel reads back.
        /// </summary>
        public async Task<byte[]> GenerateInventoryExcel(IEnumerable<InventoryItem> items)
        {
            var headers = new List<string> { "Server", "Database", "Size", "Description", "IT Contact", "Business Contact", "Vendor", "Notes", "Tags" };
            return await GenerateExcel(items, "Inventory", headers, item =>
            {
                // Size is written through ToString, so the cell holds text rather than a number.
                return Task.FromResult(new List<object>
                {
                    item.Server,
                    item.Name,
                    item.Size,
                    item.Description ,
                    item.ITContact,
                    item.BusinessContact,
                    item.Vendor,
                    item.Notes,
                    string.Join(',', item.Tags)
                });
            });
        }
        /// <summary>
        /// Issues are export-only. A still-open issue has a null ClosedDate, which becomes an empty
        /// cell.
        /// </summary>
        public async Task<byte[]> GenerateIssuesExcel(IEnumerable<Issue> items)
        {
            var headers = new List<string> { "Title", "Creation Date", "Description", "Flag", "Server Name", "Database Name", "Object Name", "Closed Date" };
            return await GenerateExcel(items, "Issues", headers, item =>
            {
                var row = new List<object>
                {
                    item.Title,
                    item.CreationDate.ToString("yyyy/MM/dd HH:mm:ss"),
                    item.Description,
                    item.Flag,
                    item.SqlInstance,
                    item.DatabaseName,
                    item.ObjectName,
                    item.ClosedDate?.ToString("yyyy/MM/dd HH:mm:ss"),
                };

                return Task.FromResult(row);
            });
        }
        /// <summary>
        /// Returns true only if every row imports. The first exception stops the loop and returns
        /// false, and rows already written stay written.
        /// </summary>
        public async Task<bool> ImportInstancesExcel(Stream fileStream, string organization)
        {
            try
            {
                // Reuse the same deterministic loader
                var headers = new List<string> { "Instance", "Connection String", "Description", "Agent", "Engine Edition", "Product Version", "Group", "Tags" };
                var table = await LoadExcelSheetToDataTableAsync(fileStream, headers);
                // Rows align 1:1 to headers/columns
                // Columns: 0 Instance, 1 Connection String, 2 Description, 3 Agent, 4 Engine Edition (ignored on import for now), 5 Product Version (ignored), 6 Group, 7 Tags
                // The repository stores a server's group by id, so each row's group name is looked up here.
                var groups = await _serversService.GetGroupsAsync();
                foreach (DataRow dr in table.Rows)
                {
                    // 1) Resolve agent by name
                    string agentName = dr["Agent"] as string;
                    // An agent name that is not found, including an empty cell, falls back to the
                    // agent named "Default".
                    var agent = await _serversService.GetAgentAsync(agentName)
                                 ?? await _serversService.GetAgentAsync("Default");

                    // 2) Build server DTO-ish entity the service expects
                    string instanceName = dr["Instance"] as string;
                    var existingServer = await _serversService.GetServerByNameAsync(instanceName);
                    // For an existing instance the sheet's description, group, tags and agent are
                    // applied to the stored server. Its connection string is kept: the export masks
                    // user id and password, so the sheet's would overwrite them with asterisks.
                    var server = existingServer ?? new Server
                    {
                        Name = instanceName,
                        Description = dr["Description"] as string,
                        GroupName = dr["Group"] as string,
                        Tags = (dr["Tags"] as string)?.Split(',').ToList() ?? new List<string>(),
                        AgentId = agent.Id,
                        ConnectionStringText = dr["Connection String"] as string
                    };

                    // Group names are matched exactly. A name with no matching group, or an empty
                    // cell, leaves GroupId null.
                    server.GroupId = groups.FirstOrDefault(g => g.Name == dr["Group"] as string)?.Id;

                    if (existingServer != null)
                    {
                        server.Description = dr["Description"] as string;
                        server.Tags = (dr["Tags"] as string)?.Split(',').ToList() ?? new List<string>();
                        server.AgentId = agent.Id;
                        await _serversService.UpdateServerAsync(server);
                    }
                    else
                    {
                        await _serversService.InsertServerAsync(server);
                    }

                    // The connection check uses the agent the server is assigned to, which may be
                    // the "Default" agent.
                    var assignedAgent = await _serversService.GetAgentAsync(server.AgentId);
                    // Checks the connection for each row as it is imported. The name of the agent
                    // the server is assigned to is used, and the sheet's agent name only if that
                    // lookup returns nothing.
                    await _agentCommandService.CheckInstanceConnectionAsync(organization, assignedAgent?.Name ?? agentName, server);
                }

                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Builds every InventoryItem before writing any of them, so a mapping failure writes
        /// nothing. An update failure partway through returns false and keeps the items already
        /// updated.
        /// </summary>
        public async Task<bool> ImportInventoryExcel(Stream fileStream)
        {
            try
            {
                var headers = new List<string> { "Server", "Database", "Size", "Description", "IT Contact", "Business Contact", "Vendor", "Notes", "Tags" };
                var table = await LoadExcelSheetToDataTableAsync(fileStream, headers);
                // Rows align 1:1 to headers/columns
                var rows = table.Rows.Cast<DataRow>();

                // Size uses double.TryParse, so non-numeric text such as "n/a" becomes 0. A blank
                // Tags cell becomes a list holding one empty string.
                var list = rows.Select(dr =>
                {
                    var item = new InventoryItem()
                    {
                        Server = dr["Server"] as string,
                        Name = dr["Database"] as string,
                        Size = double.TryParse(dr["Size"] as string, out var size) ? size : 0,
                        Description = dr["Description"] as string,
                        ITContact = dr["IT Contact"] as string,
                        BusinessContact = dr["Business Contact"] as string,
                        Vendor = dr["Vendor"] as string,
                        Notes = dr["Notes"] as string,
                        Tags = (!string.IsNullOrWhiteSpace(dr["Tags"] as string)) ? (dr["Tags"] as string).Split(',').ToList() : new List<string> { "" },
                    };
                    return item;
                }).ToList();

                foreach (var item in list) await _inventoryService.UpdateInventoryAsync(item);
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }


        /// <summary>
        /// Row 1 holds the headers and items start at row 2. Each value is written as its ToString
        /// text, or an empty string for null, so every cell is stored as text.
        /// </summary>
        private async Task<byte[]> GenerateExcel<T>(
            IEnumerable<T> items,
            string sheetName,
            List<string> headers,
            Func<T, Task<List<object>>> mapItemToRow)
        {
            using var workbook = new XLWorkbook();
            IXLWorksheet worksheet;

            worksheet = workbook.Worksheets.Add(sheetName);

            for (int i = 0; i < headers.Count; i++)
            {
                worksheet.Cell(1, i + 1).Value = headers[i];
            }

            int rowNumber = 2;
            foreach (var item in items)
            {

                var values = await mapItemToRow(item);
                for (int i = 0; i < values.Count; i++)
                {
                    worksheet.Cell(rowNumber, i + 1).Value = values[i]?.ToString() ?? string.Empty;
                }
                rowNumber++;
            }

            // rowNumber - 1 is the last written row. For example, 3 items end with rowNumber 5, so
            // rows 1 to 4 are measured.
            AutoSizeColumnsSafely(worksheet, headers.Count, rowNumber - 1);
            using var memoryStream = new MemoryStream();
            workbook.SaveAs(memoryStream);
            return memoryStream.ToArray();
        }

        /// <summary>
        /// Auto-fits each column separately. A column that throws is logged and given a computed
        /// width, and the other columns still auto-fit.
        /// </summary>
        private void AutoSizeColumnsSafely(IXLWorksheet worksheet, int columnsCount, int totalRows)
        {
            for (int col = 1; col <= columnsCount; col++)
            {
                try
                {
                    // Prefer ClosedXML's native auto-fit, but don't let provider/header quirks nuke export.
                    worksheet.Column(col).AdjustToContents();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "AdjustToContents failed for column index {ColumnIndex}. Applying fallback width.", col);
                    SetFallbackColumnWidth(worksheet, col, totalRows);
                }
            }
        }

        /// <summary>
        /// Width is the longest cell text in rows 1 to totalRows plus 2, kept between 10 and 80.
        /// For example, a longest text of 5 gives 7, raised to 10, and a text of 120 gives 122,
        /// capped at 80.
        /// </summary>
        private static void SetFallbackColumnWidth(IXLWorksheet worksheet, int columnIndex, int totalRows)
        {
            // Manual max-length passthrough using existing cell values
            int maxLength = 0;
            for (int row = 1; row <= totalRows; row++)
            {
                // GetString avoids some cell type/materialization issues compared to Value casting
                var text = worksheet.Cell(row, columnIndex).GetString();
                if (text.Length > maxLength) maxLength = text.Length;
            }

            // Excel width is based on character counts; +2 gives a little breathing room.
            worksheet.Column(columnIndex).Width = Math.Min(Math.Max(maxLength + 2, 10), 80);
        }

        /// <summary>
        /// Reads only the first worksheet. Header text from row 1 becomes the column names, and
        /// every data cell is read as a string.
        /// </summary>
        private async Task<DataTable> LoadExcelSheetToDataTableAsync(System.IO.Stream fileStream, List<string> expectedHeaders)
        {
            var dt = new DataTable();
            // Copying into memory and rewinding to position 0 lets the workbook be opened from the
            // start even when the input stream was already read or cannot seek.
            using var ms = new MemoryStream(); //XLWorkbook needs seekable, fileStream is non-seekable
            await fileStream.CopyToAsync(ms);
            ms.Position = 0;
            using var wb = new XLWorkbook(ms);

            var ws = wb.Worksheet(1);
            var firstRow = ws.Row(1);

            // Build DataTable columns based on HEADER VALUES to avoid ClosedXML internal mapping
            int lastCol = firstRow.LastCellUsed()?.Address.ColumnNumber ?? 0;
            var usedColumns = new Dictionary<string, int>(); // Name -> Column index (1-based)
            for (int c = 1; c <= lastCol; c++)
            {
                string headerText = firstRow.Cell(c).GetString();
                // Blank header cells are skipped, and their columns are not imported. A repeated
                // header name throws from dt.Columns.Add. Extra headers beyond the expected ones
                // are kept.
                if (string.IsNullOrWhiteSpace(headerText)) continue;
                dt.Columns.Add(headerText);
                usedColumns.Add(headerText, c);
            }

            // Validate required headers exist
            if (expectedHeaders.Any(header => !usedColumns.ContainsKey(header)))
            {
                throw new Exception("ExcelGeneratorService: Missing required headers");
            }

            // With no used rows, or only the header row, lastRow is 1 and the table stays empty.
            // Blank rows below the header before the last used row become rows of empty strings.
            int lastRow = ws.LastRowUsed()?.RowNumber() ?? 1;
            for (int r = 2; r <= lastRow; r++)
            {
                var dr = dt.NewRow();
                foreach (var kv in usedColumns)
                {
                    dr[kv.Key] = ws.Cell(r, kv.Value).GetString();
                }
                dt.Rows.Add(dr);
            }

            return dt;
        }
    }
}

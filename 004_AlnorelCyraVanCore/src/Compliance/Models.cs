using Alnorel.CyraVan.Core.Util;
using Alnorel.ManagerAPI.DTO;
using Dapper;
using Microsoft.Data.SqlClient;
using System.ComponentModel;

namespace Alnorel.CyraVan.Core.Compliance
	{
	/// <summary>
	/// DisplayName is kept apart from Name and can be changed through
	/// SetOrganizationDisplayNameAsync.
	/// </summary>
	public class Organization
		{
		public int Id { get; set; }
		public string Name { get; set; } = null!;
		public string OrganizationKey { get; set; } = null!;
		public string DisplayName { get; set; } = null!;
		public InfluxRegionEnum InfluxRegion { get; set; }
		public DateTime ValidTo { get; set; }
		public string? GrafanaApiKey { get; set; }
		/// <summary>
		/// The organization's InfluxDB URL, e.g. "http://user:pw@host:8086/?db=orgdb".
		/// </summary>
		public string? InfluxDBConnectionKey { get; set; }
		/// <summary>
		/// The connection string of the organization's own SQL Server database.
		/// </summary>
		public string? SqlDBConnectionKey { get; set; }

		private SqlConnectionInfo? sqlConnectionInfo;
		private InfluxConnectionInfo? influxConnectionInfo;

		/// <summary>
		/// Built from SqlDBConnectionKey on first use, then kept, so changes to it stay with the
		/// organization.
		/// </summary>
		public SqlConnectionInfo SqlConnectionInfo
			{
			get => sqlConnectionInfo ??= new SqlConnectionInfo(SqlDBConnectionKey);
			set => sqlConnectionInfo = value;
			}

		/// <summary>
		/// Built from InfluxDBConnectionKey on first use, then kept.
		/// </summary>
		public InfluxConnectionInfo InfluxConnectionInfo
			{
			get => influxConnectionInfo ??= InfluxConnectionInfo.Parse(InfluxDBConnectionKey!);
			set => influxConnectionInfo = value;
			}

		/// <summary>
		/// The compliance engine the organization is evaluated by; the host sets it.
		/// </summary>
		public ComplianceEngine? Engine { get; set; }

		private const string SelectOrganization = @"
SELECT [organization_id]         AS Id
      ,[name]                    AS Name
      ,[organization_key]        AS OrganizationKey
      ,[display_name]            AS DisplayName
      ,[influx_region]           AS InfluxRegion
      ,[valid_to]                AS ValidTo
      ,[grafana_api_key]         AS GrafanaApiKey
      ,[influxdb_connectionkey]  AS InfluxDBConnectionKey
      ,[sqldb_connectionkey]     AS SqlDBConnectionKey
FROM [dbo].[Organizations]";

		/// <summary>
		/// Reads the organization from the central database; null when there is none with that id.
		/// </summary>
		public static Organization LoadById(string connectionString, int id)
			{
			using var connection = new SqlConnection(connectionString);
			return connection.QueryFirstOrDefault<Organization>(SelectOrganization + " WHERE [organization_id] = @id", new { id })!;
			}

		public static Organization LoadByName(string connectionString, string name)
			{
			using var connection = new SqlConnection(connectionString);
			return connection.QueryFirstOrDefault<Organization>(SelectOrganization + " WHERE [name] = @name", new { name })!;
			}

		public static async Task<Organization?> LoadByNameAsync(string connectionString, string name, CancellationToken cancellationToken)
			{
			await using var connection = new SqlConnection(connectionString);
			return await connection.QueryFirstOrDefaultAsync<Organization>(new CommandDefinition(SelectOrganization + " WHERE [name] = @name", new { name }, cancellationToken: cancellationToken));
			}

		/// <summary>
		/// Makes a name usable as a database name: every character other than a letter, a digit or
		/// '_' becomes '_', e.g. "Acme Corp." gives "Acme_Corp_".
		/// </summary>
		public static string SanitizeName(string name) =>
			new string(name.Select(c => char.IsAsciiLetterOrDigit(c) || c == '_' ? c : '_').ToArray());
		}

	/// <summary>
	/// The engine's standard database, which holds the shared policies and reference tables such
	/// as SqlServerVersionCheck.
	/// </summary>
	public class ComplianceEngine
		{
		public SqlConnectionInfo StandardConnectionInfo { get; set; } = null!;
		}

	public enum Outcome
	{
		[Description("Passed")]
		Passed,
		[Description("Failed")]
		Failed,
		[Description("Skipped")]
		Skipped,
		/// <summary>
		/// Error is set to 9, so the values are not one run: Passed 0, Failed 1, Skipped 2, Error
		/// 9.
		/// </summary>
		[Description("Error")]
		Error = 9
	}


	/// <summary>
	/// Stored as a byte; Other is 0, so an uninitialized value reads as Other.
	/// </summary>
	public enum DataSetType : byte
	{
		Other,
		InfluxDB,
		SQLServer
	}
	}

using Alnorel.ManagerAPI.DTO;
using System.ComponentModel;

namespace Alnorel.CyraVan.Core.Compliance
	{
	/// <summary>
	/// DisplayName is kept apart from Name and can be changed through
	/// SetOrganizationDisplayNameAsync.
	/// </summary>
	public class Organization
		{
		public int ID { get; set; }
		public string Name { get; set; } = null!;
		public string OrganizationKey { get; set; } = null!;
		public string DisplayName { get; set; } = null!;
		public InfluxRegionEnum InfluxRegion { get; set; }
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

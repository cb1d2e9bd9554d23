/*
 * Flat holder of one database's collected settings plus its inventory fields, with no behaviour.
 * Apart from ServerName, Name and Tags, every property is nullable, so a setting the source did
 * not supply stays null instead of reading as false or zero.
 */
namespace Alnorel.CyraVan.Core.App.Entities;

/// <summary>
/// A database as last collected (compliance.qDatabaseInfo) with its inventory data (dbo.Databases).
/// </summary>
public class Database
{
    /// <summary>
    /// ServerName and Name are initialised with null! and hold null until set.
    /// </summary>
    public string ServerName { get; set; } = null!;
    public string Name { get; set; } = null!;
    public string? DatabaseOwner { get; set; }
    public string? RecoveryModel { get; set; }
    public string? StateDesc { get; set; }
    public string? ContainmentDesc { get; set; }
    public string? LogReuseWaitDescription { get; set; }
    public double? LogSizeMb { get; set; }
    public double? LogUsedMb { get; set; }
    /// <summary>
    /// LogUsedPercent is a stored value; it is not computed here from LogUsedMb and LogSizeMb.
    /// </summary>
    public double? LogUsedPercent { get; set; }
    public int? DbCompatibilityLevel { get; set; }
    public bool? IsMixedPageAllocationOn { get; set; }
    /// <summary>
    /// PageVerifyOption and DbCompatibilityLevel stay raw numbers, with no mapping here.
    /// </summary>
    public int? PageVerifyOption { get; set; }
    public bool? IsAutoCreateStatsOn { get; set; }
    public bool? IsAutoUpdateStatsOn { get; set; }
    public bool? IsAutoUpdateStatsAsyncOn { get; set; }
    public bool? IsParameterizationForced { get; set; }
    public string? SnapshotIsolationStateDesc { get; set; }
    public bool? IsReadCommittedSnapshotOn { get; set; }
    public bool? IsAutoCloseOn { get; set; }
    public bool? IsAutoShrinkOn { get; set; }
    public int? TargetRecoveryTimeInSeconds { get; set; }
    public bool? IsCdcEnabled { get; set; }
    public bool? IsPublished { get; set; }
    public bool? IsDistributor { get; set; }
    public Guid? GroupDatabaseId { get; set; }
    public Guid? ReplicaId { get; set; }
    public bool? IsMemoryOptimizedElevateToSnapshotOn { get; set; }
    public string? DelayedDurabilityDesc { get; set; }
    public bool? IsAutoCreateStatsIncrementalOn { get; set; }
    public bool? IsQueryStoreOn { get; set; }
    public bool? IsSyncWithBackup { get; set; }
    public bool? IsTemporalHistoryRetentionEnabled { get; set; }
    public bool? IsSupplementalLoggingEnabled { get; set; }
    public bool? IsRemoteDataArchiveEnabled { get; set; }
    public bool? IsEncrypted { get; set; }
    /// <summary>
    /// EncryptionState stays a raw int; nothing here maps it to a name.
    /// </summary>
    public int? EncryptionState { get; set; }
    public double? PercentComplete { get; set; }
    public string? KeyAlgorithm { get; set; }
    public int? KeyLength { get; set; }
    public int? ResourcePoolId { get; set; }
    public bool? IsTempdbSpillToRemoteStore { get; set; }
    public bool? IsResultSetCachingOn { get; set; }
    public bool? IsAcceleratedDatabaseRecoveryOn { get; set; }
    public bool? IsStalePageDetectionOn { get; set; }
    /// <summary>
    /// Description, the two contacts, Vendor, Notes and DatabaseEnvironmentId are free descriptive
    /// fields, and all of them are optional.
    /// </summary>
    public string? Description { get; set; }
    public string? ITContact { get; set; }
    public string? BusinessContact { get; set; }
    public string? Vendor { get; set; }
    public string? Notes { get; set; }
    public int? DatabaseEnvironmentId { get; set; }
    /// <summary>
    /// Starts as an empty list, so a fresh instance has no null Tags.
    /// </summary>
    public List<string> Tags { get; set; } = new();
}

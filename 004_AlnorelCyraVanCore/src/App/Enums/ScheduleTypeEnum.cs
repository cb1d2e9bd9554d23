namespace Alnorel.CyraVan.Core.App.Enums;

/// <summary>
/// Schedule type
/// </summary>
public enum ScheduleTypeEnum : short
{
    /// <summary>Not set yet</summary>
    Unknown = 0,
    /// <summary>Recurring</summary>
    Recurring = 1,
    /// <summary>One time</summary>
    OneTime = 2
}

namespace Alnorel.CyraVan.Core.App.Enums;

/// <summary>
/// Support request status
/// </summary>
public enum RequestStatus
{
    /// <summary>Open</summary>
    Open = 0,
    /// <summary>In Progress</summary>
    InProgress = 1,
    /// <summary>Closed</summary>
    Closed = 2,
    /// <summary>Completed</summary>
    Completed = 3
}

namespace Alnorel.CyraVan.Core.Util;

/// <summary>
/// Holds the friendly "Application Name" (hub/scheduler/api/webapp/...) used to tag SQL connections.
/// </summary>
public static class AppIdentity
{
    /// <summary>
    /// Set by UseAppIdentity; while it is null or blank, WithAppName leaves connection strings
    /// untouched.
    /// </summary>
    public static string? Name { get; set; }
}

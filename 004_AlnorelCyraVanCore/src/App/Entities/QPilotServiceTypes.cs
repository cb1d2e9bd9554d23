namespace Alnorel.CyraVan.Core.App.Entities;

/// <summary>
/// Conventions for QPilot-proxy service types. A service type that equals
/// LogAnalysis or starts with the internal prefix is treated as internal;
/// any other service type is not.
/// </summary>
public static class QPilotServiceTypes
{
    private const string InternalPrefix = "internal:";

    public const string LogAnalysis = "loganalysis";

    /// <summary>
    /// A null service type gives false: Equals handles null, and the ?. chain falls back to false.
    /// </summary>
    public static bool IsInternal(string serviceType) =>
        string.Equals(serviceType, LogAnalysis, StringComparison.OrdinalIgnoreCase)
        || (serviceType?.StartsWith(InternalPrefix, StringComparison.OrdinalIgnoreCase) ?? false);

    /// <summary>
    /// Never adds the prefix twice, e.g. "chat" becomes "internal:chat" and "loganalysis" is
    /// returned unchanged.
    /// </summary>
    public static string AsInternal(string serviceType) =>
        IsInternal(serviceType) ? serviceType : InternalPrefix + serviceType;

    public static string DisplayName(string serviceType)
    {
        // Strips the prefix whatever its case, e.g. "INTERNAL:chat" gives "chat". Any other value,
        // including null, is returned as is.
        if (serviceType?.StartsWith(InternalPrefix, StringComparison.OrdinalIgnoreCase) == true)
            return serviceType.Substring(InternalPrefix.Length);
        return serviceType;
    }
}

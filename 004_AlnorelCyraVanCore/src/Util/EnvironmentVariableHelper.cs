/*
 * Copies the process environment into a dictionary, replacing the value of any variable whose name
 * looks sensitive with a fixed mask.
 */
namespace Alnorel.CyraVan.Core.Util;

public static class EnvironmentVariableHelper
{
    public static Dictionary<string, string> GetEnvs()
    {
        var result = new Dictionary<string, string>();

        foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
        {
            var key = entry.Key.ToString() ?? string.Empty;
            // A null value is stored as an empty string.
            var val = entry.Value?.ToString() ?? string.Empty;

            if (IsSensitiveKey(key))
            {
                result[key] = "[*******]";
            }
            else
            {
                result[key] = val;
            }
        }

        return result;
    }

    public static bool IsSensitiveKey(string key)
    {
        // Matching is a case-insensitive substring test, so a name like "Db_Password" is masked.
        return new[] { "PASSWORD", "CONNECTION_STRING", "KEY", "SECRET", "TOKEN", "APIKEY", "API_KEY" }
            .Any(k => key.Contains(k, StringComparison.OrdinalIgnoreCase));
    }
}

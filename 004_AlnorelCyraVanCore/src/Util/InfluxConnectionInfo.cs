/*
 * Holds InfluxDB connection settings, parses them from a URL or a bare host name, and rebuilds a
 * URL from the scheme, host, port and credentials. Parse takes the user name and password from the
 * URL's user info and the database name from its db query parameter.
 */
using System;
using System.Web;

namespace Alnorel.CyraVan.Core.Util;

public class InfluxConnectionInfo : ConnectionInfo
{
    private const int DEFAULT_PORT = 8086;

    public static InfluxConnectionInfo Parse(string connectionString)
    {
        Uri url;
        if (Uri.IsWellFormedUriString(connectionString, UriKind.Absolute))
        {
            url = new Uri(connectionString);
        }
        else
        {
            url = new Uri($"http://{connectionString}:{DEFAULT_PORT}");
        }
        return new InfluxConnectionInfo
        {
            Scheme = url.Scheme,
            ServerName = url.Host,
            Port = url.Port,
            UserName = GetUsername(url),
            Password = GetPassword(url),
            DatabaseName = GetDbName(url),
        };
    }

    public String RetentionPolicy { get; set; } = "standard";
    public String Scheme { get; set; } = "https";

    public InfluxConnectionInfo()
    {
        Port = DEFAULT_PORT;
    }

    public String ConnectionString
    {
        get
        {
            // Port falls back to 8086 when null. The database name and retention policy are not
            // part of the string.
            UriBuilder uriBuilder = new(Scheme, ServerName, Port.GetValueOrDefault(DEFAULT_PORT));
            uriBuilder.UserName = UserName;
            uriBuilder.Password = Password;
            return uriBuilder.Uri.ToString();
        }
    }

    private static String GetUsername(Uri uri)
    {
        if (uri == null || String.IsNullOrWhiteSpace(uri.UserInfo))
        {
            return String.Empty;
        }

        String[] userInfoParts = uri.UserInfo.Split(':');
        if (userInfoParts.Length == 0)
        {
            return String.Empty;
        }

        // The user name is the text before the first ':', left as written.
        return userInfoParts[0];
    }

    private static String GetPassword(Uri uri)
    {
        if (uri == null || String.IsNullOrWhiteSpace(uri.UserInfo))
        {
            return String.Empty;
        }

        String[] userInfoParts = uri.UserInfo.Split(':', 2);
        if (userInfoParts.Length <= 1)
        {
            return String.Empty;
        }

        // Everything after the first ':' is the password, including any further ':' characters.
        return Uri.UnescapeDataString(userInfoParts[1]);
    }

    private static String GetDbName(Uri? uri)
    {
        String? result = null;

        String? db = HttpUtility.ParseQueryString(uri.Query).Get("db");
        if (db != null)
        {
            result = Uri.UnescapeDataString(db);
        }
        return result;
    }
}

/*
 * Holds SQL Server connection settings, fills them from a semicolon-separated key=value string and
 * writes them back through the ConnectionString getter. The string constructor gives every setting
 * it reads a default when its key is absent, and the getter leaves out most settings that still
 * hold those defaults. Parsing and then rebuilding therefore keeps the changed values and drops
 * the rest. Parse wraps the string constructor and, when it throws, falls back to an instance
 * whose ServerName is the whole input. The copy constructors take settings from a base
 * SqlConnectionInfo or from another instance, and SetKey changes one setting by key.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alnorel.CyraVan.Core.Util;

public class GoSqlConnectionInfo : SqlConnectionInfo
{
    public String Encrypt { get; set; }
    public Byte Log { get; set; }
    public String FedAuth { get; set; }

    /// <summary>
    /// Example: "myhost" contains no '=', so reading the value part throws, and the result has
    /// ServerName "myhost" with every other setting at its property default. A repeated key, or a
    /// port or flag that fails to parse, takes the same path.
    /// </summary>
    public static GoSqlConnectionInfo Parse(String connectionString)
    {
        try
        {
            return new GoSqlConnectionInfo(connectionString);
        }
        catch
        {
            return new GoSqlConnectionInfo { ServerName = connectionString };
        }
    }

    public String Tlsmin { get; set; } = "1.2";

    public GoSqlConnectionInfo()
        : base()
    {
    }

    /// <summary>
    /// FedAuth takes the enum name of the authentication method. For managed identity, the client
    /// id, when present, becomes UserName and Password is cleared; the getter also leaves out the
    /// password while Authentication is managed identity.
    /// </summary>
    public GoSqlConnectionInfo(SqlConnectionInfo info)
        : base(info)
    {
        if (info.Authentication != SqlAuthenticationMethod.NotSpecified)
        {
            FedAuth = info.Authentication.ToString();
        }
        if (info.Authentication == SqlAuthenticationMethod.ActiveDirectoryManagedIdentity)
        {
            if (!String.IsNullOrWhiteSpace(info.ManagedIdentityClientId))
            {
                UserName = info.ManagedIdentityClientId;
            }
            Password = null;
        }
    }

    /// <summary>
    /// The base constructor copies the inherited settings; the four settings declared here are
    /// copied after it.
    /// </summary>
    public GoSqlConnectionInfo(GoSqlConnectionInfo info)
        : base(info)
    {
        Log = info.Log;
        Encrypt = info.Encrypt;
        FedAuth = info.FedAuth;
        Tlsmin = info.Tlsmin;
    }

    /// <summary>
    /// A null string returns early and leaves the property defaults, such as Tlsmin "1.2".
    /// Otherwise, every setting below is assigned, either from the string or from its default.
    /// </summary>
    public GoSqlConnectionInfo(String connectionString)
    {
        if (connectionString == null)
        {
            return;
        }

        // Only the whole string is trimmed. Keys keep any inner spaces, so "server =h" yields the
        // key "server " and never fills ServerName.
        connectionString = connectionString.Trim();

        // Keys match regardless of case, so "Server=a;server=b" counts as a repeated key.
        Dictionary<String, String> keyValuePairs = new Dictionary<String, String>(StringComparer.InvariantCultureIgnoreCase);
        // Empty segments are skipped, so a trailing ';' or ";;" is accepted.
        foreach (var keyValue in connectionString.Split(';').Where(k => !String.IsNullOrEmpty(k)))
        {
            // Splitting on the first '=' only keeps the whole value, so a value such as "a=b" stays
            // intact.
            var kv = keyValue.Split(new[] { '=' }, 2);
            // Add throws on a repeated key, and that exception sends Parse to its fallback.
            keyValuePairs.Add(kv[0], kv[1]);
        }

        ServerName = keyValuePairs.ContainsKey("server") ? keyValuePairs["server"] : null;
        Port = keyValuePairs.ContainsKey("port") ? Int32.Parse(keyValuePairs["port"]) : default(int?);
        DatabaseName = keyValuePairs.ContainsKey("database") ? keyValuePairs["database"] : null;
        UserName = keyValuePairs.ContainsKey("user id") ? keyValuePairs["user id"] : null;
        Password = keyValuePairs.ContainsKey("password") ? keyValuePairs["password"] : null;
        // Without an explicit flag, integrated security is on exactly when no user id was given.
        UseIntegratedSecurity = keyValuePairs.ContainsKey("IntegratedSecurity") ? Boolean.Parse(keyValuePairs["IntegratedSecurity"]) : String.IsNullOrEmpty(UserName);
        Encrypt = keyValuePairs.ContainsKey("Encrypt") ? keyValuePairs["Encrypt"] : null;
        FedAuth = keyValuePairs.ContainsKey("fedauth") ? keyValuePairs["fedauth"] : null;
        TrustServerCertificate = keyValuePairs.ContainsKey("TrustServerCertificate") ? Boolean.Parse(keyValuePairs["TrustServerCertificate"]) : false;
        ApplicationName = keyValuePairs.ContainsKey("app name") ? keyValuePairs["app name"] : null;
        // The defaults true for MultiSubnetFailover and 4096 for PacketSize match the getter,
        // which writes these settings only for false and for other sizes.
        MultiSubnetFailover = keyValuePairs.ContainsKey("MultiSubnetFailover") ? Boolean.Parse(keyValuePairs["MultiSubnetFailover"]) : true;
        PacketSize = keyValuePairs.ContainsKey("packet size") ? Int32.Parse(keyValuePairs["packet size"]) : 4096;
        ApplicationIntent = keyValuePairs.ContainsKey("ApplicationIntent") ? keyValuePairs["ApplicationIntent"] : null;
        WorkstationID = keyValuePairs.ContainsKey("Workstation ID") ? keyValuePairs["Workstation ID"] : null;
        FailoverPartner = keyValuePairs.ContainsKey("FailoverPartner") ? keyValuePairs["FailoverPartner"] : null;
        ConnectTimeout = keyValuePairs.ContainsKey("connection timeout") ? Int32.Parse(keyValuePairs["connection timeout"]) : 0;
        Tlsmin = keyValuePairs.ContainsKey("Tlsmin") ? keyValuePairs["Tlsmin"] : "1.2";
        Log = keyValuePairs.ContainsKey("log") ? Byte.Parse(keyValuePairs["log"]) : (Byte)0;
    }

    /// <summary>
    /// Example: "server=h;packet size=4096;MultiSubnetFailover=true" rebuilds as "server=h;". The
    /// server entry is always written first, even when ServerName is null, which gives "server=;".
    /// </summary>
    public override String ConnectionString
    {
        get
        {
            String cs = $"server={ServerName};";
            if (Port != null)
            {
                cs += $"port={Port};";
            }
            if (!String.IsNullOrEmpty(DatabaseName))
            {
                cs += $"database={DatabaseName};";
            }
            if (!String.IsNullOrEmpty(UserName))
            {
                cs += $"user id={UserName};";
                if (Authentication != SqlAuthenticationMethod.ActiveDirectoryManagedIdentity)
                {
                    cs += $"password={Password};";
                }
            }
            if (!String.IsNullOrEmpty(FedAuth))
            {
                cs += $"fedauth={FedAuth};";
            }
            // An Encrypt value of "false" in any case, or an empty value, is left out. Any other
            // value, such as true, is written as given.
            if (!String.Equals(Encrypt, "false", StringComparison.InvariantCultureIgnoreCase) && !String.IsNullOrEmpty(Encrypt))
            {
                cs += $"encrypt={Encrypt};";
            }
            if (TrustServerCertificate)
            {
                cs += $"TrustServerCertificate=true;";
            }
            if (!String.IsNullOrEmpty(ApplicationName))
            {
                cs += $"app name={ApplicationName};";
            }
            if (!MultiSubnetFailover)
            {
                cs += $"multisubnetfailover=false;";
            }
            if (PacketSize != 4096)
            {
                cs += $"packet size={PacketSize};";
            }
            // Only a read-only intent is written, normalized to ReadOnly; any other intent is left
            // out.
            if (ApplicationIntent != null && ApplicationIntent.Equals("readonly", StringComparison.InvariantCultureIgnoreCase))
            {
                cs += $"ApplicationIntent=ReadOnly;";
            }
            if (!String.IsNullOrEmpty(WorkstationID))
            {
                cs += $"Workstation ID={WorkstationID};";
            }
            if (!String.IsNullOrEmpty(FailoverPartner))
            {
                cs += $"failoverpartner={FailoverPartner};";
            }
            if (ConnectTimeout != 0)
            {
                cs += $"connection timeout={ConnectTimeout};";
            }
            // The comparison is exact, so any Tlsmin text other than "1.2" is written out.
            if (Tlsmin != "1.2")
            {
                cs += $"Tlsmin={Tlsmin};";
            }
            if (Log != 0)
            {
                cs += $"log={Log};";
            }
            return cs;
        }
    }

    /// <summary>
    /// Keys match exactly and case-sensitively, unlike the string constructor, so "Server" or
    /// "Encrypt" throws ArgumentException. Numeric and Boolean values throw when they don't parse.
    /// </summary>
    public override void SetKey(String key, String value)
    {
        switch (key)
        {
            case "server":
                ServerName = value;
                break;
            case "port":
                Port = Int32.Parse(value);
                break;
            case "database":
                DatabaseName = value;
                break;
            case "user id":
                UserID = value;
                break;
            case "password":
                Password = value;
                break;
            case "encrypt":
                Encrypt = value;
                break;
            case "fedauth":
                FedAuth = value;
                break;
            case "TrustServerCertificate":
                TrustServerCertificate = Boolean.Parse(value);
                break;
            case "app name":
                ApplicationName = value;
                break;
            case "multisubnetfailover":
                MultiSubnetFailover = Boolean.Parse(value);
                break;
            case "packet size":
                PacketSize = Int32.Parse(value);
                break;
            case "ApplicationIntent":
                ApplicationIntent = value;
                break;
            case "Workstation ID":
                WorkstationID = value;
                break;
            case "failoverpartner":
                FailoverPartner = value;
                break;
            case "connection timeout":
                ConnectTimeout = Int32.Parse(value);
                break;
            case "Tlsmin":
                Tlsmin = value;
                break;
            case "log":
                Log = Byte.Parse(value);
                break;
            default:
                throw new ArgumentException($"Illegal keyword '{key}'");
        }
    }
}

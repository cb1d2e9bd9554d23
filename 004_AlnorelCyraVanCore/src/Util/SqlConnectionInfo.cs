/*
 * Holds SQL Server connection settings as properties and converts them to and from connection
 * strings. An instance is built by parsing a string through SqlConnectionStringBuilder, by copying
 * another instance, or by setting single keywords through SetKey. Alias properties (UserID,
 * InitialCatalog, DataSource, IntegratedSecurity) forward to the base server, database and user
 * fields, so one value is readable under both keyword names. Parsing splits the server name from
 * its port and infers the authentication method. ConnectionString writes a setting only when it
 * differs from the default held in the property initializers, which keeps rebuilt strings short.
 * SqlConnectionInfoEdit adds a free-text parameter field.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace Alnorel.CyraVan.Core.Util
{
    public class SqlConnectionInfo : ConnectionInfo
    {
        /// <summary>
        /// Defaults to Optional; the parsing constructor also forces Optional when the source
        /// string has no Encrypt keyword.
        /// </summary>
        public SqlConnectionEncryptOption Encrypt { get; set; } = SqlConnectionEncryptOption.Optional;

        public bool UseIntegratedSecurity { get; set; }

        public bool TrustServerCertificate { get; set; }

        public string ApplicationName { get; set; }

        public bool UserInstance { get; set; }

        public int LoadBalanceTimeout { get; set; }

        public int MinPoolSize { get; set; }

        /// <summary>
        /// The 100 here is the value ConnectionString compares against; only a different value is
        /// written to the output string.
        /// </summary>
        public int MaxPoolSize { get; set; } = 100;

        public bool MultipleActiveResultSets { get; set; }

        public bool MultiSubnetFailover { get; set; }

        public int PacketSize { get; set; } = 8000;

        public bool Replication { get; set; }

        public string TransactionBinding { get; set; } = "Implicit Unbind";

        public string TypeSystemVersion { get; set; }

        public string UserID { 
            get {
                return UserName;
            }
            set { 
                UserName = value;
            } 
        }

        public bool PersistSecurityInfo { get; set; }

        public bool Pooling { get; set; } = true;

        public string ApplicationIntent { get; set; } = "ReadWrite";

        public string WorkstationID { get; set; }

        public int ConnectRetryCount { get; set; } = 1;

        public int ConnectRetryInterval { get; set; } = 10;

        public bool IntegratedSecurity
        {
            get
            {
                return UseIntegratedSecurity;
            }
            set
            {
                UseIntegratedSecurity = value;
            }
        }
        public string InitialCatalog
        {
            get
            {
                return DatabaseName;
            }
            set
            {
                DatabaseName = value;
            }
        }

        public string AttachDBFilename { get; set; }

        public string CurrentLanguage { get; set; }
        public string DataSource
        {
            get
            {
                return ServerName;
            }
            set
            {
                ServerName = value;
            }
        }

        public bool Enlist { get; set; } = true;

        public string FailoverPartner { get; set; }

        /// <summary>
        /// Nullable: ConnectionString reads null as 0, so a null timeout is written out as Connect
        /// Timeout=0.
        /// </summary>
        public int? ConnectTimeout { get; set; } = 15;

        public SqlAuthenticationMethod Authentication { get; set; }

        public string PoolBlockingPeriod { get; set; } = "Auto";

        /// <summary>
        /// Filled from the User ID when the parsed authentication is
        /// ActiveDirectoryManagedIdentity, and written back as User ID by ConnectionString.
        /// </summary>
        public string ManagedIdentityClientId { get; set; } = string.Empty;

        /// <summary>
        /// Any exception from the parsing constructor, such as one from a malformed string, turns
        /// into an instance that treats the whole input as the server name with integrated
        /// security. For example, the bare text "db01" yields ServerName "db01".
        /// </summary>
        public static SqlConnectionInfo Parse(string connectionString)
        {
            try
            {
                return new(connectionString);
            }
            catch
            {
                return new SqlConnectionInfo()
                {
                    ServerName = connectionString, 
                    TrustServerCertificate = false,
                    Encrypt = SqlConnectionEncryptOption.Optional,
                    IntegratedSecurity = true
                };
            }
        }
        public SqlConnectionInfo() { }

        /// <summary>
        /// Copies every SqlConnectionInfo property, reading through the alias getters, which return
        /// the same base fields; subclass-only properties are not copied.
        /// </summary>
        public SqlConnectionInfo(SqlConnectionInfo info)
        {
            this.ServerName = info.ServerName;
            this.Port = info.Port;
            this.DatabaseName = info.InitialCatalog;
            this.UseIntegratedSecurity = info.IntegratedSecurity;
            this.UserName = info.UserID;
            this.Password = info.Password;
            this.Encrypt = info.Encrypt;
            this.TrustServerCertificate = info.TrustServerCertificate;
            this.ApplicationName = info.ApplicationName;
            this.UserInstance = info.UserInstance;
            this.LoadBalanceTimeout = info.LoadBalanceTimeout;
            this.MinPoolSize = info.MinPoolSize;
            this.MaxPoolSize = info.MaxPoolSize;
            this.MultipleActiveResultSets = info.MultipleActiveResultSets;
            this.MultiSubnetFailover = info. MultiSubnetFailover;
            this.PacketSize = info.PacketSize;
            this.Replication = info.Replication;
            this.TransactionBinding = info.TransactionBinding;
            this.PersistSecurityInfo = info.PersistSecurityInfo;
            this.Pooling = info.Pooling;
            this.ApplicationIntent = info.ApplicationIntent;
            this.WorkstationID = info.WorkstationID;
            this.ConnectRetryCount = info.ConnectRetryCount;
            this.ConnectRetryInterval = info.ConnectRetryInterval;
            this.AttachDBFilename = info.AttachDBFilename;
            this.CurrentLanguage = info.CurrentLanguage;
            this.Enlist = info.Enlist;
            this.FailoverPartner = info.FailoverPartner;
            this.ConnectTimeout = info.ConnectTimeout;
            this.PoolBlockingPeriod = info.PoolBlockingPeriod;
            this.Authentication = info.Authentication;
            this.ManagedIdentityClientId = info.ManagedIdentityClientId;
        }

        public SqlConnectionInfo(string connectionString)
        {
            // The builder throws on a malformed string, and Parse relies on that exception to
            // choose its fallback.
            var b = new SqlConnectionStringBuilder(connectionString);

            // The case-insensitive search looks for the keyword anywhere in the raw string; when
            // it is absent, the builder's Encrypt value is replaced so the parsed value matches
            // this class's Optional default.
            if (!string.IsNullOrEmpty(connectionString) && connectionString.IndexOf("Encrypt", StringComparison.OrdinalIgnoreCase) < 0)
            {
                b.Encrypt = SqlConnectionEncryptOption.Optional;
            }

            // A data source such as "tcp:myhost,1433" splits into "tcp:myhost" and "1433"; the
            // prefix loop then reduces the first part to "myhost".
            string[] serverParts = b.DataSource.Split(',');
            this.ServerName = serverParts[0];
            // Each value is the length of its prefix, and only the first matching prefix is
            // removed.
            var serverNameParts = new Dictionary<string, int> { { "tcp:", 4 }, { "np:", 3 }, { "admin:", 6 }, { "lpc:", 4 } };
            foreach (var kvp in serverNameParts)
            {
                if(this.ServerName.StartsWith(kvp.Key, StringComparison.OrdinalIgnoreCase))
                {
                    this.ServerName = this.ServerName.Substring(kvp.Value);
                    break;
                }
            }

            // The port is taken from the last comma part; int.TryParse sets it to 0 when that part
            // is not numeric. Without a comma, Port keeps its base value.
            if (serverParts.Length > 1)
            {
                _ = int.TryParse(serverParts[serverParts.Length - 1], out int port);
                this.Port = port;
            }

            this.DatabaseName = b.InitialCatalog;
            this.UseIntegratedSecurity = b.IntegratedSecurity; 
            this.UserName = b.UserID; 
            this.Password = b.Password; 
            this.Encrypt = b.Encrypt; 
            this.TrustServerCertificate = b.TrustServerCertificate; 
            // ShouldSerialize is true only when the keyword appeared in the string, so the
            // builder's default application name is not captured, and ConnectionString later falls
            // back to AppIdentity.Name.
            this.ApplicationName = b.ShouldSerialize("Application Name") ? b.ApplicationName : null;
            this.UserInstance = b.UserInstance; 
            this.LoadBalanceTimeout = b.LoadBalanceTimeout;
            this.MinPoolSize = b.MinPoolSize;
            this.MaxPoolSize = b.MaxPoolSize;
            this.MultipleActiveResultSets = b.MultipleActiveResultSets;
            this.MultiSubnetFailover = b.MultiSubnetFailover;
            this.PacketSize = b.PacketSize;
            this.Replication = b.Replication;
            this.TransactionBinding = b.TransactionBinding;
            this.PersistSecurityInfo = b.PersistSecurityInfo;
            this.Pooling = b.Pooling;
            this.ApplicationIntent = b.ApplicationIntent.ToString();
            this.WorkstationID = b.WorkstationID;
            this.ConnectRetryCount = b.ConnectRetryCount;
            this.ConnectRetryInterval = b.ConnectRetryInterval;
            this.AttachDBFilename = b.AttachDBFilename;
            this.CurrentLanguage = b.CurrentLanguage;
            this.Enlist = b.Enlist;
            this.FailoverPartner = b.FailoverPartner;
            this.ConnectTimeout = b.ConnectTimeout;
            this.PoolBlockingPeriod = b.PoolBlockingPeriod.ToString();
            this.Authentication = b.Authentication;

            // When no method is named, integrated security keeps NotSpecified. A SQL login with
            // both user and password, for example "User ID=app;Password=x", becomes SqlPassword.
            // Any other case stays NotSpecified.
            if (b.Authentication == SqlAuthenticationMethod.NotSpecified)
            {
                if (b.IntegratedSecurity)
                    this.Authentication = SqlAuthenticationMethod.NotSpecified;
                else
                {
                    if (!string.IsNullOrEmpty(b.UserID) && !string.IsNullOrEmpty(b.Password))
                        this.Authentication = SqlAuthenticationMethod.SqlPassword;
                }
            }
            else
            {
                this.Authentication = b.Authentication;
                if(Authentication == SqlAuthenticationMethod.ActiveDirectoryManagedIdentity)
                {
                    // For managed identity, the User ID keyword holds the identity's client id, so
                    // it is copied here as well as into UserName.
                    ManagedIdentityClientId = b.UserID;
                }
            }
        }

        /// <summary>
        /// Builds a new string on each read from a fresh builder, so only the settings assigned
        /// below appear in the result.
        /// </summary>
        public virtual string ConnectionString
        {
            get
            {
                var b = new SqlConnectionStringBuilder();

                var serverNameParts = new Dictionary<string, int> { { "tcp:", 4 }, { "np:", 3 }, { "admin:", 6 }, { "lpc:", 4 } };
                foreach (var kvp in serverNameParts)
                {
                    if (this.ServerName.StartsWith(kvp.Key, StringComparison.OrdinalIgnoreCase))
                    {
                        this.ServerName = this.ServerName.Substring(kvp.Value);
                        break;
                    }
                }

                // ServerName "myhost" with Port 1433 gives "myhost,1433"; without a port value
                // only the name is written.
                b.DataSource = ServerName + (Port.HasValue ? $",{Port}" : "");
                // InitialCatalog is an alias of DatabaseName, so the test and the assignment read
                // the same field.
                if(!string.IsNullOrEmpty(this.InitialCatalog))
                {
                    b.InitialCatalog = this.DatabaseName;
                }
                if (!string.IsNullOrEmpty(this.UserID))
                {
                    b.UserID = this.UserName;
                }
                if (!string.IsNullOrEmpty(this.Password))
                {
                    b.Password = this.Password;
                }                

                try
                {
                    b.Encrypt = Encrypt;
                }
                catch
                {
                    if (!(bool)Encrypt || Encrypt == null)
                        b.Encrypt = SqlConnectionEncryptOption.Optional;
                }
                // From here on, each setting is assigned only when it differs from the default the
                // builder already assumes, which leaves it out of the output string.
                if (TrustServerCertificate != false)
                {
                    b.TrustServerCertificate = TrustServerCertificate;
                }
                string applicationName = !string.IsNullOrEmpty(ApplicationName) ? ApplicationName : AppIdentity.Name;
                if (!string.IsNullOrEmpty(applicationName))
                {
                    b.ApplicationName = applicationName;
                }
                if (UserInstance != false)
                {
                    b.UserInstance = UserInstance;
                }
                if (LoadBalanceTimeout != 0)
                {
                    b.LoadBalanceTimeout = LoadBalanceTimeout;
                }
                if (MinPoolSize != 0)
                {
                    b.MinPoolSize = MinPoolSize;
                }
                if (MaxPoolSize != 100)
                {
                    b.MaxPoolSize = MaxPoolSize;
                }
                if (MultipleActiveResultSets != false)
                {
                    b.MultipleActiveResultSets = MultipleActiveResultSets;
                }
                if (MultiSubnetFailover != false)
                {
                    b.MultiSubnetFailover = MultiSubnetFailover;
                }
                if (PacketSize != 8000)
                {
                    b.PacketSize = PacketSize;
                }
                if (Replication != false)
                {
                    b.Replication = Replication;
                }
                if (TransactionBinding != "Implicit Unbind")
                {
                    b.TransactionBinding = TransactionBinding;
                }
                if (PersistSecurityInfo != false)
                {
                    b.PersistSecurityInfo = PersistSecurityInfo;
                }
                if (!Pooling)
                {
                    b.Pooling = Pooling;
                }
                // The parse ignores case, and a failed parse leaves ReadWrite, the enum's zero
                // value. The test below compares the original text case-sensitively.
                Enum.TryParse(ApplicationIntent, true, out ApplicationIntent applicationIntent);
                if (ApplicationIntent != "ReadWrite")
                {
                    b.ApplicationIntent = applicationIntent;
                }
                if (WorkstationID != null && WorkstationID.Length > 0)
                {
                    b.WorkstationID = WorkstationID;
                }
                if (ConnectRetryCount != 1)
                {
                    b.ConnectRetryCount = ConnectRetryCount;
                }
                if (ConnectRetryInterval != 10)
                {
                    b.ConnectRetryInterval = ConnectRetryInterval;
                }
                if (AttachDBFilename != null && AttachDBFilename.Length > 0)
                {
                    b.AttachDBFilename = AttachDBFilename;
                }
                if (CurrentLanguage != null && CurrentLanguage.Length > 0)
                {
                    b.CurrentLanguage = CurrentLanguage;
                }
                if (!Enlist)
                {
                    b.Enlist = Enlist;
                }
                if (FailoverPartner != null && FailoverPartner.Length > 0)
                {
                    b.FailoverPartner = FailoverPartner;
                }
                // GetValueOrDefault maps null to 0; 0 differs from 15 and is therefore written
                // out.
                if (ConnectTimeout.GetValueOrDefault() != 15)
                {
                    b.ConnectTimeout = ConnectTimeout.GetValueOrDefault();
                }
                // The same pattern as ApplicationIntent: a failed parse yields Auto, the enum's
                // zero value.
                Enum.TryParse(PoolBlockingPeriod, true, out PoolBlockingPeriod poolBlockingPeriod);
                if (PoolBlockingPeriod != "Auto")
                {
                    b.PoolBlockingPeriod = poolBlockingPeriod;
                }
                
                // With no explicit method, integrated security is switched on when it is flagged
                // or when no user id is set. For example, "Server=x" with no credentials becomes
                // Integrated Security=True.
                if (Authentication == SqlAuthenticationMethod.NotSpecified)
                    b.IntegratedSecurity = UseIntegratedSecurity || string.IsNullOrEmpty(UserID);
                else
                {
                    b.Authentication = Authentication;
                    // The client id is written as User ID, replacing any UserName assigned earlier
                    // in this getter.
                    if (Authentication == SqlAuthenticationMethod.ActiveDirectoryManagedIdentity && !string.IsNullOrWhiteSpace(ManagedIdentityClientId)) 
                    { 
                        b.UserID = ManagedIdentityClientId;
                    }
                }

                return b.ConnectionString;
            }
        }

        public static SqlConnectionInfo Empty()
        {
            return new SqlConnectionInfo
            {
                ServerName = Guid.Empty.ToString(),
                DatabaseName = Guid.Empty.ToString(),
                UserName = Guid.Empty.ToString(),
                Password = Guid.Empty.ToString(),
            };
        }

        /// <summary>
        /// "SSPI" and "yes" mean true and "no" means false, all ignoring case; anything else goes
        /// to bool.Parse, which throws for text such as "1".
        /// </summary>
        private static bool ParseIntegratedSecurity(string value)
        {
            if (string.Equals(value, "SSPI", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.Equals(value, "no", StringComparison.OrdinalIgnoreCase))
                return false;
            return bool.Parse(value);
        }

        /// <summary>
        /// Keys are matched exactly and with case, so "server" falls to the default branch and
        /// throws. Numeric and boolean values go through int.Parse and bool.Parse and throw on bad
        /// text.
        /// </summary>
        public virtual void SetKey(string key, string value)
        {
            switch (key)
            {
                case "Addr": 
                case "Address": this.ServerName = value; break;

                case "App" :
                case "Application Name": this.ApplicationName = value; break;

                case "ApplicationIntent": this.ApplicationIntent = value; break;

                case "AttachDBFilename": this.AttachDBFilename = value; break;

                case "Authentication":
                    // Spaces are removed before parsing, so "Active Directory Password" matches
                    // ActiveDirectoryPassword; an unrecognised or null value resets the method to
                    // NotSpecified.
                    if (Enum.TryParse(value?.Replace(" ", ""), true, out SqlAuthenticationMethod auth))
                    {
                        this.Authentication = auth;
                    } 
                    else
                    {
                        this.Authentication = SqlAuthenticationMethod.NotSpecified;
                    }
                    break;

                case "Initial File Name": this.AttachDBFilename = value; break;

                case "Connect Timeout":
                case "Connection Timeout":
                // All three keyword spellings set the same ConnectTimeout.
                case "Timeout": this.ConnectTimeout = int.Parse(value); break;
                case "ConnectRetryCount": this.ConnectRetryCount = int.Parse(value); break;
                case "ConnectRetryInterval": this.ConnectRetryInterval = int.Parse(value); break;

                case "Current Language":
                case "Language": this.CurrentLanguage = value; break;

                case "Data Source": 
                case "Network Address":
                case "Server": this.ServerName = value; break;

                case "Encrypt":
                    // If the option parser rejects the text, a plain boolean is tried: true maps
                    // to Mandatory and false to Optional. When neither parse succeeds, Encrypt
                    // keeps its previous value.
                    if (SqlConnectionEncryptOption.TryParse(value, out SqlConnectionEncryptOption encryptOption))
                    {
                        this.Encrypt = encryptOption;
                    }
                    else if (bool.TryParse(value, out bool result))
                    {
                        this.Encrypt = result? SqlConnectionEncryptOption.Mandatory : SqlConnectionEncryptOption.Optional;
                    }
                    break;

                case "Failover Partner": this.FailoverPartner = value; break;

                case "Initial Catalog":
                case "Database": this.DatabaseName = value; break;

                case "Integrated Security": this.IntegratedSecurity = ParseIntegratedSecurity(value); break;
                case "Trusted_Connection": this.IntegratedSecurity = ParseIntegratedSecurity(value); break;
                case "Max Pool Size": this.MaxPoolSize = int.Parse(value); break;
                case "Min Pool Size": this.MinPoolSize = int.Parse(value); break;
                case "MultipleActiveResultSets": this.MultipleActiveResultSets = bool.Parse(value); break;
                case "MultiSubnetFailover": this.MultiSubnetFailover = bool.Parse(value); break;
                case "Packet Size": this.PacketSize = int.Parse(value); break;

                case "Password":
                case "PWD": this.Password = value; break;


                case "Persist Security Info":
                case "PersistSecurityInfo": this.PersistSecurityInfo = bool.Parse(value); break;

                case "PoolBlockingPeriod": this.PoolBlockingPeriod = value; break;
                case "Pooling": this.Pooling = bool.Parse(value); break;
                case "Replication": this.Replication = bool.Parse(value); break;
                case "Transaction Binding": this.TransactionBinding = value; break;
                case "TrustServerCertificate": this.TrustServerCertificate = bool.Parse(value); break;

                case "User ID":
                case "UID":
                case "User": this.UserID = value; break;


                case "User Instance": this.UserInstance = bool.Parse(value); break;

                case "Workstation ID":
                case "WSID": this.WorkstationID = value; break;

                default:
                    throw new ArgumentException("Illegal keyword '" + key + "'");
            }
        }
    }
    /// <summary>
    /// Adds a free-text field for extra connection parameters and keeps the inherited parsing and
    /// string building.
    /// </summary>
    public class SqlConnectionInfoEdit : SqlConnectionInfo
    {
        public string AdditionalConnectionParameters { get; set; }

        public SqlConnectionInfoEdit()
        {

        }

        public SqlConnectionInfoEdit(string connectionString)
            : base(connectionString)
        {

        }

    }
}

/*
 * Describes a SQL Server instance by name and address, with probed facts such as edition, version,
 * reachability, admin rights and licence state, and a connection string for it.
 */
using Newtonsoft.Json;
using System.Data.SqlClient;

namespace ConfigWizard.Core.Model
{
    public class Server
    {
        private string _connectionString;
        public Guid Id { get; set; }
        public string Name { get; set; } // e.g. "SQLX\\SQLEXPRESS"

        public string ServerName { get; set; } // e.g. "192.168.0.10"
        /// <summary>
        /// A set, non-empty string is returned as is; otherwise an integrated-security string is
        /// built from Name, e.g. Name SQLX\SQLEXPRESS gives "Data Source=SQLX\SQLEXPRESS;Integrated
        /// Security=True".
        /// </summary>
        public string ConnectionString

        {
            get
            {
                if (!string.IsNullOrEmpty(_connectionString))
                    return _connectionString;

                // Default connection using integrated security
                var builder = new SqlConnectionStringBuilder { DataSource = Name ?? string.Empty, IntegratedSecurity = true };
                return builder.ConnectionString;
            }
            set
            {
                _connectionString = value;
            }
        }
        public byte? EngineEdition { get; set; }
        public string? ProductVersion { get; set; }
        public bool? CanConnect { get; set; }
        public bool IsAdmin { get; set; }
        public bool HasValidLicense { get; set; }
    }
}

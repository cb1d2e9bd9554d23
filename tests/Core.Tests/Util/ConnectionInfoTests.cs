/*
 * Checks how connection settings are built: SQL Server connection strings take the application
 * name set on a configuration by UseAppIdentity, keep the user and encryption given, and fall back
 * to integrated security when there is no user, while an InfluxDB URL's password is
 * percent-decoded and survives a rebuild.
 */
using Alnorel.CyraVan.Core.Util;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace Core.Tests.Util;

/// <summary>The connection settings that the jobs' SQL Server and InfluxDB connections are built from.</summary>
public class ConnectionInfoTests
{
    [Fact]
    public void SqlConnectionsKeepTheGivenCredentialsAndEncryptionAndTakeTheAppName()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:DefaultConnection"] = "Server=127.0.0.1;Database=cyravan" }).Build();
        // SqlConnectionInfo below is given no application name yet is expected to carry this one,
        // so this call has to come before it.
        configuration.UseAppIdentity("CyraVan Tests");
        Assert.Equal("CyraVan Tests", new SqlConnectionStringBuilder(configuration.GetConnectionString("DefaultConnection")).ApplicationName);

        var monitored = new SqlConnectionStringBuilder(new SqlConnectionInfo("Server=127.0.0.1;User ID=monitor;Password=;encrypt=Mandatory").ConnectionString);
        Assert.Equal((false, "monitor", SqlConnectionEncryptOption.Mandatory, "CyraVan Tests"), (monitored.IntegratedSecurity, monitored.UserID, monitored.Encrypt, monitored.ApplicationName));
        // With no user id, integrated security is assumed.
        Assert.True(new SqlConnectionStringBuilder(new SqlConnectionInfo("Server=127.0.0.1").ConnectionString).IntegratedSecurity);
    }

    [Fact]
    public void AnInfluxPasswordIsReadUnescapedAndWholeAndRebuiltTheSame()
    {
        // The user info holds an escaped @ and a literal colon; the password is everything after
        // the first colon, decoded to p@ss:w.
        var info = InfluxConnectionInfo.Parse("http://monitor:p%40ss:w@127.0.0.1:8086/?db=metrics");

        Assert.Equal("p@ss:w", info.Password);
        // Whatever ConnectionString writes for the password must parse back to the same text.
        Assert.Equal("p@ss:w", InfluxConnectionInfo.Parse(info.ConnectionString).Password);
    }
}

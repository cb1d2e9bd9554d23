using Alnorel.CyraVan.Core.Util;
using Xunit;

namespace Core.Tests.Util;

/// <summary>The connection settings that the jobs' SQL Server and InfluxDB connections are built from.</summary>
public class ConnectionInfoTests
{
    [Fact]
    public void AnInfluxPasswordIsReadUnescapedAndWholeAndRebuiltTheSame()
    {
        var info = InfluxConnectionInfo.Parse("http://monitor:p%40ss:w@127.0.0.1:8086/?db=metrics");

        Assert.Equal("p@ss:w", info.Password);
        Assert.Equal("p@ss:w", InfluxConnectionInfo.Parse(info.ConnectionString).Password);
    }
}

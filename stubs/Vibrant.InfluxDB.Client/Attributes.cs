// Stand-in for Vibrant.InfluxDB.Client (not served): the attributes that map a class onto a point.
namespace Vibrant.InfluxDB.Client
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class InfluxTimestampAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class InfluxTagAttribute : Attribute
    {
        public InfluxTagAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class InfluxFieldAttribute : Attribute
    {
        public InfluxFieldAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    public class InfluxQueryOptions
    {
        public int? ChunkSize { get; set; }
    }

    public class InfluxException : Exception
    {
        public InfluxException(string message) : base(message) { }
    }
}

namespace Vibrant.InfluxDB.Client.Rows
{
    /// <summary>A row read without a fixed shape: its time, and every other column by name.</summary>
    public class DynamicInfluxRow
    {
        public DateTime? Timestamp { get; set; }
        public IDictionary<string, object?> Fields { get; } = new Dictionary<string, object?>(StringComparer.Ordinal);
    }
}

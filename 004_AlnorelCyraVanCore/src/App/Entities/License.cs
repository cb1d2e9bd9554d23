/*
 * A license bound to a server by ServerId, with a validity date and an enabled flag.
 */
namespace Alnorel.CyraVan.Core.App.Entities;

public class License : Entity<Guid>, ICloneable
{
    public DateTime Validity { get; set; }
    public string Name { get; set; }
    public Guid ServerId { get; set; }
    public bool IsEnabled { get; set; }

    /// <summary>
    /// Builds a new License with all five properties copied; they are value types or strings, so
    /// changing the clone leaves the source untouched.
    /// </summary>
    public object Clone()
    {
        return new License()
        {
            Validity = Validity,
            Name = Name,
            ServerId = ServerId,
            Id = Id,
            IsEnabled = IsEnabled,
        };
    }
}

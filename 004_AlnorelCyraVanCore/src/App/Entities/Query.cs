/*
 * A query definition with data-annotation rules on its text, measurement name, column lists and
 * interval. IsValid applies all of those rules at once, and Clone copies the definition into a new
 * instance.
 */
using System.ComponentModel.DataAnnotations;

namespace Alnorel.CyraVan.Core.App.Entities;

public class Query : Entity<Guid>, ICloneable
{
    public bool Enabled { get; set; }

    [StringLength(100)]
    public string? Description { get; set; }

    /// <summary>
    /// Accepts any text, including newlines, unless three consecutive single quotes appear
    /// anywhere.
    /// </summary>
    [RegularExpression("^(?![\\s\\S]*''')[\\s\\S]*$", ErrorMessage = "The query cannot contain '''.")]
    [Required]
    public string QueryCommand { get; set; }

    /// <summary>
    /// Non-empty, at most 100 characters, only letters, digits, underscore, dot or hyphen, e.g.
    /// cpu_load.v2.
    /// </summary>
    [StringLength(100)]
    [RegularExpression("^[A-Za-z0-9_.\\-]+$", ErrorMessage = "Use only letters, numbers, '_', '.' and '-'.")]
    [Required]
    public string Measurement { get; set; }

    /// <summary>
    /// Null or empty passes, since the pattern allows zero characters; names may be separated by
    /// commas, semicolons or spaces.
    /// </summary>
    [RegularExpression("^[A-Za-z0-9_,; ]*$", ErrorMessage = "Use only column names (letters, numbers, '_') separated by commas.")]
    public string? TagColumnsInclude { get; set; }

    [RegularExpression("^[A-Za-z0-9_,; ]*$", ErrorMessage = "Use only column names (letters, numbers, '_') separated by commas.")]
    [Required]
    public string FieldColumnsInclude { get; set; }

    [RegularExpression("^[A-Za-z0-9_]*$", ErrorMessage = "Use only letters, numbers and '_'.")]
    public string? TimeColumn { get; set; }

    /// <summary>
    /// Digits followed by one lowercase unit letter: "30s" and "5m" pass, while "1.5h", "5d" and
    /// "30S" fail.
    /// </summary>
    [Required, RegularExpression("^[0-9]+(s|m|h)$")]
    public string Interval { get; set; }    // In s, m, o h

    public bool IsHidden { get; set; }

    /// <summary>
    /// Checks every property because the last argument is true; the error list is discarded, so
    /// callers get only pass or fail.
    /// </summary>
    public bool IsValid()
    {
        var context = new ValidationContext(this);
        var results = new List<ValidationResult>();

        return Validator.TryValidateObject(this, context, results, true);
    }

    /// <summary>
    /// Copies the listed fields only. Interval and IsHidden are copied to the clone as well.
    /// </summary>
    public object Clone()
    {
        return new Query()
        {
            Description = Description,
            Enabled = Enabled,
            FieldColumnsInclude = FieldColumnsInclude,
            Id = Id,
            Measurement = Measurement,
            QueryCommand = QueryCommand,
            TagColumnsInclude = TagColumnsInclude,
            TimeColumn = TimeColumn,
            Interval = Interval,
            IsHidden = IsHidden,
        };
    }
}

/*
 * A notification destination with a type, a free-form Parameters string, and Enabled defaulting to
 * false.
 */
using Alnorel.CyraVan.Core.App.Enums;

namespace Alnorel.CyraVan.Core.App.Entities;

public class NotificationTarget : Entity<Guid>
{
    public string? Description { get; set; }
    public TargetTypeEnum TargetType { get; set; }
    public bool Enabled { get; set; } = false;
    public string Parameters { get; set; }
}

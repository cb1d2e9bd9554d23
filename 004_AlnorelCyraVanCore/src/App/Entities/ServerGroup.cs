/*
 * A named server group with an optional Parent id; Clone copies Parent, Name and Id, leaving
 * HasJobs, which has only a private setter, false.
 */
using System.ComponentModel.DataAnnotations;

namespace Alnorel.CyraVan.Core.App.Entities;

public class ServerGroup : Entity<Guid>, ICloneable
{
    public Guid? Parent { get; set; }
    [Required]
    [StringLength(128)]
    public string Name { get; set; } = null!;
    public bool HasJobs { get; private set; }

    public object Clone()
    {
        return new ServerGroup()
        {
            Parent = Parent,
            Name = Name,
            Id = Id,
        };
    }
}

/*
 * An issue record bound to a server and optionally to an evaluation result and a job, carrying
 * closure fields, server tags, group names and free tags, with data-annotation limits on title and
 * description.
 */
using System.ComponentModel.DataAnnotations;

namespace Alnorel.CyraVan.Core.App.Entities;

public class Issue : Entity<Guid>
{
    /// <summary>
    /// Starts Tags as an empty list so a new issue has a non-null Tags until another value is
    /// assigned.
    /// </summary>
    public Issue()
    {
        this.Tags = new List<string>();
    }

    public Guid? EvaluationResultId { get; set; }
    public string? EvaluationResultData { get; set; }

    /// <summary>
    /// Required rejects null, empty or whitespace-only titles, and StringLength rejects titles over
    /// 250 characters.
    /// </summary>
    [Required]
    [StringLength(250)]
    public string Title { get; set; }

    [StringLength(500)]
    public string? Description { get; set; }
    public string? Severity { get; set; }
    public DateTime CreationDate { get; set; }
    public DateTime? ClosedDate { get; set; }
    public string? ClosedNotes { get; set; }
    public string? ClosedUserId { get; set; }
    public string? SqlInstance { get; set; }
    public string? DatabaseName { get; set; }
    public string? ObjectName { get; set; }
    public DateTime? NotifyDate { get; set; }
    public bool Flag { get; set; }
    public string[]? ServerTags { get; set; }
    public string[]? ServerGroupNames { get; set; }
    public Guid ServerId { get; set; }
    public Guid? JobId { get; set; }
    public List<string> Tags { get; set; }
}

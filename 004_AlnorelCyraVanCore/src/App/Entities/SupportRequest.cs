/*
 * A support ticket header with a number, owner, title, status and UTC timestamps; ClosedDateUtc
 * stays null until it is set.
 */
using Alnorel.CyraVan.Core.App.Enums;

namespace Alnorel.CyraVan.Core.App.Entities;

public class SupportRequest : Entity<Guid>
{
    public int RequestNumber { get; set; }
    public string UserId { get; set; } = null!;
    public string Title { get; set; } = null!;
    public RequestStatus Status { get; set; }
    public DateTime CreatedDateUtc { get; set; }
    public DateTime UpdatedDateUtc { get; set; }
    public DateTime? ClosedDateUtc { get; set; }
}

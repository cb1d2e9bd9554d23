using System.ComponentModel.DataAnnotations;

namespace Alnorel.CyraVan.Core.App.Enums;

/// <summary>
/// Notification target type
/// </summary>
public enum TargetTypeEnum : byte
{
    /// <summary>Email</summary>
    [Display(Name = "Email")]
    Email = 1,
    /// <summary>MS Teams</summary>
    [Display(Name = "Teams")]
    Teams = 2,
    /// <summary>Telegram</summary>
    [Display(Name = "Telegram")]
    Telegram = 3,
    /// <summary>Slack</summary>
    [Display(Name = "Slack")]
    Slack = 4
}

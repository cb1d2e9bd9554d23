/*
 * A schedule that is either one-time at StartDate or recurring through a cron expression that
 * CronValidator checks. Description turns it into English text and ToString gives a compact form,
 * and both branch on ScheduleType first.
 */
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using Alnorel.CyraVan.Core.App.Enums;
using Alnorel.CyraVan.Core.App.Validators;

using CronExpressionDescriptor;

namespace Alnorel.CyraVan.Core.App.Entities;

[DebuggerDisplay("{Name} {CronExpression}")]
public class Schedule : Entity<Guid>
{
    public Schedule()
    {
        // Each new schedule gets a fresh Guid id.
        Id = Guid.NewGuid();
    }

    [StringLength(255)]
    public string? Name { get; set; }

    // Indica se lo schedule sarà in esecuzione
    public bool Enabled { get; set; }

    public ScheduleTypeEnum ScheduleType { get; set; } = ScheduleTypeEnum.Unknown;

    public DateTime StartDate { get; set; }    // inizio di validità della schedulazione o orario programmato attività
    public DateTime? EndDate { get; set; }      // fine della validità della schedulazione

    public string? Description
    {
        get
        {
            // A Recurring schedule with a blank cron, or an Unknown type, falls through to null.
            if (ScheduleType == ScheduleTypeEnum.Recurring && !string.IsNullOrWhiteSpace(CronExpression))
            {
                try
                {
                    // The fixed en-US locale keeps the text in English whatever the current
                    // culture.
                    var options = new CronExpressionDescriptor.Options
                    {
                        Locale = "en-US"
                    };

                    string description = ExpressionDescriptor.GetDescription(CronExpression, options);

                    return description;
                }
                catch (Exception ex)
                {
                    // A cron the library cannot describe yields null instead of throwing out of
                    // the getter.
                    return null;
                }
            } // If
            else if (ScheduleType == ScheduleTypeEnum.OneTime)
            {
                // The escaped colon stays a literal ':' whatever the culture's time separator,
                // giving times like 14:05.
                return $"On {this.StartDate:yyyy-MM-dd} at {this.StartDate:HH\\:mm}";
            } // Else if

            return null;
        }
    }

    [CronValidator]
    public string? CronExpression { get; set; }

    public override string? ToString()
    {
        if (ScheduleType == ScheduleTypeEnum.OneTime)
        {
            return $"On {this.StartDate:yyyy-MM-dd} at {this.StartDate:HH\\:mm}";
        }
        else if (string.IsNullOrWhiteSpace(this.CronExpression))
        {
            return null;
        }
        else
        {
            // Reached by any non-OneTime type with a non-blank cron, Unknown included, and returns
            // the raw cron text.
            return this.CronExpression;
        }
    }
}

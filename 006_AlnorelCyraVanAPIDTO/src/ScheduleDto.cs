using System;
using System.Diagnostics;

namespace Alnorel.CyraVan.API.DTO;

/// <summary>
/// Represent a Schedule that consists of date range and cron job
/// </summary>
[DebuggerDisplay("{Name} {CronExpression}")]
public class ScheduleDto
{
    /// <summary>
    /// Each new instance gets a fresh Id. A deserializer that sets Id afterwards replaces it.
    /// </summary>
    public ScheduleDto() => Id = Guid.NewGuid();

    /// <summary>
    /// Id of the schedule
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// Name of the schedule
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Is the schedule enabled or not
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// What type of schedule it is. Could be recurring or one time. Recurring type will have a valid Cron job.
    /// </summary>
    public ScheduleTypeEnum ScheduleType { get; set; }

    /// <summary>
    /// First time schedule will execute
    /// </summary>
    public DateTime StartDate { get; set; }

    /// <summary>
    /// Last time schedule will execute.
    /// </summary>
    public DateTime? EndDate { get; set; }

    /// <summary>
    /// Cron job. will be null for OneTime schedules.
    /// </summary>
    public string CronExpression { get; set; }

    public override string ToString()
    {
        // Returns null when CronExpression is null, for example on a OneTime schedule.
        return CronExpression?.ToString();
    }
}

public enum ScheduleTypeEnum
{
    /// <summary>
    /// Recurring schedule. Has valid cron job
    /// </summary>
    Recurring = 1,

    /// <summary>
    /// One time only schedule. Happens at StartDate not other times.
    /// </summary>
    OneTime = 2,
}

/*
 * Maps dbo.Schedules rows to Schedule objects with Dapper, creating and disposing a SqlConnection
 * from the repository's connection string inside each call. Reads share SelectSql, whose column
 * aliases match Schedule's property names, and add their filter or join after its FROM clause.
 * Writes bind the entity's properties by name.
 */
using Microsoft.Data.SqlClient;
using Dapper;
using Alnorel.CyraVan.Core.App.Entities;

namespace Alnorel.CyraVan.Core.App.Data;

/// <summary>
/// Reads and writes of <see cref="Schedule"/> rows (dbo.Schedules); a job points at its schedule
/// through Jobs.schedule_id.
/// </summary>
internal partial class SchedulesRepository
{
    /// <summary>
    /// Ends right after the FROM alias s, with no WHERE or ORDER BY, so callers can add either a
    /// JOIN or a WHERE; putting a clause here would break those additions.
    /// </summary>
    private const string SelectSql = @"
SELECT s.[schedule_id]     as Id
      ,s.[name]            as Name
      ,s.[enabled]         as Enabled
      ,s.[scheduletype_id] as ScheduleType
      ,s.[start_date]      as StartDate
      ,s.[end_date]        as EndDate
      ,s.[cron_expression] as CronExpression
  FROM [dbo].[Schedules] s";

    public async Task<IEnumerable<Schedule>> GetAllAsync()
    {
        using var connection = new SqlConnection(_connectionString);
        // There is no ORDER BY, so SQL Server returns the rows in no guaranteed order.
        return await connection.QueryAsync<Schedule>(SelectSql);
    }

    public async Task<Schedule> GetAsync(Guid id)
    {
        using var connection = new SqlConnection(_connectionString);
        return (await connection.QueryFirstOrDefaultAsync<Schedule>(SelectSql + " WHERE s.[schedule_id] = @id", new { id }))!;
    }

    public async Task<Schedule?> GetByJobIdAsync(Guid jobId)
    {
        using var connection = new SqlConnection(_connectionString);
        // The inner join gives null both for an unknown job and for a job whose schedule_id
        // matches no schedule.
        return await connection.QueryFirstOrDefaultAsync<Schedule>(
            SelectSql + " JOIN [dbo].[Jobs] j ON j.[schedule_id] = s.[schedule_id] WHERE j.[job_id] = @jobId", new { jobId });
    }

    public async Task InsertAsync(Schedule entity)
    {
        using var connection = new SqlConnection(_connectionString);
        // Id is written as given; nothing here generates one.
        await connection.ExecuteAsync(@"
INSERT INTO [dbo].[Schedules]
           ([schedule_id],[name],[enabled],[scheduletype_id],[start_date],[end_date],[cron_expression])
     VALUES (@Id,@Name,@Enabled,@ScheduleType,@StartDate,@EndDate,@CronExpression)", entity);
    }

    public async Task UpdateAsync(Schedule entity)
    {
        using var connection = new SqlConnection(_connectionString);
        await connection.ExecuteAsync(@"
UPDATE [dbo].[Schedules]
   SET [name] = @Name
      ,[enabled] = @Enabled
      ,[scheduletype_id] = @ScheduleType
      ,[start_date] = @StartDate
      ,[end_date] = @EndDate
      ,[cron_expression] = @CronExpression
 WHERE [schedule_id] = @Id", entity);
    }

    public async Task DeleteAsync(Guid id)
    {
        using var connection = new SqlConnection(_connectionString);
        await connection.ExecuteAsync("DELETE FROM [dbo].[Schedules] WHERE [schedule_id] = @id", new { id });
    }
}

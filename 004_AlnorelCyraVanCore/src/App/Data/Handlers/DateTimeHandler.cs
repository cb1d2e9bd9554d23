/*
 * Dapper handler for DateTime that writes values to parameters unchanged and marks values read
 * back as UTC, changing only the kind and never shifting the time.
 */
using Dapper;
using System;
using System.Data;

namespace Alnorel.CyraVan.Core.App.Data.Handlers
{
    public class DateTimeHandler : SqlMapper.TypeHandler<DateTime>
    {
        public override void SetValue(IDbDataParameter parameter, DateTime value)
            => parameter.Value = value;

        public override DateTime Parse(object? value)
            => DateTime.SpecifyKind((DateTime)value!, DateTimeKind.Utc);
    }
}

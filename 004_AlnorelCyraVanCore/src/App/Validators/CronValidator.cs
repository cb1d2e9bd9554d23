/*
 * A validation attribute that accepts a cron expression if Cronos can parse it as a standard
 * five-field expression or, failing that, as a six-field expression with seconds. Null, non-string
 * and empty values fail, with the member name attached.
 */
using Cronos;
using System;
using System.ComponentModel.DataAnnotations;

namespace Alnorel.CyraVan.Core.App.Validators
{
    public class CronValidator : ValidationAttribute
    {
        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            // Unlike most data-annotation attributes, a missing value counts as an error here, not
            // as a pass.
            if (value == null)
            {
                return new ValidationResult("Cron expression cannot be null",
                    new[] { validationContext.MemberName });
            }

            // Ensure value is a string
            if (!(value is string cronExpression))
            {
                return new ValidationResult("Cron expression must be a string",
                    new[] { validationContext.MemberName });
            }

            // Ensure not empty
            if (string.IsNullOrEmpty(cronExpression))
            {
                return new ValidationResult("Cron expression cannot be empty",
                    new[] { validationContext.MemberName });
            }

            try
            {
                // Cronos will throw an exception if the cron expression is not supported
                CronExpression.Parse(cronExpression, CronFormat.Standard);
            }
            catch (CronFormatException)
            {
                try
                {
                    CronExpression.Parse(cronExpression, CronFormat.IncludeSeconds);
                }
                catch(Exception)
                {
                    return new ValidationResult(
                        "Invalid cron expression",
                        new[] { validationContext.MemberName });
                }
            }

            // Annotation is OK, return a success result
            return null;
        }
    }
}

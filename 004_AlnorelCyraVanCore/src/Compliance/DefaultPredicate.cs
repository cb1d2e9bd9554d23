using Humanizer;
using RazorEngine;
using RazorEngine.Configuration;
using RazorEngine.Templating;
using Alnorel.CyraVan.Core.Util;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Alnorel.CyraVan.Core.Compliance
{
    /// <summary>
    /// This is the implementation of a generic compliance predicate.
    /// </summary>
    public class DefaultPredicate : Predicate
    {
        /// <summary>
        /// Runs once per process and replaces the global Razor engine, so every template compiled
        /// later sees these namespaces; any other code setting Engine.Razor would be overwritten
        /// here.
        /// </summary>
        static DefaultPredicate()
        {
            Engine.Razor = RazorEngineService.Create(new TemplateServiceConfiguration()
            {
                Namespaces = new System.Collections.Generic.HashSet<string> { "System", "System.Linq", "System.Text.RegularExpressions", "Alnorel.CyraVan.Core.Compliance" }
            });
        }
        /// <summary>
        /// A null evaluation expression falls back to "Expected = Actual", so a predicate with no
        /// rule compares the two computed columns.
        /// </summary>
        public string EvaluationExpression { get => Parameter1; set => Parameter1 = value == null ? "Expected = Actual" : value; }
        public string ActualExpression { get => Parameter3; set => Parameter3 = value; }
        public string ExpectedExpression { get => Parameter2; set => Parameter2 = value; }
        /// <summary>
        /// The fallback reads ActualExpression at the time of assignment, so ActualExpression must
        /// be set first or the name stays null.
        /// </summary>
        public string PropertyName { get => Parameter4; set => Parameter4 = (value == null) ? ActualExpression : value; }
        public string FilterExpression { get => Parameter5; set => Parameter5 = value; }

        /// <summary>
        /// Empty constructor for deserialization purpouses.
        /// </summary>
        protected DefaultPredicate() { }

        /// <summary>
        /// Initializes the predicate with all the values needed for the evaluation.
        /// </summary>
        /// <param name="evaluationExpression">This is the expression that will validate or not the compliance object. Example: Expected = Actual</param>
        /// <param name="actualExpression">This is the expression that will produce the actual value of th evaluation. Example: GetQueryName()</param>
        /// <param name="expectedExpression">This is the expression that will produce the expected value of the evaluation.</param>
        /// <param name="filterExpression">This is a condition expression that will select the values that need to be evaluated.</param>
        /// <param name="propertyName">Name of the property that is being evaluated.</param>
        public DefaultPredicate(string evaluationExpression, string actualExpression, string expectedExpression, string filterExpression, string propertyName)
        {
            this.EvaluationExpression = evaluationExpression;
            this.ActualExpression = actualExpression;
            this.ExpectedExpression = expectedExpression;
            this.FilterExpression = filterExpression;
            // PropertyName is assigned after ActualExpression so its null fallback can copy the
            // actual expression.
            this.PropertyName = propertyName;
        }

        /// <summary>
        /// This method renders the value as a Razor template if it contains a template expression (@)
        /// </summary>
        /// <param name="value">The expression to render.</param>
        /// <param name="obj">The compliance object passed to the template.</param>
        /// <returns>The rendered expression, or the value itself when it is not a template.</returns>
        private string? EvalDynamicExpression(string? value, ComplianceObject obj)
        {
            // Only values containing "@" go through Razor; anything else is returned unchanged and
            // used as a DataColumn expression or row filter.
            if (value != null && value.Contains("@"))
            {
                // The template text itself is the cache key, so identical expressions across
                // predicates share one compiled template.
                if (Engine.Razor.IsTemplateCached(value, null))
                    return Engine.Razor.Run(value, null, new RazorEngineDto { Data = obj, Predicate = this });
                else
                    return Engine.Razor.RunCompile(value, value, null, new RazorEngineDto { Data = obj, Predicate = this });
            }

            return value;
        }

        /// <summary>
        /// Base implementation of the evaluation method. 
        /// </summary>
        /// <param name="obj">Instance of the compliance object.</param>
        /// <returns>An EvaluationResult object containing relevant information.</returns>
        public override EvaluationResult? Evaluate(ComplianceObject obj)
        {
            // A one-row DataTable lets the DataColumn expression engine evaluate Actual, Expected
            // and the outcome rule against the object's properties.
            List<ComplianceObject> list = new List<ComplianceObject>();

            list.Add(obj);

            using (DataTable dataSource = list.ToDataTable())
            {
                dataSource.Columns.Add("Actual", typeof(System.Object), EvalDynamicExpression(this.ActualExpression, obj));
                dataSource.Columns.Add("Expected", typeof(System.Object), EvalDynamicExpression(this.ExpectedExpression, obj));
                // Outcome is computed from the Actual and Expected columns, so those two columns
                // must be added before it.
                dataSource.Columns.Add("Outcome", typeof(bool), EvaluationExpression);

                DataView dv = new DataView(dataSource);
                // A null or empty filter keeps the single row; a filter that excludes it makes the
                // method return null instead of a result.
                dv.RowFilter = EvalDynamicExpression(FilterExpression, obj);

                foreach (DataRowView drv in dv)
                {
                    // A DBNull outcome, such as a comparison involving a null value, counts as
                    // Failed rather than Passed.
                    var outcomeValue = drv.Row["Outcome"];
                    return new EvaluationResult
                    {
                        Predicate = this,
                        Expected = drv.Row["Expected"],
                        Actual = drv.Row["Actual"],
                        Outcome = outcomeValue != DBNull.Value && (bool)outcomeValue ? Outcome.Passed : Outcome.Failed,
                        Source = obj, PropertyName = this.PropertyName
                    };
                }
            }

            // Null means the filter skipped this object, not that it failed.
            return null;
        }

        /// <summary>
        /// Merges this predicate with a predicate with the same name but defined at a lowerer level.
        /// </summary>
        public override Predicate Merge(Predicate p)
        {
            // Values from p, the lower-level predicate, override this one whenever they are not
            // null; FilterExpression and PropertyName are not merged here.
            var predicate = (DefaultPredicate)base.Merge(p);

            predicate.EvaluationExpression = (p as DefaultPredicate).EvaluationExpression ?? predicate.EvaluationExpression;

            predicate.ExpectedExpression = (p as DefaultPredicate).ExpectedExpression ?? predicate.ExpectedExpression;

            predicate.ActualExpression = (p as DefaultPredicate).ActualExpression ?? predicate.ActualExpression;

            return predicate;
        }
    }
}

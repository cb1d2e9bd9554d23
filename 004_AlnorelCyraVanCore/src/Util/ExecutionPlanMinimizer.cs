using System.Xml.Linq;

namespace Alnorel.CyraVan.Core.Util;

/// <summary>
/// Trims the cost attributes from every RelOp, the output lists of nested operators,
/// column reference database/schema names, statement texts and the metadata sections
/// that are not useful as analysis context, while leaving the plan shape, operators,
/// warnings and runtime info intact.
/// Best effort: if the document can not be parsed, the plan is returned unchanged.
/// </summary>
public static class ExecutionPlanMinimizer
{
    private static readonly string[] CostAttributes =
    [
        "EstimateIO",
        "EstimateCPU",
        "EstimatedTotalSubtreeCost",
        "EstimatedRowsRead",
        "AvgRowSize",
        "EstimateRebinds",
        "EstimateRewinds",
    ];

    private static readonly string[] MetadataElements =
    [
        "MemoryGrantInfo",
        "OptimizerHardwareDependentProperties",
        "TraceFlags",
        "MemoryFractions",
    ];

    public static string Minimize(string showPlanXml)
    {
        if (string.IsNullOrEmpty(showPlanXml))
        {
            return showPlanXml;
        }
        try
        {
            var document = XDocument.Parse(showPlanXml);
            // Plans normally carry the showplan namespace; every lookup must use it or nothing
            // matches.
            var ns = document.Root?.Name.Namespace ?? XNamespace.None;

            // Only the RelOps directly under a QueryPlan keep their output lists.
            var outputKeepers = document.Descendants(ns + "QueryPlan")
                .Elements(ns + "RelOp")
                .ToHashSet();
            // ToList snapshots the operators before elements are removed from the tree under
            // iteration.
            foreach (var outputList in document.Descendants(ns + "RelOp").ToList())
            {
                if (!outputKeepers.Contains(outputList))
                {
                    outputList.Elements(ns + "OutputList").Remove();
                }
            }

            foreach (var indexScan in document.Descendants(ns + "IndexScan").ToList())
            {
                indexScan.Elements(ns + "DefinedValues").Remove();
            }

            foreach (var update in document.Descendants(ns + "Update").ToList())
            {
                update.Elements(ns + "DefinedValues").Remove();
                update.Elements(ns + "SetPredicate").Remove();
            }

            // Only attributes are removed here, so iterating the live sequence is acceptable.
            foreach (var columnReference in document.Descendants(ns + "ColumnReference"))
            {
                columnReference.Attribute("Database")?.Remove();
                columnReference.Attribute("Schema")?.Remove();
            }

            foreach (var relOp in document.Descendants(ns + "RelOp"))
            {
                foreach (var attribute in CostAttributes)
                {
                    relOp.Attribute(attribute)?.Remove();
                }
            }

            // Grants and traces only have meaning for someone digging into the plan XML.
            foreach (var element in MetadataElements)
            {
                // The Remove extension on a sequence copies it first, so removing while
                // enumerating is safe.
                document.Descendants(ns + element).Remove();
            }

            foreach (var statement in document.Descendants(ns + "StmtCursor")
                .Concat(document.Descendants(ns + "StmtSimple")))
            {
                statement.Attribute("StatementText")?.Remove();
            }

            // Disabling formatting keeps the output compact instead of re-indenting it.
            return document.ToString(SaveOptions.DisableFormatting);
        }
        catch
        {
            // Any failure, including malformed XML, returns the original text, never a partly
            // trimmed plan.
            return showPlanXml;
        }
    }
}

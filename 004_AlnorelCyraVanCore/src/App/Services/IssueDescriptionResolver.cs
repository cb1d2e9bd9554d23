using System;
using Alnorel.CyraVan.Core.App.Entities;
using Alnorel.CyraVan.Core.Util;

namespace Alnorel.CyraVan.Core.App.Services
{
    /// <summary>
    /// Resolves runtime <c>$Name</c> tokens in a stored issue description against the
    /// values held in the issue's stored evaluation result data.
    ///
    /// Descriptions without tokens are returned untouched, and every failure path
    /// returns the description unchanged. Works purely in memory; nothing is persisted.
    /// </summary>
    internal static class IssueDescriptionResolver
    {
        /// <summary>Resolves the description of the given issue in place.</summary>
        public static void Resolve(Issue issue)
        {
            if (issue == null) return;
            issue.Description = Resolve(issue.Description, issue.EvaluationResultData);
        }

        /// <summary>String-level resolver.</summary>
        /// <param name="description">The stored Issue.Description (may contain $ tokens).</param>
        /// <param name="evaluationResultDataJson">The stored Issue.EvaluationResultData JSON.</param>
        public static string Resolve(string description, string evaluationResultDataJson)
        {
            // Fast path: nothing to resolve.
            if (string.IsNullOrEmpty(description) || !description.Contains('$'))
                return description;

            // Without evaluation data there are no token values, so the description is returned as
            // is.
            if (string.IsNullOrEmpty(evaluationResultDataJson))
                return description;

            try
            {
                // Flatten the evaluation result data into a lookup of token values.
                var values = JsonHelper.DeserializeAndFlatten(evaluationResultDataJson);

                // Each $Name token is replaced with the matching flattened value from the
                // evaluation JSON.
                return StringHelper.ReplaceTokens(description, values);
            }
            catch
            {
                // Covers both malformed JSON and replacement errors, so reading an issue never
                // throws here.
                return description; // guards against hand-edited / corrupt payloads
            }
        }
    }
}

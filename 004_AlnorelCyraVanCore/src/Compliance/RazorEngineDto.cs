/*
 * Carries one compliance object together with a predicate as a single model.
 */
using System;

namespace Alnorel.CyraVan.Core.Compliance
{
    public class RazorEngineDto
    {
        public ComplianceObject Data { get; set; }
        public Predicate Predicate { get; set; }
    }
}

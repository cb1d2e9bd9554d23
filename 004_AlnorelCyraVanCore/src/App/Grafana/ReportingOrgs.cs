using System;
using System.Collections.Generic;
using System.Linq;
using Alnorel.CyraVan.Core.Compliance;

namespace Alnorel.CyraVan.Core.App.Grafana;

/// <summary>
/// Refines the org enumeration for the report sweeps. The default bootstrap org and the internal orgs
/// aren't tenant data, so they are excluded. The rule is explicit: EVERYTHING is swept except the excluded
/// orgs, EXCEPT the one carve-out — if the sweepable set would otherwise be empty, the demo org is kept.
/// </summary>
public static class ReportingOrgs
{
    private const string DemoOrgName = "alnorel_demo";

    /// <summary>
    /// The demo org is excluded here too, so it can only come back through the empty-set fallback
    /// in Filter.
    /// </summary>
    private static readonly string[] ExcludedOrgNames = ["default", "alnorel", "alnorel_demo"];

    /// <summary>True for an org the report sweeps should run against — non-blank and not in the excluded
    /// set.</summary>
    public static bool IsQueryable(string orgName)
        => !string.IsNullOrWhiteSpace(orgName) && !Array.Exists(ExcludedOrgNames, excluded =>
               string.Equals(orgName, excluded, StringComparison.OrdinalIgnoreCase));

    /// <summary>The orgs the report sweeps should actually run against: everything <see cref="IsQueryable"/>
    /// returns <c>true</c> for, with the demo org kept as a fallback only when that set is empty.</summary>
    public static List<Organization> Filter(IEnumerable<Organization>? orgs)
    {
        // A null sequence and null entries are dropped, so null or empty input ends with an empty
        // list rather than an exception.
        List<Organization> all = (orgs ?? Enumerable.Empty<Organization>()).Where(o => o != null).ToList();
        List<Organization> queryable = all.Where(o => IsQueryable(o.Name)).ToList();
        if (queryable.Count > 0)
        {
            return queryable;
        }

        // Reached only when no org is queryable: returns every org named like the demo org
        // (case-insensitive), or an empty list if there is none.
        return all.Where(o => string.Equals(o.Name, DemoOrgName, StringComparison.OrdinalIgnoreCase)).ToList();
    }
}

/*
 * Maps SQL Server build numbers to release names and decides whether a build supports TLS 1.2.
 * ParseVersion looks up the build's major version, combined with its minor version when that is
 * not zero, in the Versions enum. SupportsTls12 matches the build against a table of per-branch
 * build ranges. When no branch in the table fits, it falls back to a check on the major version.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alnorel.CyraVan.Core.Util;

public class SqlServerVersionUtils
{
    /// <summary>
    /// Values are major build numbers; V2008R2 is major and minor concatenated because build 10.50
    /// shares major 10 with V2008.
    /// </summary>
    public enum Versions
    {
        V2000 = 8,
        V2005 = 9,
        V2008 = 10,
        V2008R2 = 1050,
        V2012 = 11,
        V2014 = 12,
        V2016 = 13,
        V2017 = 14,
        V2019 = 15,
        V2022 = 16,
        V2025 = 17,
    }

    /// <summary>
    /// Each entry marks builds of a branch from MinVersion up to, but not including, MaxVersion; a
    /// null MaxVersion means there is no upper bound.
    /// </summary>
    private static List<TlsSupportInfo> TLS12SupportedVersions = new()
    {
        new() { Branch = "11.0.7001.0", MinVersion = "11.0.7001.0", MaxVersion = null },
        new() { Branch = "11.0.6020.0", MinVersion = "11.0.6518.0", MaxVersion = null },
        new() { Branch = "11.0.6020.0", MinVersion = "11.0.6216.27", MaxVersion = "11.0.6518.0" },
        new() { Branch = "11.0.5058.0", MinVersion = "11.0.5644.0", MaxVersion = null },
        new() { Branch = "11.0.5058.0", MinVersion = "11.0.5352.0", MaxVersion = "11.0.5532.0" },
        new() { Branch = "12.0.6024.0", MinVersion = "12.0.6024.0", MaxVersion = null },
        new() { Branch = "12.0.5000.0", MinVersion = "12.0.5000.0", MaxVersion = null },
        new() { Branch = "12.0.4100.1", MinVersion = "12.0.4439.1", MaxVersion = null },
        new() { Branch = "12.0.4100.1", MinVersion = "12.0.4219.0", MaxVersion = "12.0.4422.0" },
        new() { Branch = "12.0.2000.8", MinVersion = "12.0.2564.0", MaxVersion = null },
        new() { Branch = "12.0.2000.8", MinVersion = "12.0.2564.0", MaxVersion = "12.0.2342.0" },
        new() { Branch = "10.50.6000.34", MinVersion = "10.50.6537.0", MaxVersion = null },
    };

    class TlsSupportInfo
    {
        public string Branch { get; set; }

        public string MinVersion { get; set; }

        public string MaxVersion { get; set; }
    }

    /// <summary>
    /// "10.50.6000.34" gives major 10 and minor 50, so 1050, V2008R2 and, after the leading V is
    /// dropped, "2008R2". "13.0.5026.0" gives "2016". Input that fails to parse is returned
    /// unchanged, and null returns null.
    /// </summary>
    public static string ParseVersion(string version)
    {
        if(version == null)
        {
            return null;
        }
        try
        {
            var parts = version.Split(".");
            string versionStr;
            int majorVersion = int.Parse(parts[0]);
            int minorVersion = int.Parse(parts[1]);
            versionStr = ((Versions)majorVersion).ToString()[1..];

            if (minorVersion != 0)
            {
                versionStr = ((Versions)int.Parse($"{majorVersion}{minorVersion}")).ToString()[1..];
            }

            return versionStr;
        }
        catch (Exception)
        {
            return version;
        }
    }
    public static bool SupportsTls12(string detectedVersion)
    {
        if(string.IsNullOrEmpty(detectedVersion))
        {
            return false;
        }
        // Candidate branches share the first three characters of the detected build, and the
        // highest branch not above it by string comparison wins. For "11.0.6540.0", branch
        // "11.0.7001.0" is above it, so "11.0.6020.0" is chosen.
        var productBranch = TLS12SupportedVersions
            .Where(v => v.Branch.StartsWith(detectedVersion.Substring(0,3)))
            .OrderByDescending(v => v.Branch)
            .Where(v => v.Branch.CompareTo(detectedVersion) <= 0)
            .FirstOrDefault();

        if (productBranch != null)
        {
            // Continuing that example, "11.0.6540.0" is at least MinVersion "11.0.6518.0", and the
            // entry has no MaxVersion, so the build is reported as supported.
            var supported = TLS12SupportedVersions
                .Where(v => v.Branch == productBranch.Branch)
                .Where(v => v.MinVersion.CompareTo(detectedVersion) <= 0 && (v.MaxVersion == null || v.MaxVersion.CompareTo(detectedVersion) > 0))
                .FirstOrDefault();

            if (supported != null)
            {
                return true;
            }
            return false;
        }

        // Reached only when no table branch fits; for example, "15.0.2000.5" has no branch
        // starting with "15.", so its major version 15 meets the threshold and returns true.
        return int.TryParse(detectedVersion.Split('.')[0], out int majorVersion) && majorVersion >= 13;
    }
}

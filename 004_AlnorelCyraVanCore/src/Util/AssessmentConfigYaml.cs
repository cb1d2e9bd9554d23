/*
 * Loads an assessment definition from YAML: a Grafana URL, named queries and chart entries. Load
 * never throws. A blank path, a missing file, a parse error or an empty document all give an empty
 * config with default values.
 */
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Alnorel.CyraVan.Core.Util;

public class AssessmentConfigYaml
{
	[YamlMember(Alias = "grafana-url")]
	public string? GrafanaUrl { get; set; }

	[YamlMember(Alias = "queries")]
	public Dictionary<string, string> Queries { get; set; } = new(StringComparer.OrdinalIgnoreCase);

	[YamlMember(Alias = "charts")]
	public List<AssessmentChartYaml> Charts { get; set; } = new();

	public static AssessmentConfigYaml Load(string yamlPath)
	{
		if (string.IsNullOrWhiteSpace(yamlPath) || !File.Exists(yamlPath))
		{
			return new AssessmentConfigYaml();
		}

		try
		{
			var yamlContent = File.ReadAllText(yamlPath);
			// The hyphenated convention fits the aliases, and unknown keys are skipped instead of
			// failing the whole load.
			var deserializer = new DeserializerBuilder()
				.WithNamingConvention(HyphenatedNamingConvention.Instance)
				.IgnoreUnmatchedProperties()
				.Build();

			return deserializer.Deserialize<AssessmentConfigYaml>(yamlContent) ?? new AssessmentConfigYaml();
		}
		catch (Exception ex)
		{
			Console.WriteLine($"Failed to load or parse assessment YAML at {yamlPath}: {ex.Message}");
			return new AssessmentConfigYaml();
		}
	}
}

public class AssessmentChartYaml
{
	[YamlMember(Alias = "name")]
	public string? Name { get; set; }

	[YamlMember(Alias = "section")]
	public string? Section { get; set; }

	/// <summary>
	/// Charts that leave out width or height get 1000 by 500.
	/// </summary>
	[YamlMember(Alias = "width")]
	public int Width { get; set; } = 1000;

	[YamlMember(Alias = "height")]
	public int Height { get; set; } = 500;

	[YamlMember(Alias = "engine-edition")]
	public string? EngineEdition { get; set; }

	[YamlMember(Alias = "dashboard-code")]
	public string? DashboardCode { get; set; }

	[YamlMember(Alias = "panel-id")]
	public int PanelId { get; set; }

	/// <summary>
	/// EngineEdition is a comma-separated list of integers. For example, "2, 3" matches 3, while
	/// entries that do not parse are skipped. A null edition or an empty list never matches.
	/// </summary>
	public bool Matches(int? edition)
	{ 
		return edition.HasValue && !string.IsNullOrWhiteSpace(EngineEdition) && EngineEdition.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Any(v => int.TryParse(v, out var value) && value == edition.Value);
	}
}

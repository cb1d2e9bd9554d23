/*
 * Holds the "organization" and "name" values read from JSON by System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace ConfigWizardCmd;

/// <summary>
/// Attributes target the generated properties, mapping lowercase JSON keys onto them.
/// </summary>
record AgentStatusResponse(
    [property: JsonPropertyName("organization")] string Organization,
    [property: JsonPropertyName("name")] string Name);

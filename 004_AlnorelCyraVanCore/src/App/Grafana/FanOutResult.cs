namespace Alnorel.CyraVan.Core.App.Grafana;

/// <summary>
/// The detailed answer of <see cref="IGrafanaQueryRepository.FanOutQueryDetailedAsync"/>. Nothing in
/// this library implements that repository or reads this result, so it carries no members.
/// </summary>
public class FanOutResult
{
}

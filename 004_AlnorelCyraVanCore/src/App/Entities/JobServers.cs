/*
 * Pairs one Job with a sequence of Server entities, with no logic of its own.
 */
namespace Alnorel.CyraVan.Core.App.Entities;

public class JobServers
{
    public Job Job { get; set; }
    public IEnumerable<Server> Servers { get; set; }
}

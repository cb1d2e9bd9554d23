namespace Alnorel.CyraVan.Core.Compliance
{
    /// <summary>
    /// Base for stores of policies with their data sets and predicates.
    /// </summary>
    public abstract class PolicyDataAdapter
    {
        public abstract List<Policy> LoadAll(Organization org);
        public abstract Policy LoadById(Guid id);
        public abstract Policy LoadByName(string name);
        public abstract void Write(Policy p);
    }
}

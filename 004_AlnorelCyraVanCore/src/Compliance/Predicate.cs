/*
 * Base for compliance rules. Each subclass decides through Evaluate whether a ComplianceObject
 * complies, while the shared properties hold its identity, its scope down to server, database and
 * object, up to nine free-form parameters, and its reporting settings. Merge lays one predicate's
 * settings over a copy of another, and GetByClassName turns a stored ClassName back into an
 * instance.
 */
using Newtonsoft.Json;
using Alnorel.ManagerAPI.DTO;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;

namespace Alnorel.CyraVan.Core.Compliance
{
    public abstract class Predicate
    {
        public abstract EvaluationResult Evaluate(ComplianceObject obj);
        
        public Guid ClientId { get; set; }

        public Guid Id { get; set; }
        
        public bool Enabled { get; set; }

        public bool? Notify { get; set; }
        
        [StringLength(128)]
        public string Name { get; set; }
        
        [StringLength(250)]
        public string DisplayName { get; set; }

        /// <summary>
        /// Taken from the runtime type, so a VersionCheckPredicate reports "VersionCheckPredicate",
        /// which is the form GetByClassName expects.
        /// </summary>
        public string ClassName => GetType().Name;
        
        [StringLength(128)]
        public string ServerTag { get; set; }
        
        [StringLength(128)]
        public string ServerGroup { get; set; }

        [StringLength(128)]
        public string Server { get; set; }
        
        [StringLength(128)]
        public string Database { get; set; }
        
        [StringLength(500)]
        public string Object { get; set; }
        
        /// <summary>
        /// The nine parameters are left out of Newtonsoft JSON serialization; subclasses may
        /// override them.
        /// </summary>
        [JsonIgnore]
        [StringLength(4000)]
        public virtual string Parameter1 { get; set; }

        [JsonIgnore]
        [StringLength(4000)]
        public virtual string Parameter2 { get; set; }

        [JsonIgnore]
        [StringLength(4000)]
        public virtual string Parameter3 { get; set; }

        [JsonIgnore]
        [StringLength(4000)]
        public virtual string Parameter4 { get; set; }

        [JsonIgnore]
        [StringLength(4000)]
        public virtual string Parameter5 { get; set; }

        [JsonIgnore]
        [StringLength(4000)]
        public virtual string Parameter6 { get; set; }

        [JsonIgnore]
        [StringLength(4000)]
        public virtual string Parameter7 { get; set; }

        [JsonIgnore]
        [StringLength(4000)]
        public virtual string Parameter8 { get; set; }

        [JsonIgnore]
        [StringLength(4000)]
        public virtual string Parameter9 { get; set; }

        [JsonIgnore]
        public List<string> DisplayProperties { get; set; } = new List<string>();
        
        public List<string> Tags { get; set; } = new List<string>();
        
        /// <summary>
        /// The setter is internal, so only code in this assembly attaches the owning policy.
        /// </summary>
        [JsonIgnore]
        public Policy Policy {get; internal set;}
        
        public string Severity { get; set; }
        public string IssueDescriptionTemplate { get; set; }

        public virtual Predicate Merge(Predicate p)
        {
            // MemberwiseClone is shallow: lists and the Policy reference are shared with the
            // source. Fields that Merge does not touch, such as Id, Name and the parameters, keep
            // this instance's values.
            Predicate merged = (Predicate)MemberwiseClone();
            
            // Enabled always comes from p. The other fields fall back to this instance's value
            // only when p's is null, so p's default empty Tags list still replaces existing tags.
            merged.Enabled = p.Enabled;
            merged.DisplayName = p.DisplayName ?? merged.DisplayName;
            merged.ServerTag = p.ServerTag ?? merged.ServerTag;
            merged.ServerGroup = p.ServerGroup ?? merged.ServerGroup;
            merged.Server = p.Server ?? merged.Server;
            merged.Database = p.Database ?? merged.Database;
            merged.Object = p.Object ?? merged.Object;
            merged.Policy = p.Policy ?? merged.Policy;
            merged.Notify = p.Notify != null ? p.Notify : merged.Notify;
            merged.DisplayProperties = p.DisplayProperties ?? merged.DisplayProperties;
            merged.Tags = p.Tags ?? merged.Tags;
            merged.Severity = p.Severity ?? merged.Severity;
            merged.IssueDescriptionTemplate = p.IssueDescriptionTemplate ?? merged.IssueDescriptionTemplate;

            return merged;
        }

        // Helper method to instantiate the correct class given its name.
        public static Predicate GetByClassName(string className)
        {
            // Searches only this assembly, by simple name. First throws if nothing matches,
            // CreateInstance needs a parameterless constructor, and the cast fails unless the type
            // derives from Predicate.
            Type predType = System.Reflection.Assembly.GetExecutingAssembly().GetTypes().First(t => t.Name == className);
            return (Predicate)Activator.CreateInstance(predType);
        }
    }
}

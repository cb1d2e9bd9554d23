/*
 * Holds a base address, an enrollment address and an XML address.
 */
using Newtonsoft.Json;

namespace ConfigWizard.Core.Model
{
    public class CWConfig
    {
        public string BaseAddress { get; set; }
        public string EnrollAddress { get; set; }
        public string XMLAddress { get; set; }
    }
}

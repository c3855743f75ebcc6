/*
 * Holds a name and a description for one view.
 */
using System.Reflection;

namespace PriraTor.Connectors.Sage200.Library.Types
{
    [Obfuscation(Exclude = true)]
    internal class ViewInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }
}

/*
 * Names one join as a left table and column and a right table and column; Session turns each into
 * a Sage Join.
 */
using System.Reflection;

namespace PriraTor.Connectors.Sage200.Library.Types
{
    [Obfuscation(Exclude = true)]
    internal struct TableJoin
    {
        public string LeftTable { get; set; }
        public string LeftColumn { get; set; }
        public string RightTable { get; set; }
        public string RightColumn { get; set; }
    }
}

/*
 * Ordered rows of a search, one SearchResult per matched record.
 */
using System.Reflection;
using System.Collections.Generic;

namespace PriraTor.Connectors.Sage200.Library
{
    [Obfuscation(Exclude = true)]
    public class SearchResultSet : List<SearchResult>
    {
    }
}

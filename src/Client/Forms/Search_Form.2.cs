/*
 * Declares a search callback that takes an SQL where clause and a result limit.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using PriraTor.Connectors.Sage200.Library;
using PriraTor.Connectors.Sdk.Client;

namespace PriraTor.Connectors.Sage200.Client.Forms
{
    delegate IEnumerable<object> SearchDelegate(string sql_where_clause, int limit);
}

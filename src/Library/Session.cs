/*
 * Wraps a Sage Application and logs through the supplied context while it connects, chooses the
 * active company by name and hands out ledger objects built on this session. Searching works by
 * reflection: exported types in the Sage assembly that derive from PersistentObject and carry a
 * table name are scanned once and cached. A table name is matched to one of those types, and an
 * instance of it becomes the owner of a Query. Each matched record is copied into a row of string
 * values. Dispose closes the Application once, however often it is called.
 */
using Sage.Accounting;
using Sage.Accounting.PersistentObjects;
using Sage.ObjectStore;
using Sage.ObjectStore.Builder;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using PriraTor.Connectors.Sage200.Library.Types;
using System.Diagnostics.CodeAnalysis;
using PriraTor.Connectors.Sage200.Library.Purchases;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sage200.Library.Sales;

namespace PriraTor.Connectors.Sage200.Library
{
    /// <summary>
    /// The query syntax casts collection elements (Company, PersistentObjectAttribute,
    /// IMetaDataObject), which the analyzer would otherwise flag.
    /// </summary>
    [SuppressMessage("ReSharper", "PossibleInvalidCastException")]
    class Session : IDisposable
    {
        #region Properties
        public IContext Context { get; set; }
        public Application Application { get; }

        #endregion

        #region Member Variables

        /// <summary>
        /// Cache filled by GetPersistentObjectTypes; null means not yet scanned or the last scan
        /// failed.
        /// </summary>
        private List<Type> _persistentObjectTypes;
        /// <summary>
        /// Set by Connect and cleared by Disconnect and Dispose; IsConnected reports this flag
        /// without asking the Application.
        /// </summary>
        private bool _isConnected;
        private bool _isDisposed;

        #endregion

        #region Constructor

        public Session(IContext context)
        {
            Context = context;
            Context.LogDebugMessage(LogLevel.Debug, "Initialising Application");
            // Created here but not connected; connecting is left to Connect.
            Application = new Application();
        }

        #endregion

        #region Session Management

        public IEnumerable<string> GetCompanyNames()
        {
            Context.LogDebugMessage(LogLevel.Debug, "Getting company list");
            // Deferred query: Companies is read when the caller enumerates the result, not when
            // this method returns.
            return from Company company in Application.Companies
                   select company.Name;
        }

        public void Connect()
        {
            Context.LogDebugMessage(LogLevel.Debug, "Connecting to server");
            Application.Connect();
            // Set only after Application.Connect returns, so a throwing connect leaves the flag
            // false.
            _isConnected = true;
        }

        public void Disconnect()
        {
            try
            {
                Context.LogDebugMessage(LogLevel.Debug, "Disconnecting");
                Application.Disconnect();
            }
            finally
            {
                // In finally so the flag clears even when Disconnect throws; the exception still
                // propagates to the caller.
                _isConnected = false;
            }
        }

        public string CurrentCompany
        {
            // Returns null instead of throwing when there is no Application or no active company.
            get => Application?.ActiveCompany?.Name;
            set
            {
                // Case-insensitive, current-culture name match; First throws
                // InvalidOperationException when no company matches, and the active company is
                // then left unchanged.
                Application.ActiveCompany = (from Company company in Application.Companies
                                             where company.Name.Equals(value, StringComparison.CurrentCultureIgnoreCase)
                                             select company).First();
            }
        }

        public bool IsConnected()
        {
            return _isConnected;
        }

        #endregion

        #region Ledgers
        /// <summary>
        /// Each read builds a new ledger object, so two reads give separate instances that share
        /// this session.
        /// </summary>
        public PurchaseLedger PurchaseLedger => new PurchaseLedger(this);
        public SalesLedger SalesLedger => new SalesLedger(this);
        #endregion

        #region Searching

        /// <summary>
        /// Get a list of all persistent object types within the assembly whose classes inherit from PersistentObject, and that have a table name attribute.
        /// </summary>
        /// <returns>A list of Type objects.</returns>
        private IEnumerable<Type> GetPersistentObjectTypes()
        {
            // Failures are logged, not thrown, so callers get null when a scan fails, and the next
            // call scans again.
            try
            {
                // Only a call that finds no cache does the scan; later calls return the cached
                // list.
                if (_persistentObjectTypes == null)
                {
                    Context.LogDebugMessage(LogLevel.Debug, "Searching for persistent object types");
                    // The assembly that defines PersistentPLPendSupplierAccount is the one
                    // scanned.
                    var assembly = typeof(PersistentPLPendSupplierAccount).Assembly;
                    var base_type = typeof(PersistentObject);
                    var attribute_type = typeof(PersistentObjectAttribute);

                    _persistentObjectTypes = new List<Type>();
                    foreach (var type in assembly.GetExportedTypes())
                    {
                        // IsSubclassOf excludes PersistentObject itself but matches indirect
                        // subclasses.
                        if (type.IsSubclassOf(base_type))
                        {
                            // With inherit set to false, only attributes declared on the type
                            // itself count, not those on its base classes.
                            var attributes = from PersistentObjectAttribute attr in type.GetCustomAttributes(attribute_type, false) select attr;
                            if (attributes.Any())
                            {
                                // A type whose first such attribute has a null or empty TableName
                                // is skipped, so every cached type has a table name.
                                if (!string.IsNullOrEmpty(attributes.First().TableName))
                                {
                                    _persistentObjectTypes.Add(type);
                                }
                            }
                        }
                    }
                    Context.LogDebugMessage(LogLevel.Debug, "Found {0} persistent object types in assembly {1}", _persistentObjectTypes.Count(), assembly.FullName);
                }
            }
            catch (Exception ex)
            {
                Context.LogException(LogLevel.Error, ex);
                // Dropping a partly filled list means a failed scan never leaves a truncated cache
                // behind.
                _persistentObjectTypes = null;
            }
            return _persistentObjectTypes;
        }

        private static string PersistentObjectTableName(Type persistent_object_type)
        {
            var attribute_type = typeof(PersistentObjectAttribute);
            // Relies on the attribute being present, which every cached type has; a type without
            // it makes First throw.
            var attribute = (from PersistentObjectAttribute attr in persistent_object_type.GetCustomAttributes(attribute_type, false) select attr).First();
            return attribute.TableName;
        }

        public IEnumerable<string> GetTableNames()
        {
            // Returns null, not an empty sequence, when the type scan failed; the projection is
            // deferred.
            return GetPersistentObjectTypes()?.Select(PersistentObjectTableName);
        }

        private PersistentObject GetPersistentObjectForTable(string table_name)
        {
            Context.LogDebugMessage(LogLevel.Debug, "Matching persistent object type for table: {0}", table_name);
            // The comparison ignores case, and if several types share a table name, the first in
            // export order wins. A null from a failed scan also ends in the exception below.
            var type = GetPersistentObjectTypes()?.FirstOrDefault(candidate => string.Equals(PersistentObjectTableName(candidate), table_name, StringComparison.CurrentCultureIgnoreCase));
            if (type == null)
            {
                throw new Exception($"Unable to find persistent object type for table {table_name}");
            }

            Context.LogDebugMessage(LogLevel.Debug, "Creating persistent object instance: {0}", type.Name);
            // Needs a public parameterless constructor; GetTableFields reads field metadata from
            // the instance, and GetPersistentObjectCollection uses it as the query owner.
            return (PersistentObject)Activator.CreateInstance(type);
        }

        public List<Types.FieldInfo> GetTableFields(string table_name) 
        {
            var db_obj = GetPersistentObjectForTable(table_name);
            // ToArray takes a snapshot of the field collection before filtering.
            var fields = ((MetaDataObject)db_obj).Fields.ToArray();
            var results = new List<Types.FieldInfo>();

            foreach (var field in fields)
            {
                // table fields only
                if (!string.IsNullOrEmpty(field.ActualColumnName))
                {
                    // value types (including string) only
                    if (field.Type.IsValueType || field.Type == typeof(string))
                    {
                        results.Add(new Types.FieldInfo
                        {
                            // eg as column names in filters and SELECT ... FROM...
                            Name = field.ActualColumnName, 

                            // eg user-selectable fields in GUI
                            Description = field.FieldDescriptor.FriendlyName,

                            // eg integer, datetime, string...
                            Type = field.Type.Name
                        });
                    }
                }
            }
            // Sorted by friendly name, so descriptions "Net" and "Account" come out as "Account",
            // then "Net".
            return results.OrderBy(field => field.Description).ToList();
        }

        private PersistentObjectCollection GetPersistentObjectCollection(string table_name, IEnumerable<TableJoin> join_tables, string filter_query, int limit) 
        {
            var query = new Query();

            // specify the one table in the query
            query.Owner = GetPersistentObjectForTable(table_name);
            query.FilterText = filter_query;
            query.Max = limit;

            // specify joint tables if any
            if (join_tables != null)
            {
                foreach (var join in join_tables)
                {
                    Context.LogDebugMessage(LogLevel.Debug, "Joining table: {0}.{1}=={2}.{3}", join.LeftTable, join.LeftColumn, join.RightTable, join.RightColumn);
                    // Join takes both tables first and then both columns, unlike TableJoin's left
                    // pair and right pair.
                    query.Joins.Add(new Join(join.LeftTable, join.RightTable, join.LeftColumn, join.RightColumn));
                }
            }

            // run the query
            Context.LogDebugMessage(LogLevel.Debug, "Searching view {0}: Filter={1}", table_name, filter_query);
            var result = new PersistentObjectCollection(query);
            // Find runs the query and fills the collection before it is returned.
            result.Find();
            return result;
        }

        public SearchResultSet SearchTable(string table_name, IEnumerable<TableJoin> table_joins, string filter_query, IEnumerable<string> field_names, int limit)
        {
            var matches = GetPersistentObjectCollection(table_name, table_joins, filter_query, limit);
            var results = new SearchResultSet(); 

            // The foreach casts each match to IMetaDataObject, and each row gets one entry per
            // requested field name.
            foreach (IMetaDataObject match in matches)
            {
                var row = new SearchResult();
                foreach (var field_name in field_names)
                {
                    try 
                    {
                        // Looks up by actual column name, the same value GetTableFields returns as
                        // Name. A missing column or null value stores null; any other value is
                        // stored as its ToString text.
                        row.Add(field_name,match.Fields.FindItemByColumnName(field_name)?.Value?.ToString()); 
                    }
                    catch (Exception ex) 
                    { 
                        // A failing field is logged and skipped, and the row keeps its other
                        // fields. A repeated field name makes Add throw and also ends up here, so
                        // only its first occurrence is kept.
                        Context.LogException(LogLevel.Error, ex);
                    }
                }
                results.Add(row);
            }
            return results;
        }

        #endregion

        public void Dispose()
        {
            try
            { 
                // The flag makes repeated Dispose calls do nothing.
                if (!_isDisposed)
                {
                    if (Application != null)
                    { 
                        Context.LogDebugMessage(LogLevel.Debug, "Closing Application");
                        Application.Dispose();
                    }
                    _isConnected = false;
                    _isDisposed = true;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged, not thrown; if Application.Dispose throws, _isDisposed stays
                // false, so a later call tries again.
                Context.LogException(LogLevel.Error, ex);
            }
        }
    }
}

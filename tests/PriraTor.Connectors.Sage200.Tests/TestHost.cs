/*
 * Stands in for the connector's host so tests can call the connector as it would. It points the
 * SAGE200_DATA environment variable at a GUID-named temp folder and builds a Connector with "Demo
 * Company" chosen. Its Context logs to a StringWriter and routes list choices to a ChooserStub.
 * Upload resolves a provider by action ID, builds a FieldSet from "path=value" lines and calls
 * UploadDocument. Rows opens a new session per call and reads whole tables, Execute writes SQL
 * straight into the company's SQLite file, and Dispose clears the variable and deletes the folder.
 * The variable is process-wide, hence the assembly attribute turning off parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using PriraTor.Connectors.Sage200.Client;
using PriraTor.Connectors.Sage200.Library;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Client.Actions.Upload;
using PriraTor.Connectors.Sdk.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PriraTor.Connectors.Sage200.Tests
{
    /// <summary>
    /// Plays the host for one test: a fresh Demo Company in its own data folder, the connector and
    /// its connection settings, and a chooser the test answers.
    /// </summary>
    internal sealed class TestHost : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format, 32 hex digits with no dashes, gives each host its own folder.
        /// </summary>
        private readonly string _dataFolder = Path.Combine(Path.GetTempPath(), "sage200-tests-" + Guid.NewGuid().ToString("N"));

        public TestHost()
        {
            // It is set first in the constructor, before any connector call.
            Environment.SetEnvironmentVariable("SAGE200_DATA", _dataFolder);
            // Chooser is already non-null here, since property initializers run before the
            // constructor body.
            Context = new Context { Log = new StringWriter(), FormTools = Chooser };
            // SettingDefinitions fills ConnectionSettings, and only then does the "Company" entry
            // exist to be set.
            Connector.SettingDefinitions(Context, ConnectionSettings);
            ConnectionSettings["Company"].Value = "Demo Company";
        }

        public Context Context { get; }
        public Connector Connector { get; } = new Connector();
        public Settings ConnectionSettings { get; } = new Settings();
        public ChooserStub Chooser { get; } = new ChooserStub();
        public DocumentReferenceCollection DocumentReferences { get; } = new DocumentReferenceCollection();

        public T Provider<T>(string action_id = "") where T : IActionProvider
        {
            // Single throws unless exactly one provider of type T has this Id. The default ""
            // matches a provider whose attribute Id is empty.
            return Connector.GetActionProviders().OfType<T>().Single(provider => provider.GetType().GetCustomAttribute<ActionDescriptorAttribute>().Id == action_id);
        }

        public FieldSet Fields(IUploadDocument provider, params string[] lines)
        {
            var definition = new FieldSetDefinition();
            // The built-in field definitions come first so that the SetValue paths below can
            // resolve.
            provider.GetBuiltinUploadFields(Context, ConnectionSettings, new Settings(), definition);
            var field_set = new FieldSet(definition);
            foreach (var line in lines)
            {
                // Splitting at the first '=' lets values contain '='. A line with no '=' gives -1,
                // and Substring(0, -1) throws ArgumentOutOfRangeException.
                var index = line.IndexOf('=');
                field_set.SetValue(line.Substring(0, index), line.Substring(index + 1));
            }
            return field_set;
        }

        public ActionResult Upload(string action_id, params string[] lines)
        {
            var provider = Provider<IUploadDocument>(action_id);
            // DocumentReferences is shared by every upload made through this host.
            return provider.UploadDocument(Context, ConnectionSettings, new Settings(), Fields(provider, lines), "", "", DocumentReferences, null);
        }

        public Settings ActionSettings(IActionProvider provider, params string[] lines)
        {
            var settings = new Settings();
            // Definitions must exist before Load can fill them from the lines.
            provider.SettingDefinitions(Context, settings);
            settings.Load(lines);
            return settings;
        }

        public Session Session()
        {
            // A failed session fails the test right here. Each call creates a new session.
            Assert.Equal(ActionResult.Success, Connector.CreateSession(Context, ConnectionSettings, out var session));
            return session;
        }

        /// <summary>
        /// The rows of a table, each as column name and value text.
        /// </summary>
        public List<SearchResult> Rows(string table_name, string filter_query = "")
        {
            var session = Session();
            var columns = session.GetTableFields(table_name).Select(field => field.Name);
            // Every column is requested, and a limit of 0 returns every matching row.
            return session.SearchTable(table_name, null, filter_query, columns, 0).ToList();
        }

        /// <summary>
        /// Changes the company's data directly, as another Sage 200 user would.
        /// </summary>
        public void Execute(string sql)
        {
            // The database file is the company name plus ".db" inside this host's data folder.
            using (var connection = new Mono.Data.Sqlite.SqliteConnection("Data Source=" + Path.Combine(_dataFolder, "Demo Company.db")))
            using (var command = new Mono.Data.Sqlite.SqliteCommand(sql, connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("SAGE200_DATA", null);
            // Only IOException is swallowed, including DirectoryNotFoundException when the folder
            // is already gone; any other exception from Delete propagates.
            try { Directory.Delete(_dataFolder, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// The host's chooser, answered by the test: Choose picks the indexes from the items shown.
    /// </summary>
    internal sealed class ChooserStub : IFormTools
    {
        /// <summary>
        /// Holds the items of the latest list shown, replaced on each call.
        /// </summary>
        public List<string> ItemsShown { get; } = new List<string>();
        /// <summary>
        /// The default picks nothing, so every list is cancelled unless the test sets Choose.
        /// </summary>
        public Func<IList<string>, IEnumerable<int>> Choose { get; set; } = items => Enumerable.Empty<int>();

        public ActionResult ShowChooseFromListForm(string title, string prompt, IEnumerable<string> items, string default_item, out string selected_item, string help_text = null, System.Windows.Forms.IWin32Window owner = null)
        {
            // The single-pick form delegates to the multi-pick one with no defaults and single
            // select; default_item is not used.
            var result = ShowChooseFromListForm(title, prompt, items, null, false, out var indexes, help_text, owner);
            // The first chosen index maps back to the item text, so an out-of-range index from
            // Choose throws.
            selected_item = result == ActionResult.Success ? ItemsShown[indexes.First()] : null;
            return result;
        }

        public ActionResult ShowChooseFromListForm(string title, string prompt, IEnumerable<string> items, IEnumerable<int> default_indexes, bool multi_select, out IEnumerable<int> selected_indexes, string help_text = null, System.Windows.Forms.IWin32Window owner = null)
        {
            ItemsShown.Clear();
            ItemsShown.AddRange(items);
            selected_indexes = Choose(ItemsShown).ToList();
            // An empty choice is reported as Cancel, a non-empty one as Success.
            return selected_indexes.Any() ? ActionResult.Success : ActionResult.Cancel;
        }
    }
}

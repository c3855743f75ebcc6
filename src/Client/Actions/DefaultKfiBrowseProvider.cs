/*
 * Runs a settings-driven lookup of table rows for a field and turns the chosen rows into display
 * and hidden text values. SettingDefinitions registers the settings and hooks OnSettingBrowsing,
 * which opens a session and lets the user pick a table or fields, then appends those fields to the
 * setting text in a form that suits that setting. GetFieldValues and ShowBrowseDialog both open a
 * session, load the settings into a BrowseOptions, and hand off to PerformFieldBrowseOrLookup.
 * That method chooses between the primary query, a full listing or the search form. It then fills
 * each selected row into the {Field} value formats and sorts the results by display text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using PriraTor.Connectors.Sage200.Client.Forms;
using PriraTor.Connectors.Sage200.Library;
using PriraTor.Connectors.Sage200.Library.Types;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;
using FieldInfo = PriraTor.Connectors.Sage200.Library.Types.FieldInfo;

namespace PriraTor.Connectors.Sage200.Client.Actions
{
	[ActionDescriptor("", "")]
	internal class DefaultKfiBrowseProvider : IKfiBrowse
	{
		/// <summary>
		/// Setting IDs act as keys both when the settings are registered and when they are read
		/// back in LoadBrowseOptions. OnSettingBrowsing also switches on them to decide how the
		/// chosen fields are written.
		/// </summary>
		private const string TABLE_NAME = "TableName";
		private const string TABLE_JOINS = "TableJoins";
		private const string PRIMARY_QUERY = "PrimaryQuery";
		private const string QUERY_RESULT_TYPE = "PrimaryQueryResultType";
		private const string QUERY_FALLBACK_ACTION = "PrimaryQueryFallbackAction";
		private const string EXISTING_VALUE_ACTION = "ExistingValueAction";
		private const string DISPLAY_FIELDS = "DisplayColumns";
		private const string SEARCH_FIELDS = "SearchColumns";
		private const string DISPLAY_AS_LIST = "DisplayAsList";
		private const string DISPLAY_VALUE_FORMAT = "DisplayValueFormat";
		private const string HIDDEN_VALUE_FORMAT = "HiddenValueFormat";

		/// <summary>
		/// The Description texts are the choices offered by the list setting and its default value.
		/// LoadBrowseOptions turns the stored text back into the enum through GetValue&lt;T&gt;, so
		/// renaming a description changes which stored values are recognised.
		/// </summary>
		private enum PrimaryQueryResultTypes
		{
			[Description("First Item")]
			FirstItem,
			[Description("All Items")]
			AllItems,
		}

		/// <summary>
		/// Holds the descriptions in enum declaration order, e.g. {"First Item", "All Items"};
		/// filled once in the constructor.
		/// </summary>
		private readonly string[] PRIMARY_QUERY_RESULT_TYPES;

		/// <summary>
		/// Applied when the primary query finds no rows, and also when PrimaryQuery is blank,
		/// because no query is run in that case.
		/// </summary>
		private enum PrimaryQueryFallbackActions
		{
			[Description("Ignore")]
			Ignore,
			[Description("Show Available Items")]
			ShowAvailableItems,
			[Description("Show Search Form")]
			ShowSearchForm
		}

		private readonly string[] PRIMARY_QUERY_FALLBACK_ACTIONS;

		/// <summary>
		/// Applied only when the field's first display value is non-empty on entry to
		/// PerformFieldBrowseOrLookup.
		/// </summary>
		private enum ExistingValueActions
		{
			[Description("Keep Existing")]
			KeepExisting,
			[Description("Replace Existing")]
			ReplaceExisting,
			[Description("Show Available Items")]
			ShowAvailableItems,
			[Description("Show Search Form")]
			ShowSearchForm
		}

		private readonly string[] EXISTING_VALUE_ACTIONS;

		/// <summary>
		/// Used to open a fresh session on every browse, lookup or setting-browse call; no session
		/// is kept between calls.
		/// </summary>
		private readonly Connector _connector;

		internal DefaultKfiBrowseProvider(Connector connector)
		{
			_connector = connector;

			///
			/// Set up results combo boxes
			/// 
			PRIMARY_QUERY_RESULT_TYPES = Enum.GetValues(typeof(PrimaryQueryResultTypes)).Cast<PrimaryQueryResultTypes>().Select(i => EnumUtil.GetDescription(i)).ToArray();
			PRIMARY_QUERY_FALLBACK_ACTIONS = Enum.GetValues(typeof(PrimaryQueryFallbackActions)).Cast<PrimaryQueryFallbackActions>().Select(i => EnumUtil.GetDescription(i)).ToArray();
			// All three arrays are built the same way: every enum value is mapped to its
			// Description text, in declaration order.
			EXISTING_VALUE_ACTIONS = Enum.GetValues(typeof(ExistingValueActions)).Cast<ExistingValueActions>().Select(i => EnumUtil.GetDescription(i)).ToArray();
		}

		/// <summary>
		/// Registers every setting with its help text and default choice. Browse-type settings get
		/// their values through the SettingBrowsing handler hooked below. Always returns true.
		/// </summary>
		public bool SettingDefinitions(IContext context, ISettings setting_definitions)
		{
			setting_definitions.AddBrowseSetting(TABLE_NAME, @"Table Name", @"Enter the name of the table to query (i.e. ""PLSupplierAccount"" for Accounts Payable Supplier)");
			setting_definitions.AddTextSetting(TABLE_JOINS, @"Table Joins", @"Enter the tables to join in the format <LeftTable>.<LeftColumn>=<RightTable>.<RightColumn>. Use a pipe (|) to delimit multiple table joins");
			setting_definitions.AddBrowseSetting(PRIMARY_QUERY, @"Primary Query", @"Enter a SQL Where clause to find an object of the specified lookup type.");
			setting_definitions.AddListSetting(QUERY_RESULT_TYPE, @"Query Result Type", @"Select return type for search results",ConnectorEditModes.Select ,EnumUtil.GetDescription(PrimaryQueryResultTypes.FirstItem), PRIMARY_QUERY_RESULT_TYPES);
			setting_definitions.AddListSetting(QUERY_FALLBACK_ACTION, @"Query Fallback Action", @"Select fallback action to use when primary query returns no results", ConnectorEditModes.Select, EnumUtil.GetDescription(PrimaryQueryFallbackActions.Ignore), PRIMARY_QUERY_FALLBACK_ACTIONS);
			setting_definitions.AddListSetting(EXISTING_VALUE_ACTION, @"Existing Value Action", @"Select action to use when field already has a value", ConnectorEditModes.Select, EnumUtil.GetDescription(ExistingValueActions.KeepExisting), EXISTING_VALUE_ACTIONS);
			setting_definitions.AddBrowseSetting(DISPLAY_FIELDS, @"Display Fields", "Select the table fields to show on results on the Search Form, or leave blank to include all fields");
			setting_definitions.AddBrowseSetting(SEARCH_FIELDS, @"Search Fields", "Select the table fields that will be searchable on the Search Form, or leave blank to allow all fields");
			setting_definitions.AddCheckBoxSetting(DISPLAY_AS_LIST, @"Display As List", @"Check this option to display search results in a drop down list, or leave unchecked to display in search form (default)");
			setting_definitions.AddBrowseSetting(DISPLAY_VALUE_FORMAT, @"Display Value Format", @"Specify the format to use for the display value returned from the selected item (ie. ""Vendor:{SHORTNAME}"")");
			setting_definitions.AddBrowseSetting(HIDDEN_VALUE_FORMAT, @"Output Value Format", @"Specify the format to use for the output value returned from the selected item (ie. ""{VENDORID}"")");

			// Only the browse settings raise this event; TABLE_JOINS is a plain text setting and
			// must be typed by hand.
			setting_definitions.SettingBrowsing += OnSettingBrowsing;

			return true;
		}

		/// <summary>
		/// If no session can be created, the handler returns without setting Cancel or changing
		/// NewValue. Any exception is logged, reported to the user, and cancels the browse.
		/// </summary>
		private void OnSettingBrowsing(object sender, SettingBrowsingEventArgs e)
		{
			try
			{
				Library.Session session;
				if (_connector.CreateSession(e.Context, e.ConnectionSettings, out session) != ActionResult.Success)
					return;

				// The table-name setting replaces its value with a single table chosen from all
				// the session's table names; cancelling the list leaves the old value in place.
				if (e.CurrentSetting.Id == TABLE_NAME)
				{
					///
					///Create and display table list
					/// 
					var tables = session
						.GetTableNames()
						.ToArray();
					string selected_table;
					if (e.Context.FormTools.ShowChooseFromListForm(@"Sage 200 Tables", @"Select Table", tables, @"", out selected_table, owner: e.Context.OwnerWindow) != ActionResult.Success)
					{
						e.Cancel = true;
						return;
					}
					e.NewValue = selected_table;
				}
				else
				{
					///
					///Display table fields
					/// 

					var table_name = e.ActionSettings[TABLE_NAME].Value;
					// Every other browse setting lists fields of the chosen table, so Table Name
					// must be filled in first.
					if (string.IsNullOrEmpty(table_name))
					{
						e.Context.LogDebugMessage(LogLevel.Warnings, @"View ID cannot be blank");
						e.Context.LogUserErrorMessage(@"View ID cannot be blank");
						e.Cancel = true;
						return;
					}

					var table_fields = session.GetTableFields(table_name);
					// Each row is padded into columns (name 15, type 10, description 50
					// characters) for display. The form returns row indexes, which
					// GetItemsAtIndexes maps back onto table_fields, so the order of both lists
					// must match.
					var table_fields_formatted = table_fields.Select(i => $@"{i.Name,-15} {i.Type,-10} {i.Description,-50}");
					IEnumerable<int> selected_table_fields;
					if (e.Context.FormTools.ShowChooseFromListForm($@"View {table_name} Fields", @"Select Field(s)", table_fields_formatted, null, true, out selected_table_fields, owner: e.Context.OwnerWindow) != ActionResult.Success)
					{
						e.Cancel = true;
						return;
					}

					var selected_fields = ArrayUtil.GetItemsAtIndexes(table_fields, selected_table_fields);
					var delimitor = "";
					var field_prefix = "";
					var field_suffix = "";
					// Shapes the selected fields to suit the setting. Choosing Code and Name gives
					// "Code = ? AND Name = ?" for the primary query, "Code,Name" for display or
					// search fields, and "{Code} {Name}" for the value formats. Any other ID
					// leaves all three parts empty.
					switch (e.CurrentSetting.Id)
					{
						case PRIMARY_QUERY:
							delimitor = " AND ";
							field_prefix = "";
							field_suffix = " = ?";
							break;
						case DISPLAY_FIELDS:
						case SEARCH_FIELDS:
							delimitor = @",";
							field_prefix = "";
							field_suffix = "";
							break;
						case DISPLAY_VALUE_FORMAT:
						case HIDDEN_VALUE_FORMAT:
							delimitor = " ";
							field_prefix = "{";
							field_suffix = "}";
							break;
					}

					// Existing text is kept and the new fields are appended after one delimiter,
					// so repeated browsing builds the value up; e.g. "{Code}" plus Name becomes
					// "{Code} {Name}".
					if (!string.IsNullOrEmpty(e.NewValue))
						e.NewValue += delimitor;

					var new_fields = selected_fields
						.Select(field => $"{field_prefix}{field.Name}{field_suffix}");
					e.NewValue += string.Join(delimitor, new_fields);
				}
			}
			catch (Exception ex)
			{
				e.Context.LogException(LogLevel.Errors, ex);
				e.Context.LogUserErrorMessage($@"OnSettingBrowsing Ex: {ex.Message}");
				e.Cancel = true;
			}
		}

		/// <summary>
		/// Has the same body as ShowBrowseDialog; the two differ only in the prefix of the error
		/// message shown to the user.
		/// </summary>
		public ActionResult GetFieldValues(IContext context, ISettings connection_settings, ISettings kfi_field_settings, List<string> display_values, List<string> hidden_values)
		{
			try
			{
				Library.Session session;
				if (_connector.CreateSession(context, connection_settings, out session) != ActionResult.Success)
					return ActionResult.Failure;

				var browse_options = LoadBrowseOptions(context, kfi_field_settings);
				return PerformFieldBrowseOrLookup(context, session, browse_options, display_values, hidden_values);
			}
			catch (Exception ex)
			{
				context.LogException(LogLevel.Errors, ex);
				context.LogUserErrorMessage($@"GetFieldValues Ex: {ex.Message}");
				return ActionResult.Failure;
			}
		}

		/// <summary>
		/// A session failure returns Failure with the value lists untouched; any exception is
		/// logged and also returns Failure.
		/// </summary>
		public ActionResult ShowBrowseDialog(IContext context, ISettings connection_settings, ISettings kfi_field_settings, List<string> display_values, List<string> hidden_values)
		{
			try
			{
				Library.Session session;
				if (_connector.CreateSession(context, connection_settings, out session) != ActionResult.Success)
					return ActionResult.Failure;

				var browse_options = LoadBrowseOptions(context, kfi_field_settings);
				return PerformFieldBrowseOrLookup(context, session, browse_options, display_values, hidden_values);
			}
			catch (Exception ex)
			{
				context.LogException(LogLevel.Errors, ex);
				context.LogUserErrorMessage($@"ShowBrowseDialog Ex: {ex.Message}");
				return ActionResult.Failure;
			}
		}

		/// <summary>
		/// A one-call snapshot of the field settings, parsed once by LoadBrowseOptions and then
		/// passed by value to each step.
		/// </summary>
		private struct BrowseOptions
		{
			public string TableName { get; set; }
			public IEnumerable<TableJoin> TableJoins { get; set; }
			public string PrimaryQuery { get; set; }
			public PrimaryQueryResultTypes ResultType { get; set; }
			public PrimaryQueryFallbackActions FallbackAction { get; set; }
			public ExistingValueActions ExistingValueAction { get; set; }
			public string[] DisplayFields { get; set; }
			public string[] SearchFields { get; set; }
			public bool DisplayAsList { get; set; }
			public string DisplayValueFormat { get; set; }
			public string HiddenValueFormat { get; set; }
		}

		/// <summary>
		/// PrimaryQuery has context placeholders replaced before use. The display and search field
		/// lists are split on commas with empty entries removed. A malformed join string throws
		/// from ParseTableJoin, which the calling method's catch turns into Failure.
		/// </summary>
		private static BrowseOptions LoadBrowseOptions(IContext context, ISettings kfi_field_settings)
		{
			return new BrowseOptions
			{
				TableName = kfi_field_settings[TABLE_NAME].Value,
				TableJoins = ParseTableJoins(context, kfi_field_settings[TABLE_JOINS].Value),
				PrimaryQuery = context.ReplacePlaceholders(kfi_field_settings[PRIMARY_QUERY].Value),
				ResultType = kfi_field_settings[QUERY_RESULT_TYPE].Value.GetValue<PrimaryQueryResultTypes>(),
				FallbackAction = kfi_field_settings[QUERY_FALLBACK_ACTION].Value.GetValue<PrimaryQueryFallbackActions>(),
				ExistingValueAction = kfi_field_settings[EXISTING_VALUE_ACTION].Value.GetValue<ExistingValueActions>(),
				DisplayFields = kfi_field_settings[DISPLAY_FIELDS].Value.NonNull().Split(',').ToArray().RemoveEmptyValues(),
				SearchFields = kfi_field_settings[SEARCH_FIELDS].Value.NonNull().Split(',').ToArray().RemoveEmptyValues(),
				DisplayValueFormat = kfi_field_settings[DISPLAY_VALUE_FORMAT].Value,
				HiddenValueFormat = kfi_field_settings[HIDDEN_VALUE_FORMAT].Value,
				DisplayAsList = kfi_field_settings[DISPLAY_AS_LIST].Checked
			};
		}

		/// <summary>
		/// Collects only the columns the later steps read: the display and search fields, plus
		/// every {Field} token in the two value formats. Blank names are dropped and duplicates are
		/// removed ignoring case, keeping the first spelling. For example, DisplayFields {"Code"},
		/// display format "Vendor:{Name}" and hidden format "{code}" give "Code", "Name".
		/// </summary>
		private IEnumerable<string> GetRequiredTableFields(BrowseOptions browse_options)
		{
			var fields = new List<string>();

			// Add configured display and search fields
			if (browse_options.DisplayFields != null && browse_options.DisplayFields.Length > 0)
				fields.AddRange(browse_options.DisplayFields);

			if (browse_options.SearchFields != null && browse_options.SearchFields.Length > 0)
				fields.AddRange(browse_options.SearchFields);

			// Add any fields specified in the display or hidden value formats
			if (browse_options.DisplayValueFormat != null && browse_options.DisplayValueFormat.Contains("{"))
			{
				// Each match is one brace-wrapped token such as "{Name}"; Trim strips the braces
				// to leave the column name.
				var display_value_fields = Regex.Matches(browse_options.DisplayValueFormat, @"\{[^\}]+\}").OfType<Match>();
				fields.AddRange(display_value_fields.Select(match => match.Value.Trim('{', '}')));
			}

			if (browse_options.HiddenValueFormat != null && browse_options.HiddenValueFormat.Contains("{"))
			{
				var hidden_value_fields = Regex.Matches(browse_options.HiddenValueFormat, @"\{[^\}]+\}").OfType<Match>();
				fields.AddRange(hidden_value_fields.Select(match => match.Value.Trim('{', '}')));
			}

			return fields.Where(field => !String.IsNullOrEmpty(field)).Distinct(StringComparer.CurrentCultureIgnoreCase);
		}

		/// <summary>
		/// Chooses how to obtain rows, then writes them back into the caller's lists. The incoming
		/// display_values carries the field's current value, and its first entry decides which path
		/// runs.
		/// </summary>
		private ActionResult PerformFieldBrowseOrLookup(IContext context, Library.Session session, BrowseOptions browse_options, List<string> display_values, List<string> hidden_values)
		{
			try
			{
				IEnumerable<SearchResult> matching_items = null;

				// Determine minimum list of fields required for results / search form and subsequent operations
				var required_fields = GetRequiredTableFields(browse_options);

				var result = ActionResult.Cancel;

				// An empty list gives null from FirstOrDefault and counts as no existing value, so
				// the primary query runs.
				if (!string.IsNullOrEmpty(display_values.FirstOrDefault()))
				{
					// Existing value was not empty
					switch (browse_options.ExistingValueAction)
					{
						// Returns before the value lists are touched, so the field keeps both its
						// display and hidden values.
						case ExistingValueActions.KeepExisting:
							// Just return success without updating the display or hidden values
							return ActionResult.Success;

						case ExistingValueActions.ReplaceExisting:
							// Perform primary query
							result = ExecutePrimaryQuery(context, session, browse_options, required_fields, out matching_items);
							break;

						case ExistingValueActions.ShowAvailableItems:
							// Perform search for all records
							result = ShowAvailableItems(context, session, browse_options, required_fields, out matching_items);
							break;

						case ExistingValueActions.ShowSearchForm:
							// Passes no preloaded results, so the form gets only the table, joins
							// and field lists to work from.
							result = ShowSearchForm(context, session, browse_options, null, out matching_items);
							break;
					}
				}
				else
				{
					result = ExecutePrimaryQuery(context, session, browse_options, required_fields, out matching_items);
				}

				// Success with null matching_items comes from the Ignore fallback or from a
				// primary query that returned nothing to use.
				if (result == ActionResult.Success)
				{
					// Sort results by display value
					var formatted_output_items = matching_items.NonNull()
						.Select(item => new Tuple<string, string>(ReplaceValueFormatPlaceholders(context, browse_options.DisplayValueFormat, item), ReplaceValueFormatPlaceholders(context, browse_options.HiddenValueFormat, item)))
						.OrderBy(formatted_value => formatted_value.Item1).ToList();

					display_values.Clear();
					display_values.AddRange(formatted_output_items.Select(i => i.Item1));

					// The hidden list is replaced only when a hidden format is set, the same rule
					// FieldReturnsHiddenData reports; otherwise the caller's hidden values are
					// left as they were.
					if (!string.IsNullOrEmpty(browse_options.HiddenValueFormat))
					{
						hidden_values.Clear();
						hidden_values.AddRange(formatted_output_items.Select(i => i.Item2));
					}
				}

				return result;
			}
			catch (Exception ex)
			{
				context.LogException(LogLevel.Errors, ex);
				context.LogUserErrorMessage(ex.Message);
				return ActionResult.Failure;
			}
		}

		/// <summary>
		/// With no primary query, or with a query that finds no rows, the fallback action decides
		/// the outcome. Otherwise ResultType picks the rows to return. Every path sets
		/// selected_items before it returns.
		/// </summary>
		private ActionResult ExecutePrimaryQuery(IContext context, Library.Session session, BrowseOptions browse_options, IEnumerable<string> view_fields, out IEnumerable<SearchResult> selected_items)
		{
			SearchResultSet results = null;
			selected_items = null;

			if (!string.IsNullOrEmpty(browse_options.PrimaryQuery))
			{
				// FirstItem asks SearchTable for one row. AllItems passes 0, the same count
				// ShowAvailableItems uses for its unfiltered search.
				var result_count = browse_options.ResultType == PrimaryQueryResultTypes.FirstItem ? 1 : 0;
				context.LogDebugMessage(LogLevel.Information, @"Executing primary query: {0}", browse_options.PrimaryQuery);
				results = session.SearchTable(browse_options.TableName, browse_options.TableJoins, browse_options.PrimaryQuery, view_fields, result_count);
				context.LogDebugMessage(LogLevel.Information, @"{0} results found", results.Count());
			}

			if (results == null || results.Count() == 0)
			{
				// Ignore returns Success with no items. The caller then formats an empty set, so
				// the field's display values are replaced by nothing.
				if (browse_options.FallbackAction == PrimaryQueryFallbackActions.Ignore)
				{
					context.LogDebugMessage(LogLevel.Information, @"No items to return");
					selected_items = null;
					return ActionResult.Success;
				}
					
				// Perform fallback action
				switch (browse_options.FallbackAction)
				{
					case PrimaryQueryFallbackActions.Ignore:
						return ActionResult.Success;

					case PrimaryQueryFallbackActions.ShowAvailableItems:
						return ShowAvailableItems(context, session, browse_options, view_fields, out selected_items);

					case PrimaryQueryFallbackActions.ShowSearchForm:
						return ShowSearchForm(context, session, browse_options, null, out selected_items);
				}
			}
			else
			{
				switch (browse_options.ResultType)
				{
					case PrimaryQueryResultTypes.FirstItem:
						context.LogDebugMessage(LogLevel.Information, @"Returning first item");
						selected_items = results.Take(1).ToArray();
						return ActionResult.Success;

					case PrimaryQueryResultTypes.AllItems:
						context.LogDebugMessage(LogLevel.Information, @"Returning all items");
						selected_items = results.ToArray();
						// With AllItems, more than one row and list mode off, the user chooses one
						// row on a search form preloaded with the results. That form's outcome
						// replaces selected_items: null and Cancel if the form is dismissed.
						// Exactly one row, or list mode on, returns every row directly.
						if (results.Count() > 1 && !browse_options.DisplayAsList)
						{
							return ShowSearchForm(context, session, browse_options, results, out selected_items);
						}
						return ActionResult.Success;
				}
			}
			// Reached only for enum values that neither switch names.
			return ActionResult.Cancel;
		}


		/// <summary>
		/// Runs the search with an empty where clause and a count of 0. In list mode every row is
		/// returned for the caller to show as choices; otherwise the rows preload the search form.
		/// </summary>
		private ActionResult ShowAvailableItems(IContext context, Library.Session session, BrowseOptions browse_options, IEnumerable<string> view_fields, out IEnumerable<SearchResult> selected_items)
		{
			selected_items = null;

			context.LogDebugMessage(LogLevel.Trace, @"Executing search for list items");
			var results = session.SearchTable(browse_options.TableName, browse_options.TableJoins, "", view_fields, 0);
			context.LogDebugMessage(LogLevel.Information, @"{0} results found", results.Count());

			if (browse_options.DisplayAsList)
			{
				context.LogDebugMessage(LogLevel.Information, @"Returning results as list");
				selected_items = results.ToList();
				return ActionResult.Success;
			}

			context.LogDebugMessage(LogLevel.Information, @"Executing show search form");
			return ShowSearchForm(context, session, browse_options, results, out selected_items);
		}

		/// <summary>
		/// Shows a modal search form. OK yields exactly one selected row; any other dialog result
		/// returns Cancel with selected_items left null. The form is disposed on both paths.
		/// </summary>
		private ActionResult ShowSearchForm(IContext context, Library.Session session, BrowseOptions browse_options, SearchResultSet search_results, out IEnumerable<SearchResult> selected_items)
		{
			selected_items = null;

			using (var search_form = new Search_Form())
			{
				context.LogDebugMessage(LogLevel.Information, @"Displaying search form for table '{0}'", browse_options.TableName);
				SearchResult selected_item;
				if (search_form.ShowDialog(context, session, @"Search For Item", browse_options.TableName, browse_options.TableJoins, browse_options.DisplayFields, browse_options.SearchFields, search_results, out selected_item) == DialogResult.OK)
				{
					selected_items = new SearchResult[] { selected_item };
					return ActionResult.Success;
				}
			}
			return ActionResult.Cancel;
		}

		public ActionResult FieldReturnsHiddenData(IContext context, ISettings connection_settings, ISettings kfi_field_settings, out bool returns_hidden_data)
		{
			// Reports hidden data whenever an output format is set, the same test
			// PerformFieldBrowseOrLookup uses before it writes hidden_values.
			returns_hidden_data = !string.IsNullOrEmpty(kfi_field_settings[HIDDEN_VALUE_FORMAT].Value);
			return ActionResult.Success;
		}

		public ActionResult GetKfiFieldType(IContext context, ISettings connection_settings, ISettings kfi_field_settings, out KfiFieldTypes field_type)
		{
			// The same checkbox also controls DisplayAsList, which decides whether multiple rows
			// go back as a list or through the search form.
			field_type = kfi_field_settings[DISPLAY_AS_LIST].Checked ? KfiFieldTypes.ListBrowse : KfiFieldTypes.TextBrowse;

			return ActionResult.Success;
		}

		/// <summary>
		/// Replaces each {Column} token with that row's value; a null format gives an empty string.
		/// For example, "Vendor:{Name}" on a row whose Name is ACME becomes "Vendor:ACME". Text
		/// outside braces is copied unchanged.
		/// </summary>
		private static string ReplaceValueFormatPlaceholders(IContext context, string value_format, SearchResult query_object)
		{
			var value_format_2 = value_format ?? "";
			MatchEvaluator eval = match => GetObjectPropertyValueString(context, query_object, match.Groups[1].Value);
			return Regex.Replace(value_format_2, @"\{([^\}]+)\}", eval, RegexOptions.IgnoreCase);
		}

		private static string GetObjectPropertyValueString(IContext context, SearchResult input_object, string property_name)
		{
			object propertyvalue = null;
			try
			{
				input_object.TryGetValue(property_name, out propertyvalue);
			}
			catch (Exception ex)
			{
				context.LogException(LogLevel.Errors, ex);
			}

			// A lookup that yields null, or that throws and is logged, leaves the token replaced
			// by an empty string rather than failing the whole value.
			return propertyvalue == null ? "" : propertyvalue.ToString();
		}

		/// <summary>
		/// A blank value gives an empty join list. Otherwise the text is split on '|' and each part
		/// is parsed in order, e.g. "A.X=B.Y|B.Z=C.W" gives two joins.
		/// </summary>
		private static IEnumerable<TableJoin> ParseTableJoins(IContext context, string parameter_value)
		{
			context.LogDebugMessage(LogLevel.Trace, @"Parsing table joins: {0}", parameter_value);

			var join_list = new List<TableJoin>();
			if (!string.IsNullOrEmpty(parameter_value))
			{
				var table_joins = parameter_value.NonNull().Split('|');
				join_list.AddRange(table_joins.Select(i => ParseTableJoin(context, i)));
			}

			return join_list;
		}

		private static TableJoin ParseTableJoin(IContext context, string table_join_string)
		{
			context.LogDebugMessage(LogLevel.Trace, @"Parsing table join: {0}", table_join_string);

			// Each of the four parts must be non-empty and contain no '=' or '.'. As a result, a
			// schema-qualified name such as "S.T.C=..." fails to match. Whitespace is not trimmed,
			// so "A.X = B.Y" gives the column "X " and the table " B".
			var match = Regex.Match(table_join_string, @"^([^=.]+)\.([^=.]+)=([^=.]+)\.([^=.]+)$");
			if (!match.Success)
				throw new Exception(@"Table join is formatted incorrectly: " + table_join_string);
			return new TableJoin
			{
				LeftTable = match.Groups[1].Value,
				LeftColumn = match.Groups[2].Value,
				RightTable = match.Groups[3].Value,
				RightColumn = match.Groups[4].Value,
			};
		}
	}
}

/*
 * Validates a field by running a SQL lookup against a Sage 200 table and checking whether it
 * returns any row. The validator declares four settings: table, joins, a WHERE clause and a mode.
 * While the user edits them, OnSettingBrowsing fills the table and query settings from pick lists
 * built from a live session. At validation time, ValidateValues parses the pipe-delimited joins,
 * substitutes placeholders in the query, and runs it through LookupItems on a fresh session. It
 * then sets is_valid from whether any row came back, inverted for FailWhenExists.
 */
using PriraTor.Connectors.Sage200.Library;
using PriraTor.Connectors.Sage200.Library.Types;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;

namespace PriraTor.Connectors.Sage200.Client.Actions
{
	[ActionDescriptor(ID)]
	internal partial class DefaultValidationProvider : IValidation
	{
		#region Constants

		private const string ID = "";
		private const string TABLE_NAME = "TableName";
		private const string TABLE_JOINS = "TableJoins";
		private const string LOOKUP_QUERY = "LookupQuery";
		private const string VALIDATION_MODE = "ValidationMode";

		#endregion

		#region Private Fields

		/// <summary>
		/// Holds the Description text of each ValidationModes member, in declaration order, as the
		/// choices offered by the Validation Mode list.
		/// </summary>
		private readonly string[] VALIDATION_MODES;
		private readonly Connector _connector;

		#endregion

		#region Constructor

		public DefaultValidationProvider(Connector connector)
		{
			_connector = connector;

			// With the enum below this yields { "Success When Exists", "Fail When Exists" };
			// ValidateValues reads the stored description back through GetValue<ValidationModes>.
			VALIDATION_MODES = Enum.GetValues(typeof(ValidationModes)).Cast<ValidationModes>().Select(i => i.GetDescription()).ToArray();
		}

		#endregion

		#region IActionProvider

		public bool SettingDefinitions(IContext context, ISettings setting_definitions)
		{
			setting_definitions.AddBrowseSetting(TABLE_NAME, "Table Name", "Enter the name of the table to query (i.e. \"PLSupplierAccount\" for Accounts Payable Supplier)", ConnectorBrowseButtons.Button);
			setting_definitions.AddTextSetting(TABLE_JOINS, "Table Joins", "Enter the tables to join in the format <LeftTable>.<LeftColumn>=<RightTable>.<RightColumn>. Use a pipe (|) to delimit multiple table joins");
			setting_definitions.AddBrowseSetting(LOOKUP_QUERY, "Lookup Query", "Enter a SQL Where clause to find an object of the specified lookup type.", ConnectorBrowseButtons.Button);
			setting_definitions.AddListSetting(VALIDATION_MODE, "Validation Mode", "Select the mode to use when validating an existing field value", ConnectorEditModes.NotEditable, ValidationModes.SuccessWhenExists.GetDescription(), VALIDATION_MODES);
			// Browse buttons on both browse settings raise this event, so OnSettingBrowsing must
			// tell them apart by setting Id.
			setting_definitions.SettingBrowsing += OnSettingBrowsing;

			return true;
		}

		private void OnSettingBrowsing(object sender, SettingBrowsingEventArgs e)
		{
			try
			{
				// If no session can be opened, the handler returns without setting NewValue or
				// Cancel.
				if (_connector.CreateSession(e.Context, e.ConnectionSettings, out Session session) != ActionResult.Success)
				{
					return;
				}

				if (e.CurrentSetting.Id == TABLE_NAME)
				{
					var table_names = session.GetTableNames().ToArray();

					if (e.Context.FormTools.ShowChooseFromListForm("Sage 200 Tables", "Select Table", table_names, "", out string chosen_name, null, e.Context.OwnerWindow) == ActionResult.Success)
					{
						e.NewValue = chosen_name;
					}
					else
					{
						e.Cancel = true;
					}
				}
				else if (e.CurrentSetting.Id == LOOKUP_QUERY)
				{
					// Building the query needs the table chosen first, because the field list
					// comes from that table.
					string table_name = e.ActionSettings[TABLE_NAME].Value;

					if (string.IsNullOrEmpty(table_name))
					{
						e.Context.LogDebugMessage(LogLevel.Warn, "View ID cannot be blank");
						e.Context.LogUserErrorMessage("View ID cannot be blank");
						e.Cancel = true;

						return;
					}

					var fields = session.GetTableFields(table_name);
					// Pads each row into columns of 15, 10 and 50 characters so name, type and
					// description line up in the chooser.
					var field_names = fields.Select(i => $"{i.Name,-15} {i.Type,-10} {i.Description,-50}");

					if (e.Context.FormTools.ShowChooseFromListForm($"View {table_name} Fields", "Select Field(s)", field_names, null, true, out var chosen_indexes, null, e.Context.OwnerWindow) == ActionResult.Success)
					{
						// Chosen indexes refer to positions in the displayed list, which has the
						// same order as fields, so they map straight back to field objects.
						var chosen_names = fields.GetItemsAtIndexes(chosen_indexes).ToArray();

						// Appends rather than replaces, e.g. existing "A = ? " plus chosen B and C
						// gives "A = ?  AND B = ?  AND C = ? ".
						if (!string.IsNullOrEmpty(e.NewValue))
						{
							e.NewValue += " AND ";
						}

						var field_placeholders = chosen_names.Select(field => field.Name + " = ? ");

						e.NewValue += string.Join(" AND ", field_placeholders);
					}
					else
					{
						e.Cancel = true;
					}
				}
			}
			catch (Exception ex)
			{
				// Any failure while browsing, including session or schema errors, is logged, shown
				// to the user and cancels the browse.
				e.Context.LogException(LogLevel.Error, ex, false);
				e.Context.LogUserErrorMessage("OnSettingBrowsing Ex: " + ex.Message);
				e.Cancel = true;
			}
		}

		#endregion

		#region IValidation

		public ActionResult ValidateValues(IContext context, ISettings connection_settings, ISettings validation_settings, IEnumerable<string> values_to_validate, IList<string> validation_errors, out bool is_valid)
		{
			// Stays false on every error path, so callers see "not valid" whenever Error is
			// returned.
			is_valid = false;

			try
			{
				string table_name = validation_settings[TABLE_NAME].Value;
				// A malformed join makes ParseTableJoin throw; the catch below turns that into
				// ActionResult.Error.
				IEnumerable<TableJoin> table_joins = ParseTableJoins(context, validation_settings[TABLE_JOINS].Value);
				string lookup_query = context.ReplacePlaceholders(validation_settings[LOOKUP_QUERY].Value);

				var validation_mode = validation_settings[VALIDATION_MODE].Value.GetValue<ValidationModes>();

				// The check runs on the text after ReplacePlaceholders, not on the raw setting
				// value.
				if (string.IsNullOrEmpty(lookup_query))
				{
					context.LogDebugMessage(LogLevel.Warn, "Validation lookup must not be blank");
					validation_errors.Add("Validation lookup must not be blank");
					return ActionResult.Error;
				}

				context.LogDebugMessage(LogLevel.Info, "Executing validation lookup");

				var result = LookupItems(context, connection_settings, table_name, table_joins, lookup_query, out var search_results);

				if (result == ActionResult.Success)
				{
					switch (validation_mode)
					{
						// Any mode value other than FailWhenExists is treated as
						// SuccessWhenExists.
						default:
						case ValidationModes.SuccessWhenExists:
							is_valid = search_results.NonNull().Any();
							break;
						case ValidationModes.FailWhenExists:
							is_valid = !search_results.NonNull().Any();
							break;
					}
				}

				return result;
			}
			catch (Exception ex)
			{
				context.LogException(LogLevel.Error, ex, false);
				context.LogUserErrorMessage("ValidateValues Ex: " + ex.Message);
				return ActionResult.Error;
			}
		}

		/// <summary>
		/// Opens its own session per call. On session failure it returns Error with search_results
		/// set to null, which ValidateValues never reads because it checks the result first.
		/// </summary>
		private ActionResult LookupItems(IContext context, ISettings connection_settings, string table_name, IEnumerable<TableJoin> table_joins, string lookup_query, out IEnumerable<object> search_results)
		{
			if (_connector.CreateSession(context, connection_settings, out var session) != ActionResult.Success)
			{
				search_results = null;
				return ActionResult.Error;
			}

			context.LogDebugMessage(LogLevel.Info, "Executing lookup query: {0}", lookup_query);

			search_results = session.SearchTable(table_name, table_joins, lookup_query, Enumerable.Empty<string>(), 1);

			context.LogDebugMessage(LogLevel.Info, "{0} results found", search_results.Count());

			return ActionResult.Success;
		}

		private static IEnumerable<TableJoin> ParseTableJoins(IContext context, string parameter_value)
		{
			context.LogDebugMessage(LogLevel.Debug, "Parsing table joins: {0}", parameter_value);

			var table_joins = new List<TableJoin>();

			// Null or empty input gives an empty list, i.e. no joins.
			if (!string.IsNullOrEmpty(parameter_value))
			{
				var split = parameter_value.NonNull().Split('|');

				// "A.x=B.y|B.z=C.w" gives two joins. An empty segment, such as one from a trailing
				// pipe, fails the pattern and throws.
				table_joins.AddRange(split.Select(i => ParseTableJoin(context, i)));
			}

			return table_joins;
		}

		private static TableJoin ParseTableJoin(IContext context, string table_join_string)
		{
			context.LogDebugMessage(LogLevel.Debug, "Parsing table join: {0}", table_join_string);

			// Each of the four parts must be non-empty and contain no '=' or '.', so "dbo.A.x=B.y"
			// fails. Spaces are kept, so "A.x = B.y" gives LeftColumn "x " and RightTable " B".
			var match = Regex.Match(table_join_string, @"^([^=.]+)\.([^=.]+)=([^=.]+)\.([^=.]+)$");

			if (!match.Success)
			{
				throw new Exception("Table join is formatted incorrectly: " + table_join_string);
			}

			var table_join = new TableJoin()
			{
				LeftTable = match.Groups[1].Value,
				LeftColumn = match.Groups[2].Value,
				RightTable = match.Groups[3].Value,
				RightColumn = match.Groups[4].Value,
			};

			return table_join;
		}

		#endregion

		/// <summary>
		/// The Description strings are what the setting list shows and stores.
		/// </summary>
		private enum ValidationModes
		{
			[Description("Success When Exists")]
			SuccessWhenExists,
			[Description("Fail When Exists")]
			FailWhenExists
		}
	}
}

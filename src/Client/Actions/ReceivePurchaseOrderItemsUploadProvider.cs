/*
 * Turns an uploaded document's mapped fields into a purchase receipt and posts it to Sage 200.
 * GetBuiltinUploadFields declares the field layout: a few header fields plus an "Invoice Lines"
 * set whose line sets come from one template. UploadDocument opens a session, and
 * ParseReceiptAdjustmentFields reads that same layout back by field name into a ReceiptAdjustment
 * with one item per accepted line set. It passes the result to PurchaseLedger.ReceiveOrderItems
 * and records the returned document id as a reference. BrowseStaticFieldValue lets the user pick
 * the supplier code from a search form.
 */
using PriraTor.Connectors.Sage200.Client.Forms;
using PriraTor.Connectors.Sage200.Library;
using PriraTor.Connectors.Sage200.Library.Purchases;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Client.Actions.Upload;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;
using System;
using System.Linq;
using System.Windows.Forms;

namespace PriraTor.Connectors.Sage200.Client.Actions
{
	[ActionDescriptor("ReceivePurchaseOrderItems", "Receive Purchase Order Items")]
	internal class ReceivePurchaseOrderItemsUploadProvider : IUploadDocument
	{
		#region Inner Classes

		/// <summary>
		/// These names are used both when declaring fields and when parsing them, so a field whose
		/// declared name differs from its constant is never read. The literal "Supplier Code" used
		/// below must stay equal to SupplierCode.
		/// </summary>
		private static class HeaderFields
		{
			public const string Date = "Date";
			public const string Narrative = "Narrative";
			public const string SupplierCode = "Supplier Code";
			public const string SupplierGRN = "Supplier GRN";
			public const string WarehouseName = "Warehouse Name";
		}

		private static class LineFields
		{
			public const string OrderNo = "Order No";
			public const string Description = "Description";
			public const string ItemCode = "Item Code";
			public const string ReceiveQuantity = "Receive Quantity";
			public const string SupplierPartReference = "Supplier Part Reference";
		}

		#endregion

		#region Constants

		/// <summary>
		/// The parser finds the line container by INVOICE_LINES_SET and accepts only child sets
		/// whose template name equals INVOICE_LINE_TEMPLATE.
		/// </summary>
		private const string INVOICE_LINES_SET = "Invoice Lines";
		private const string INVOICE_LINE_TEMPLATE = "Invoice Line";

		private const string BOOLEAN_FIELD_TYPE = "Boolean";
		private const string CURRENCY_FIELD_TYPE = "Currency";
		private const string DATE_FIELD_TYPE = "Date";
		private const string DECIMAL_FIELD_TYPE = "Decimal";
		private const string INTEGER_FIELD_TYPE = "Integer";
		private const string STRING_FIELD_TYPE = "String";

		#endregion

		#region Private Fields

		private readonly Connector _connector;

		/// <summary>
		/// Each single-element array restricts a field to exactly one type; FIELD_TYPES is the full
		/// list offered to the document and its field sets.
		/// </summary>
		private string[] BOOLEAN_FIELD_TYPES = new[] { BOOLEAN_FIELD_TYPE };
		private string[] CURRENCY_FIELD_TYPES = new[] { CURRENCY_FIELD_TYPE };
		private string[] DATE_FIELD_TYPES = new[] { DATE_FIELD_TYPE };
		private string[] DECIMAL_FIELD_TYPES = new[] { DECIMAL_FIELD_TYPE };
		private string[] INTEGER_FIELD_TYPES = new[] { INTEGER_FIELD_TYPE };
		private string[] STRING_FIELD_TYPES = new[] { STRING_FIELD_TYPE };
		private string[] FIELD_TYPES = {
			STRING_FIELD_TYPE,
			BOOLEAN_FIELD_TYPE,
			CURRENCY_FIELD_TYPE,
			DATE_FIELD_TYPE,
			DECIMAL_FIELD_TYPE,
			INTEGER_FIELD_TYPE
		};

		#endregion

		#region Constructor

		public ReceivePurchaseOrderItemsUploadProvider(Connector connector)
		{
			_connector = connector;
		}

		#endregion

		#region IActionProvider

		public bool SettingDefinitions(IContext context, ISettings setting_definitions)
		{
			// This action has no settings of its own.
			return true;
		}

		#endregion

		#region IUploadDocument

		public ActionResult GetBuiltinUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSetDefinition upload_field_set)
		{
			upload_field_set.AvailableFieldTypes = FIELD_TYPES;
			// With arbitrary names disallowed, only the fields declared here can be mapped, which
			// keeps the names in line with the parser's switch cases.
			upload_field_set.AllowArbitraryFieldNameEntry = false;

			// The supplier code is the only header field declared Required; all others are
			// Optional.
			upload_field_set.AddField("Supplier Code", "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.Required, true);
			upload_field_set.AddField(HeaderFields.Date, "", false, DATE_FIELD_TYPES, DATE_FIELD_TYPE, 0, 0, ValueRequiredTypes.Optional);
			upload_field_set.AddField(HeaderFields.Narrative, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.Optional);
			upload_field_set.AddField(HeaderFields.SupplierGRN, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.Optional);
			upload_field_set.AddField(HeaderFields.WarehouseName, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.Optional);

			var invoice_lines_set = upload_field_set.AddFieldSet(INVOICE_LINES_SET, FIELD_TYPES, true, ValueRequiredTypes.Optional);
			// Line fields are declared once on a template under Templates; each actual line set is
			// created from it.
			var invoice_line_template_fields = invoice_lines_set.Templates.AddFieldSet(INVOICE_LINE_TEMPLATE, FIELD_TYPES, false, ValueRequiredTypes.Optional);

			invoice_line_template_fields.AddField(LineFields.OrderNo, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.Optional);
			invoice_line_template_fields.AddField(LineFields.Description, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.Optional);
			invoice_line_template_fields.AddField(LineFields.ItemCode, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.Optional);
			invoice_line_template_fields.AddField(LineFields.ReceiveQuantity, "", false, DECIMAL_FIELD_TYPES, DECIMAL_FIELD_TYPE, 0, 0, ValueRequiredTypes.Optional);
			invoice_line_template_fields.AddField(LineFields.SupplierPartReference, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.Optional);

			// Creates the first line instance from the template. Its name only affects ordering,
			// since the parser sorts line sets by name.
			invoice_lines_set.AddFieldSet("Line[1]", invoice_line_template_fields, ValueRequiredTypes.Global);

			return ActionResult.Success;
		}

		public ActionResult BrowseStaticFieldValue(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set, string field_name, ref string field_value)
		{
			try
			{
				// The session is opened before checking which field is being browsed, so a session
				// failure returns Error even for fields that would otherwise be Ignored.
				if (_connector.CreateSession(context, connection_settings, out var session) != ActionResult.Success)
				{
					return ActionResult.Error;
				}

				var view_id = "";
				var return_field = "";

				// Only the root-level Supplier Code field has a search; every other field leaves
				// view_id empty and returns Ignored.
				if (current_field_set == current_field_set.Root && field_name == "Supplier Code")
				{
					view_id = "PLSupplierAccount";
					return_field = "SupplierAccountNumber";
				}

				if (!string.IsNullOrEmpty(view_id))
				{
					using (var form = new Search_Form())
					{
						if (form.ShowDialog(context, session, "Search Form", view_id, null, null, null, null, out var result, "") == DialogResult.OK)
						{
							// Takes the SupplierAccountNumber column of the chosen row; a null
							// value gives a null field_value. Cancelling the form falls through to
							// Ignored and leaves field_value unchanged.
							field_value = result[return_field]?.ToString();

							return ActionResult.Success;
						}
					}
				}

				return ActionResult.Ignored;
			}
			catch (Exception ex)
			{
				context.LogException(LogLevel.Error, ex, false);
				context.LogUserErrorMessage("BrowseStaticFieldValue Ex: " + ex.Message);
				return ActionResult.Error;
			}
		}

		public ActionResult GetCustomUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set, ICustomFields custom_fields)
		{
			return ActionResult.Ignored;
		}

		/// <summary>
		/// Returns Success only when ReceiveOrderItems reports success. A false return or any
		/// exception, including parse or conversion errors, ends in Error.
		/// </summary>
		public ActionResult UploadDocument(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet upload_field_set, string document_path, string index_file_path, IDocumentReferenceCollection document_references, IDocumentInfo document_info)
		{
			try
			{
				if (_connector.CreateSession(context, connection_settings, out var session) != ActionResult.Success)
				{
					return ActionResult.Error;
				}

				var receipt_adjustment = ParseReceiptAdjustmentFields(context, upload_field_set);

				if (session.PurchaseLedger.ReceiveOrderItems(receipt_adjustment, out string document_id))
				{
					// The single id returned by Sage is stored under key "DOCID" as the
					// reference's value in each of its three value positions.
					document_references.Add("DOCID", "Document ID", document_id, document_id, document_id, DocumentReferenceTypes.Standard);

					return ActionResult.Success;
				}
			}
			catch (Exception ex)
			{
				context.LogException(LogLevel.Error, ex, false);
				context.LogUserErrorMessage(ex.Message);
			}

			return ActionResult.Error;
		}

		private static ReceiptAdjustment ParseReceiptAdjustmentFields(IContext context, IFieldSet field_set)
		{
			context.LogDebugMessage(LogLevel.Info, "Parsing receipt adjustment fields");

			var receipt_adjustment = new ReceiptAdjustment();

			// Empty values are skipped, so the matching properties keep the defaults set by the
			// ReceiptAdjustment constructor; names not listed in the switch are ignored.
			foreach (var field in field_set.BuiltinFields)
			{
				if (!string.IsNullOrEmpty(field.Value))
				{
					switch (field.Name)
					{
						case HeaderFields.Date:
							receipt_adjustment.Date = field.Value.ConvertToDate();
							break;
						case HeaderFields.Narrative:
							receipt_adjustment.Narrative = field.Value;
							break;
						case HeaderFields.SupplierCode:
							receipt_adjustment.SupplierCode = field.Value;
							break;
						case HeaderFields.SupplierGRN:
							receipt_adjustment.SupplierGRN = field.Value;
							break;
						case HeaderFields.WarehouseName:
							receipt_adjustment.WarehouseName = field.Value;
							break;
					}
				}
			}

			context.LogDebugMessage(LogLevel.Info, "Parsing receipt adjustment items");

			// Line sets are sorted by name with NaturalComparer, and items are added to Items in
			// that order.
			foreach (var set in field_set.BuiltinFieldSets[INVOICE_LINES_SET].FieldSets.OrderBy((i) => i.Name, new NaturalComparer()))
			{
				// Ignored sets and sets built from any other template are logged and left out of
				// the receipt.
				if (set.IsIgnored)
				{
					context.LogDebugMessage(LogLevel.Info, $"Skipping '{set.Name}', field set is ignored");
					continue;
				}
				else if (set.Definition.TemplateName != INVOICE_LINE_TEMPLATE)
				{
					context.LogDebugMessage(LogLevel.Warn, $"Skipping '{set.Name}', field set should be derived from template '{INVOICE_LINE_TEMPLATE}'");
					continue;
				}

				context.LogDebugMessage(LogLevel.Info, $"Processing '{set.Name}'");

				var receipt_adjustment_item = ParseReceiptAdjustmentItemFields(context, set);

				receipt_adjustment.Items.Add(receipt_adjustment_item);
			}

			return receipt_adjustment;
		}

		/// <summary>
		/// Builds one ReceiptAdjustmentItem from a line set, skipping empty values as the header
		/// parser does; the Item Code field is stored as StockCode.
		/// </summary>
		private static ReceiptAdjustmentItem ParseReceiptAdjustmentItemFields(IContext context, IFieldSet field_set)
		{
			var receipt_adjustment_item = new ReceiptAdjustmentItem();

			foreach (var field in field_set.BuiltinFields)
			{
				if (!string.IsNullOrEmpty(field.Value))
				{
					switch (field.Name)
					{
						case LineFields.OrderNo:
							receipt_adjustment_item.OrderNo = field.Value;
							break;
						case LineFields.Description:
							receipt_adjustment_item.Description = field.Value;
							break;
						case LineFields.ItemCode:
							receipt_adjustment_item.StockCode = field.Value;
							break;
						case LineFields.SupplierPartReference:
							receipt_adjustment_item.SupplierPartReference = field.Value;
							break;
						case LineFields.ReceiveQuantity:
							// Conversion runs only on non-empty text; an exception from
							// ConvertToDecimal reaches UploadDocument's catch.
							receipt_adjustment_item.ReceiveQuantity = field.Value.ConvertToDecimal();
							break;
					}
				}
			}

			return receipt_adjustment_item;
		}

		#endregion
	}
}

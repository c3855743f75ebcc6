/*
 * Defines the fields a workflow user maps when uploading a purchase order invoice to Sage 200,
 * offers a supplier lookup dialog for the header supplier code, and at upload time turns the
 * mapped values into an InvoiceOrder with items that it hands to the session's purchase ledger.
 * GetBuiltinUploadFields declares header fields plus an "Invoice Lines" set whose lines come from
 * an "Invoice Line" template. ParseInvoiceOrderFields and ParseInvoiceOrderItemFields read those
 * values back by matching field names, so declared names and matched names must stay equal. Browse
 * and upload each ask the connector for a session first, and a successful upload records the
 * returned document ID as a document reference.
 */
using PriraTor.Connectors.Sage200.Library;
using PriraTor.Connectors.Sage200.Library.Purchases;
using PriraTor.Connectors.Sdk;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Client.Actions.Upload;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;
using System;
using System.Linq;
using Session = PriraTor.Connectors.Sage200.Library.Session;

namespace PriraTor.Connectors.Sage200.Client.Actions
{
    // Upload Invoice Purchase Order Items provider.
    [ActionDescriptor("InvoicePurchaseOrderItems", "Invoice Purchase Order Items")]
    internal class InvoicePurchaseOrderItemsUploadProvider : IUploadDocument
    {
        #region Constants

        // The Purchase Order Invoice Lines field set names.
        private const string INVOICE_LINES_SET = "Invoice Lines";
        /// <summary>
        /// Used both to register the line template and, during parsing, to reject line field sets
        /// built from any other template.
        /// </summary>
        private const string INVOICE_LINE_TEMPLATE = "Invoice Line";

        // The boolean field name constants.

        // The field types
        private const string BOOLEAN_FIELD_TYPE = "Boolean";
        /// <summary>
        /// These arrays are instance fields rather than constants; each single-entry array is
        /// passed as a field's available types, which limits that field to exactly one type.
        /// </summary>
        string[] BOOLEAN_FIELD_TYPES = new string[] { BOOLEAN_FIELD_TYPE };

        // The currency field name constants.
        private const string CURRENCY_FIELD_TYPE = "Currency";
        string[] CURRENCY_FIELD_TYPES = new string[] { CURRENCY_FIELD_TYPE };

        // The date field name constants.
        private const string DATE_FIELD_TYPE = "Date";
        string[] DATE_FIELD_TYPES = new string[] { DATE_FIELD_TYPE };

        // The decimal field name constants.
        private const string DECIMAL_FIELD_TYPE = "Decimal";
        string[] DECIMAL_FIELD_TYPES = new string[] { DECIMAL_FIELD_TYPE };

        // The integer field name constants.
        private const string INTEGER_FIELD_TYPE = "Integer";
        string[] INTEGER_FIELD_TYPES = new string[] { INTEGER_FIELD_TYPE };

        // The string field name constants.
        private const string STRING_FIELD_TYPE = "String";
        string[] STRING_FIELD_TYPES = new string[] { STRING_FIELD_TYPE };
        /// <summary>
        /// The full list of types, offered on the upload field set and on the lines set and line
        /// template.
        /// </summary>
        string[] FIELD_TYPES = new string[] { STRING_FIELD_TYPE, BOOLEAN_FIELD_TYPE, CURRENCY_FIELD_TYPE, DATE_FIELD_TYPE, DECIMAL_FIELD_TYPE, INTEGER_FIELD_TYPE };

        #endregion

        #region Instance Variables

        // Holds the connector.
        private readonly Connector _connector;

        #endregion

        #region Constructors

        // Initialize a instance.
        public InvoicePurchaseOrderItemsUploadProvider(Connector connector)
        {
            // Stored without a null check; BrowseStaticFieldValue and UploadDocument both call
            // CreateSession on it.
            _connector = connector;
        }

        #endregion

        #region IActionProvider Implementation

        // Create setting definitions.
        public bool SettingDefinitions(IContext context, ISettings setting_definitions)
        {
            // No settings are defined, so the action has nothing to configure beyond the
            // connection.
            return true;
        }

        #endregion

        #region Built-in Fields

        // Gets the built-in upload fields.
        public ActionResult GetBuiltinUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSetDefinition upload_field_set)
        {
            // Available field types
            upload_field_set.AvailableFieldTypes = FIELD_TYPES;

            // Do not allow custom fields to be added by the Workflow user 
            upload_field_set.AllowArbitraryFieldNameEntry = false;

            // Add the expected invoice document fields:
            // Parameters are (name, externalName, isIgnored, availableFieldTypes, fieldType, maxLength, minLength, valueRequired, isPrivate);
            upload_field_set.AddField("Supplier Code", "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.StaticInstance, true);
            // The literal names "Supplier Code" and "Reference" equal the HeaderFields constant
            // values, and parsing matches on those values, so renaming a field here without
            // updating HeaderFields would make its value be silently dropped.
            upload_field_set.AddField("Reference", "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, false);
            upload_field_set.AddField(HeaderFields.Date, "", false, DATE_FIELD_TYPES, DATE_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, false);
            upload_field_set.AddField(HeaderFields.NetAmount, "", false, CURRENCY_FIELD_TYPES, CURRENCY_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, false);
            upload_field_set.AddField(HeaderFields.TaxAmount, "", false, CURRENCY_FIELD_TYPES, CURRENCY_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, false);
            
            // Add field for the invoice lines
            var fs = upload_field_set.AddFieldSet(INVOICE_LINES_SET, FIELD_TYPES, true, ValueRequiredTypes.None);
            // The template is registered under the lines set's Templates rather than as a line;
            // actual lines are field sets derived from it.
            var fset = fs.Templates.AddFieldSet(INVOICE_LINE_TEMPLATE, FIELD_TYPES, false, ValueRequiredTypes.None);
            // These literal names must equal the LineFields constants for
            // ParseInvoiceOrderItemFields to pick up their values.
            fset.AddField("Order No", "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, false);
            fset.AddField("Description", "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, false);
            fset.AddField("Item Code", "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, false);
            fset.AddField("Invoice Quantity", "", false, DECIMAL_FIELD_TYPES, DECIMAL_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, false);
            fset.AddField("Discounted Unit Price", "", false, CURRENCY_FIELD_TYPES, CURRENCY_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, false);
            fset.AddField(LineFields.GRN, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, false);
            fset.AddField(LineFields.SupplierGRN, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, false);
            // One line derived from the template is created up front, and Min1 marks the lines set
            // as needing at least one such line.
            fs.AddFieldSet("Line[1]", fset, ValueRequiredTypes.Min1);

            return ActionResult.Success;
        }

        // Called when a static field value is to be browsed.
        public ActionResult BrowseStaticFieldValue(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set, string field_name, ref string field_value)
        {
            try
            {
                // The session is created before checking whether the field has a lookup, so a
                // failed connection returns Error even for fields that would otherwise get Cancel.
                if (_connector.CreateSession(context, connection_settings, out var session) != ActionResult.Success)
                {
                    return ActionResult.Error;
                }

                var code_set = "";
                var field = "";

                // The reference check limits the lookup to the root field set, so a field named
                // "Supplier Code" inside a line set gets no dialog; every other field leaves
                // code_set empty and ends at Cancel.
                if (ReferenceEquals(current_field_set, current_field_set.Root) && field_name == HeaderFields.SupplierCode)
                {
                    code_set = "PLSupplierAccount";
                    field = "SupplierAccountNumber";
                }

                if (!string.IsNullOrEmpty(code_set))
                {
                    using (var query_form = new Forms.Search_Form())
                    {
                        // Any dialog result other than OK falls through to Cancel, leaving
                        // field_value as it was.
                        if (query_form.ShowDialog(context, session, "Search Form", code_set, null, null, null, null, out SearchResult search_result, "") == System.Windows.Forms.DialogResult.OK)
                        {
                            // The chosen row's SupplierAccountNumber column becomes the field
                            // value; if that column holds null, field_value becomes null and
                            // Success is still returned.
                            field_value = search_result[field]?.ToString();
                            return ActionResult.Success;
                        }
                    }
                }

                return ActionResult.Cancel;
            }
            catch (Exception ex)
            {
                // The full exception goes to the log while only its message is shown to the user.
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage("BrowseStaticFieldValue Ex: " + ex.Message);
                return ActionResult.Error;
            }
        }

        #endregion

        #region Custom Fields

        // Called when the custom fields for a specific field set are to be built.
        public ActionResult GetCustomUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set, ICustomFields custom_fields)
        {
            // No custom fields are offered for any field set.
            return ActionResult.Cancel;
        }

        #endregion

        #region Upload

        // Upload a document.
        public ActionResult UploadDocument(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet upload_field_set, string document_path, string index_file_path,
            IDocumentReferenceCollection document_references, IDocumentInfo document_info)
        {
            try
            {
                if ((_connector.CreateSession(context, connection_settings, out var session) != ActionResult.Success))
                {
                    return ActionResult.Error; ;
                }

                // Parse the invoice order
                var invoice_order = ParseInvoiceOrderFields(context, upload_field_set);

                // A false result from the ledger falls through to the Error return below without
                // any message being logged here.
                if (session.PurchaseLedger.InvoiceOrderItems(invoice_order, out string docID))
                {
                    // The same document ID serves as every value of the static "DOCID" reference.
                    document_references.Add("DOCID", "Document ID", docID, docID, docID, DocumentReferenceTypes.Static);
                    return ActionResult.Success;
                }
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage(ex.Message);
            }

            // Reached when the session fails, when the ledger reports failure, or after an
            // exception was logged.
            return ActionResult.Error;
        }

        // Parses the invoice order
        private static InvoiceOrder ParseInvoiceOrderFields(IContext context, IFieldSet field_set)
        {
            context.LogDebugMessage(LogLevel.Trace, "Parsing invoice order fields");

            // Parse the header lines out...
            var invoice = new InvoiceOrder();

            foreach (var field in field_set.BuiltinFields)
            {
                // Empty values are skipped, so the matching property keeps whatever a new
                // InvoiceOrder starts with; fields whose names match no case are ignored.
                if (!string.IsNullOrEmpty(field.Value))
                {
                    switch (field.Name)
                    {
                        case HeaderFields.Date:
                            // A value the converter cannot handle raises an exception that is
                            // caught in UploadDocument, failing the whole upload.
                            invoice.Date = StringConverter.ConvertToDate(field.Value);
                            break;
                        case HeaderFields.NetAmount:
                            invoice.NetAmount = StringConverter.ConvertToCurrency(field.Value);
                            break;
                        case HeaderFields.Reference:
                            invoice.Reference = field.Value;
                            break;
                        case HeaderFields.SupplierCode:
                            invoice.SupplierCode = field.Value;
                            break;
                        case HeaderFields.TaxAmount:
                            invoice.TaxAmount = StringConverter.ConvertToCurrency(field.Value);
                            break;
                    }
                }
            }

            context.LogDebugMessage(LogLevel.Trace, "Parsing invoice order items");

            // Parse the items out...
            foreach (var fieldset in field_set.BuiltinFieldSets[INVOICE_LINES_SET].FieldSets.OrderBy(i => i.Name, new NaturalComparer()))
            {
                // Ignored lines contribute no item, so if all lines are ignored or skipped the
                // invoice is still sent with an empty Items list.
                if (fieldset.IsIgnored)
                {
                    context.LogDebugMessage(LogLevel.Trace, $"Skipping '{fieldset.Name}', field set is ignored");
                    continue;
                }

                // A line field set not built from the "Invoice Line" template is skipped with a
                // warning instead of failing the upload.
                if (fieldset.Definition.TemplateName != INVOICE_LINE_TEMPLATE)
                {
                    context.LogDebugMessage(LogLevel.Warning, $"Skipping '{fieldset.Name}', field set should be derived from template '{INVOICE_LINE_TEMPLATE}'");
                    continue;
                }

                context.LogDebugMessage(LogLevel.Trace, $"Processing '{fieldset.Name}'");

                // Each accepted line is parsed on its own into a new item.
                var item = ParseInvoiceOrderItemFields(context, fieldset);
                invoice.Items.Add(item);
            }

            return invoice;
        }

        // Parses the invoice order item
        private static InvoiceOrderItem ParseInvoiceOrderItemFields(IContext context, IFieldSet field_set)
        {
            var item = new InvoiceOrderItem();

            foreach (var field in field_set.BuiltinFields)
            {
                // As with the header, empty values leave the item's defaults in place and unknown
                // names are ignored.
                if (!string.IsNullOrEmpty(field.Value))
                {
                    switch (field.Name)
                    {
                        case LineFields.OrderNo:
                            item.OrderNo = field.Value;
                            break;
                        case LineFields.Description:
                            item.Description = field.Value;
                            break;
                        case LineFields.ItemCode:
                            item.ItemCode = field.Value;
                            break;
                        case LineFields.GRN:
                            item.GRN = field.Value;
                            break;
                        case LineFields.SupplierGRN:
                            item.SupplierGRN = field.Value;
                            break;
                        case LineFields.InvoiceQuantity:
                            // Invoice Quantity is stored in Quantity via decimal conversion, while
                            // the discounted unit price below uses currency conversion.
                            item.Quantity = StringConverter.ConvertToDecimal(field.Value);
                            break;
                        case LineFields.DiscountedUnitPrice:
                            item.DiscountUnitPrice = StringConverter.ConvertToCurrency(field.Value);
                            break;
                    }
                }
            }

            return item;
        }

        #endregion

        #region Nested Types

        // The header fields.
        static class HeaderFields
        {
            /// <summary>
            /// These values are the names parsing matches against; each must equal the name
            /// declared in GetBuiltinUploadFields.
            /// </summary>
            public const string Date = "Date";
            public const string Reference = "Reference";
            public const string SupplierCode = "Supplier Code";
            public const string NetAmount = "Net Amount";
            public const string TaxAmount = "Tax Amount";
        }

        // The lines (items) fields.
        static class LineFields
        {
            public const string OrderNo = "Order No";
            public const string Description = "Description";
            public const string ItemCode = "Item Code";
            public const string InvoiceQuantity = "Invoice Quantity";
            public const string DiscountedUnitPrice = "Discounted Unit Price";
            /// <summary>
            /// GRN and SupplierGRN are used directly when declaring the line fields as well as when
            /// parsing, so changing them renames the field on both sides.
            /// </summary>
            public const string GRN = "GRN";
            public const string SupplierGRN = "Supplier GRN";
        }

        #endregion
    }
}

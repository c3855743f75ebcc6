/*
 * Defines a purchase-invoice upload action. It declares the batch, header, invoice-line and
 * tax-line fields a user can map, and opens a lookup dialog for supplier, nominal and tax codes.
 * On upload it turns the mapped values into a PurchaseInvoice and posts it through a session
 * opened from the connector. The browse and upload methods each open their own session and return
 * Error if that fails, so no session state is shared between calls. UploadDocument reads the batch
 * name, then ParseInvoiceFields builds the header and adds invoice lines and tax lines through the
 * two per-line parsers, and the result is posted either to a named batch or directly.
 */
using System;
using System.Linq;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Client.Actions.Upload;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sage200.Library;
using PriraTor.Connectors.Sage200.Library.Purchases;
using PriraTor.Connectors.Sage200.Client.Forms;
using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.Sage200.Client.Actions
{
    [ActionDescriptor("PurchaseInvoice", "Purchase Invoice")]
    class PurchaseInvoiceUploadProvider : IUploadDocument
    {
        #region Field Names

        /// <summary>
        /// Names the one batch-level field; UploadDocument reads its value to choose between
        /// posting into a named batch and posting the invoice on its own.
        /// </summary>
        private static class BatchFields
        {
            public const string BatchName = "Batch Name";
        }

        /// <summary>
        /// Header field names as declared in GetBuiltinUploadFields. ParseInvoiceFields matches on
        /// the same text written as literal case labels rather than these constants, so changing a
        /// value here without changing the matching case leaves that field declared but never read.
        /// </summary>
        private static class HeaderFields
        {
            public const string SupplierCode = "Supplier Code";
            public const string InvoiceDate = "Invoice Date";
            public const string DueDate = "Due Date";
            public const string Reference = "Reference";
            public const string SecondReference = "Second Reference";
            public const string NetAmount = "Net Amount";
            public const string VatAmount = "VAT Amount";
            public const string DiscountAmount = "Discount Amount";
            public const string DiscountDays = "Discount Days";
            public const string DiscountPercent = "Discount Percent";
            public const string RequiresAuthorisation = "Requires Authorisation";
            public const string Query = "Query";
        }

        /// <summary>
        /// Invoice-line field names; ParseInvoiceLineFields repeats them as literals, so they must
        /// be kept in step. "Net Amount" and "Code" also appear in the header and tax sets; fields
        /// are told apart by the field set they belong to, not by name alone.
        /// </summary>
        private static class LineFields
        {
            public const string NetAmount = "Net Amount";
            public const string JobNumber = "Job Number";
            public const string JobHeader = "Job Header";
            public const string Code = "Code";
            public const string CostCentre = "Cost Centre";
            public const string Department = "Department";
            public const string Narrative = "Narrative";
        }

        /// <summary>
        /// Tax-line field names, repeated as literals in ParseTaxLineFields.
        /// </summary>
        private static class TaxFields
        {
            public const string Code = "Code";
            public const string NetAmount = "Net Amount";
            public const string DiscountAmount = "Discount Amount";
            public const string TaxAmount = "Tax Amount";
        }

        #endregion

        #region Field Sets and Templates

        /// <summary>
        /// Set names are the keys used with BuiltinFieldSets in ParseInvoiceFields. Template names
        /// are compared with Definition.TemplateName, both when browsing and when parsing, to tell
        /// an invoice line from a tax line.
        /// </summary>
        private const string INVOICE_LINES_SET = "Invoice Lines";
        private const string INVOICE_LINE_TEMPLATE = "Invoice Line";
        private const string TAX_LINES_SET = "Tax Lines";
        private const string TAX_LINE_TEMPLATE = "Tax Line";

        #endregion

        #region Field Types

        private const string BOOLEAN_FIELD_TYPE = "Boolean";
        private const string CURRENCY_FIELD_TYPE = "Currency";
        private const string DATE_FIELD_TYPE = "Date";
        private const string DECIMAL_FIELD_TYPE = "Decimal";
        private const string INTEGER_FIELD_TYPE = "Integer";
        private const string STRING_FIELD_TYPE = "String";

        /// <summary>
        /// Single-element arrays are passed to AddField together with the matching default type.
        /// FIELD_TYPES lists all six and is given to the root set, the two line sets and their
        /// templates.
        /// </summary>
        string[] BOOLEAN_FIELD_TYPES = new string[] { BOOLEAN_FIELD_TYPE };
        string[] CURRENCY_FIELD_TYPES = new string[] { CURRENCY_FIELD_TYPE };
        string[] DATE_FIELD_TYPES = new string[] { DATE_FIELD_TYPE };
        string[] DECIMAL_FIELD_TYPES = new string[] { DECIMAL_FIELD_TYPE };
        string[] INTEGER_FIELD_TYPES = new string[] { INTEGER_FIELD_TYPE };
        string[] STRING_FIELD_TYPES = new string[] { STRING_FIELD_TYPE };
        string[] FIELD_TYPES = new string[] { STRING_FIELD_TYPE, BOOLEAN_FIELD_TYPE, CURRENCY_FIELD_TYPE, DATE_FIELD_TYPE, DECIMAL_FIELD_TYPE, INTEGER_FIELD_TYPE};

        #endregion

        /// <summary>
        /// Used only to open a Session at the start of each browse or upload call.
        /// </summary>
        private readonly Connector _connector;

        #region Constructors

        public PurchaseInvoiceUploadProvider(Connector connector)
        {
            _connector = connector;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// No upload settings are defined; always reports success.
        /// </summary>
        public bool SettingDefinitions(IContext context, ISettings setting_definitions)
        {
            return true;
        }

        /// <summary>
        /// Builds the whole field layout on the supplied definition: the root holds the batch and
        /// header fields, and two child sets each hold a template plus one starting instance. Names
        /// added here must match the strings that the parse methods switch on.
        /// </summary>
        public ActionResult GetBuiltinUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSetDefinition upload_field_set)
        {
            upload_field_set.AvailableFieldTypes = FIELD_TYPES;

            upload_field_set.AllowArbitraryFieldNameEntry = false;

            upload_field_set.AddField(BatchFields.BatchName, string.Empty, false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, true);

            upload_field_set.AddField(HeaderFields.SupplierCode, string.Empty, false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, true);
            upload_field_set.AddField(HeaderFields.InvoiceDate, string.Empty, false, DATE_FIELD_TYPES, DATE_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, true);
            upload_field_set.AddField(HeaderFields.DueDate, string.Empty, false, DATE_FIELD_TYPES, DATE_FIELD_TYPE, 0, 0, ValueRequiredTypes.None);
            upload_field_set.AddField(HeaderFields.Reference, string.Empty, false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, true);
            upload_field_set.AddField(HeaderFields.SecondReference, string.Empty, false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.None);
            upload_field_set.AddField(HeaderFields.NetAmount, string.Empty, false, CURRENCY_FIELD_TYPES, CURRENCY_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, true);
            upload_field_set.AddField(HeaderFields.VatAmount, string.Empty, false, CURRENCY_FIELD_TYPES, CURRENCY_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, true);
            upload_field_set.AddField(HeaderFields.DiscountAmount, string.Empty, false, CURRENCY_FIELD_TYPES, CURRENCY_FIELD_TYPE, 0, 0, ValueRequiredTypes.None);
            upload_field_set.AddField(HeaderFields.DiscountDays, string.Empty, false, INTEGER_FIELD_TYPES, INTEGER_FIELD_TYPE, 0, 0, ValueRequiredTypes.None);
            upload_field_set.AddField(HeaderFields.DiscountPercent, string.Empty, false, DECIMAL_FIELD_TYPES, DECIMAL_FIELD_TYPE, 0, 0, ValueRequiredTypes.None);
            // Unlike the other header fields, Requires Authorisation is added with
            // ValueRequiredTypes.UseConstant rather than None.
            upload_field_set.AddField(HeaderFields.RequiresAuthorisation, string.Empty, false, BOOLEAN_FIELD_TYPES, BOOLEAN_FIELD_TYPE, 0, 0, ValueRequiredTypes.UseConstant);
            upload_field_set.AddField(HeaderFields.Query, string.Empty, false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0);

            // Each line set is made of three things: the container, a template holding the
            // per-line fields, and a first instance named "Line[1]" created from that template
            // with ValueRequiredTypes.AtLeastOneField. Parsing checks each instance's template
            // name, so instances must come from this template to be read.
            var line_set = upload_field_set.AddFieldSet(INVOICE_LINES_SET, FIELD_TYPES, true);
            var line_template = line_set.Templates.AddFieldSet(INVOICE_LINE_TEMPLATE, FIELD_TYPES, false);
            line_template.AddField(LineFields.NetAmount, string.Empty, false, CURRENCY_FIELD_TYPES, CURRENCY_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, false);
            line_template.AddField(LineFields.JobNumber, string.Empty, false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0);
            line_template.AddField(LineFields.JobHeader, string.Empty, false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0);
            line_template.AddField(LineFields.Code, string.Empty, false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, true);
            line_template.AddField(LineFields.CostCentre, string.Empty, false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0);
            line_template.AddField(LineFields.Department, string.Empty, false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0);
            line_template.AddField(LineFields.Narrative, string.Empty, false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0);
            // The instance name is what ParseInvoiceFields sorts on with NaturalComparer, so it
            // decides where the line falls in the posted invoice.
            line_set.AddFieldSet("Line[1]", line_template, ValueRequiredTypes.AtLeastOneField);

            var tax_set = upload_field_set.AddFieldSet(TAX_LINES_SET, FIELD_TYPES, true);
            var tax_template = tax_set.Templates.AddFieldSet(TAX_LINE_TEMPLATE, FIELD_TYPES, false);
            // The tax Code is declared as Integer, matching ConvertToInteger in
            // ParseTaxLineFields, whereas the nominal Code on invoice lines is a plain string.
            tax_template.AddField(TaxFields.Code, string.Empty, false, INTEGER_FIELD_TYPES, INTEGER_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, true);
            tax_template.AddField(TaxFields.NetAmount, string.Empty, false, CURRENCY_FIELD_TYPES, CURRENCY_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, false);
            tax_template.AddField(TaxFields.DiscountAmount, string.Empty, false, CURRENCY_FIELD_TYPES, CURRENCY_FIELD_TYPE, 0, 0);
            tax_template.AddField(TaxFields.TaxAmount, string.Empty, false, CURRENCY_FIELD_TYPES, CURRENCY_FIELD_TYPE, 0, 0);
            tax_set.AddFieldSet("Tax[1]", tax_template, ValueRequiredTypes.AtLeastOneField);

            return ActionResult.Complete;
        }

        /// <summary>
        /// Offers a lookup dialog for three fields: Supplier Code in the header, Code in an invoice
        /// line and Code in a tax line. On OK it writes the chosen row's key column into
        /// field_value. It returns Complete only after a confirmed selection. It returns Cancel
        /// when the field has no lookup or the dialog is dismissed, and Error when the session
        /// cannot be opened or anything throws.
        /// </summary>
        public ActionResult BrowseStaticFieldValue(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set, string field_name, ref string field_value)
        {
            try
            {
                Session session;
                
                // The session is opened before the field is checked, so even fields without a
                // lookup need a working connection to get past this point.
                if (_connector.CreateSession(context, connection_settings, out session) != ActionResult.Complete)
                {
                    return ActionResult.Error;
                }

                var class_name = "";
                var key_column = "";

                // The header is recognised by reference identity with the root set, because header
                // fields live directly on the root. Line and tax fields live in child sets, which
                // are told apart by the template they were built from.
                if (ReferenceEquals(current_field_set, current_field_set.Root))
                {
                    if (field_name == HeaderFields.SupplierCode)
                    {
                        class_name = "PLSupplierAccount";
                        key_column = "SupplierAccountNumber";
                    }
                }
                else if (current_field_set.Definition.TemplateName == INVOICE_LINE_TEMPLATE)
                {
                    if (field_name == LineFields.Code)
                    {
                        class_name = "NLNominalAccount";
                        key_column = "AccountNumber";
                    }
                }
                else if (current_field_set.Definition.TemplateName == TAX_LINE_TEMPLATE)
                {
                    if (field_name == TaxFields.Code)
                    {
                        class_name = "SYSTaxRate";
                        key_column = "Code";
                    }
                }

                // An empty class_name means no lookup matched this field set and field name, so
                // control falls through to the final Cancel.
                if (!string.IsNullOrEmpty(class_name))
                {
                    using (var search_form = new Search_Form())
                    {
                        SearchResult result;

                        if (search_form.ShowDialog(context, session, @"Search Form", class_name, null, null, null, null, out result) == System.Windows.Forms.DialogResult.OK)
                        {
                            // For example, choosing a supplier copies that row's
                            // SupplierAccountNumber into the field. If the column value is null,
                            // field_value becomes null but Complete is still returned.
                            field_value = result[key_column]?.ToString();

                            return ActionResult.Complete;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged in full and its message is also shown to the user,
                // prefixed with the method name.
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage($"BrowseStaticFieldValue Ex: {ex.Message}");
                return ActionResult.Error;
            }

            return ActionResult.Cancel;
        }

        /// <summary>
        /// No custom fields are offered; Cancel is returned unconditionally.
        /// </summary>
        public ActionResult GetCustomUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set, ICustomFields custom_fields)
        {
            return ActionResult.Cancel;
        }

        /// <summary>
        /// Posts one purchase invoice built only from the mapped field values. Any exception from
        /// opening the session, parsing or posting is logged and turned into Error.
        /// </summary>
        public ActionResult UploadDocument(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet upload_field_set, string document_path, string index_file_path, IDocumentReferenceCollection document_references, IDocumentInfo document_info)
        {
            try
            {
                Session session;
                
                if (_connector.CreateSession(context, connection_settings, out session) != ActionResult.Complete)
                {
                    return ActionResult.Error;
                }

                // Read from the root's builtin fields before parsing. ParseInvoiceFields has no
                // case for Batch Name, so this is the only place its value is used.
                var batch_name = upload_field_set.BuiltinFields[BatchFields.BatchName].Value;
                // Posting happens only after the whole invoice has been parsed, so if any
                // conversion throws, the catch below returns Error and nothing reaches the ledger.
                var invoice = ParseInvoiceFields(context, upload_field_set);

                // A null or empty batch name posts the invoice directly; any other value posts it
                // into the batch with that name.
                if (!string.IsNullOrEmpty(batch_name))
                {
                    session.PurchaseLedger.PostInvoiceToBatch(invoice, batch_name);
                }
                else
                {
                    session.PurchaseLedger.PostInvoice(invoice);
                }

                return ActionResult.Complete;
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex);
                // Unlike BrowseStaticFieldValue, the raw exception message is shown to the user
                // with no prefix.
                context.LogUserErrorMessage(ex.Message);
                return ActionResult.Error;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Builds the invoice in three passes: header values from the root's builtin fields, then
        /// invoice lines, then tax lines. Each line set is read in the order given by sorting
        /// instance names with NaturalComparer, not in the order the sets are stored.
        /// </summary>
        private static PurchaseInvoice ParseInvoiceFields(IContext context, IFieldSet field_set)
        {
            context.LogDebugMessage(LogLevel.Full, @"Parsing header fields");

            var invoice = new PurchaseInvoice();

            foreach (var field in field_set.BuiltinFields)
            {
                // Empty values are skipped, so the matching PurchaseInvoice property keeps
                // whatever value a new instance starts with. Names with no case, such as Batch
                // Name, fall through to default and are ignored.
                if (!string.IsNullOrEmpty(field.Value))
                {
                    switch (field.Name)
                    {
                        case "Discount Amount":
                            invoice.DiscountAmount = StringConverter.ConvertToCurrency(field.Value);
                            break;
                        case "Discount Days":
                            // ConvertToInteger's result is narrowed to short. In the default
                            // unchecked context, a value outside the short range wraps instead of
                            // failing; for example, 70000 becomes 4464.
                            invoice.DiscountDays = (short)StringConverter.ConvertToInteger(field.Value);
                            break;
                        case "Discount Percent":
                            invoice.DiscountPercent = StringConverter.ConvertToDecimal(field.Value);
                            break;
                        case "Due Date":
                            invoice.DueDate = StringConverter.ConvertToDate(field.Value);
                            break;
                        case "Invoice Date":
                            invoice.InvoiceDate = StringConverter.ConvertToDate(field.Value);
                            break;
                        case "Net Amount":
                            invoice.NetAmount = StringConverter.ConvertToCurrency(field.Value);
                            break;
                        case "Reference":
                            invoice.Reference = field.Value;
                            break;
                        case "Second Reference":
                            invoice.SecondReference = field.Value;
                            break;
                        case "Supplier Code":
                            invoice.SupplierCode = field.Value;
                            break;
                        case "VAT Amount":
                            invoice.VatAmount = StringConverter.ConvertToCurrency(field.Value);
                            break;
                        case "Requires Authorisation":
                            // Requires Authorisation is converted with ConvertToBoolean; a
                            // constant value, if one is configured, arrives here through the same
                            // field value.
                            invoice.RequiresAuthorisation = StringConverter.ConvertToBoolean(field.Value);
                            break;
                        case "Query":
                            invoice.Query = field.Value;
                            break;
                        default:
                            break;
                    }
                }
            }

            context.LogDebugMessage(LogLevel.Full, @"Parsing invoice lines");

            // Instances marked IsIgnored are skipped quietly at Full level. Instances not built
            // from the invoice-line template are skipped with a warning, so a wrongly built set
            // drops its line rather than failing the upload.
            foreach (var line_field_set in field_set.BuiltinFieldSets[INVOICE_LINES_SET].FieldSets.OrderBy(i => i.Name, new NaturalComparer()))
            {
                if (line_field_set.IsIgnored)
                {
                    context.LogDebugMessage(LogLevel.Full, $"Skipping '{line_field_set.Name}', field set is ignored");
                    continue;
                }

                if (line_field_set.Definition.TemplateName != INVOICE_LINE_TEMPLATE)
                {
                    context.LogDebugMessage(LogLevel.Warning, $"Skipping '{line_field_set.Name}', field set should be derived from template '{INVOICE_LINE_TEMPLATE}'");
                    continue;
                }

                context.LogDebugMessage(LogLevel.Full, $"Processing '{line_field_set.Name}'");

                var line = ParseInvoiceLineFields(context, line_field_set);
                // Lines are appended in sorted order, so the first line in the invoice is the
                // instance whose name sorts first.
                invoice.LineItems.Add(line);
            }

            context.LogDebugMessage(LogLevel.Full, @"Parsing tax lines");

            // The same skip rules as for invoice lines apply, checked against the tax-line
            // template.
            foreach (var tax_field_set in field_set.BuiltinFieldSets[TAX_LINES_SET].FieldSets.OrderBy(i => i.Name, new NaturalComparer()))
            {
                if (tax_field_set.IsIgnored)
                {
                    context.LogDebugMessage(LogLevel.Full, $"Skipping '{tax_field_set.Name}', field set is ignored");
                    continue;
                }

                if (tax_field_set.Definition.TemplateName != TAX_LINE_TEMPLATE)
                {
                    context.LogDebugMessage(LogLevel.Warning, $"Skipping '{tax_field_set.Name}', field set should be derived from template '{TAX_LINE_TEMPLATE}'");
                    continue;
                }

                context.LogDebugMessage(LogLevel.Full, $"Processing '{tax_field_set.Name}'");

                var line = ParseTaxLineFields(context, tax_field_set);
                invoice.TaxItems.Add(line);
            }

            return invoice;
        }

        /// <summary>
        /// Maps one invoice-line field set onto a new PurchaseLineItem. Fields with empty values or
        /// unknown names are left unset or ignored.
        /// </summary>
        private static PurchaseLineItem ParseInvoiceLineFields(IContext context, IFieldSet field_set)
        {
            var line = new PurchaseLineItem();

            foreach (var field in field_set.BuiltinFields)
            {
                if (!string.IsNullOrEmpty(field.Value))
                {
                    switch (field.Name)
                    {
                        case "Net Amount":
                            // The line's Net Amount field is stored in the Amount property; there
                            // is no separate net property on the line.
                            line.Amount = StringConverter.ConvertToCurrency(field.Value);
                            break;
                        case "Job Number":
                            line.JobNumber = field.Value;
                            break;
                        case "Job Header":
                            // Job Header is stored in JobHeaderCode.
                            line.JobHeaderCode = field.Value;
                            break;
                        case "Code":
                            line.Code = field.Value;
                            break;
                        case "Cost Centre":
                            line.CostCentre = field.Value;
                            break;
                        case "Department":
                            line.Department = field.Value;
                            break;
                        case "Narrative":
                            line.Narrative = field.Value;
                            break;
                        default:
                            break;
                    }
                }
            }

            return line;
        }

        /// <summary>
        /// Maps one tax-line field set onto a new PurchaseTaxItem, skipping empty values and
        /// ignoring unknown names in the same way as the invoice-line parser.
        /// </summary>
        private static PurchaseTaxItem ParseTaxLineFields(IContext context, IFieldSet field_set)
        {
            var line = new PurchaseTaxItem();

            foreach (var field in field_set.BuiltinFields)
            {
                if (!string.IsNullOrEmpty(field.Value))
                {
                    switch (field.Name)
                    {
                        case "Code":
                            // The Code field is converted to an integer here, in line with its
                            // Integer field type, while every amount goes through
                            // ConvertToCurrency.
                            line.Code = StringConverter.ConvertToInteger(field.Value);
                            break;
                        case "Discount Amount":
                            line.DiscountAmount = StringConverter.ConvertToCurrency(field.Value);
                            break;
                        case "Net Amount":
                            line.NetAmount = StringConverter.ConvertToCurrency(field.Value);
                            break;
                        case "Tax Amount":
                            line.TaxAmount = StringConverter.ConvertToCurrency(field.Value);
                            break;
                        default:
                            break;
                    }
                }
            }

            return line;
        }

        #endregion
    }
}

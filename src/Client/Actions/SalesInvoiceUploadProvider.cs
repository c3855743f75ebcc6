/*
 * Defines a sales invoice upload action. GetBuiltinUploadFields declares the header fields and two
 * repeating groups, invoice lines and tax lines, each built from a template and seeded with one
 * required instance. BrowseStaticFieldValue lets the user pick a customer, nominal account or tax
 * rate code from a search dialog. UploadDocument opens a session and turns the filled field set
 * into a SalesInvoice through ParseInvoiceFields and its two line parsers, then posts it to a
 * named batch or directly. The definition side and the parsing side share the field, set and
 * template name constants, so a name must change on both sides together.
 */
using PriraTor.Connectors.Sage200.Library;
using PriraTor.Connectors.Sage200.Library.Sales;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Client.Actions.Upload;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;
using System;
using System.Linq;

namespace PriraTor.Connectors.Sage200.Client.Actions
{
    [ActionDescriptor("SalesInvoice", "Sales Invoice")]
    class SalesInvoiceUploadProvider : IUploadDocument
    {
        /// <summary>
        /// Used only to open a new session at the start of each browse or upload call; no session
        /// is kept between calls.
        /// </summary>
        private readonly Connector _connector;

        /// <summary>
        /// Each single-element array is passed as the allowed type list for one field, which pins
        /// that field to exactly one type. Referring to constants declared further down is fine
        /// because const values are fixed at compile time.
        /// </summary>
        private readonly string[] BOOLEAN_FIELD_TYPES = new string[] { BOOLEAN_FIELD_TYPE };
        private readonly string[] CURRENCY_FIELD_TYPES = new string[] { CURRENCY_FIELD_TYPE };
        private readonly string[] DATE_FIELD_TYPES = new string[] { DATE_FIELD_TYPE };
        private readonly string[] DECIMAL_FIELD_TYPES = new string[] { DECIMAL_FIELD_TYPE };
        private readonly string[] INTEGER_FIELD_TYPES = new string[] { INTEGER_FIELD_TYPE };
        private readonly string[] STRING_FIELD_TYPES = new string[] { STRING_FIELD_TYPE };

        /// <summary>
        /// Type list offered for the root field set and for both line groups and their templates.
        /// </summary>
        private readonly string[] FIELD_TYPES = new string[]
        {
            STRING_FIELD_TYPE,
            BOOLEAN_FIELD_TYPE,
            CURRENCY_FIELD_TYPE,
            DATE_FIELD_TYPE,
            DECIMAL_FIELD_TYPE,
            INTEGER_FIELD_TYPE
        };

        /// <summary>
        /// The set names are both the names shown for the groups and the keys ParseInvoiceFields
        /// uses to find them in BuiltinFieldSets, so the two sides stay in step only through these
        /// constants.
        /// </summary>
        private const string INVOICE_LINES_SET = "Invoice Lines";
        /// <summary>
        /// Template names are compared with Definition.TemplateName in BrowseStaticFieldValue and
        /// in ParseInvoiceFields to tell which kind of line a field set is.
        /// </summary>
        private const string INVOICE_LINE_TEMPLATE = "Invoice Line";
        private const string TAX_LINES_SET = "Tax Lines";
        private const string TAX_LINE_TEMPLATE = "Tax Line";

        private const string BOOLEAN_FIELD_TYPE = "Boolean";
        private const string CURRENCY_FIELD_TYPE = "Currency";
        private const string DATE_FIELD_TYPE = "Date";
        private const string DECIMAL_FIELD_TYPE = "Decimal";
        private const string INTEGER_FIELD_TYPE = "Integer";
        private const string STRING_FIELD_TYPE = "String";

        public SalesInvoiceUploadProvider(Connector connector)
        {
            _connector = connector;
        }

        /// <summary>
        /// Declares no settings for this action and reports success unconditionally.
        /// </summary>
        public bool SettingDefinitions(IContext context, ISettings setting_definitions)
        {
            return true;
        }

        public ActionResult GetBuiltinUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSetDefinition upload_field_set)
        {
            // With arbitrary name entry turned off, users can map only the fields declared below.
            upload_field_set.AvailableFieldTypes = FIELD_TYPES;
            upload_field_set.AllowArbitraryFieldNameEntry = false;

            // Batch name may be left empty: UploadDocument then posts the invoice directly instead
            // of to a batch.
            upload_field_set.AddField(BatchFields.BatchName, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, true);

            // Header field names must match the cases in ParseInvoiceFields. A field declared here
            // without a case there is accepted but never reaches the invoice.
            upload_field_set.AddField(HeaderFields.CustomerCode, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, true);
            upload_field_set.AddField(HeaderFields.InvoiceDate, "", false, DATE_FIELD_TYPES, DATE_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, true);
            upload_field_set.AddField(HeaderFields.DueDate, "", false, DATE_FIELD_TYPES, DATE_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, false);
            upload_field_set.AddField(HeaderFields.Reference, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, true);
            upload_field_set.AddField(HeaderFields.SecondReference, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, false);
            upload_field_set.AddField(HeaderFields.NetAmount, "", false, CURRENCY_FIELD_TYPES, CURRENCY_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, true);
            upload_field_set.AddField(HeaderFields.VatAmount, "", false, CURRENCY_FIELD_TYPES, CURRENCY_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, true);
            upload_field_set.AddField(HeaderFields.DiscountAmount, "", false, CURRENCY_FIELD_TYPES, CURRENCY_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, false);
            // Declared as Integer, but ParseInvoiceFields casts the converted value to short, so
            // numbers outside the short range do not arrive unchanged.
            upload_field_set.AddField(HeaderFields.DiscountDays, "", false, INTEGER_FIELD_TYPES, INTEGER_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, false);
            upload_field_set.AddField(HeaderFields.DiscountPercent, "", false, DECIMAL_FIELD_TYPES, DECIMAL_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, false);
            upload_field_set.AddField(HeaderFields.Query, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, false);

            {
                // Invoice Lines

                var invoice_lines_set = upload_field_set.AddFieldSet(INVOICE_LINES_SET, FIELD_TYPES, true, ValueRequiredTypes.None);

                // Templates

                var invoice_line_template = invoice_lines_set.Templates.AddFieldSet(INVOICE_LINE_TEMPLATE, FIELD_TYPES, false, ValueRequiredTypes.None);
                // This template field is stored in SalesLineItem.Amount, not in a property named
                // NetAmount.
                invoice_line_template.AddField(LineFields.NetAmount, "", false, CURRENCY_FIELD_TYPES, CURRENCY_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, false);
                invoice_line_template.AddField(LineFields.Code, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, true);
                invoice_line_template.AddField(LineFields.CostCentre, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, false);
                invoice_line_template.AddField(LineFields.Department, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, false);
                invoice_line_template.AddField(LineFields.Narrative, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, false);

                // Seeds one instance from the template, marked Required. Every instance of this
                // set is parsed in name order, and each must come from the Invoice Line template
                // or it is skipped.
                invoice_lines_set.AddFieldSet("Line[1]", invoice_line_template, ValueRequiredTypes.Required);
            }

            {
                // Tax Lines

                var tax_lines_set = upload_field_set.AddFieldSet(TAX_LINES_SET, FIELD_TYPES, true, ValueRequiredTypes.None);

                // Templates

                var tax_line_template = tax_lines_set.Templates.AddFieldSet(TAX_LINE_TEMPLATE, FIELD_TYPES, false, ValueRequiredTypes.None);
                // Tax code is an Integer field, unlike the string nominal code on invoice lines;
                // ParseTaxLineFields converts it with ConvertToInteger.
                tax_line_template.AddField(TaxFields.Code, "", false, INTEGER_FIELD_TYPES, INTEGER_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, true);
                tax_line_template.AddField(TaxFields.NetAmount, "", false, CURRENCY_FIELD_TYPES, CURRENCY_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, false);
                tax_line_template.AddField(TaxFields.DiscountAmount, "", false, CURRENCY_FIELD_TYPES, CURRENCY_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, false);
                tax_line_template.AddField(TaxFields.TaxAmount, "", false, CURRENCY_FIELD_TYPES, CURRENCY_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, false);

                // Seeds the first tax line from the template. Later instances are handled the same
                // way during parsing.
                tax_lines_set.AddFieldSet("Tax[1]", tax_line_template, ValueRequiredTypes.Required);
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// field_value is overwritten only when the user confirms a record in the dialog; on every
        /// other path it keeps the value it had on entry.
        /// </summary>
        public ActionResult BrowseStaticFieldValue(IContext context, ISettings connection_settings, ISettings upload_settings, 
            IFieldSet current_field_set, string field_name, ref string field_value)
        {
            try
            {
                Session session;
                // The session is opened before the code checks whether the field has a lookup, so
                // a session failure returns Failure even for fields that would otherwise be
                // Unrecognised.
                if (_connector.CreateSession(context, connection_settings, out session) != ActionResult.Success)
                {
                    return ActionResult.Failure;
                }

                string class_id = string.Empty;
                string value_property = string.Empty;

                // The root is identified by reference equality with Root; header fields such as
                // the customer code live there, while line fields live in sets derived from the
                // templates.
                if (current_field_set == current_field_set.Root)
                {
                    if (field_name == HeaderFields.CustomerCode)
                    {
                        // Each branch pairs a record class to search with the property of the
                        // chosen record that is copied back into the field.
                        class_id = "SLCustomerAccount";
                        value_property = "CustomerAccountNumber";
                    }
                }
                else if (current_field_set.Definition.TemplateName == INVOICE_LINE_TEMPLATE)
                {
                    if (field_name == LineFields.Code)
                    {
                        class_id = "NLNominalAccount";
                        value_property = "AccountNumber";
                    }
                }
                else if (current_field_set.Definition.TemplateName == TAX_LINE_TEMPLATE)
                {
                    if (field_name == TaxFields.Code)
                    {
                        class_id = "SYSTaxRate";
                        value_property = "Code";
                    }
                }

                // An empty class_id means the field has no lookup, so control falls through to
                // Unrecognised.
                if (!String.IsNullOrEmpty(class_id))
                {
                    using (var search_form = new PriraTor.Connectors.Sage200.Client.Forms.Search_Form())
                    {
                        SearchResult record;
                        // Any dialog result other than OK, including a cancel, also ends at
                        // Unrecognised rather than Failure.
                        if (search_form.ShowDialog(context, session, "Search Form", class_id, null, null, null, null, out record, "") == System.Windows.Forms.DialogResult.OK)
                        {
                            // If the chosen record has a null value for the property, the
                            // null-conditional leaves field_value null.
                            field_value = record[value_property]?.ToString();

                            return ActionResult.Success;
                        }
                    }
                }

                return ActionResult.Unrecognised;
            }
            catch (Exception ex)
            {
                // The full exception goes to the log, and only its message is shown to the user.
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage("BrowseStaticFieldValue Ex: " + ex.Message);
                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// No custom fields are offered; only the builtin fields declared above exist.
        /// </summary>
        public ActionResult GetCustomUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set, ICustomFields custom_fields)
        {
            return ActionResult.Unrecognised;
        }

        public ActionResult UploadDocument(IContext context, ISettings connection_settings, ISettings upload_settings,
            IFieldSet upload_field_set, string document_path, string index_file_path, IDocumentReferenceCollection document_references, IDocumentInfo document_info)
        {
            try
            {
                Session session;
                if (_connector.CreateSession(context, connection_settings, out session) != ActionResult.Success)
                {
                    return ActionResult.Failure;
                }

                // A null or empty batch name selects PostInvoice. Any other value posts the
                // invoice into that named batch.
                var batch_name = upload_field_set.BuiltinFields[BatchFields.BatchName].Value;
                // Parsing finishes before anything is posted. A conversion error thrown here
                // reaches the catch and returns Failure, and no call is made to the ledger.
                var invoice_fields = ParseInvoiceFields(context, upload_field_set);

                if (!String.IsNullOrEmpty(batch_name))
                {
                    session.SalesLedger.PostInvoiceToBatch(invoice_fields, batch_name);
                }
                else
                {
                    session.SalesLedger.PostInvoice(invoice_fields);
                }

                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage(ex.Message);
                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// Constants in these classes act as display names and as lookup keys. HeaderFields and
        /// LineFields both use "Net Amount" without clashing, because each is read only from its
        /// own field set.
        /// </summary>
        private static class BatchFields
        {
            public const string BatchName = "Batch Name";
        }

        private static class HeaderFields
        {
            public const string CustomerCode = "Customer Code";
            public const string InvoiceDate = "Invoice Date";
            public const string DueDate = "Due Date";
            public const string Reference = "Reference";
            public const string SecondReference = "Second Reference";
            public const string NetAmount = "Net Amount";
            public const string VatAmount = "VAT Amount";
            public const string DiscountAmount = "Discount Amount";
            public const string DiscountDays = "Discount Days";
            public const string DiscountPercent = "Discount Percent";
            public const string Query = "Query";
        }

        private static class LineFields
        {
            public const string NetAmount = "Net Amount";
            public const string Code = "Code";
            public const string CostCentre = "Cost Centre";
            public const string Department = "Department";
            public const string Narrative = "Narrative";
        }

        private static class TaxFields
        {
            public const string Code = "Code";
            public const string NetAmount = "Net Amount";
            public const string DiscountAmount = "Discount Amount";
            public const string TaxAmount = "Tax Amount";
        }

        /// <summary>
        /// Builds the invoice in three passes: root builtin fields become header properties, then
        /// each usable invoice line set and each usable tax line set is parsed and appended in name
        /// order. Its result is posted as is by UploadDocument.
        /// </summary>
        private static SalesInvoice ParseInvoiceFields(IContext context, IFieldSet field_set)
        {
            context.LogDebugMessage(LogLevel.Trace, "Parsing header fields");

            var invoice = new SalesInvoice();

            foreach (var target_field in field_set.BuiltinFields)
            {
                // Blank values are skipped, so the matching invoice property keeps its default;
                // for example, an empty Due Date leaves DueDate unset.
                if (String.IsNullOrEmpty(target_field.Value)) continue;

                // Names without a case, such as the batch name, match nothing and are passed over.
                // Every case ends with continue to move straight to the next field.
                switch (target_field.Name)
                {
                    case HeaderFields.DiscountAmount:
                        invoice.DiscountAmount = StringConverter.ConvertToCurrency(target_field.Value);
                        continue;
                    case HeaderFields.DiscountDays:
                        invoice.DiscountDays = (short)StringConverter.ConvertToInteger(target_field.Value);
                        continue;
                    case HeaderFields.DiscountPercent:
                        invoice.DiscountPercent = StringConverter.ConvertToDecimal(target_field.Value);
                        continue;
                    case HeaderFields.DueDate:
                        invoice.DueDate = StringConverter.ConvertToDate(target_field.Value);
                        continue;
                    case HeaderFields.InvoiceDate:
                        invoice.InvoiceDate = StringConverter.ConvertToDate(target_field.Value);
                        continue;
                    case HeaderFields.NetAmount:
                        invoice.NetAmount = StringConverter.ConvertToCurrency(target_field.Value);
                        continue;
                    case HeaderFields.Reference:
                        invoice.Reference = target_field.Value;
                        continue;
                    case HeaderFields.SecondReference:
                        invoice.SecondReference = target_field.Value;
                        continue;
                    case HeaderFields.CustomerCode:
                        invoice.CustomerCode = target_field.Value;
                        continue;
                    case HeaderFields.VatAmount:
                        invoice.VatAmount = StringConverter.ConvertToCurrency(target_field.Value);
                        continue;
                    case HeaderFields.Query:
                        invoice.Query = target_field.Value;
                        continue;
                }
            }

            context.LogDebugMessage(LogLevel.Trace, "Parsing invoice lines");

            // The group is fetched by its set name and its instances are sorted by name with
            // NaturalComparer, so the order of LineItems follows the names of the sets, not the
            // order the collection returns them in.
            foreach (var invoice_lines_set in field_set.BuiltinFieldSets[INVOICE_LINES_SET].FieldSets.OrderBy(i => i.Name, new NaturalComparer()))
            {
                // Ignored sets add no line at all, rather than adding an empty line.
                if (invoice_lines_set.IsIgnored)
                {
                    context.LogDebugMessage(LogLevel.Trace, "Skipping '" + invoice_lines_set.Name + "', field set is ignored");
                    continue;
                }

                // A set not derived from the Invoice Line template is skipped with a warning
                // instead of failing the whole upload.
                if (invoice_lines_set.Definition.TemplateName != INVOICE_LINE_TEMPLATE)
                {
                    context.LogDebugMessage(LogLevel.Warning, "Skipping '" + invoice_lines_set.Name + "', field set should be derived from template '" + INVOICE_LINE_TEMPLATE + "'");
                    continue;
                }

                context.LogDebugMessage(LogLevel.Trace, "Processing '" + invoice_lines_set.Name + "'");

                var line_item = ParseInvoiceLineFields(context, invoice_lines_set);

                // The order of these Add calls fixes the order of the lines on the posted invoice.
                invoice.LineItems.Add(line_item);
            }

            context.LogDebugMessage(LogLevel.Trace, "Parsing tax lines");

            // Same rules as for invoice lines: name order, ignored sets and sets from other
            // templates skipped, one tax item per remaining set.
            foreach (var tax_lines_set in field_set.BuiltinFieldSets[TAX_LINES_SET].FieldSets.OrderBy(i => i.Name, new NaturalComparer()))
            {
                if (tax_lines_set.IsIgnored)
                {
                    context.LogDebugMessage(LogLevel.Trace, "Skipping '" + tax_lines_set.Name + "', field set is ignored");
                    continue;
                }

                if (tax_lines_set.Definition.TemplateName != TAX_LINE_TEMPLATE)
                {
                    context.LogDebugMessage(LogLevel.Warning, "Skipping '" + tax_lines_set.Name + "', field set should be derived from template '" + TAX_LINE_TEMPLATE + "'");
                    continue;
                }

                context.LogDebugMessage(LogLevel.Trace, "Processing '" + tax_lines_set.Name + "'");

                var tax_item = ParseTaxLineFields(context, tax_lines_set);

                invoice.TaxItems.Add(tax_item);
            }

            return invoice;
        }

        /// <summary>
        /// Maps one invoice line set to a SalesLineItem. Blank fields keep their defaults, and
        /// names without a case are passed over.
        /// </summary>
        private static SalesLineItem ParseInvoiceLineFields(IContext context, IFieldSet field_set)
        {
            var line_item = new SalesLineItem();

            foreach (var target_field in field_set.BuiltinFields)
            {
                if (String.IsNullOrEmpty(target_field.Value)) continue;

                switch (target_field.Name)
                {
                    // The line's Net Amount is stored in the item's Amount property.
                    case LineFields.NetAmount:
                        line_item.Amount = StringConverter.ConvertToCurrency(target_field.Value);
                        continue;
                    case LineFields.Code:
                        line_item.Code = target_field.Value;
                        continue;
                    case LineFields.CostCentre:
                        line_item.CostCentre = target_field.Value;
                        continue;
                    case LineFields.Department:
                        line_item.Department = target_field.Value;
                        continue;
                    case LineFields.Narrative:
                        line_item.Narrative = target_field.Value;
                        continue;
                }
            }

            return line_item;
        }

        /// <summary>
        /// Maps one tax line set to a SalesTaxItem, using the same skip-blank and ignore-unknown
        /// rules as the invoice line parser.
        /// </summary>
        private static SalesTaxItem ParseTaxLineFields(IContext context, IFieldSet field_set)
        {
            var tax_item = new SalesTaxItem();

            foreach (var target_field in field_set.BuiltinFields)
            {
                if (String.IsNullOrEmpty(target_field.Value)) continue;

                switch (target_field.Name)
                {
                    case TaxFields.Code:
                        // The code is converted to an integer, in line with its Integer field type
                        // in the tax line template.
                        tax_item.Code = StringConverter.ConvertToInteger(target_field.Value);
                        continue;
                    case TaxFields.DiscountAmount:
                        tax_item.DiscountAmount = StringConverter.ConvertToCurrency(target_field.Value);
                        continue;
                    case TaxFields.NetAmount:
                        tax_item.NetAmount = StringConverter.ConvertToCurrency(target_field.Value);
                        continue;
                    case TaxFields.TaxAmount:
                        tax_item.TaxAmount = StringConverter.ConvertToCurrency(target_field.Value);
                        continue;
                }
            }

            return tax_item;
        }
    }
}

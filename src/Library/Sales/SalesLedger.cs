/*
 * Posts a sales invoice into an accounting ledger, either directly or as an item in an existing
 * pending batch found by title. Both public methods create or obtain an invoice instrument and
 * hand it to PopulateInvoice, which copies header fields, nominal lines and tax lines from the
 * incoming SalesInvoice. Most fields are copied by name through the reflective SetProperty helper,
 * which skips nulls and empty strings. The instrument is then saved: directly with Validate then
 * Update, or through the batch item, batch entry and batch header in turn. Every stage logs
 * detailed progress through the shared session context, and any exception is logged before it is
 * rethrown.
 */
using System;
using System.Linq;
using Sage.Accounting.SalesLedger;
using Sage.ObjectStore;
using Sage.Common.Data;
using Sage.Accounting.Common;
using Sage.Accounting.NominalLedger;
using Sage.Accounting.TaxModule;
using System.Reflection;
using System.Reflection.Emit;

namespace PriraTor.Connectors.Sage200.Library.Sales
{
    [System.Reflection.Obfuscation(Exclude = true)]
    class SalesLedger
    {
        /// <summary>
        /// Supplies the logging context used by every method; it is set once by the constructor and
        /// never replaced.
        /// </summary>
        private readonly Session _session;

        internal SalesLedger(Session session)
        {
            _session = session;
        }

        /// <summary>
        /// Creates a standalone invoice instrument, fills it, validates it and then updates it, so
        /// Update is only reached when population and validation raise no exception; the instrument
        /// is disposed when the using block ends, even on failure.
        /// </summary>
        public void PostInvoice(SalesInvoice invoice_data)
        {
            try
            {
                _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Creating SalesInvoiceInstrument");
                using (var invoice_instrument = SalesInvoiceInstrumentFactory.Factory.CreateNew())
                {
                    _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Populating SalesInvoiceInstrument");
                    PopulateInvoice(invoice_instrument, invoice_data);

                    _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Validating SalesInvoiceInstrument");
                    invoice_instrument.Validate();                   
                    _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Updating SalesInvoiceInstrument");
                    invoice_instrument.Update();                   
                }
            }
            catch(Exception ex)
            {
                // Exceptions from PopulateInvoice are already logged there, so they are logged a
                // second time here; the bare throw keeps the original stack trace.
                _session.Context.LogException(Sdk.Core.LogLevel.Error, ex);
                throw;
            }
        }

        /// <summary>
        /// Adds the invoice as a new item in the pending batch whose title equals batch_name,
        /// throwing if no such batch exists.
        /// </summary>
        public void PostInvoiceToBatch(SalesInvoice invoice_data, string batch_name)
        {
            try
            {
                _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Getting PendingSalesUnspecifiedBatchEntry");
                // The batch header is disposed at the end of the block, so the entry, item and
                // instrument taken from it are only used inside it.
                using (var batch_header = GetPendingSalesBatch(batch_name))
                {
                    _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Getting batch specified entry");
                    var batch_entry = (PendingSalesInvoiceBatchEntry)batch_header.SpecifiedEntry;

                    _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Creating new batch item");
                    // The item comes from the entry and already carries an instrument, so no
                    // separate instrument is created as in PostInvoice.
                    var batch_item = (PendingSalesInvoiceBatchItem)batch_entry.CreateBatchItem();

                    _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Getting sales invoice instrument");
                    var invoice_instrument = batch_item.Instrument;

                    _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Populating SalesInvoiceInstrument");
                    PopulateInvoice(invoice_instrument, invoice_data);

                    _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Saving batch item");
                    // After the item is saved and added to the entry's items, updates run from
                    // item to entry to header.
                    batch_item.SaveItem();
                    _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Adding batch item to batch entry");
                    batch_entry.SalesBatchItems.Add(batch_item);

                    _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Updating batch item");
                    batch_item.Update();
                    _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Updating batch entry");
                    batch_entry.Update();
                    _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Updating batch header");
                    batch_header.Update();
                }
            }
            catch(Exception ex)
            {
                _session.Context.LogException(Sdk.Core.LogLevel.Error, ex);
                throw;
            }
        }

        /// <summary>
        /// Fills an instrument in a fixed order: warnings suppressed, customer and header fields,
        /// tax value, then nominal lines, then tax lines; the totals are logged at the end so they
        /// can be checked against the header values.
        /// </summary>
        private void PopulateInvoice(SalesInvoiceInstrument invoice_instrument, SalesInvoice invoice_data)
        {
            try
            {
                _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Suppressing instrument warnings");
                SuppressWarnings(invoice_instrument);

                _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Getting customer by code: {0}", invoice_data.CustomerCode);
                // The customer fetched by code is assigned whatever the result, except that
                // SetProperty skips it when the fetch returns null.
                var customer = CustomerFactory.Factory.Fetch(invoice_data.CustomerCode);

                SetProperty(invoice_instrument, "Customer", customer);
                SetProperty(invoice_instrument, "InstrumentNo", invoice_data.Reference);
                SetProperty(invoice_instrument, "SecondReferenceNo", invoice_data.SecondReference);
                SetProperty(invoice_instrument, "InstrumentDate", invoice_data.InvoiceDate);
                SetProperty(invoice_instrument, "DueDate", invoice_data.DueDate);
                SetProperty(invoice_instrument, "NetValue", invoice_data.NetAmount);
                SetProperty(invoice_instrument, "DiscountDays", invoice_data.DiscountDays);
                SetProperty(invoice_instrument, "DiscountPercent", invoice_data.DiscountPercent);
                SetProperty(invoice_instrument, "DiscountValue", invoice_data.DiscountAmount);
                SetProperty(invoice_instrument, "Queried", invoice_data.Query);

                //  Turn off calculation in order to stop an overflow exception when inserting the tax value
                invoice_instrument.CalculationFlag = false;
                SetProperty(invoice_instrument, "TaxValue", invoice_data.VatAmount);
                // Calculation is switched back on straight away so the later analysis items are
                // calculated as usual.
                invoice_instrument.CalculationFlag = true;

                // Populate line items
                if (invoice_data.LineItems.Count > 0)
                {
                    // Existing items are cleared first so only the supplied lines remain; for two
                    // supplied lines the instrument ends with exactly two nominal items.
                    invoice_instrument.NominalAnalysisItems.Clear();

                    for (int i = 0; i < invoice_data.LineItems.Count; i++)
                    {
                        _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Processing line item {0}", i + 1);
                        var line_item = invoice_data.LineItems[i];

                        _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Creating nominal specification: Code={0}; CostCentre={1}; Department={2}", line_item.Code, line_item.CostCentre, line_item.Department);
                        var nominal_spec = NominalSpecificationFactory.Factory.CreateNew(line_item.Code, line_item.CostCentre, line_item.Department);

                        _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Finding nominal code using specification");
                        var nominal_code = NominalCodesFactory.Factory.CreateNew().FindNominalCode(nominal_spec);

                        // A code, cost centre and department triple that matches no nominal code
                        // aborts the whole invoice, so nothing is saved for it.
                        if (nominal_code == null)
                        {
                            throw new Exception(string.Format("Could not find nominal code: Code={0}; CostCentre={1}; Department={2}", line_item.Code, line_item.CostCentre, line_item.Department));
                        }

                        _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Adding nominal analysis item");
                        var analysis_item = invoice_instrument.AddNewNominalAnalysisItem();

                        _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Setting nomincal code and specification");
                        analysis_item.SetNominalCodeAndSpecification(nominal_code, nominal_spec);

                        SetProperty(analysis_item, "Amount", line_item.Amount);
                        SetProperty(analysis_item, "Narrative", line_item.Narrative);
                    }
                }
                // Populate tax items
                if (invoice_data.TaxItems.Count > 0)
                {
                    invoice_instrument.TaxAnalysisItems.Clear();

                    for (int i = 0; i < invoice_data.TaxItems.Count; i++)
                    {
                        _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Processing tax item {0}", i + 1);
                        var tax_item = invoice_data.TaxItems[i];

                        _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Adding nominal analysis item");
                        // The item is added before the tax code lookup, so a missing code throws
                        // with the new item already attached to the unsaved instrument.
                        var analysis_item = invoice_instrument.AddNewTaxAnalysisItem();
                        
                        _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Finding tax code: {0}", tax_item.Code);
                        // The integer code is narrowed to short because the lookup takes a short.
                        var tax_code = TaxCodeFactory.Factory.FetchTaxCodeWithCode((short)tax_item.Code);

                        if (tax_code == null)
                        {
                            throw new Exception(string.Format("Could not find tax code: {0}", tax_item.Code));
                        }

                        _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Setting tax code");
                        analysis_item.TaxCode = tax_code;

                        // Properties are set in this order to prevent an overflow exception

                        SetProperty(analysis_item, "Goods", tax_item.NetAmount);
                        SetProperty(analysis_item, "DiscountAmount", tax_item.DiscountAmount);

                        // Same pattern as the header TaxValue: calculation is off only while
                        // TaxAmount is set, then restored.
                        analysis_item.CalculationFlag = false;
                        SetProperty(analysis_item, "TaxAmount", tax_item.TaxAmount);
                        analysis_item.CalculationFlag = true;
                    }
                }

                _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Nominal Analysis Total = {0}", invoice_instrument.NominalAnalysisTotal);
                _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Tax Goods Total = {0}", invoice_instrument.TaxGoodsTotal);
                _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Tax Discount Total = {0}", invoice_instrument.TaxDiscountTotal);
                _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Tax Amount Total = {0}", invoice_instrument.TaxAmountTotal);
            }
            catch (Exception ex)
            {
                _session.Context.LogException(Sdk.Core.LogLevel.Error, ex);
                throw;
            }
        }

        /// <summary>
        /// Loads all pending sales batches, filters them by exact title and returns the first
        /// match; when several batches share a title only the first is used.
        /// </summary>
        private PendingSalesUnspecifiedBatchEntry GetPendingSalesBatch(string batch_name)
        {
            _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Fetching pending sales batches");
            var batch_entries = PendingSalesUnspecifiedBatchEntriesFactory.Factory.FetchAllBatches();

            var query = new Query();
            query.Filters.Add(new Filter("BatchTitle", FilterOperator.Equals, batch_name));

            _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Searching for batch: {0}", batch_name);
            batch_entries.Find(query);
            _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Results Found = {0}", batch_entries.Count);

            // An unmatched title is reported as an error instead of creating a new batch.
            if (batch_entries.Count == 0)
            {
                throw new Exception("Pending sales batch does not exist: " + batch_name);
            }
                                         
            return batch_entries.First;
        }

        /// <summary>
        /// Sets a public property by name through reflection on the static type DataType, inferred
        /// from the first argument; a name with no matching property makes GetProperty return null,
        /// so SetValue then throws.
        /// </summary>
        private void SetProperty<DataType>(DataType invoice_instrument, string property_name, object value)
        {
            Type type = typeof(DataType);

            // Null values and empty strings are skipped, leaving the target's current value; a
            // decimal is boxed and never null, so a zero amount such as 0.00m is still written.
            if (value != null && !(value is string && string.IsNullOrEmpty((string)value)))
            {
                _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Setting {0} field '{1}' = '{2}'", type.Name, property_name, value);
                type.GetProperty(property_name).SetValue(invoice_instrument, value);
            }
            else
            {                   
                _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Debug, "Skipping {0} field '{1}'", type.Name, property_name);
            }                                                                       
        }

        /// <summary>
        /// Runs first in PopulateInvoice, before any field is assigned, so the instrument does not
        /// raise an exception for an exceeded customer credit limit or for tax on zero goods.
        /// </summary>
        private void SuppressWarnings(SalesInvoiceInstrument invoice_instrument)
        {
            invoice_instrument.SuppressExceedsCreditLimitException = true;
            invoice_instrument.SuppressZeroGoodsTaxException = true;
        }
    }
}

/*
 * Copies the values of a PurchaseInvoice onto a Sage purchase invoice instrument and either posts
 * it at once or stores it as an item of a named pending batch. Both routes share PopulateInvoice,
 * which writes each value through the reflection helper SetProperty, so null or empty inputs are
 * skipped. Purchase order receipts and invoices are handed to a new PurchaseOrder built from the
 * same session and this ledger. The session is used here only for its context, which logs each
 * step and the exceptions raised while posting before they are rethrown.
 */
using System;
using Sage.Accounting.PurchaseLedger;
using Sage.Accounting.NominalLedger;
using Sage.Accounting.Stock;
using Sage.Accounting.TaxModule;
using Sage.Common.Data;
using Sage.ObjectStore;

namespace PriraTor.Connectors.Sage200.Library.Purchases
{
    /// <summary>
    /// Posts purchase invoices to the ledger or into a pending batch, and hands purchase order work to
    /// PurchaseOrder. Kept out of renaming because properties are looked up by name through reflection.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    class PurchaseLedger
    {
        /// <summary>
        /// Shared with each PurchaseOrder created below; this class uses only its Context, for
        /// logging.
        /// </summary>
        private readonly Session _session;

        internal PurchaseLedger(Session session)
        {
            _session = session;
        }

        #region Invoices

        /// <summary>
        /// Posts straight to the ledger. Every step is logged, and any failure is logged and
        /// rethrown so the caller still sees it.
        /// </summary>
        public void PostInvoice(PurchaseInvoice invoice_data)
        {
            try
            {
                _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Creating PurchaseInvoiceInstrument");
                // The instrument is disposed when the block ends, whether Update succeeded or an
                // exception left the block.
                using (var invoice_instrument = PurchaseInvoiceInstrumentFactory.Factory.CreateNew())
                {
                    _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Populating PurchaseInvoiceInstrument");
                    PopulateInvoice(invoice_instrument, invoice_data);

                    _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Validating PurchaseInvoiceInstrument");
                    // Validate runs on the fully populated instrument before Update, so values
                    // Sage rejects raise an exception before Update is reached.
                    invoice_instrument.Validate();
                    _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Updating PurchaseInvoiceInstrument");
                    invoice_instrument.Update();
                }
            }
            catch (Exception ex)
            {
                _session.Context.LogException(Sdk.Core.LogLevel.Error, ex);
                throw;
            }
        }

        /// <summary>
        /// Populates the invoice as PostInvoice does, but takes the instrument from a new item in
        /// the pending batch whose title is batch_name; a missing batch throws from
        /// GetPendingPurchaseBatch before anything is created.
        /// </summary>
        public void PostInvoiceToBatch(PurchaseInvoice invoice_data, string batch_name)
        {
            try
            {
                _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Getting PendingPurchaseUnspecifiedBatchEntry");
                using (var batch_header = GetPendingPurchaseBatch(batch_name))
                {
                    _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Getting batch specified entry");
                    // The casts assume an invoice batch, so an entry or item of another kind
                    // throws InvalidCastException, which the catch below logs and rethrows.
                    var batch_entry = (PendingPurchaseInvoiceBatchEntry)batch_header.SpecifiedEntry;

                    _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Creating new batch item");
                    var batch_item = (PendingPurchaseInvoiceBatchItem)batch_entry.CreateBatchItem();

                    _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Getting purchase invoice instrument");
                    var invoice_instrument = batch_item.Instrument;

                    _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Populating PurchaseInvoiceInstrument");
                    PopulateInvoice(invoice_instrument, invoice_data);

                    _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Saving batch item");
                    // The item is saved and added to its entry, then item, entry and header are
                    // updated in that order, innermost first.
                    batch_item.SaveItem();
                    _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Adding batch item to batch entry");
                    batch_entry.BatchItems.Add(batch_item);

                    _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Updating batch item");
                    batch_item.Update();
                    _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Updating batch entry");
                    batch_entry.Update();
                    _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Updating batch header");
                    batch_header.Update();
                }
            }
            catch (Exception ex)
            {
                _session.Context.LogException(Sdk.Core.LogLevel.Error, ex);
                throw;
            }
        }

        /// <summary>
        /// Fills the header, then the nominal lines, then the tax lines. Null or empty values leave
        /// the instrument's defaults untouched.
        /// </summary>
        private void PopulateInvoice(PurchaseInvoiceInstrument invoice_instrument, PurchaseInvoice invoice_data)
        {
            try
            {
                _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Suppressing instrument warnings");
                SuppressWarnings(invoice_instrument);

                _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Getting supplier by code: {0}", invoice_data.SupplierCode);
                // If Fetch returns null for the code, SetProperty below skips it and the
                // instrument's Supplier stays as it was.
                var supplier = SupplierFactory.Factory.Fetch(invoice_data.SupplierCode);

                SetProperty(invoice_instrument, "Supplier", supplier);
                SetProperty(invoice_instrument, "InstrumentNo", invoice_data.Reference);
                SetProperty(invoice_instrument, "SecondReferenceNo", invoice_data.SecondReference);
                SetProperty(invoice_instrument, "InstrumentDate", invoice_data.InvoiceDate);
                SetProperty(invoice_instrument, "DueDate", invoice_data.DueDate);
                SetProperty(invoice_instrument, "NetValue", invoice_data.NetAmount);
                SetProperty(invoice_instrument, "DiscountDays", invoice_data.DiscountDays);
                SetProperty(invoice_instrument, "DiscountPercent", invoice_data.DiscountPercent);
                SetProperty(invoice_instrument, "DiscountValue", invoice_data.DiscountAmount);
                // RequiresAuthorisation is a non-nullable bool, so it is always written, false
                // included.
                SetProperty(invoice_instrument, "AuthorisationRequired", invoice_data.RequiresAuthorisation);
                SetProperty(invoice_instrument, "Queried", invoice_data.Query);

                //  Turn off calculation in order to stop an overflow exception when inserting the tax value
                invoice_instrument.CalculationFlag = false;
                SetProperty(invoice_instrument, "TaxValue", invoice_data.VatAmount);
                invoice_instrument.CalculationFlag = true;

                // Populate line items
                if (invoice_data.LineItems.Count > 0)
                {
                    // Existing nominal lines are cleared only when the invoice brings lines of its
                    // own, so an invoice with none keeps whatever lines the instrument already
                    // holds.
                    invoice_instrument.NominalAnalysisItems.Clear();

                    for (int i = 0; i < invoice_data.LineItems.Count; i++)
                    {
                        _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Processing line item {0}", i + 1);
                        var line_item = invoice_data.LineItems[i];

                        _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Creating nominal specification: Code={0}; CostCentre={1}; Department={2}", line_item.Code, line_item.CostCentre, line_item.Department);
                        // Code, cost centre and department together identify one nominal account;
                        // when FindNominalCode returns null, the exception below names all three,
                        // and the outer catch logs and rethrows it, so neither Update nor SaveItem
                        // is reached.
                        var nominal_spec = NominalSpecificationFactory.Factory.CreateNew(line_item.Code, line_item.CostCentre, line_item.Department);

                        _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Finding nominal code using specification");
                        var nominal_code = NominalCodesFactory.Factory.CreateNew().FindNominalCode(nominal_spec);

                        if (nominal_code == null)
                        {
                            throw new Exception(string.Format("Could not find nominal code: Code={0}; CostCentre={1}; Department={2}", line_item.Code, line_item.CostCentre, line_item.Department));
                        }

                        _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Adding nominal analysis item");
                        // The new line is added first and given its account next, so Amount and
                        // the job fields are set on a line that already has a nominal code.
                        var analysis_item = invoice_instrument.AddNewNominalAnalysisItem();

                        _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Setting nominal code and specification");
                        analysis_item.SetNominalCodeAndSpecification(nominal_code, nominal_spec);

                        // Amount is a non-nullable decimal and is always written, zero included,
                        // while an empty Narrative, JobNumber or JobHeaderCode is skipped.
                        SetProperty(analysis_item, "Amount", line_item.Amount);
                        SetProperty(analysis_item, "Narrative", line_item.Narrative);
                        SetProperty(analysis_item, "JobNumber", line_item.JobNumber);
                        SetProperty(analysis_item, "JobHeaderCode", line_item.JobHeaderCode);
                    }
                }
                // Populate tax items
                if (invoice_data.TaxItems.Count > 0)
                {
                    // As with nominal lines, tax lines are replaced only when the invoice supplies
                    // some.
                    invoice_instrument.TaxAnalysisItems.Clear();

                    for (int i = 0; i < invoice_data.TaxItems.Count; i++)
                    {
                        _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Processing tax item {0}", i + 1);
                        var tax_item = invoice_data.TaxItems[i];

                        _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Adding tax analysis item");
                        var analysis_item = invoice_instrument.AddNewTaxAnalysisItem();

                        _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Finding tax code: {0}", tax_item.Code);
                        // The int code is narrowed to short for the lookup, and a null result
                        // throws just as a missing nominal code does.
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

                        // Calculation is paused so the given tax amount is stored as is.
                        analysis_item.CalculationFlag = false;
                        SetProperty(analysis_item, "TaxAmount", tax_item.TaxAmount);
                        // Calculation is switched back on straight away, so only TaxAmount is
                        // written while it is off.
                        analysis_item.CalculationFlag = true;
                    }
                }

                // The totals Sage derived from the lines are logged after both loops, so the log
                // shows them alongside the header values set above.
                _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Nominal Analysis Total = {0}", invoice_instrument.NominalAnalysisTotal);
                _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Tax Goods Total = {0}", invoice_instrument.TaxGoodsTotal);
                _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Tax Discount Total = {0}", invoice_instrument.TaxDiscountTotal);
                _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Tax Amount Total = {0}", invoice_instrument.TaxAmountTotal);
            }
            catch (Exception ex)
            {
                // PostInvoice and PostInvoiceToBatch log again before rethrowing, so a failure
                // raised here appears twice in the log.
                _session.Context.LogException(Sdk.Core.LogLevel.Error, ex);
                throw;
            }
        }

        /// <summary>
        /// Returns the first batch whose title equals the name.
        /// </summary>
        private PendingPurchaseUnspecifiedBatchEntry GetPendingPurchaseBatch(string batch_name)
        {
            _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Fetching pending purchase batches");
            // All pending batches are fetched, and Find then narrows the collection in place to
            // those whose BatchTitle matches.
            var batch_entries = PendingPurchaseUnspecifiedBatchEntriesFactory.Factory.FetchAllBatches();

            var query = new Query();
            query.Filters.Add(new Filter("BatchTitle", FilterOperator.Equals, batch_name));

            _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Searching for batch: {0}", batch_name);
            batch_entries.Find(query);
            _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Results Found = {0}", batch_entries.Count);

            // No match throws; with duplicate titles, only the first entry the search found is
            // returned.
            if (batch_entries.Count == 0)
            {
                throw new Exception("Pending purchase batch does not exist: " + batch_name);
            }

            return batch_entries.First;
        }

        /// <summary>
        /// Sets a property by name on the static type DataType, skipping null values and empty
        /// strings so optional input fields never overwrite defaults.
        /// </summary>
        private void SetProperty<DataType>(DataType invoice_instrument, string property_name, object value)
        {
            // typeof(DataType) is the caller's static type, not GetType(), so for the instrument
            // it is PurchaseInvoiceInstrument and only properties visible on that type are found.
            Type type = typeof(DataType);

            // Null and the empty string are skipped, but other values are written as given: a
            // single space, 0m or false are all set.
            if (value != null && !(value is string && string.IsNullOrEmpty((string)value)))
            {
                _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Setting {0} field '{1}' = '{2}'", type.Name, property_name, value);
                // GetProperty returns null for an unknown name, so a misspelt property makes this
                // call throw; SetValue also throws ArgumentException when the value is not
                // assignable to the property's type.
                type.GetProperty(property_name).SetValue(invoice_instrument, value);
            }
            else
            {
                // Skips are logged at Debug level and writes at Detailed, so the two can be
                // filtered apart.
                _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Debug, "Skipping {0} field '{1}'", type.Name, property_name);
            }
        }

        /// <summary>
        /// Stops the zero-goods tax check from raising an exception, so such invoices can still be
        /// posted.
        /// </summary>
        private void SuppressWarnings(PurchaseInvoiceInstrument invoice_instrument)
        {
            invoice_instrument.SuppressZeroGoodsTaxException = true;
        }

        #endregion

        #region Purchase Orders

        /// <summary>
        /// Each of these calls builds a new PurchaseOrder from this session and this ledger, and
        /// passes its result and out value straight through.
        /// </summary>
        public bool ReceiveOrderItems(ReceiptAdjustment parameters, out string goods_received_number)
        {
            return new PurchaseOrder(_session, this).ReceiveOrderItems(parameters, out goods_received_number);
        }

        public bool InvoiceOrderItems(InvoiceOrder parameters, out string invoice_no)
        {
            return new PurchaseOrder(_session, this).InvoiceOrderItems(parameters, out invoice_no);
        }

        /// <summary>
        /// Returns the warehouse with that name; throws when none has it.
        /// </summary>
        public Warehouse GetWarehouse(string warehouse_name)
        {
            _session.Context.LogDebugMessage(Sdk.Core.LogLevel.Detailed, "Searching for warehouse: {0}", warehouse_name);
            var warehouses = new Warehouses();

            // Warehouses are matched on Name with Equals, and with several matches the first the
            // search returns is used.
            var query = new Query();
            query.Filters.Add(new Filter("Name", FilterOperator.Equals, warehouse_name));
            warehouses.Find(query);

            if (warehouses.Count == 0)
            {
                throw new Exception("Warehouse does not exist: " + warehouse_name);
            }

            return warehouses.First;
        }

        #endregion
    }
}

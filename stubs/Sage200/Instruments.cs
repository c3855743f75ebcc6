// Stand-in for Sage 200: invoice instruments, their nominal and tax analysis, and pending batches.
// Update() posts an instrument to the ledger's posted transaction and analysis tables; a batch item
// stores it under its pending batch instead.
using System;
using System.Collections.Generic;
using System.Linq;
using Sage.Accounting.NominalLedger;
using Sage.Accounting.TaxModule;
using Sage.Common.Collections.Generic;
using static Sage.Common.Data.CompanyDatabase;

namespace Sage.Accounting.Common
{
    public class NominalAnalysisItem
    {
        public NominalCode NominalCode { get; private set; }
        public NominalSpecification NominalSpecification { get; private set; }
        public decimal Amount { get; set; }
        public string Narrative { get; set; }

        public void SetNominalCodeAndSpecification(NominalCode nominal_code, NominalSpecification nominal_specification)
        {
            NominalCode = nominal_code;
            NominalSpecification = nominal_specification;
        }

        internal virtual Dictionary<string, object> Row() => new Dictionary<string, object>
        {
            ["AccountNumber"] = NominalCode?.AccountNumber, ["AccountCostCentre"] = NominalCode?.CostCentre, ["AccountDepartment"] = NominalCode?.Department,
            ["Amount"] = Amount, ["Narrative"] = Narrative
        };
    }

    /// <summary>
    /// While CalculationFlag is on, setting the tax code, Goods or DiscountAmount works TaxAmount out from the code's rate.
    /// </summary>
    public class TaxAnalysisItem
    {
        private TaxCode _taxCode;
        private decimal _goods;
        private decimal _discountAmount;

        public bool CalculationFlag { get; set; } = true;
        public TaxCode TaxCode { get => _taxCode; set { _taxCode = value; Calculate(); } }
        public decimal Goods { get => _goods; set { _goods = value; Calculate(); } }
        public decimal DiscountAmount { get => _discountAmount; set { _discountAmount = value; Calculate(); } }
        public decimal TaxAmount { get; set; }

        private void Calculate()
        {
            if (CalculationFlag && _taxCode != null)
            {
                TaxAmount = Math.Round((_goods - _discountAmount) * _taxCode.TaxRate / 100m, 2, MidpointRounding.AwayFromZero);
            }
        }

        internal Dictionary<string, object> Row() => new Dictionary<string, object>
        {
            ["TaxCode"] = TaxCode?.Code, ["Goods"] = Goods, ["DiscountAmount"] = DiscountAmount, ["TaxAmount"] = TaxAmount
        };
    }

    public abstract class TradingInstrument : IDisposable
    {
        public string InstrumentNo { get; set; }
        public string SecondReferenceNo { get; set; }
        public DateTime InstrumentDate { get; set; } = DateTime.Today;
        public DateTime DueDate { get; set; } = DateTime.Today;
        public decimal NetValue { get; set; }
        public decimal TaxValue { get; set; }
        public short DiscountDays { get; set; }
        public decimal DiscountPercent { get; set; }
        public decimal DiscountValue { get; set; }
        public string Queried { get; set; }
        public bool CalculationFlag { get; set; } = true;
        public bool SuppressZeroGoodsTaxException { get; set; }
        public List<TaxAnalysisItem> TaxAnalysisItems { get; } = new List<TaxAnalysisItem>();

        internal abstract IEnumerable<NominalAnalysisItem> NominalItems { get; }
        internal abstract string Ledger { get; }
        internal abstract string PostedTable { get; }
        internal abstract string AccountDescription { get; }
        internal abstract bool HasAccount { get; }

        public decimal NominalAnalysisTotal => NominalItems.Sum(item => item.Amount);
        public decimal TaxGoodsTotal => TaxAnalysisItems.Sum(item => item.Goods);
        public decimal TaxDiscountTotal => TaxAnalysisItems.Sum(item => item.DiscountAmount);
        public decimal TaxAmountTotal => TaxAnalysisItems.Sum(item => item.TaxAmount);

        public TaxAnalysisItem AddNewTaxAnalysisItem()
        {
            var item = new TaxAnalysisItem();
            TaxAnalysisItems.Add(item);
            return item;
        }

        /// <summary>
        /// Throws when no account is set, or when the analysis totals differ from the header's values.
        /// </summary>
        public void Validate()
        {
            if (!HasAccount)
                throw new InvalidOperationException($"The invoice has no {AccountDescription}");
            if (NominalAnalysisTotal != NetValue)
                throw new InvalidOperationException($"The nominal analysis total {NominalAnalysisTotal} does not equal the net value {NetValue}");
            if (TaxAmountTotal != TaxValue)
                throw new InvalidOperationException($"The tax analysis total {TaxAmountTotal} does not equal the tax value {TaxValue}");
        }

        /// <summary>
        /// Posts the invoice to the ledger.
        /// </summary>
        public void Update()
        {
            Store(PostedTable, null, "PostedTranID", 0);
        }

        internal virtual Dictionary<string, object> HeaderRow() => new Dictionary<string, object>
        {
            ["InstrumentNo"] = InstrumentNo, ["SecondReferenceNo"] = SecondReferenceNo, ["InstrumentDate"] = InstrumentDate, ["DueDate"] = DueDate,
            ["NetValue"] = NetValue, ["TaxValue"] = TaxValue, ["DiscountDays"] = DiscountDays, ["DiscountPercent"] = DiscountPercent,
            ["DiscountValue"] = DiscountValue, ["Queried"] = Queried
        };

        /// <summary>
        /// Writes the header row into the table (replacing the row with that id when there is one) and its analysis rows linked by link_column.
        /// </summary>
        internal long Store(string table, KeyValuePair<string, object>? link, string link_column, long id)
        {
            var header = HeaderRow();
            if (link.HasValue) header[link.Value.Key] = link.Value.Value;
            if (id != 0)
            {
                Execute($"DELETE FROM [{table}] WHERE [{table}ID] = @p0", id);
                Execute($"DELETE FROM [{Ledger}NominalAnalysis] WHERE [{link_column}] = @p0", id);
                Execute($"DELETE FROM [{Ledger}TaxAnalysis] WHERE [{link_column}] = @p0", id);
                header[table + "ID"] = id;
            }
            id = Insert(table, header);
            foreach (var row in NominalItems.Select(item => item.Row()).Concat(TaxAnalysisItems.Select(item => item.Row())))
            {
                row[link_column] = id;
                Insert(Ledger + (row.ContainsKey("TaxCode") ? "TaxAnalysis" : "NominalAnalysis"), row);
            }
            return id;
        }

        public void Dispose()
        {
            TaxAnalysisItems.Clear();
        }
    }

    public abstract class TradingInstrument<TNominal> : TradingInstrument where TNominal : NominalAnalysisItem, new()
    {
        public List<TNominal> NominalAnalysisItems { get; } = new List<TNominal>();

        internal override IEnumerable<NominalAnalysisItem> NominalItems => NominalAnalysisItems;

        public TNominal AddNewNominalAnalysisItem()
        {
            var item = new TNominal();
            NominalAnalysisItems.Add(item);
            return item;
        }
    }

    /// <summary>
    /// A pending batch's header row.
    /// </summary>
    public abstract class PendingBatchHeader : IDisposable
    {
        internal long Id { get; set; }
        public string BatchTitle { get; set; }
        internal abstract string Table { get; }

        internal static TBatch[] FetchAll<TBatch>() where TBatch : PendingBatchHeader, new()
        {
            var table = new TBatch().Table;
            return Select($"SELECT * FROM [{table}] ORDER BY [{table}ID]").Select(row => new TBatch { Id = ToLong(row[table + "ID"]), BatchTitle = ToText(row["BatchTitle"]) }).ToArray();
        }

        public void Update()
        {
            Execute($"UPDATE [{Table}] SET BatchTitle = @p0 WHERE [{Table}ID] = @p1", BatchTitle, Id);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// An item of a pending batch: SaveItem and Update store its instrument under the batch.
    /// </summary>
    public abstract class PendingBatchItem<TInstrument> where TInstrument : TradingInstrument, new()
    {
        private readonly PendingBatchHeader _header;
        private long _id;

        protected PendingBatchItem(PendingBatchHeader header)
        {
            _header = header;
        }

        public TInstrument Instrument { get; } = new TInstrument();

        public void SaveItem()
        {
            _id = Instrument.Store(_header.Table + "Item", new KeyValuePair<string, object>(_header.Table + "ID", _header.Id), "BatchItemID", _id);
        }

        public void Update()
        {
            SaveItem();
        }
    }

    public abstract class PendingBatchEntry<TItem, TInstrument> where TItem : PendingBatchItem<TInstrument> where TInstrument : TradingInstrument, new()
    {
        protected PendingBatchEntry(PendingBatchHeader header)
        {
            Header = header;
        }

        internal PendingBatchHeader Header { get; }
        protected ItemCollection<TItem> Items { get; } = new ItemCollection<TItem>();

        public abstract TItem CreateBatchItem();

        public void Update()
        {
            foreach (var item in Items) item.Update();
        }
    }

    /// <summary>
    /// Held while posting; the stand-in's company database is not shared with other users.
    /// </summary>
    public class LockingCoordinator
    {
        public bool IsLocked { get; private set; }

        /// <summary>
        /// Only sets IsLocked and locks no records; Sage 200's locking coordinator locks the
        /// records taking part in the posting.
        /// </summary>
        public void Lock()
        {
            IsLocked = true;
        }

        public void Unlock()
        {
            IsLocked = false;
        }
    }
}

namespace Sage.Accounting.SalesLedger
{
    using Sage.Accounting.Common;

    public class SalesInvoiceInstrument : TradingInstrument<NominalAnalysisItem>
    {
        public Customer Customer { get; set; }
        /// <summary>
        /// Nothing in this stub reads this flag and no credit limit is ever checked, so an invoice
        /// posts whatever the customer's balance; in Sage 200, posting a sales invoice that takes
        /// the customer over their credit limit throws unless this is set.
        /// </summary>
        public bool SuppressExceedsCreditLimitException { get; set; }

        internal override string Ledger => "SL";
        internal override string PostedTable => "SLPostedCustomerTran";
        internal override string AccountDescription => "customer";
        internal override bool HasAccount => Customer != null;

        internal override Dictionary<string, object> HeaderRow()
        {
            var row = base.HeaderRow();
            row["SLCustomerAccountID"] = Customer?.Id;
            row["CustomerAccountNumber"] = Customer?.AccountNumber;
            return row;
        }
    }

    public class SalesInvoiceInstrumentFactory
    {
        public static SalesInvoiceInstrumentFactory Factory { get; } = new SalesInvoiceInstrumentFactory();

        public SalesInvoiceInstrument CreateNew() => new SalesInvoiceInstrument();
    }

    public class PendingSalesUnspecifiedBatchEntry : PendingBatchHeader
    {
        internal override string Table => "SLPendingBatch";

        public PendingSalesInvoiceBatchEntry SpecifiedEntry => new PendingSalesInvoiceBatchEntry(this);
    }

    public class PendingSalesUnspecifiedBatchEntries : ItemCollection<PendingSalesUnspecifiedBatchEntry>
    {
    }

    public class PendingSalesUnspecifiedBatchEntriesFactory
    {
        public static PendingSalesUnspecifiedBatchEntriesFactory Factory { get; } = new PendingSalesUnspecifiedBatchEntriesFactory();

        public PendingSalesUnspecifiedBatchEntries FetchAllBatches()
        {
            var batches = new PendingSalesUnspecifiedBatchEntries();
            batches.AddRange(PendingBatchHeader.FetchAll<PendingSalesUnspecifiedBatchEntry>());
            return batches;
        }
    }

    public class PendingSalesInvoiceBatchItem : PendingBatchItem<SalesInvoiceInstrument>
    {
        internal PendingSalesInvoiceBatchItem(PendingBatchHeader header) : base(header) { }
    }

    public class PendingSalesInvoiceBatchEntry : PendingBatchEntry<PendingSalesInvoiceBatchItem, SalesInvoiceInstrument>
    {
        internal PendingSalesInvoiceBatchEntry(PendingBatchHeader header) : base(header) { }

        public ItemCollection<PendingSalesInvoiceBatchItem> SalesBatchItems => Items;

        public override PendingSalesInvoiceBatchItem CreateBatchItem() => new PendingSalesInvoiceBatchItem(Header);
    }
}

namespace Sage.Accounting.PurchaseLedger
{
    using Sage.Accounting.Common;

    public class PurchaseNominalAnalysisItem : NominalAnalysisItem
    {
        public string JobNumber { get; set; }
        public string JobHeaderCode { get; set; }

        internal override Dictionary<string, object> Row()
        {
            var row = base.Row();
            row["JobNumber"] = JobNumber;
            row["JobHeaderCode"] = JobHeaderCode;
            return row;
        }
    }

    public class PurchaseInvoiceInstrument : TradingInstrument<PurchaseNominalAnalysisItem>
    {
        public Supplier Supplier { get; set; }
        public bool AuthorisationRequired { get; set; }

        internal override string Ledger => "PL";
        internal override string PostedTable => "PLPostedSupplierTran";
        internal override string AccountDescription => "supplier";
        internal override bool HasAccount => Supplier != null;

        internal override Dictionary<string, object> HeaderRow()
        {
            var row = base.HeaderRow();
            row["PLSupplierAccountID"] = Supplier?.Id;
            row["SupplierAccountNumber"] = Supplier?.AccountNumber;
            row["AuthorisationRequired"] = AuthorisationRequired;
            return row;
        }
    }

    public class PurchaseInvoiceInstrumentFactory
    {
        public static PurchaseInvoiceInstrumentFactory Factory { get; } = new PurchaseInvoiceInstrumentFactory();

        public PurchaseInvoiceInstrument CreateNew() => new PurchaseInvoiceInstrument();
    }

    public class PendingPurchaseUnspecifiedBatchEntry : PendingBatchHeader
    {
        internal override string Table => "PLPendingBatch";

        public PendingPurchaseInvoiceBatchEntry SpecifiedEntry => new PendingPurchaseInvoiceBatchEntry(this);
    }

    public class PendingPurchaseUnspecifiedBatchEntries : ItemCollection<PendingPurchaseUnspecifiedBatchEntry>
    {
    }

    public class PendingPurchaseUnspecifiedBatchEntriesFactory
    {
        public static PendingPurchaseUnspecifiedBatchEntriesFactory Factory { get; } = new PendingPurchaseUnspecifiedBatchEntriesFactory();

        public PendingPurchaseUnspecifiedBatchEntries FetchAllBatches()
        {
            var batches = new PendingPurchaseUnspecifiedBatchEntries();
            batches.AddRange(PendingBatchHeader.FetchAll<PendingPurchaseUnspecifiedBatchEntry>());
            return batches;
        }
    }

    public class PendingPurchaseInvoiceBatchItem : PendingBatchItem<PurchaseInvoiceInstrument>
    {
        internal PendingPurchaseInvoiceBatchItem(PendingBatchHeader header) : base(header) { }
    }

    public class PendingPurchaseInvoiceBatchEntry : PendingBatchEntry<PendingPurchaseInvoiceBatchItem, PurchaseInvoiceInstrument>
    {
        internal PendingPurchaseInvoiceBatchEntry(PendingBatchHeader header) : base(header) { }

        public ItemCollection<PendingPurchaseInvoiceBatchItem> BatchItems => Items;

        public override PendingPurchaseInvoiceBatchItem CreateBatchItem() => new PendingPurchaseInvoiceBatchItem(Header);
    }
}

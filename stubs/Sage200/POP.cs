// Stand-in for Sage 200: purchase order processing. Goods received are booked against the supplier's
// outstanding order lines under a new GRN number; invoices are matched to received order lines and
// their GRN lines.
using System;
using System.Collections.Generic;
using System.Linq;
using Sage.Accounting.Common;
using Sage.Accounting.OrderProcessing;
using Sage.Accounting.PurchaseLedger;
using Sage.Accounting.Stock;
using Sage.Common.Collections.Generic;
using Sage.ObjectStore;
using static Sage.Common.Data.CompanyDatabase;

namespace Sage.Accounting.POP
{
    public enum POPConfirmationIntentEnum { POPConfirmationIntentNone = 0, POPConfirmationIntentQuery = 1 }

    public enum POPReceiptReturnAdjustmentPopulationLevelEnum { Minimal }

    public class POPOrderReturnLine
    {
        public POPConfirmationIntentEnum ConfirmationIntentType { get; internal set; }
    }

    public class POPReceiptReturnItem
    {
        internal long LineId { get; set; }
        public string OrderReturnNo { get; internal set; }
        public StockItem StockItem { get; internal set; }
        public string SupplierPartRef { get; internal set; }
        public string ItemDescription { get; internal set; }
        public LineTypeEnum LineType { get; internal set; }
        public decimal StockUnitOriginalQuantity { get; internal set; }
        public decimal StockUnitOutstandingQuantity { get; internal set; }
        public decimal StockUnitQuantity { get; set; }
    }

    public class POPReceiptReturnAdjustment : IDisposable
    {
        public bool DoGoodsReceived { get; set; }
        public bool ShowDirectDeliveryLines { get; set; }
        public DateTime AdjustmentDate { get; set; } = DateTime.Today;
        public string AdjustmentNarrative { get; set; }
        public Supplier Supplier { get; set; }
        public string SupplierGRNNo { get; set; }
        public long ProcessingWarehouseDbKey { get; set; }
        public string AdjustmentGRNNo { get; private set; }
        public ItemCollection<POPReceiptReturnItem> ReceiptReturnItems { get; } = new ItemCollection<POPReceiptReturnItem>();
        public LockingCoordinator LockingCoordinator { get; } = new LockingCoordinator();

        /// <summary>
        /// Loads the supplier's outstanding order lines (of the processing warehouse when one is set); each is set to receive all that is outstanding.
        /// </summary>
        public void PopulateReceiptReturns(POPReceiptReturnAdjustmentPopulationLevelEnum population_level)
        {
            ReceiptReturnItems.Clear();
            var rows = Select("SELECT l.*, o.DocumentNo FROM POPOrderReturnLine l INNER JOIN POPOrderReturn o ON o.POPOrderReturnID = l.POPOrderReturnID " +
                "WHERE o.PLSupplierAccountID = @p0 AND l.LineQuantity > l.ReceivedQuantity AND (@p1 = 0 OR l.WarehouseID = @p1) ORDER BY l.POPOrderReturnLineID",
                Supplier?.Id, ProcessingWarehouseDbKey);
            foreach (var row in rows)
            {
                var outstanding = ToDecimal(row["LineQuantity"]) - ToDecimal(row["ReceivedQuantity"]);
                ReceiptReturnItems.Add(new POPReceiptReturnItem
                {
                    LineId = ToLong(row["POPOrderReturnLineID"]),
                    OrderReturnNo = ToText(row["DocumentNo"]),
                    StockItem = row["ItemCode"] == null ? null : new StockItem { Code = ToText(row["ItemCode"]) },
                    SupplierPartRef = ToText(row["SupplierPartRef"]),
                    ItemDescription = ToText(row["ItemDescription"]),
                    LineType = (LineTypeEnum)ToLong(row["LineType"]),
                    StockUnitOriginalQuantity = ToDecimal(row["LineQuantity"]),
                    StockUnitOutstandingQuantity = outstanding,
                    StockUnitQuantity = outstanding
                });
            }
        }

        /// <summary>
        /// Books the items' quantities under a new GRN number and lowers the lines' outstanding quantities.
        /// </summary>
        public void Post()
        {
            if (ReceiptReturnItems.Count == 0)
                throw new InvalidOperationException("There are no items to receive");
            foreach (var item in ReceiptReturnItems.Where(item => item.StockUnitQuantity > item.StockUnitOutstandingQuantity))
                throw new InvalidOperationException($"The quantity {item.StockUnitQuantity} of '{item.ItemDescription}' on order {item.OrderReturnNo} is more than the {item.StockUnitOutstandingQuantity} outstanding");

            // In this stub the GRN number is one more than the count of distinct GRN numbers
            // already booked, padded to seven digits, so with five booked GRNs the next is
            // GRN0000006; Sage 200 allocates GRN numbers from its own document numbering.
            var grn_no = "GRN" + (ToLong(SelectFirst("SELECT COUNT(DISTINCT GRNNo) AS Count FROM POPGoodsReceived")["Count"]) + 1).ToString("D7");
            foreach (var item in ReceiptReturnItems.Where(item => item.StockUnitQuantity > 0))
            {
                Insert("POPGoodsReceived", new Dictionary<string, object>
                {
                    ["GRNNo"] = grn_no, ["SupplierGRNNo"] = SupplierGRNNo, ["POPOrderReturnLineID"] = item.LineId, ["ReceiptDate"] = AdjustmentDate,
                    ["Narrative"] = AdjustmentNarrative, ["Quantity"] = item.StockUnitQuantity, ["InvoicedQuantity"] = 0m
                });
                Execute("UPDATE POPOrderReturnLine SET ReceivedQuantity = ReceivedQuantity + @p0 WHERE POPOrderReturnLineID = @p1", item.StockUnitQuantity, item.LineId);
            }
            AdjustmentGRNNo = grn_no;
        }

        public void Dispose()
        {
            ReceiptReturnItems.Clear();
        }
    }

    public class POPMatchInvCredGRNLine
    {
        internal long Id { get; set; }
        internal decimal UninvoicedQuantity { get; set; }
        public string GRNNo { get; internal set; }
        public string SupplierGRNNo { get; internal set; }
        public bool IsSelected { get; set; }
    }

    public class POPInvCredItem
    {
        internal long LineId { get; set; }
        internal decimal UninvoicedQuantity { get; set; }
        public string DocumentNo { get; internal set; }
        public string ItemCode { get; internal set; }
        public string ItemDescription { get; internal set; }
        public LineTypeEnum LineType { get; internal set; }
        public POPOrderReturnLine POPOrderReturnLine { get; internal set; }
        public bool IsSelected { get; set; }
        public decimal InvoiceCreditQuantity { get; set; }
        public decimal NewDiscountedUnitPrice { get; set; }
        public List<POPMatchInvCredGRNLine> GRNLines { get; } = new List<POPMatchInvCredGRNLine>();
    }

    /// <summary>
    /// The items to invoice; Find narrows them to the Query's filters.
    /// </summary>
    public class POPInvCredItems : ItemCollection<POPInvCredItem>
    {
        public Query Query { get; } = new Query();

        public void Find()
        {
            Find(Query);
        }
    }

    public class POPMatchInvCredCoordinator : IDisposable
    {
        public bool MatchInvoices { get; set; }
        public Supplier Supplier { get; set; }
        public DateTime InvoiceCreditDate { get; set; } = DateTime.Today;
        public string InvoiceCreditNo { get; set; }
        public decimal InvCredGoodsValue { get; set; }
        public decimal InvCredTaxValue { get; set; }
        public POPInvCredItems InvCredItems { get; } = new POPInvCredItems();
        public LockingCoordinator LockingCoordinator { get; } = new LockingCoordinator();

        /// <summary>
        /// Loads the supplier's order lines that are received but not yet invoiced, with their GRN lines.
        /// </summary>
        public void PopulateInvCredItems()
        {
            InvCredItems.Clear();
            var rows = Select("SELECT l.*, o.DocumentNo FROM POPOrderReturnLine l INNER JOIN POPOrderReturn o ON o.POPOrderReturnID = l.POPOrderReturnID " +
                "WHERE o.PLSupplierAccountID = @p0 AND l.ReceivedQuantity > l.InvoicedQuantity ORDER BY l.POPOrderReturnLineID", Supplier?.Id);
            foreach (var row in rows)
            {
                var item = new POPInvCredItem
                {
                    LineId = ToLong(row["POPOrderReturnLineID"]),
                    UninvoicedQuantity = ToDecimal(row["ReceivedQuantity"]) - ToDecimal(row["InvoicedQuantity"]),
                    DocumentNo = ToText(row["DocumentNo"]),
                    ItemCode = ToText(row["ItemCode"]),
                    ItemDescription = ToText(row["ItemDescription"]),
                    LineType = (LineTypeEnum)ToLong(row["LineType"]),
                    POPOrderReturnLine = new POPOrderReturnLine { ConfirmationIntentType = (POPConfirmationIntentEnum)ToLong(row["ConfirmationIntentType"]) },
                    NewDiscountedUnitPrice = ToDecimal(row["UnitBuyingPrice"])
                };
                item.InvoiceCreditQuantity = item.UninvoicedQuantity;
                item.GRNLines.AddRange(Select("SELECT * FROM POPGoodsReceived WHERE POPOrderReturnLineID = @p0 AND Quantity > InvoicedQuantity ORDER BY POPGoodsReceivedID", item.LineId)
                    .Select(grn => new POPMatchInvCredGRNLine { Id = ToLong(grn["POPGoodsReceivedID"]), GRNNo = ToText(grn["GRNNo"]), SupplierGRNNo = ToText(grn["SupplierGRNNo"]), UninvoicedQuantity = ToDecimal(grn["Quantity"]) - ToDecimal(grn["InvoicedQuantity"]) }));
                InvCredItems.Add(item);
            }
        }

        /// <summary>
        /// Records the selected items' invoiced quantities against their order lines and selected GRN lines, and returns
        /// a pending purchase invoice batch entry whose first item's instrument carries the invoice.
        /// </summary>
        public PendingPurchaseInvoiceBatchEntry Post()
        {
            var selected = InvCredItems.Where(item => item.IsSelected).ToList();
            if (selected.Count == 0)
                throw new InvalidOperationException("No items are selected to invoice");
            foreach (var item in selected.Where(item => item.InvoiceCreditQuantity > item.UninvoicedQuantity))
                throw new InvalidOperationException($"The quantity {item.InvoiceCreditQuantity} of '{item.ItemDescription}' on order {item.DocumentNo} is more than the {item.UninvoicedQuantity} received and not invoiced");

            foreach (var item in selected)
            {
                Execute("UPDATE POPOrderReturnLine SET InvoicedQuantity = InvoicedQuantity + @p0 WHERE POPOrderReturnLineID = @p1", item.InvoiceCreditQuantity, item.LineId);
                var remaining = item.InvoiceCreditQuantity;
                foreach (var grn_line in item.GRNLines.Where(line => line.IsSelected))
                {
                    var quantity = Math.Min(remaining, grn_line.UninvoicedQuantity);
                    Execute("UPDATE POPGoodsReceived SET InvoicedQuantity = InvoicedQuantity + @p0 WHERE POPGoodsReceivedID = @p1", quantity, grn_line.Id);
                    remaining -= quantity;
                }
            }

            var entry = new PendingPurchaseInvoiceBatchEntry(null);
            var batch_item = entry.CreateBatchItem();
            batch_item.Instrument.Supplier = Supplier;
            batch_item.Instrument.InstrumentDate = InvoiceCreditDate;
            batch_item.Instrument.InstrumentNo = InvoiceCreditNo;
            batch_item.Instrument.NetValue = InvCredGoodsValue;
            batch_item.Instrument.TaxValue = InvCredTaxValue;
            entry.BatchItems.Add(batch_item);
            return entry;
        }

        public void Dispose()
        {
            InvCredItems.Clear();
        }
    }

    /// <summary>
    /// The company's purchase order processing settings.
    /// </summary>
    public class POPSetting : IDisposable
    {
        public bool MatchInvCredToOrdRetOnly => Convert.ToBoolean(SelectFirst("SELECT MatchInvCredToOrdRetOnly FROM POPSetting")?["MatchInvCredToOrdRetOnly"] ?? false);

        public void Dispose()
        {
        }
    }
}

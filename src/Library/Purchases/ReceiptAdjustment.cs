using System;
using System.Collections.Generic;
using System.Reflection;

namespace PriraTor.Connectors.Sage200.Library.Purchases
{
    /// <summary>
    /// Goods received against a supplier's purchase orders.
    /// </summary>
    [Obfuscation(Exclude = true)]
    internal sealed class ReceiptAdjustment
    {
        public string SupplierCode { get; set; }
        public DateTime? Date { get; set; }
        public string Narrative { get; set; }
        public string SupplierGRN { get; set; }
        public string WarehouseName { get; set; }
        public List<ReceiptAdjustmentItem> Items { get; } = new List<ReceiptAdjustmentItem>();
    }

    /// <summary>
    /// One received line. OrderNo picks the order; StockCode, SupplierPartReference or Description
    /// picks the line. A missing ReceiveQuantity receives all that is outstanding.
    /// </summary>
    [Obfuscation(Exclude = true)]
    internal sealed class ReceiptAdjustmentItem
    {
        public string OrderNo { get; set; }
        public string StockCode { get; set; }
        public string SupplierPartReference { get; set; }
        public string Description { get; set; }
        public decimal? ReceiveQuantity { get; set; }
    }
}

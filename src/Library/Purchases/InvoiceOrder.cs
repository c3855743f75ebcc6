using System;
using System.Collections.Generic;
using System.Reflection;

namespace PriraTor.Connectors.Sage200.Library.Purchases
{
    /// <summary>
    /// A supplier invoice for received purchase order lines.
    /// </summary>
    [Obfuscation(Exclude = true)]
    internal sealed class InvoiceOrder
    {
        public string SupplierCode { get; set; }
        public DateTime? Date { get; set; }
        public string Reference { get; set; }
        public decimal? NetAmount { get; set; }
        public decimal? TaxAmount { get; set; }
        public List<InvoiceOrderItem> Items { get; } = new List<InvoiceOrderItem>();
    }

    /// <summary>
    /// One invoiced line. OrderNo picks the order, ItemCode or Description the line, and GRN or
    /// SupplierGRN the goods received line it is invoiced against.
    /// </summary>
    [Obfuscation(Exclude = true)]
    internal sealed class InvoiceOrderItem
    {
        public string OrderNo { get; set; }
        public string ItemCode { get; set; }
        public string Description { get; set; }
        public string GRN { get; set; }
        public string SupplierGRN { get; set; }
        public decimal? Quantity { get; set; }
        public decimal? DiscountUnitPrice { get; set; }
    }
}

/*
 * Holds one purchase invoice's header values, nominal lines and tax lines, which
 * PurchaseLedger.PopulateInvoice copies onto a Sage invoice instrument; null or empty values are
 * skipped there, so any left unset keep the instrument's defaults.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace PriraTor.Connectors.Sage200.Library.Purchases
{
    [Obfuscation(Exclude = true)]
    internal sealed class PurchaseInvoice
    {
        public string SupplierCode { get; set; }
        public DateTime? InvoiceDate { get; set; }
        public DateTime? DueDate { get; set; }
        public string Reference { get; set; }
        public string SecondReference { get; set; }
        public decimal? NetAmount { get; set; }
        public decimal? VatAmount { get; set; }
        public decimal? DiscountAmount { get; set; }
        public decimal? DiscountPercent { get; set; }
        public short? DiscountDays { get; set; }
        public bool RequiresAuthorisation { get; set; }
        /// <summary>
        /// Written to the instrument's Queried property, unless it is null or empty.
        /// </summary>
        public string Query { get; set; }
        public List<PurchaseLineItem> LineItems { get; } = new List<PurchaseLineItem>();
        public List<PurchaseTaxItem> TaxItems { get; } = new List<PurchaseTaxItem>();
    }
}

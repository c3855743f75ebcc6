/*
 * Plain property bags holding one nominal line and one tax line of an incoming sales invoice, read
 * field by field by SalesLedger.PopulateInvoice.
 */
namespace PriraTor.Connectors.Sage200.Library.Sales
{
    [System.Reflection.Obfuscation(Exclude = true)]
    sealed class SalesLineItem
    {
        public decimal Amount { get; set; }
        public string Code { get; set; }
        public string CostCentre { get; set; }
        public string Department { get; set; }
        public string Narrative { get; set; }
    }


    [System.Reflection.Obfuscation(Exclude = true)]
    sealed class SalesTaxItem
    {
        /// <summary>
        /// Narrowed to short when the tax code is looked up.
        /// </summary>
        public int Code { get; set; }
        public decimal NetAmount { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal TaxAmount { get; set; }
    }

    
}

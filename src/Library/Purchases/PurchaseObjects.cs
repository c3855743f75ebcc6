namespace PriraTor.Connectors.Sage200.Library.Purchases
{
    /// <summary>
    /// Carries one nominal analysis line. Code, CostCentre and Department together pick the nominal
    /// account; JobNumber and JobHeaderCode, when given, go to the line's job fields.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    sealed class PurchaseLineItem
    {
        public decimal Amount { get; set; }
        public string JobNumber { get; set; }
        public string JobHeaderCode { get; set; }
        public string Code { get; set; }
        public string CostCentre { get; set; }
        public string Department { get; set; }
        public string Narrative { get; set; }
    }


    /// <summary>
    /// Carries one tax analysis line. Code must fit in a short to be looked up.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    sealed class PurchaseTaxItem
    {
        public int Code { get; set; }
        public decimal NetAmount { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal TaxAmount { get; set; }
    }
}

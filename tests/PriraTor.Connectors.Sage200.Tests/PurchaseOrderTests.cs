/*
 * Receives purchase order lines into goods received notes, then invoices them, checking the
 * quantities stored on each order line by its ID. Receipt lines name an order number and identify
 * the item by stock code, supplier part reference or description. Invoice lines additionally name
 * a GRN or supplier GRN unless POPSetting turns off matching to receipts. Any line that cannot be
 * matched fails the whole upload with one user error, and nothing from that upload is written.
 */
using System.Linq;
using PriraTor.Connectors.Sdk.Core;
using Xunit;

namespace PriraTor.Connectors.Sage200.Tests
{
    public class PurchaseOrderTests
    {
        /// <summary>
        /// Both lines are on order 0000000001: the first is matched by stock code and the second by
        /// supplier part reference. Receipt lines also use the "Invoice Lines/Line[n]" paths.
        /// </summary>
        private static readonly string[] RECEIPT =
        {
            "Supplier Code=CON001", "Date=2026-12-03", "Supplier GRN=DN-1", "Warehouse Name=Home",
            "Invoice Lines/Line[1]/Order No=0000000001", "Invoice Lines/Line[1]/Item Code=PAPER001", "Invoice Lines/Line[1]/Receive Quantity=10",
            "Invoice Lines/Line[2]/Order No=0000000001", "Invoice Lines/Line[2]/Supplier Part Reference=CS-PEN-BLU", "Invoice Lines/Line[2]/Receive Quantity=12"
        };

        private static readonly string[] INVOICE =
        {
            "Supplier Code=CON001", "Reference=INV-9", "Date=2026-12-05", "Net Amount=49.40", "Tax Amount=9.88",
            "Invoice Lines/Line[1]/Order No=0000000001", "Invoice Lines/Line[1]/Item Code=PAPER001", "Invoice Lines/Line[1]/Invoice Quantity=10", "Invoice Lines/Line[1]/GRN=GRN0000001",
            "Invoice Lines/Line[2]/Order No=0000000001", "Invoice Lines/Line[2]/Description=Ballpoint Pens Blue", "Invoice Lines/Line[2]/Supplier GRN=DN-1"
        };

        private static string Received(TestHost host, int line_id) => Quantity(host, line_id, "ReceivedQuantity");

        /// <summary>
        /// Reads one column of the single POPOrderReturnLine row with that ID, parsing the stored
        /// string as a decimal before formatting it.
        /// </summary>
        private static string Quantity(TestHost host, int line_id, string column) => decimal.Parse((string)host.Rows("POPOrderReturnLine", "POPOrderReturnLineID = " + line_id).Single()[column]).ToString();

        [Fact]
        public void Receive_BooksTheMatchedLinesUnderANewGrn()
        {
            using (var host = new TestHost())
            {
                Assert.Equal(ActionResult.Success, host.Upload("ReceivePurchaseOrderItems", RECEIPT));

                Assert.Equal("GRN0000001", host.DocumentReferences.Single(reference => reference.Id == "DOCID").Value);
                Assert.Equal(new[] { "10", "12", "0" }, new[] { 1, 2, 3 }.Select(line_id => Received(host, line_id)));
                Assert.All(host.Rows("POPGoodsReceived"), row => Assert.Equal("DN-1", row["SupplierGRNNo"]));
            }
        }

        [Fact]
        public void Invoice_MatchesReceivedLinesAndTheirGrnLines_AndPostsTheInvoice()
        {
            using (var host = new TestHost())
            {
                Assert.Equal(ActionResult.Success, host.Upload("ReceivePurchaseOrderItems", RECEIPT));
                Assert.Equal(ActionResult.Success, host.Upload("InvoicePurchaseOrderItems", INVOICE));

                Assert.Equal("INV-9", host.DocumentReferences.Last().Value);
                Assert.Equal(new[] { "10", "12" }, new[] { 1, 2 }.Select(line_id => Quantity(host, line_id, "InvoicedQuantity")));
                // Every GRN row ends fully invoiced, its InvoicedQuantity equal to its Quantity.
                Assert.All(host.Rows("POPGoodsReceived"), row => Assert.Equal(row["Quantity"], row["InvoicedQuantity"]));
                var invoice = host.Rows("PLPostedSupplierTran").Single();
                Assert.Equal("INV-9", invoice["InstrumentNo"]);
                Assert.Equal(49.40m, decimal.Parse((string)invoice["NetValue"]));
            }
        }

        [Fact]
        public void Receive_PrefersTheLineWithTheExactOutstandingQuantity()
        {
            using (var host = new TestHost())
            {
                Assert.Equal(ActionResult.Success, host.Upload("ReceivePurchaseOrderItems", "Supplier Code=SUP001",
                    "Invoice Lines/Line[1]/Order No=0000000004", "Invoice Lines/Line[1]/Item Code=PAPER001", "Invoice Lines/Line[1]/Receive Quantity=8"));

                Assert.Equal("0", Received(host, 6));
                Assert.Equal("8", Received(host, 7));
            }
        }

        [Theory]
        [InlineData("Line[1]/Order No=0000000003|Line[1]/Item Code=PEN001", "Line type 'LineTypePartDelivery' is not supported")]
        [InlineData("Line[1]/Order No=0000000001|Line[1]/Item Code=BOARD001", "Could not find a matching order item")]
        [InlineData("Line[1]/Order No=0000000001|Line[1]/Item Code=PAPER001|Line[2]/Item Code=PEN001", "a valid Order No is required")]
        [InlineData("Line[1]/Order No=0000000001", "a Stock Code, Supplier Part Reference, or Description is required")]
        [InlineData("Line[1]/Order No=0000000001|Line[1]/Item Code=PAPER001|Warehouse Name=Nowhere", "Warehouse does not exist: Nowhere")]
        public void Receive_RefusesLinesItCannotBook_AndBooksNothing(string fields, string message)
        {
            using (var host = new TestHost())
            {
                var lines = fields.Split('|').Select(field => field.StartsWith("Line") ? "Invoice Lines/" + field : field);
                Assert.Equal(ActionResult.Error, host.Upload("ReceivePurchaseOrderItems", lines.Concat(new[] { "Supplier Code=CON001" }).ToArray()));

                Assert.Contains(message, host.Context.UserErrorMessages.Single());
                Assert.Empty(host.Rows("POPGoodsReceived"));
            }
        }

        [Theory]
        [InlineData("Invoice Lines/Line[2]/Supplier GRN=", "GRN and/or SupplierGRN is required")]
        [InlineData("Invoice Lines/Line[2]/Supplier GRN=DN-404", "Could not find a matching GRN line for order item")]
        [InlineData("Invoice Lines/Line[2]/Description=Delivery charge", "Could not find matching order item")]
        public void Invoice_RefusesLinesItCannotMatch_AndInvoicesNothing(string field, string message)
        {
            using (var host = new TestHost())
            {
                Assert.Equal(ActionResult.Success, host.Upload("ReceivePurchaseOrderItems", RECEIPT));
                Assert.Equal(ActionResult.Error, host.Upload("InvoicePurchaseOrderItems", INVOICE.Concat(new[] { field }).ToArray()));

                Assert.Contains(message, host.Context.UserErrorMessages.Single());
                Assert.Equal("0", Quantity(host, 1, "InvoicedQuantity"));
                Assert.Empty(host.Rows("PLPostedSupplierTran"));
            }
        }

        [Fact]
        public void Invoice_GivesEachItemItsOwnOrderLine()
        {
            using (var host = new TestHost())
            {
                Assert.Equal(ActionResult.Success, host.Upload("ReceivePurchaseOrderItems", "Supplier Code=SUP001", "Supplier GRN=SO-1",
                    "Invoice Lines/Line[1]/Order No=0000000004", "Invoice Lines/Line[1]/Item Code=PAPER001", "Invoice Lines/Line[1]/Receive Quantity=5",
                    "Invoice Lines/Line[2]/Order No=0000000004", "Invoice Lines/Line[2]/Item Code=PAPER001", "Invoice Lines/Line[2]/Receive Quantity=8"));

                Assert.Equal(ActionResult.Success, host.Upload("InvoicePurchaseOrderItems", "Supplier Code=SUP001", "Reference=SO-INV-1",
                    "Invoice Lines/Line[1]/Order No=0000000004", "Invoice Lines/Line[1]/Item Code=PAPER001", "Invoice Lines/Line[1]/Invoice Quantity=5", "Invoice Lines/Line[1]/Supplier GRN=SO-1",
                    "Invoice Lines/Line[2]/Order No=0000000004", "Invoice Lines/Line[2]/Item Code=PAPER001", "Invoice Lines/Line[2]/Invoice Quantity=8", "Invoice Lines/Line[2]/Supplier GRN=SO-1"));
                Assert.Equal(new[] { "5", "8" }, new[] { 6, 7 }.Select(line_id => Quantity(host, line_id, "InvoicedQuantity")));
            }
        }

        [Fact]
        public void Invoice_MatchesAFreeTextLineByItsDescription()
        {
            using (var host = new TestHost())
            {
                // Opening the session first makes the database available before the insert below
                // runs.
                host.Session();
                // Adds an order line described as Installation, read back below as
                // POPOrderReturnLineID 8.
                host.Execute("INSERT INTO POPOrderReturnLine VALUES (8, 1, 2, NULL, 'Installation', NULL, 0, 0, 40.00, 1, 0, 0)");
                Assert.Equal(ActionResult.Success, host.Upload("ReceivePurchaseOrderItems", "Supplier Code=CON001", "Supplier GRN=DN-2",
                    "Invoice Lines/Line[1]/Order No=0000000001", "Invoice Lines/Line[1]/Description=Delivery charge", "Invoice Lines/Line[1]/Receive Quantity=1",
                    "Invoice Lines/Line[2]/Order No=0000000001", "Invoice Lines/Line[2]/Description=Installation", "Invoice Lines/Line[2]/Receive Quantity=1"));

                Assert.Equal(ActionResult.Success, host.Upload("InvoicePurchaseOrderItems", "Supplier Code=CON001", "Reference=INV-10",
                    "Invoice Lines/Line[1]/Order No=0000000001", "Invoice Lines/Line[1]/Description=Installation", "Invoice Lines/Line[1]/Supplier GRN=DN-2"));
                Assert.Equal(new[] { "0", "1" }, new[] { 3, 8 }.Select(line_id => Quantity(host, line_id, "InvoicedQuantity")));
            }
        }

        [Fact]
        public void Invoice_NeedsNoGrnWhenTheCompanyDoesNotMatchToReceipts()
        {
            using (var host = new TestHost())
            {
                Assert.Equal(ActionResult.Success, host.Upload("ReceivePurchaseOrderItems", RECEIPT));
                // Turns off invoice matching to receipts for the company after the goods are
                // received.
                host.Execute("UPDATE POPSetting SET MatchInvCredToOrdRetOnly = 0");

                Assert.Equal(ActionResult.Success, host.Upload("InvoicePurchaseOrderItems", INVOICE.Concat(new[] { "Invoice Lines/Line[2]/Supplier GRN=" }).ToArray()));
                Assert.Equal("12", Quantity(host, 2, "InvoicedQuantity"));
            }
        }
    }
}

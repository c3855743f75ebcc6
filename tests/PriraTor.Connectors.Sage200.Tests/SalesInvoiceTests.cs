/*
 * Checks the "SalesInvoice" upload three ways: posted straight to the ledger, stored in a named
 * pending batch, or refused with nothing written. Each test starts its own TestHost and uploads
 * the shared INVOICE lines, adding one extra line where needed. It then reads the connector's
 * tables back as text through host.Rows and compares the values.
 */
using System;
using System.Linq;
using PriraTor.Connectors.Sdk.Core;
using Xunit;

namespace PriraTor.Connectors.Sage200.Tests
{
    public class SalesInvoiceTests
    {
        private static readonly string[] INVOICE =
        {
            "Customer Code=ABS001", "Invoice Date=2026-12-01", "Reference=SI-1", "Net Amount=150.00", "VAT Amount=30.00",
            "Invoice Lines/Line[1]/Net Amount=100", "Invoice Lines/Line[1]/Code=4000", "Invoice Lines/Line[1]/Narrative=Parts",
            "Invoice Lines/Line[2]/Net Amount=50", "Invoice Lines/Line[2]/Code=4000", "Invoice Lines/Line[2]/Cost Centre=NTH", "Invoice Lines/Line[2]/Department=SAL",
            "Tax Lines/Tax[1]/Code=1", "Tax Lines/Tax[1]/Net Amount=150", "Tax Lines/Tax[1]/Tax Amount=30"
        };

        [Fact]
        public void Upload_PostsTheInvoiceAndItsAnalysisToTheLedger()
        {
            using (var host = new TestHost())
            {
                Assert.Equal(ActionResult.Success, host.Upload("SalesInvoice", INVOICE));

                // Single also asserts that exactly one posted customer transaction exists.
                var transaction = host.Rows("SLPostedCustomerTran").Single();
                Assert.Equal("ABS001", transaction["CustomerAccountNumber"]);
                Assert.Equal("SI-1", transaction["InstrumentNo"]);
                // Rows returns every value as text, so dates and amounts are parsed before
                // comparing, which keeps the checks independent of how the text is formatted.
                Assert.Equal(new DateTime(2026, 12, 1), DateTime.Parse((string)transaction["InstrumentDate"]));
                Assert.Equal(150m, decimal.Parse((string)transaction["NetValue"]));
                Assert.Equal(30m, decimal.Parse((string)transaction["TaxValue"]));

                var nominal = host.Rows("SLNominalAnalysis").Select(row => $"{row["AccountNumber"]}/{row["AccountCostCentre"]}/{row["AccountDepartment"]} {decimal.Parse((string)row["Amount"])} {row["Narrative"]} {row["PostedTranID"]}");
                // Assert.Equal on sequences compares element by element, so the two rows must come
                // back in this order, both tied to PostedTranID 1.
                Assert.Equal(new[] { "4000// 100 Parts 1", "4000/NTH/SAL 50  1" }, nominal);
                var tax = host.Rows("SLTaxAnalysis").Single();
                Assert.Equal("1", tax["TaxCode"]);
                Assert.Equal(30m, decimal.Parse((string)tax["TaxAmount"]));
                // A direct posting must leave no pending batch item behind.
                Assert.Empty(host.Rows("SLPendingBatchItem"));
            }
        }

        [Fact]
        public void Upload_WithBatchName_StoresTheInvoiceInThatBatchNotTheLedger()
        {
            using (var host = new TestHost())
            {
                // "Batch Name" is appended after the INVOICE lines, so the same invoice goes to
                // the demo batch instead.
                Assert.Equal(ActionResult.Success, host.Upload("SalesInvoice", INVOICE.Concat(new[] { "Batch Name=Demo Sales Batch" }).ToArray()));

                var item = host.Rows("SLPendingBatchItem").Single();
                Assert.Equal("1", item["SLPendingBatchID"]);
                Assert.Equal("SI-1", item["InstrumentNo"]);
                // The filter text goes straight to SearchTable, so only the two analysis rows
                // linked to this batch item are counted.
                Assert.Equal(2, host.Rows("SLNominalAnalysis", "BatchItemID = " + item["SLPendingBatchItemID"]).Count);
                Assert.Empty(host.Rows("SLPostedCustomerTran"));
            }
        }

        /// <summary>
        /// Each case adds one line after INVOICE's, so its value is the one set last for that
        /// field. The "DateTime" case only checks that the message contains that word.
        /// </summary>
        [Theory]
        [InlineData("Invoice Lines/Line[2]/Code=9999", "Could not find nominal code: Code=9999; CostCentre=NTH; Department=SAL")]
        [InlineData("Tax Lines/Tax[1]/Code=9", "Could not find tax code: 9")]
        [InlineData("Batch Name=No Such Batch", "Pending sales batch does not exist: No Such Batch")]
        [InlineData("Invoice Date=31st of Never", "DateTime")]
        [InlineData("Net Amount=140.00", "The nominal analysis total 150 does not equal the net value 140")]
        public void Upload_RefusesWhatItCannotPost_AndWritesNothing(string field, string message)
        {
            using (var host = new TestHost())
            {
                Assert.Equal(ActionResult.Failure, host.Upload("SalesInvoice", INVOICE.Concat(new[] { field }).ToArray()));

                // Single requires exactly one user error message in the context.
                Assert.Contains(message, host.Context.UserErrorMessages.Single());
                Assert.Empty(host.Rows("SLPostedCustomerTran"));
                Assert.Empty(host.Rows("SLPendingBatchItem"));
            }
        }
    }
}

/*
 * Uploads a purchase invoice given as "path=value" fields and checks what lands in the ledger
 * tables. Without a batch name it becomes a posted supplier transaction with nominal and tax
 * analysis rows. With a batch name it becomes a pending batch item whose nominal rows point at
 * that item, and nothing is posted. Invoices that cannot be posted return Error, give one user
 * error, and write to neither table.
 */
using System.Linq;
using PriraTor.Connectors.Sdk.Core;
using Xunit;

namespace PriraTor.Connectors.Sage200.Tests
{
    public class PurchaseInvoiceTests
    {
        /// <summary>
        /// Header fields are followed by indexed groups "Invoice Lines/Line[n]/..." and "Tax
        /// Lines/Tax[n]/...". The line nets 200 + 40 make the header net of 240, and the one tax
        /// line carries 48 on 240.
        /// </summary>
        private static readonly string[] INVOICE =
        {
            "Supplier Code=CON001", "Invoice Date=2026-12-02", "Due Date=2027-01-01", "Reference=PI-1", "Net Amount=240", "VAT Amount=48", "Requires Authorisation=true",
            "Invoice Lines/Line[1]/Net Amount=200", "Invoice Lines/Line[1]/Code=5000", "Invoice Lines/Line[1]/Cost Centre=STH", "Invoice Lines/Line[1]/Department=PUR",
            "Invoice Lines/Line[1]/Job Number=JOB042", "Invoice Lines/Line[1]/Job Header=MATERIALS",
            "Invoice Lines/Line[2]/Net Amount=40", "Invoice Lines/Line[2]/Code=7500", "Invoice Lines/Line[2]/Narrative=Stationery",
            "Tax Lines/Tax[1]/Code=1", "Tax Lines/Tax[1]/Net Amount=240", "Tax Lines/Tax[1]/Tax Amount=48"
        };

        [Fact]
        public void Upload_PostsTheInvoiceWithJobsAndAuthorisationToTheLedger()
        {
            using (var host = new TestHost())
            {
                Assert.Equal(ActionResult.Success, host.Upload("PurchaseInvoice", INVOICE));

                // "true" from the upload is stored as "True". NetValue is compared as a parsed
                // decimal, so the stored scale does not matter.
                var transaction = host.Rows("PLPostedSupplierTran").Single();
                Assert.Equal("CON001", transaction["SupplierAccountNumber"]);
                Assert.Equal("PI-1", transaction["InstrumentNo"]);
                Assert.Equal("True", transaction["AuthorisationRequired"]);
                Assert.Equal(240m, decimal.Parse((string)transaction["NetValue"]));

                var nominal = host.Rows("PLNominalAnalysis").Select(row => $"{row["AccountNumber"]}/{row["AccountCostCentre"]}/{row["AccountDepartment"]} {decimal.Parse((string)row["Amount"])} {row["Narrative"]} {row["JobNumber"]}/{row["JobHeaderCode"]}");
                Assert.Equal(new[] { "5000/STH/PUR 200  JOB042/MATERIALS", "7500// 40 Stationery /" }, nominal);
                Assert.Equal(48m, decimal.Parse((string)host.Rows("PLTaxAnalysis").Single()["TaxAmount"]));
            }
        }

        [Fact]
        public void Upload_WithBatchName_StoresTheInvoiceInThatBatchNotTheLedger()
        {
            using (var host = new TestHost())
            {
                Assert.Equal(ActionResult.Success, host.Upload("PurchaseInvoice", INVOICE.Concat(new[] { "Batch Name=Demo Purchase Batch" }).ToArray()));

                var item = host.Rows("PLPendingBatchItem").Single();
                // The named batch is the one with ID 1 in the seeded data; its two nominal rows
                // are found through BatchItemID.
                Assert.Equal("1", item["PLPendingBatchID"]);
                Assert.Equal("True", item["AuthorisationRequired"]);
                Assert.Equal(2, host.Rows("PLNominalAnalysis", "BatchItemID = " + item["PLPendingBatchItemID"]).Count);
                Assert.Empty(host.Rows("PLPostedSupplierTran"));
            }
        }

        /// <summary>
        /// Each case appends one field after INVOICE's own fields. The appended value wins, so
        /// ZZZ999 replaces CON001 as the supplier and "perhaps" replaces "true".
        /// </summary>
        [Theory]
        [InlineData("Supplier Code=ZZZ999", "The invoice has no supplier")]
        [InlineData("Batch Name=No Such Batch", "Pending purchase batch does not exist: No Such Batch")]
        [InlineData("Requires Authorisation=perhaps", "Not a boolean value: perhaps")]
        public void Upload_RefusesWhatItCannotPost_AndWritesNothing(string field, string message)
        {
            using (var host = new TestHost())
            {
                // Both tables are checked empty because a failed upload must write neither a
                // posted transaction nor a batch item.
                Assert.Equal(ActionResult.Error, host.Upload("PurchaseInvoice", INVOICE.Concat(new[] { field }).ToArray()));

                Assert.Contains(message, host.Context.UserErrorMessages.Single());
                Assert.Empty(host.Rows("PLPostedSupplierTran"));
                Assert.Empty(host.Rows("PLPendingBatchItem"));
            }
        }
    }
}

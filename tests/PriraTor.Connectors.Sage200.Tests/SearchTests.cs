/*
 * Exercises the connector's Session queries and the search dialog behind BrowseStaticFieldValue
 * against the demo company. The query test covers SearchTable filters, joins and row limits, plus
 * GetTableFields and GetTableNames. The dialog test arms a WinForms timer before each browse call.
 * When the visible Search_Form appears, the timer hands it to a callback that fills in fields and
 * clicks buttons by control name.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using PriraTor.Connectors.Sage200.Library.Types;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions.Upload;
using PriraTor.Connectors.Sdk.Core;
using Xunit;

namespace PriraTor.Connectors.Sage200.Tests
{
    public class SearchTests
    {
        [Fact]
        public void SearchTable_FiltersJoinsAndLimits()
        {
            using (var host = new TestHost())
            {
                var session = host.Session();

                // The filter uses bracketed column names, and a limit of 0 means no limit, as the
                // NLNominalAccount checks below show with 2 rows against all 6.
                var customers = session.SearchTable("SLCustomerAccount", null, "[CustomerAccountNumber] LIKE 'B%'", new[] { "CustomerAccountNumber", "CustomerAccountName" }, 0);
                Assert.Equal("BRO001", customers.Single()["CustomerAccountNumber"]);
                Assert.Equal("Bronson Furniture", customers.Single()["CustomerAccountName"]);

                // The join brings the return header into the query so that the filter can test its
                // column as [POPOrderReturn].[DocumentNo].
                var joins = new[] { new TableJoin { LeftTable = "POPOrderReturnLine", LeftColumn = "POPOrderReturnID", RightTable = "POPOrderReturn", RightColumn = "POPOrderReturnID" } };
                var lines = session.SearchTable("POPOrderReturnLine", joins, "[POPOrderReturn].[DocumentNo] = '0000000002'", new[] { "ItemDescription" }, 0);
                Assert.Equal("Whiteboard 1200mm", lines.Single()["ItemDescription"]);

                Assert.Equal(2, session.SearchTable("NLNominalAccount", null, "", new[] { "AccountNumber" }, 2).Count);
                Assert.Equal(6, session.SearchTable("NLNominalAccount", null, "", new[] { "AccountNumber" }, 0).Count);
            }
        }

        [Fact]
        public void GetTableFields_NamesTypesAndDescribesColumns_AndRefusesUnknownTable()
        {
            using (var host = new TestHost())
            {
                var session = host.Session();
                var fields = session.GetTableFields("SLCustomerAccount");

                // The expected order is alphabetical by description, which is why index 2 is the
                // account number and index 0 is the decimal credit limit.
                Assert.Equal(new[] { "Credit Limit", "Customer Account Name", "Customer Account Number", "SL Customer Account ID" }, fields.Select(field => field.Description));
                Assert.Equal("CustomerAccountNumber", fields[2].Name);
                Assert.Equal("String", fields[2].Type);
                Assert.Equal("Decimal", fields[0].Type);
                Assert.Contains("SYSTaxRate", session.GetTableNames());
                // xUnit's Assert.Throws<Exception> passes only for exactly Exception, not for a
                // subclass of it.
                Assert.Throws<Exception>(() => session.GetTableFields("NoSuchTable"));
            }
        }

        [Fact]
        public void BrowseStaticFieldValue_SearchDialogReturnsTheChosenCode_AndCancelKeepsTheValue()
        {
            using (var host = new TestHost())
            {
                var provider = host.Provider<IUploadDocument>("SalesInvoice");
                var field_set = host.Fields(provider);

                // The value starts as ABS001 and is passed by ref, so the browse call either
                // replaces it or leaves it alone.
                string value = "ABS001";
                // The driver is armed before the browse call. Its timer ticks run through the
                // WinForms message loop, so they can fire while the dialog is showing.
                DriveSearchDialog(form =>
                {
                    ((ComboBox)Control(form, "SearchField_ComboBox")).SelectedValue = "CustomerAccountNumber";
                    // Searching customer account numbers for "COM" and pressing OK must hand back
                    // COM001.
                    Control(form, "SearchValue_TextBox").Text = "COM";
                    ((Button)Control(form, "Search_Button")).PerformClick();
                    ((Button)Control(form, "OK_Button")).PerformClick();
                });
                Assert.Equal(ActionResult.Success, provider.BrowseStaticFieldValue(host.Context, host.ConnectionSettings, new Settings(), field_set, "Customer Code", ref value));
                Assert.Equal("COM001", value);

                // Browsing a nested tax line's "Code" field and pressing Cancel returns Cancel and
                // keeps COM001.
                var tax_line = field_set.GetFieldSet(new[] { "Tax Lines", "Tax[1]" });
                DriveSearchDialog(form => ((Button)Control(form, "Cancel_Button")).PerformClick());
                Assert.Equal(ActionResult.Cancel, provider.BrowseStaticFieldValue(host.Context, host.ConnectionSettings, new Settings(), tax_line, "Code", ref value));
                Assert.Equal("COM001", value);
            }
        }

        /// <summary>
        /// Find searches all child controls, and Single fails unless exactly one control has the
        /// name.
        /// </summary>
        private static Control Control(Form form, string name) => form.Controls.Find(name, true).Single();

        /// <summary>
        /// Plays the user on the next search dialog that opens.
        /// </summary>
        private static void DriveSearchDialog(Action<Form> user)
        {
            // With System.Windows.Forms in scope this is the WinForms timer, polling every 200 ms.
            var timer = new Timer { Interval = 200 };
            timer.Tick += (sender, args) =>
            {
                // Only a visible form named Search_Form counts. Until one appears the tick returns
                // and polling continues.
                var form = Application.OpenForms.OfType<Form>().FirstOrDefault(open_form => open_form.Name == "Search_Form" && open_form.Visible);
                if (form == null) return;
                // Stopping before the callback makes the user's actions run once only.
                timer.Stop();
                user(form);
            };
            timer.Start();
        }
    }
}

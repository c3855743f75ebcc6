/*
 * Exercises the lookup (IKfiBrowse) and validation (IValidation) providers against supplier and
 * customer tables. Settings are passed as "Id=Value" strings, and names in braces are filled from
 * host.Context.Values when the provider runs, so values can be set after the settings are built.
 * Results land in the display and hidden value lists, or in is_valid for validation. The last two
 * tests drive the settings forms through host.Chooser, whose Choose delegate returns the indexes
 * picked from the items shown; an empty array stands for a cancel.
 */
using System.Collections.Generic;
using System.Linq;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Core;
using Xunit;

namespace PriraTor.Connectors.Sage200.Tests
{
    public class LookupValidationTests
    {
        /// <summary>
        /// The whole string is one setting; {Supplier Code} is resolved from host.Context.Values at
        /// lookup time.
        /// </summary>
        private const string SUPPLIER_QUERY = "PrimaryQuery=SupplierAccountNumber = '{Supplier Code}'";
        /// <summary>
        /// Two settings held in one string, separated by '|' so that Lookup can split them apart.
        /// </summary>
        private const string SUPPLIER_FORMATS = "DisplayValueFormat={SupplierAccountName}|HiddenValueFormat={SupplierAccountNumber}";

        /// <summary>
        /// Prefixes the table setting and splits on '|', so each piece becomes one "Id=Value"
        /// setting. For example, "PrimaryQueryFallbackAction=Ignore|PrimaryQuery=..." yields
        /// TableName, PrimaryQueryFallbackAction and PrimaryQuery.
        /// </summary>
        private static ActionResult Lookup(TestHost host, string settings, List<string> display_values, List<string> hidden_values)
        {
            var provider = host.Provider<IKfiBrowse>();
            var kfi_settings = host.ActionSettings(provider, ("TableName=PLSupplierAccount|" + settings).Split('|'));
            return provider.GetFieldValues(host.Context, host.ConnectionSettings, kfi_settings, display_values, hidden_values);
        }

        [Fact]
        public void Lookup_ReturnsTheDisplayAndOutputValuesOfThePrimaryQuery()
        {
            using (var host = new TestHost())
            {
                var provider = host.Provider<IKfiBrowse>();
                var settings = host.ActionSettings(provider, "TableName=PLSupplierAccount", SUPPLIER_QUERY, "DisplayValueFormat=Supplier: {SupplierAccountName}", "HiddenValueFormat={SupplierAccountNumber}");
                // Set after the settings are built, which works because the placeholder is read
                // only when GetFieldValues runs.
                host.Context.Values["Supplier Code"] = "MAS001";
                var display_values = new List<string>();
                var hidden_values = new List<string>();

                Assert.Equal(ActionResult.Success, provider.GetFieldValues(host.Context, host.ConnectionSettings, settings, display_values, hidden_values));
                Assert.Equal(new[] { "Supplier: Mason Timber Merchants" }, display_values);
                Assert.Equal(new[] { "MAS001" }, hidden_values);

                // The field type and the hidden-data flag are derived from the same settings. With
                // HiddenValueFormat present, the field reports TextBrowse and says it returns
                // hidden data.
                provider.GetKfiFieldType(host.Context, host.ConnectionSettings, settings, out var field_type);
                provider.FieldReturnsHiddenData(host.Context, host.ConnectionSettings, settings, out var returns_hidden_data);
                Assert.Equal(KfiFieldTypes.TextBrowse, field_type);
                Assert.True(returns_hidden_data);
            }
        }

        [Fact]
        public void Lookup_AllItemsAsList_SortedByDisplayValue()
        {
            using (var host = new TestHost())
            {
                var display_values = new List<string>();
                var hidden_values = new List<string>();

                // Excluding CON001 leaves two suppliers. They come back ordered by name, Mason
                // before Superior, and each hidden value stays paired in position with its display
                // value.
                Assert.Equal(ActionResult.Success, Lookup(host, "PrimaryQuery=SupplierAccountNumber <> 'CON001'|PrimaryQueryResultType=All Items|DisplayAsList=true|DisplayValueFormat={SupplierAccountName}|HiddenValueFormat={SupplierAccountNumber}", display_values, hidden_values));
                Assert.Equal(new[] { "Mason Timber Merchants", "Superior Office Supplies" }, display_values);
                Assert.Equal(new[] { "MAS001", "SUP001" }, hidden_values);
            }
        }

        /// <summary>
        /// display_values starts holding the field's existing value. Keep Existing leaves "Old
        /// Value" even though MAS001 matches, while Replace Existing overwrites it. NONE01 matches
        /// nothing: Ignore leaves a blank result, and Show Available Items lists all three
        /// suppliers by name. No leading comma appears in that joined result, so the blank entry is
        /// not kept.
        /// </summary>
        [Theory]
        [InlineData("ExistingValueAction=Keep Existing", "Old Value", "MAS001", "Old Value")]
        [InlineData("ExistingValueAction=Replace Existing", "Old Value", "MAS001", "Mason Timber Merchants")]
        [InlineData("PrimaryQueryFallbackAction=Ignore", "", "NONE01", "")]
        [InlineData("PrimaryQueryFallbackAction=Show Available Items|DisplayAsList=true", "", "NONE01", "Concept Stationery Supplies,Mason Timber Merchants,Superior Office Supplies")]
        public void Lookup_ExistingValueAndFallbackActions(string settings, string existing_value, string supplier_code, string expected)
        {
            using (var host = new TestHost())
            {
                host.Context.Values["Supplier Code"] = supplier_code;
                var display_values = new List<string> { existing_value };

                Assert.Equal(ActionResult.Success, Lookup(host, settings + "|" + SUPPLIER_QUERY + "|" + SUPPLIER_FORMATS, display_values, new List<string>()));
                Assert.Equal(expected, string.Join(",", display_values));
            }
        }

        /// <summary>
        /// CON001 exists and NONE01 does not. Success When Exists makes is_valid true only for a
        /// found row, and Fail When Exists inverts that. The call itself returns Success in all
        /// four cases.
        /// </summary>
        [Theory]
        [InlineData("Success When Exists", "CON001", true)]
        [InlineData("Success When Exists", "NONE01", false)]
        [InlineData("Fail When Exists", "CON001", false)]
        [InlineData("Fail When Exists", "NONE01", true)]
        public void Validate_ByMode(string mode, string supplier_code, bool expected)
        {
            using (var host = new TestHost())
            {
                var provider = host.Provider<IValidation>();
                var settings = host.ActionSettings(provider, "TableName=PLSupplierAccount", "LookupQuery=SupplierAccountNumber = '{Supplier Code}'", "ValidationMode=" + mode);
                host.Context.Values["Supplier Code"] = supplier_code;

                // The lookup query reads the code from the context placeholder, not from the array
                // passed in.
                Assert.Equal(ActionResult.Success, provider.ValidateValues(host.Context, host.ConnectionSettings, settings, new[] { supplier_code }, new List<string>(), out var is_valid));
                Assert.Equal(expected, is_valid);
            }
        }

        /// <summary>
        /// The first case has a join with nothing after '=', which is reported as a user error. The
        /// second case has a query that is only a placeholder resolving to "", which is reported in
        /// the errors list instead. Both return Error with is_valid false.
        /// </summary>
        [Theory]
        [InlineData("TableJoins=PLSupplierAccount.PLSupplierAccountID=", "LookupQuery=1 = 1", "Table join is formatted incorrectly")]
        [InlineData("TableJoins=", "LookupQuery={Missing Value}", null)]
        public void Validate_RefusesAMalformedJoinOrABlankLookup(string joins, string lookup, string user_message)
        {
            using (var host = new TestHost())
            {
                var provider = host.Provider<IValidation>();
                var settings = host.ActionSettings(provider, "TableName=PLSupplierAccount", joins, lookup);
                // Only the second case's query uses this value; resolving it gives an empty lookup
                // query.
                host.Context.Values["Missing Value"] = "";
                var errors = new List<string>();

                Assert.Equal(ActionResult.Error, provider.ValidateValues(host.Context, host.ConnectionSettings, settings, new string[0], errors, out var is_valid));
                Assert.False(is_valid);
                if (user_message == null) Assert.Equal("Validation lookup must not be blank", errors.Single());
                else Assert.Contains(user_message, host.Context.UserErrorMessages.Single());
            }
        }

        [Fact]
        public void LookupSettings_BrowseTablesAndFieldsIntoEachSettingsForm()
        {
            using (var host = new TestHost())
            {
                var settings = host.ActionSettings(host.Provider<IKfiBrowse>());

                // No table is chosen yet, so browsing columns fails with a user error. TableName
                // must be set before any field-based browse.
                Assert.False(settings.Browse("DisplayColumns", host.Context, host.ConnectionSettings));
                Assert.Equal("View ID cannot be blank", host.Context.UserErrorMessages.Single());

                host.Chooser.Choose = items => new[] { items.IndexOf("PLSupplierAccount") };
                Assert.True(settings.Browse("TableName", host.Context, host.ConnectionSettings));
                Assert.Equal("PLSupplierAccount", settings["TableName"].Value);

                // Picks items 1 and 2 of each field list. The list entries begin with the field
                // name and a space, and the two picks give SupplierAccountName and
                // SupplierAccountNumber.
                host.Chooser.Choose = items => new[] { 1, 2 };
                foreach (var id in new[] { "DisplayColumns", "PrimaryQuery", "HiddenValueFormat" })
                    Assert.True(settings.Browse(id, host.Context, host.ConnectionSettings));
                Assert.StartsWith("SupplierAccountName ", host.Chooser.ItemsShown[1]);
                // Each setting joins the same two picks in its own form: a comma list for columns,
                // "name = ?" joined by AND for the query, and braced names joined by a space for
                // the format.
                Assert.Equal("SupplierAccountName,SupplierAccountNumber", settings["DisplayColumns"].Value);
                Assert.Equal("SupplierAccountName = ? AND SupplierAccountNumber = ?", settings["PrimaryQuery"].Value);
                Assert.Equal("{SupplierAccountName} {SupplierAccountNumber}", settings["HiddenValueFormat"].Value);

                // A cancel returns false and keeps the columns picked above.
                host.Chooser.Choose = items => new int[0];
                Assert.False(settings.Browse("DisplayColumns", host.Context, host.ConnectionSettings));
                Assert.Equal("SupplierAccountName,SupplierAccountNumber", settings["DisplayColumns"].Value);
            }
        }

        [Fact]
        public void ValidationSettings_BrowseTheTableAndAppendToTheLookupQuery()
        {
            using (var host = new TestHost())
            {
                var settings = host.ActionSettings(host.Provider<IValidation>());
                // A fresh validation form starts with this mode before anything is browsed.
                Assert.Equal("Success When Exists", settings["ValidationMode"].Value);

                host.Chooser.Choose = items => new[] { items.IndexOf("SLCustomerAccount") };
                Assert.True(settings.Browse("TableName", host.Context, host.ConnectionSettings));
                Assert.Equal("SLCustomerAccount", settings["TableName"].Value);

                // An existing query is kept, and the browse appends to it. Picking item 2 of the
                // SLCustomerAccount fields adds " AND CustomerAccountNumber = ? ", trailing space
                // included, unlike the lookup form's query.
                settings["LookupQuery"].Value = "CreditLimit > 0";
                host.Chooser.Choose = items => new[] { 2 };
                Assert.True(settings.Browse("LookupQuery", host.Context, host.ConnectionSettings));
                Assert.Equal("CreditLimit > 0 AND CustomerAccountNumber = ? ", settings["LookupQuery"].Value);
            }
        }
    }
}

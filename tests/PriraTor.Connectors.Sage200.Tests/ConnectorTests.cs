/*
 * Checks that creating a session opens the company named by the Company connection setting, and
 * that an unknown name gives Failure, no session and one user error naming it. It also checks that
 * browsing the Company setting stores the entry picked from the company list.
 */
using System.Linq;
using PriraTor.Connectors.Sdk.Core;
using Xunit;

namespace PriraTor.Connectors.Sage200.Tests
{
    public class ConnectorTests
    {
        [Fact]
        public void CreateSession_OpensTheNamedCompany_AndRefusesAnUnknownOne()
        {
            using (var host = new TestHost())
            {
                Assert.Equal("Demo Company", host.Session().CurrentCompany);

                // The name is changed after host.Session() has opened Demo Company, so the second
                // CreateSession call is the one that reads the unknown name.
                host.ConnectionSettings["Company"].Value = "No Such Company";
                Assert.Equal(ActionResult.Failure, host.Connector.CreateSession(host.Context, host.ConnectionSettings, out var session));
                Assert.Null(session);
                Assert.Contains("No Such Company", host.Context.UserErrorMessages.Single());
            }
        }

        [Fact]
        public void CompanySetting_BrowsesTheCompanyList_AndKeepsTheValueOnCancel()
        {
            using (var host = new TestHost())
            {
                // Clearing the value first shows that the Demo Company asserted below comes from
                // the chooser and not from the earlier setting.
                host.ConnectionSettings["Company"].Value = "";
                host.Chooser.Choose = items => new[] { items.IndexOf("Demo Company") };
                Assert.True(host.ConnectionSettings.Browse("Company", host.Context, host.ConnectionSettings));
                Assert.Equal("Demo Company", host.ConnectionSettings["Company"].Value);

                // An empty selection acts as a cancel: Browse returns false and the value picked
                // above stays.
                host.Chooser.Choose = items => new int[0];
                Assert.False(host.ConnectionSettings.Browse("Company", host.Context, host.ConnectionSettings));
                Assert.Equal("Demo Company", host.ConnectionSettings["Company"].Value);
            }
        }
    }
}

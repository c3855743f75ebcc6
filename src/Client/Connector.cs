using System;
using System.Collections.Generic;
using System.Linq;
using PriraTor.Connectors.Sage200.Client.Actions;
using PriraTor.Connectors.Sage200.Library;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.Sage200.Client
{
    /// <summary>
    /// The class the capture host loads: it defines the connection settings, hands the host the
    /// action providers and opens a Sage 200 session for each of their calls.
    /// </summary>
    public class Connector : IConnector
    {
        #region Constants

        private const string COMPANY = "Company";

        #endregion

        #region IConnector

        public bool SettingDefinitions(IContext context, ISettings setting_definitions)
        {
            setting_definitions.AddBrowseSetting(COMPANY, "Company", "Select the Sage 200 company to post to", ConnectorBrowseButtons.Button);
            setting_definitions.SettingBrowsing += OnSettingBrowsing;

            return true;
        }

        public IEnumerable<IActionProvider> GetActionProviders()
        {
            return new IActionProvider[]
            {
                new SalesInvoiceUploadProvider(this),
                new PurchaseInvoiceUploadProvider(this),
                new ReceivePurchaseOrderItemsUploadProvider(this),
                new InvoicePurchaseOrderItemsUploadProvider(this),
                new DefaultKfiBrowseProvider(this),
                new DefaultValidationProvider(this)
            };
        }

        #endregion

        #region Sessions

        /// <summary>
        /// Lists the companies in the host's chooser and sets the chosen name.
        /// </summary>
        private void OnSettingBrowsing(object sender, SettingBrowsingEventArgs e)
        {
            try
            {
                if (e.CurrentSetting.Id != COMPANY)
                {
                    return;
                }

                using (var session = new Session(e.Context))
                {
                    var company_names = session.GetCompanyNames().ToArray();

                    if (e.Context.FormTools.ShowChooseFromListForm("Sage 200 Companies", "Select Company", company_names, e.NewValue, out string chosen_name, null, e.Context.OwnerWindow) == ActionResult.Success)
                    {
                        e.NewValue = chosen_name;
                    }
                    else
                    {
                        e.Cancel = true;
                    }
                }
            }
            catch (Exception ex)
            {
                e.Context.LogException(LogLevel.Error, ex);
                e.Context.LogUserErrorMessage("OnSettingBrowsing Ex: " + ex.Message);
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Opens a new session on the company named by the connection settings. On any failure the
        /// exception is logged, the user is told and no session is returned.
        /// </summary>
        internal ActionResult CreateSession(IContext context, ISettings connection_settings, out Session session)
        {
            session = null;
            var new_session = new Session(context);

            try
            {
                new_session.Connect();
                new_session.CurrentCompany = connection_settings[COMPANY].Value;
                context.LogDebugMessage(LogLevel.Debug, "Connected to company: {0}", new_session.CurrentCompany);

                session = new_session;
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage($"Unable to open Sage 200 company '{connection_settings[COMPANY].Value}': {ex.Message}");
                new_session.Dispose();
                return ActionResult.Failure;
            }
        }

        #endregion
    }
}

// Stand-in for the capture host's connector SDK: the connector and action provider contracts.
using System;
using System.Collections.Generic;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.Sdk.Client.Actions
{
    /// <summary>
    /// Names an action provider; the host finds a provider by its Id.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ActionDescriptorAttribute : Attribute
    {
        public ActionDescriptorAttribute(string id, string name = null)
        {
            Id = id;
            Name = name ?? id;
        }

        public string Id { get; }
        public string Name { get; }
    }

    public interface IActionProvider
    {
        bool SettingDefinitions(IContext context, ISettings setting_definitions);
    }

    /// <summary>
    /// What the host loads: the connection settings and the action providers.
    /// </summary>
    public interface IConnector : IActionProvider
    {
        IEnumerable<IActionProvider> GetActionProviders();
    }

    public enum KfiFieldTypes { TextBrowse, ListBrowse }

    public interface IKfiBrowse : IActionProvider
    {
        ActionResult GetFieldValues(IContext context, ISettings connection_settings, ISettings kfi_field_settings, List<string> display_values, List<string> hidden_values);
        ActionResult ShowBrowseDialog(IContext context, ISettings connection_settings, ISettings kfi_field_settings, List<string> display_values, List<string> hidden_values);
        ActionResult FieldReturnsHiddenData(IContext context, ISettings connection_settings, ISettings kfi_field_settings, out bool returns_hidden_data);
        ActionResult GetKfiFieldType(IContext context, ISettings connection_settings, ISettings kfi_field_settings, out KfiFieldTypes field_type);
    }

    public interface IValidation : IActionProvider
    {
        ActionResult ValidateValues(IContext context, ISettings connection_settings, ISettings validation_settings, IEnumerable<string> values_to_validate, IList<string> validation_errors, out bool is_valid);
    }
}

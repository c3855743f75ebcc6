// Example host: plays the capture host's part for the connector, one verb per host call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using PriraTor.Connectors.Sage200.Client;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Client.Actions.Upload;
using PriraTor.Connectors.Sdk.Core;

namespace Host
{
    /// <summary>
    /// Turns one command line into one connector call: it builds the connection settings, routes
    /// the verb to a provider call or a setting browse, then prints the result and any messages the
    /// context collected.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Printed for fewer than two arguments or an unknown verb, both of which exit with code 2.
        /// </summary>
        private const string USAGE = @"Usage: Host.exe [--company NAME] VERB ...
  upload ACTION-ID FIELDS-FILE                        upload a document (fields as Name=Value lines)
  browse ACTION-ID FIELD-PATH                         browse a field's value (opens the search dialog)
  setting connector|lookup|validation SETTING-ID [SETTINGS-FILE]
                                                      browse a setting
  lookup SETTINGS-FILE [EXISTING-VALUE] [NAME=VALUE...]
                                                      look a field's values up
  validate SETTINGS-FILE [NAME=VALUE...]              validate the document's values";

        /// <summary>
        /// Browse verbs open dialogs through the context's form tools, and Windows dialogs
        /// generally need a single-threaded apartment on the main thread.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            var arguments = args.ToList();
            var company = "Demo Company";
            var company_index = arguments.IndexOf("--company");
            // The flag is honoured anywhere in the list, but only when a value follows it:
            // --company North browse A B leaves browse A B with company North, while a trailing
            // --company stays as an ordinary argument.
            if (company_index >= 0 && company_index + 1 < arguments.Count)
            {
                company = arguments[company_index + 1];
                arguments.RemoveRange(company_index, 2);
            }
            if (arguments.Count < 2)
            {
                Console.WriteLine(USAGE);
                return 2;
            }

            var context = new Context();
            var connector = new Connector();
            var connection_settings = new Settings();
            // SettingDefinitions must run first, because it adds the Company setting that the next
            // line indexes and attaches the connector's browse handler to these settings.
            connector.SettingDefinitions(context, connection_settings);
            connection_settings["Company"].Value = company;

            ActionResult result;
            switch (arguments[0])
            {
                case "upload":
                    result = Upload(context, connector, connection_settings, arguments[1], File.ReadAllLines(arguments[2]));
                    break;
                case "browse":
                    result = Browse(context, connector, connection_settings, arguments[1], arguments[2]);
                    break;
                case "setting":
                    // The settings file is optional: FirstOrDefault yields null when there is no
                    // fourth argument, and BrowseSetting then skips loading.
                    result = BrowseSetting(context, connector, connection_settings, arguments[1], arguments[2], arguments.Skip(3).FirstOrDefault());
                    break;
                case "lookup":
                    result = Lookup(context, connector, connection_settings, arguments[1], arguments.Skip(2).ToList());
                    break;
                case "validate":
                    result = Validate(context, connector, connection_settings, arguments[1], arguments.Skip(2).ToList());
                    break;
                default:
                    Console.WriteLine(USAGE);
                    return 2;
            }

            Console.WriteLine("Result: {0}", result);
            foreach (var message in context.UserErrorMessages)
            {
                Console.WriteLine("User message: {0}", message);
            }
            // Exit code 0 means success, and every other result, such as Cancel or Failure, gives
            // 1.
            return result == ActionResult.Success ? 0 : 1;
        }

        /// <summary>
        /// Narrows the connector's providers to type T, then picks the first whose ActionDescriptor
        /// Id equals action_id; First throws InvalidOperationException when none matches.
        /// </summary>
        private static T FindProvider<T>(Connector connector, string action_id) where T : IActionProvider
        {
            return connector.GetActionProviders().OfType<T>()
                .First(provider => provider.GetType().GetCustomAttribute<ActionDescriptorAttribute>().Id == action_id);
        }

        /// <summary>
        /// Runs one upload as the host would: the provider defines its upload settings with their
        /// defaults and declares its built-in fields, and the field set built from that definition
        /// receives the values read from the file.
        /// </summary>
        private static ActionResult Upload(Context context, Connector connector, Settings connection_settings, string action_id, string[] lines)
        {
            var provider = FindProvider<IUploadDocument>(connector, action_id);
            var upload_settings = new Settings();
            provider.SettingDefinitions(context, upload_settings);

            var definition = new FieldSetDefinition();
            provider.GetBuiltinUploadFields(context, connection_settings, upload_settings, definition);
            var field_set = new FieldSet(definition);
            // Lines without '=' are ignored, and each other line splits at its first '=', so a
            // value may hold more '=' signs: ' Reference = INV=7 ' sets Reference to INV=7 after
            // trimming.
            foreach (var line in lines.Where(item => item.Contains("=")))
            {
                var index = line.IndexOf('=');
                field_set.SetValue(line.Substring(0, index).Trim(), line.Substring(index + 1).Trim());
            }

            var document_references = new DocumentReferenceCollection();
            var result = provider.UploadDocument(context, connection_settings, upload_settings, field_set, "", "", document_references, null);
            foreach (var reference in document_references)
            {
                Console.WriteLine("Document reference: {0} ({1}) = {2}", reference.Id, reference.Name, reference.Value);
            }
            return result;
        }

        /// <summary>
        /// Builds the same upload settings and field definition as Upload, but sets no values, then
        /// asks the provider to browse for one field.
        /// </summary>
        private static ActionResult Browse(Context context, Connector connector, Settings connection_settings, string action_id, string field_path)
        {
            var provider = FindProvider<IUploadDocument>(connector, action_id);
            var upload_settings = new Settings();
            provider.SettingDefinitions(context, upload_settings);

            var definition = new FieldSetDefinition();
            provider.GetBuiltinUploadFields(context, connection_settings, upload_settings, definition);
            // The path is split on '/', where all segments but the last pick a nested field set
            // and the last names the field: Lines/Code browses Code inside Lines, and a path
            // without '/' passes an empty sequence to GetFieldSet.
            var parts = field_path.Split('/');
            var field_set = new FieldSet(definition).GetFieldSet(parts.Take(parts.Length - 1));

            // Starts as null and receives the browsed value through the ref argument, if the
            // provider sets one.
            string value = null;
            var result = provider.BrowseStaticFieldValue(context, connection_settings, upload_settings, field_set, parts.Last(), ref value);
            Console.WriteLine("Value: {0}", value);
            return result;
        }

        /// <summary>
        /// The kind connector, or any kind other than lookup and validation, browses the connection
        /// settings themselves, so browsing Company reaches the connector's own handler; lookup and
        /// validation browse fresh settings defined by the first provider of that interface.
        /// </summary>
        private static ActionResult BrowseSetting(Context context, Connector connector, Settings connection_settings, string provider_kind, string setting_id, string settings_file)
        {
            IActionProvider provider;
            var settings = connection_settings;
            switch (provider_kind)
            {
                case "lookup":
                    provider = connector.GetActionProviders().OfType<IKfiBrowse>().First();
                    break;
                case "validation":
                    provider = connector.GetActionProviders().OfType<IValidation>().First();
                    break;
                default:
                    provider = null;
                    break;
            }
            if (provider != null)
            {
                settings = new Settings();
                provider.SettingDefinitions(context, settings);
            }
            if (settings_file != null)
            {
                settings.Load(File.ReadAllLines(settings_file));
            }

            // Browse reports its outcome as a bool, which is mapped here to Success or Cancel; the
            // setting's value is printed either way.
            var browsed = settings.Browse(setting_id, context, connection_settings);
            Console.WriteLine("{0} = {1}", setting_id, settings[setting_id].Value);
            return browsed ? ActionResult.Success : ActionResult.Cancel;
        }

        /// <summary>
        /// Defines the provider's settings and loads the file over them, then stores each
        /// NAME=VALUE pair in context.Values rather than in the settings.
        /// </summary>
        private static Settings LoadSettings(Context context, IActionProvider provider, string settings_file, IEnumerable<string> values)
        {
            var settings = new Settings();
            provider.SettingDefinitions(context, settings);
            settings.Load(File.ReadAllLines(settings_file));
            foreach (var pair in values.Where(item => item.Contains("=")))
            {
                // Splits at the first '=' without trimming, unlike Upload.
                var index = pair.IndexOf('=');
                context.Values[pair.Substring(0, index)] = pair.Substring(index + 1);
            }
            return settings;
        }

        private static ActionResult Lookup(Context context, Connector connector, Settings connection_settings, string settings_file, List<string> values)
        {
            var provider = connector.GetActionProviders().OfType<IKfiBrowse>().First();
            var settings = LoadSettings(context, provider, settings_file, values);
            // Only the first plain argument becomes the existing value: ACC1 Supplier=S1 extra
            // gives display value ACC1, stores Supplier=S1 in the context and ignores extra.
            var display_values = values.Where(item => !item.Contains("=")).Take(1).ToList();
            var hidden_values = new List<string>();

            provider.GetKfiFieldType(context, connection_settings, settings, out var field_type);
            provider.FieldReturnsHiddenData(context, connection_settings, settings, out var returns_hidden_data);
            Console.WriteLine("Field type: {0}", field_type);
            Console.WriteLine("Returns hidden data: {0}", returns_hidden_data);

            // GetFieldValues receives both lists and may change them, so they are printed only
            // after the call.
            var result = provider.GetFieldValues(context, connection_settings, settings, display_values, hidden_values);
            Console.WriteLine("Display values: {0}", string.Join(" | ", display_values));
            Console.WriteLine("Output values: {0}", string.Join(" | ", hidden_values));
            return result;
        }

        private static ActionResult Validate(Context context, Connector connector, Settings connection_settings, string settings_file, List<string> values)
        {
            var provider = connector.GetActionProviders().OfType<IValidation>().First();
            var settings = LoadSettings(context, provider, settings_file, values);
            var errors = new List<string>();

            // The values passed are every value in context.Values, which include the NAME=VALUE
            // pairs stored by LoadSettings; the provider fills errors and is_valid.
            var result = provider.ValidateValues(context, connection_settings, settings, context.Values.Values.ToList(), errors, out var is_valid);
            Console.WriteLine("Valid: {0}", is_valid);
            foreach (var error in errors)
            {
                Console.WriteLine("Validation error: {0}", error);
            }
            return result;
        }
    }
}

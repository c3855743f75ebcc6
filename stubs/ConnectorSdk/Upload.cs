// Stand-in for the capture host's connector SDK: upload field sets and document references, with the
// host-side implementations that the example host and the tests fill.
using System.Collections.Generic;
using System.Linq;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.Sdk.Client.Actions.Upload
{
    public enum ValueRequiredTypes { None, Required, Optional, Global, UseConstant, AtLeastOneField, StaticInstance, Min1 }

    public enum DocumentReferenceTypes { Standard, Static }

    public interface IUploadDocument : IActionProvider
    {
        ActionResult GetBuiltinUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSetDefinition upload_field_set);
        ActionResult BrowseStaticFieldValue(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set, string field_name, ref string field_value);
        ActionResult GetCustomUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set, ICustomFields custom_fields);
        ActionResult UploadDocument(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet upload_field_set, string document_path, string index_file_path, IDocumentReferenceCollection document_references, IDocumentInfo document_info);
    }

    public interface IFieldSetDefinition
    {
        string TemplateName { get; }
        string[] AvailableFieldTypes { get; set; }
        bool AllowArbitraryFieldNameEntry { get; set; }
        IFieldSetDefinition Templates { get; }
        void AddField(string name, string external_name, bool is_ignored, string[] available_field_types, string field_type, int max_length, int min_length, ValueRequiredTypes value_required = ValueRequiredTypes.None, bool is_private = false);
        IFieldSetDefinition AddFieldSet(string name, string[] available_field_types, bool allow_multiple, ValueRequiredTypes value_required = ValueRequiredTypes.None);
        IFieldSetDefinition AddFieldSet(string name, IFieldSetDefinition template, ValueRequiredTypes value_required);
    }

    public interface IField
    {
        string Name { get; }
        string Value { get; set; }
    }

    public interface IFieldCollection : IEnumerable<IField>
    {
        IField this[string name] { get; }
    }

    public interface IFieldSetCollection : IEnumerable<IFieldSet>
    {
        IFieldSet this[string name] { get; }
    }

    public interface IFieldSet
    {
        IFieldSet Root { get; }
        string Name { get; }
        bool IsIgnored { get; }
        IFieldSetDefinition Definition { get; }
        IFieldCollection BuiltinFields { get; }
        IFieldSetCollection BuiltinFieldSets { get; }
        IEnumerable<IFieldSet> FieldSets { get; }
    }

    public interface ICustomFields { }

    public interface IDocumentInfo { }

    public interface IDocumentReferenceCollection
    {
        void Add(string id, string name, string value, string display_value, string link_value, DocumentReferenceTypes type);
    }

    #region Host side

    public class FieldSetDefinition : IFieldSetDefinition
    {
        private FieldSetDefinition _templates;

        public string Name { get; set; }
        public string TemplateName { get; set; }
        public string[] AvailableFieldTypes { get; set; }
        public bool AllowArbitraryFieldNameEntry { get; set; }
        public List<string> FieldNames { get; private set; } = new List<string>();
        public List<FieldSetDefinition> FieldSets { get; private set; } = new List<FieldSetDefinition>();
        public IFieldSetDefinition Templates => _templates ?? (_templates = new FieldSetDefinition());

        public void AddField(string name, string external_name, bool is_ignored, string[] available_field_types, string field_type, int max_length, int min_length, ValueRequiredTypes value_required = ValueRequiredTypes.None, bool is_private = false)
        {
            FieldNames.Add(name);
        }

        public IFieldSetDefinition AddFieldSet(string name, string[] available_field_types, bool allow_multiple, ValueRequiredTypes value_required = ValueRequiredTypes.None)
        {
            var definition = new FieldSetDefinition { Name = name, AvailableFieldTypes = available_field_types };
            FieldSets.Add(definition);
            return definition;
        }

        /// <summary>
        /// Adds a set made from a template: the template's fields and sets, under the given name.
        /// </summary>
        public IFieldSetDefinition AddFieldSet(string name, IFieldSetDefinition template, ValueRequiredTypes value_required)
        {
            var definition = FromTemplate(name, (FieldSetDefinition)template);
            FieldSets.Add(definition);
            return definition;
        }

        internal FieldSetDefinition FromTemplate(string name, FieldSetDefinition template)
        {
            return new FieldSetDefinition { Name = name, TemplateName = template.Name, AvailableFieldTypes = template.AvailableFieldTypes, FieldNames = template.FieldNames, FieldSets = template.FieldSets, _templates = template._templates };
        }

        internal FieldSetDefinition FirstTemplate => _templates?.FieldSets.FirstOrDefault();
    }

    public class Field : IField
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class FieldCollection : List<IField>, IFieldCollection
    {
        public IField this[string name] => this.FirstOrDefault(field => field.Name == name);
    }

    public class FieldSetCollection : List<IFieldSet>, IFieldSetCollection
    {
        public IFieldSet this[string name] => this.FirstOrDefault(set => set.Name == name);
    }

    /// <summary>
    /// A captured field set built from its definition. SetValue fills a field by its path
    /// ("Invoice Lines/Line[2]/Code"), making a missing line set from its parent's template.
    /// </summary>
    public class FieldSet : IFieldSet
    {
        public FieldSet(FieldSetDefinition definition, FieldSet parent = null)
        {
            Definition = definition;
            Root = parent?.Root ?? this;
            foreach (var name in definition.FieldNames) BuiltinFields.Add(new Field { Name = name });
            foreach (var set in definition.FieldSets) BuiltinFieldSets.Add(new FieldSet(set, this));
        }

        public IFieldSet Root { get; }
        public string Name => ((FieldSetDefinition)Definition).Name;
        public bool IsIgnored { get; set; }
        public IFieldSetDefinition Definition { get; }
        public FieldCollection BuiltinFields { get; } = new FieldCollection();
        public FieldSetCollection BuiltinFieldSets { get; } = new FieldSetCollection();
        public IEnumerable<IFieldSet> FieldSets => BuiltinFieldSets;
        IFieldCollection IFieldSet.BuiltinFields => BuiltinFields;
        IFieldSetCollection IFieldSet.BuiltinFieldSets => BuiltinFieldSets;

        /// <summary>
        /// The set at the path of set names, made from the template where it is missing.
        /// </summary>
        public FieldSet GetFieldSet(IEnumerable<string> set_names)
        {
            var current = this;
            foreach (var set_name in set_names)
            {
                var next = (FieldSet)current.BuiltinFieldSets[set_name];
                if (next == null)
                {
                    var definition = (FieldSetDefinition)current.Definition;
                    var template = definition.FirstTemplate ?? throw new KeyNotFoundException("No field set or template for: " + set_name);
                    next = new FieldSet(definition.FromTemplate(set_name, template), current);
                    current.BuiltinFieldSets.Add(next);
                }
                current = next;
            }
            return current;
        }

        public void SetValue(string path, string value)
        {
            var parts = path.Split('/');
            var field = GetFieldSet(parts.Take(parts.Length - 1)).BuiltinFields[parts.Last()] ?? throw new KeyNotFoundException("No field: " + path);
            field.Value = value;
        }
    }

    public class DocumentReference
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public string DisplayValue { get; set; }
        public string LinkValue { get; set; }
        public DocumentReferenceTypes Type { get; set; }
    }

    public class DocumentReferenceCollection : List<DocumentReference>, IDocumentReferenceCollection
    {
        public void Add(string id, string name, string value, string display_value, string link_value, DocumentReferenceTypes type)
        {
            Add(new DocumentReference { Id = id, Name = name, Value = value, DisplayValue = display_value, LinkValue = link_value, Type = type });
        }
    }

    #endregion
}

// Stand-in for the capture host's connector SDK: the context, settings and form tools that the host
// hands the connector, with plain host-side implementations for the example host and the tests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.Sdk.Client
{
    public enum ConnectorEditModes { Select, NotEditable }

    public enum ConnectorBrowseButtons { None, Button }

    public interface IContext
    {
        IFormTools FormTools { get; }
        IWin32Window OwnerWindow { get; }
        void LogDebugMessage(LogLevel level, string format, params object[] args);
        void LogException(LogLevel level, Exception exception, bool log_stack_trace = true);
        void LogUserErrorMessage(string message);
        string ReplacePlaceholders(string text);
    }

    public interface IFormTools
    {
        ActionResult ShowChooseFromListForm(string title, string prompt, IEnumerable<string> items, string default_item, out string selected_item, string help_text = null, IWin32Window owner = null);
        ActionResult ShowChooseFromListForm(string title, string prompt, IEnumerable<string> items, IEnumerable<int> default_indexes, bool multi_select, out IEnumerable<int> selected_indexes, string help_text = null, IWin32Window owner = null);
    }

    public interface ISetting
    {
        string Id { get; }
        string Value { get; set; }
        bool Checked { get; }
    }

    public interface ISettings : IEnumerable<ISetting>
    {
        ISetting this[string id] { get; }
        event EventHandler<SettingBrowsingEventArgs> SettingBrowsing;
        void AddBrowseSetting(string id, string name, string description, ConnectorBrowseButtons buttons = ConnectorBrowseButtons.Button);
        void AddTextSetting(string id, string name, string description);
        void AddListSetting(string id, string name, string description, ConnectorEditModes edit_mode, string default_value, string[] items);
        void AddCheckBoxSetting(string id, string name, string description);
    }

    public class SettingBrowsingEventArgs : EventArgs
    {
        public IContext Context { get; set; }
        public ISettings ConnectionSettings { get; set; }
        public ISettings ActionSettings { get; set; }
        public ISetting CurrentSetting { get; set; }
        public string NewValue { get; set; }
        public bool Cancel { get; set; }
    }

    #region Host side

    /// <summary>
    /// The host's context: log lines go to Log (standard output by default), user messages are kept,
    /// and {Name} placeholders are filled from the document's Values.
    /// </summary>
    public class Context : IContext
    {
        public IFormTools FormTools { get; set; } = new FormTools();
        public IWin32Window OwnerWindow { get; set; }
        public TextWriter Log { get; set; } = Console.Out;
        public Dictionary<string, string> Values { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<string> UserErrorMessages { get; } = new List<string>();

        public void LogDebugMessage(LogLevel level, string format, params object[] args)
        {
            Log.WriteLine("[{0}] {1}", level, args == null || args.Length == 0 ? format : string.Format(format, args));
        }

        public void LogException(LogLevel level, Exception exception, bool log_stack_trace = true)
        {
            Log.WriteLine("[{0}] {1}", level, log_stack_trace ? exception.ToString() : exception.Message);
        }

        public void LogUserErrorMessage(string message)
        {
            UserErrorMessages.Add(message);
            Log.WriteLine("[User] {0}", message);
        }

        public string ReplacePlaceholders(string text)
        {
            if (text == null) return null;
            return Regex.Replace(text, @"\{([^\}]+)\}", match => Values.TryGetValue(match.Groups[1].Value, out var value) ? value : match.Value);
        }
    }

    public class Setting : ISetting
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Value { get; set; }
        public bool Checked => bool.TryParse(Value, out var value) && value;
        public string[] Items { get; set; }
    }

    /// <summary>
    /// The host's settings: definitions in the order added, values by id. Browse(id) raises SettingBrowsing
    /// for that setting and stores the new value unless a handler cancels.
    /// </summary>
    public class Settings : ISettings
    {
        private readonly List<Setting> _settings = new List<Setting>();

        public event EventHandler<SettingBrowsingEventArgs> SettingBrowsing;

        public ISetting this[string id]
        {
            get
            {
                var setting = _settings.FirstOrDefault(item => item.Id == id);
                if (setting == null)
                {
                    setting = new Setting { Id = id, Name = id };
                    _settings.Add(setting);
                }
                return setting;
            }
        }

        public void AddBrowseSetting(string id, string name, string description, ConnectorBrowseButtons buttons = ConnectorBrowseButtons.Button)
        {
            _settings.Add(new Setting { Id = id, Name = name, Description = description });
        }

        public void AddTextSetting(string id, string name, string description)
        {
            _settings.Add(new Setting { Id = id, Name = name, Description = description });
        }

        public void AddListSetting(string id, string name, string description, ConnectorEditModes edit_mode, string default_value, string[] items)
        {
            _settings.Add(new Setting { Id = id, Name = name, Description = description, Value = default_value, Items = items });
        }

        public void AddCheckBoxSetting(string id, string name, string description)
        {
            _settings.Add(new Setting { Id = id, Name = name, Description = description, Value = "False" });
        }

        /// <summary>
        /// Sets values from "SettingId=Value" lines.
        /// </summary>
        public void Load(IEnumerable<string> lines)
        {
            foreach (var line in lines.Where(item => item.Contains("=")))
            {
                var index = line.IndexOf('=');
                this[line.Substring(0, index).Trim()].Value = line.Substring(index + 1).Trim();
            }
        }

        public bool Browse(string id, IContext context, ISettings connection_settings)
        {
            var args = new SettingBrowsingEventArgs { Context = context, ConnectionSettings = connection_settings, ActionSettings = this, CurrentSetting = this[id], NewValue = this[id].Value };
            SettingBrowsing?.Invoke(this, args);
            if (args.Cancel) return false;
            this[id].Value = args.NewValue;
            return true;
        }

        public IEnumerator<ISetting> GetEnumerator() => _settings.Cast<ISetting>().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// The host's chooser: a list dialog with OK and Cancel, single or multi select.
    /// </summary>
    public class FormTools : IFormTools
    {
        public ActionResult ShowChooseFromListForm(string title, string prompt, IEnumerable<string> items, string default_item, out string selected_item, string help_text = null, IWin32Window owner = null)
        {
            var item_list = items.ToList();
            var result = ShowChooseFromListForm(title, prompt, item_list, new[] { item_list.IndexOf(default_item) }, false, out var indexes, help_text, owner);
            selected_item = result == ActionResult.Success ? item_list[indexes.First()] : null;
            return result;
        }

        public ActionResult ShowChooseFromListForm(string title, string prompt, IEnumerable<string> items, IEnumerable<int> default_indexes, bool multi_select, out IEnumerable<int> selected_indexes, string help_text = null, IWin32Window owner = null)
        {
            selected_indexes = null;
            using (var form = new Form { Text = title, Width = 520, Height = 420, StartPosition = FormStartPosition.CenterScreen })
            {
                var list = new ListBox { Name = "Items_ListBox", Dock = DockStyle.Fill, SelectionMode = multi_select ? SelectionMode.MultiExtended : SelectionMode.One, Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, 9F) };
                list.Items.AddRange(items.Cast<object>().ToArray());
                foreach (var index in default_indexes.NonNull().Where(index => index >= 0 && index < list.Items.Count))
                    list.SetSelected(index, true);
                var label = new Label { Text = prompt, Dock = DockStyle.Top };
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 40 };
                var cancel = new Button { Name = "Cancel_Button", Text = "Cancel", DialogResult = DialogResult.Cancel };
                var ok = new Button { Name = "OK_Button", Text = "OK", DialogResult = DialogResult.OK };
                buttons.Controls.AddRange(new Control[] { cancel, ok });
                form.Controls.AddRange(new Control[] { list, label, buttons });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                if (form.ShowDialog(owner) != DialogResult.OK || list.SelectedIndices.Count == 0)
                    return ActionResult.Cancel;
                selected_indexes = list.SelectedIndices.Cast<int>().ToList();
                return ActionResult.Success;
            }
        }
    }

    #endregion
}

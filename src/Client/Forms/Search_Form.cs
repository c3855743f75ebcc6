/*
 * Runs a modal dialog that lets the user search one database table through a Sage session and pick
 * a single record from the results. ShowDialog stores its arguments in fields, then SetupForm
 * reads the table's field list to fill the search-field selector and build the grid columns before
 * the form is shown. A search, started by the Search button or Enter in the value box, builds a
 * prefix LIKE filter, asks the session for matching rows and refills the grid. Each grid row
 * carries its SearchResult in Tag, and that object is handed back as the selection when the dialog
 * closes with OK. OK is enabled only while exactly one row is selected.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using PriraTor.Connectors.Sage200.Library;
using PriraTor.Connectors.Sage200.Library.Types;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Client;

namespace PriraTor.Connectors.Sage200.Client.Forms {
    /// <summary>
    /// Multi-result search form 
    /// </summary>
    internal class Search_Form : Form {
        private IContext            _context;
        private Session             _session;
        private string              _tableName;
        private IEnumerable<TableJoin> _tableJoins;
        /// <summary>
        /// Filled by SetupForm from the session and used there to build the selector and the grid
        /// columns.
        /// </summary>
        private List<FieldInfo>     _tableFields;
        /// <summary>
        /// Replaced by every table field name when null or empty, and also passed to SearchTable as
        /// the fields to fetch.
        /// </summary>
        private string[]            _displayFields;
        private string[]            _searchFields;
        private SearchResultSet     _initialSearchResults;
        /// <summary>
        /// Extra filter text placed after the LIKE clause in every search.
        /// </summary>
        private string              _searchFilterSuffix;

        private IContainer                 components;
        private DataGridView               List_DataGridView;
        private TableLayoutPanel           Main_TableLayoutPanel;
        private TableLayoutPanel           Buttons_TableLayoutPanel;
        private Button                     OK_Button;
        private Button                     Cancel_Button;
        private TableLayoutPanel           Search_TableLayoutPanel;
        private Label                      MaxResults_Label;
        /// <summary>
        /// Designer placeholder columns; SetupForm clears them before adding the real ones.
        /// </summary>
        private DataGridViewTextBoxColumn  Column1;
        private DataGridViewTextBoxColumn  Column2;
        private NumericUpDown              MaxResults_NumericUpDown;
        private Label                      SearchField_Label;
        private Button                     Search_Button;
        private Label                      SearchValue_Label;
        private TextBox                    SearchValue_TextBox;
        private ComboBox                   SearchField_ComboBox;
        private ToolTip                    Main_ToolTip;
        private Button                     Add_Button;

        public Search_Form()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Show the search dialog
        /// </summary>
        /// <param name="context">Client context</param>
        /// <param name="session">Sage session</param>
        /// <param name="title">Window title</param>
        /// <param name="table_name">Database table to search</param>
        /// <param name="table_joins">List of table joins to apply, or null if not required.</param>
        /// <param name="display_fields">Names of table fields to display</param>
        /// <param name="search_fields">Names of table fields that can be searched</param>
        /// <param name="initial_search_results">
        /// Results from a prior search. These are displayed immediately when the form is shown.
        /// </param>
        /// <param name="selection">Outputs selected item from the search results</param>
        /// <param name="search_filter_suffix">
        /// Optional filter text appended to the SQL search query {[Field1] LIKE 'value%' suffix}
        /// </param>
        /// <returns>Dialog box result</returns>
        public DialogResult ShowDialog (
            IContext     context,
            Session      session,
            string       title,
            string       table_name,
            IEnumerable<TableJoin> table_joins,
            string[]     display_fields,
            string[]     search_fields,
            SearchResultSet initial_search_results,
            out SearchResult selection,
            string       search_filter_suffix = "")
        {
            Text = title;

            _context = context;
            _session = session;
            _tableName = table_name;
            _tableJoins = table_joins;
            _displayFields = display_fields;
            _searchFields = search_fields;
            _initialSearchResults = initial_search_results;
            _searchFilterSuffix = search_filter_suffix;

            // Stays null unless the dialog ends with OK.
            selection = null;

            // Must run after the fields above are set, because it reads the table name and field
            // lists from them.
            SetupForm();

            if (ShowDialog() == DialogResult.OK)
            {
                // Only the OK button, which is enabled for exactly one selected row, and Enter on
                // the grid with one selected row set OK, so row 0 exists here. Its Tag was set by
                // AppendResultsToGrid.
                selection = (SearchResult)List_DataGridView.SelectedRows[0].Tag;
            }

            // Closing the window any other way leaves this as Cancel.
            return DialogResult;
        }

        public struct ComboBoxItem
        {
            public string Name  { get; set; }
            public string Value { get; set; }
        }

        private void SetupForm()
        {
            try
            {
                // Adding records is not offered by this form, so its button is hidden.
                Add_Button.Visible = false;

                _tableFields = _session.GetTableFields(_tableName);

                // Setup the search field selector
                if (_searchFields == null || _searchFields.Length == 0)
                {
                    // A null or empty array means every table field is searchable.
                    _searchFields = (from field in _tableFields select field.Name).ToArray();
                }
                // Items follow the table's field order, not the order of _searchFields. Names that
                // match no table field are dropped.
                SearchField_ComboBox.DataSource = ( from field in _tableFields
                                                    where _searchFields.Contains(field.Name) 
                                                    select field ).ToList();
                SearchField_ComboBox.DisplayMember = "Description";
                // SelectedValue is then the raw field name, which ExecuteSearch places inside
                // square brackets.
                SearchField_ComboBox.ValueMember = "Name";

                // Setup the display grid
                if (_displayFields == null || _displayFields.Length== 0)
                {
                    // A null or empty array means every table field is displayed.
                    _displayFields = (from field in _tableFields select field.Name).ToArray();
                }
                List_DataGridView.AutoGenerateColumns = false;
                // Removes the designer columns so that only the requested fields appear.
                List_DataGridView.Columns.Clear();
                foreach (FieldInfo field in (from field in _tableFields
                                             where _displayFields.Contains(field.Name)
                                             select field))
                {
                    DataGridViewTextBoxColumn column = new DataGridViewTextBoxColumn();
                    // The column Name is the key AppendResultsToGrid uses to look up each cell's
                    // value in a result.
                    column.Name = field.Name;
                    column.HeaderText = field.Description;
                    column.ReadOnly = true;
                    column.MinimumWidth = 50;
                    column.AutoSizeMode = DataGridViewAutoSizeColumnMode.DisplayedCells;
                    List_DataGridView.Columns.Add(column);
                }
            }
            catch (Exception e)
            {
                // Any failure is logged and swallowed, so the form still opens with whatever setup
                // finished.
                _context.LogException(LogLevel.DEBUG, e);
            }
            // The grid is empty at this point, so OK starts disabled.
            UpdateOKButton();
        }

        private void Search_Button_Click(object sender, EventArgs e)
        {
            // ExecuteSearch catches its own exceptions, so the default cursor is always restored.
            this.SetWaitCursor();
            ExecuteSearch();
            this.SetDefaultCursor();
        }

        private void ExecuteSearch()
        {
            try
            {
                // The control limits this to 1..800, with 200 as the default.
                int    maxResults  = (int)MaxResults_NumericUpDown.Value;
                string field_name  = (string)SearchField_ComboBox.SelectedValue;
                // Doubling single quotes keeps the typed text inside the SQL string literal:
                // O'Neil becomes O''Neil.
                string field_value = SearchValue_TextBox.Text.Replace("'", "''");
                string search_filter;
                if (string.IsNullOrEmpty(_searchFilterSuffix))
                {
                    // Field "Name" and value "Smi" give [Name] LIKE 'Smi%'; an empty box gives
                    // LIKE '%'.
                    search_filter = $"[{field_name}] LIKE '{field_value}%'";
                }
                else
                {
                    // Leading spaces on the suffix are trimmed and exactly one is inserted, so "
                    // AND [X] = 1" gives [Name] LIKE 'Smi%' AND [X] = 1.
                    search_filter = $"[{field_name}] LIKE '{field_value}%' {_searchFilterSuffix.TrimStart(' ')}";
                }

                _context.LogDebugMessage(LogLevel.DEBUG_3, "Executing query: {0}", search_filter);

                SearchResultSet results = _session.SearchTable(_tableName, _tableJoins, search_filter, _displayFields, maxResults);

                // The grid is cleared first, so each search replaces the earlier results instead
                // of adding to them.
                List_DataGridView.Rows.Clear();
                AppendResultsToGrid(results);

                UpdateOKButton();

                // Select first item in the grid
                if (List_DataGridView.Rows.Count > 0)
                {
                    _context.LogDebugMessage(LogLevel.DEBUG_4, "Selecting first row");
                    // Selecting the row raises SelectionChanged, which enables OK again.
                    List_DataGridView.Rows[0].Selected = true;
                    // Focusing the grid lets a second Enter confirm the first row through
                    // List_DataGridView_KeyDown.
                    List_DataGridView.Focus();
                }
            }
            catch (Exception e)
            {
                _context.LogException(LogLevel.DEBUG, e);
                // Earlier results no longer answer the search, so none is left to confirm.
                List_DataGridView.Rows.Clear();
                UpdateOKButton();
            }
        }

        private void AppendResultsToGrid(SearchResultSet search_results)
        {
            // A null set adds nothing and leaves the grid as it is.
            if (search_results == null)
            {
                return;
            }

            foreach (SearchResult record in search_results)
            {
                int row_index = List_DataGridView.Rows.Add();
                // Tag keeps the whole record, including fields that have no column, for ShowDialog
                // to return.
                List_DataGridView.Rows[row_index].Tag = record;
                foreach (DataGridViewColumn colmn in List_DataGridView.Columns)
                {
                    object field_value;
                    record.TryGetValue(colmn.Name, out field_value);
                    List_DataGridView[colmn.Index, row_index].Value = field_value;
                }
            }
        }

        private void UpdateOKButton()
        {
            // MultiSelect is off, so the count is 0 or 1 and OK simply follows whether any row is
            // selected.
            OK_Button.Enabled = (List_DataGridView.SelectedRows.Count == 1);
        }

        private void OK_Button_Click(object sender, EventArgs e)
        {
            // Setting DialogResult on a modal form ends its loop; the value is what ShowDialog
            // returns.
            DialogResult = DialogResult.OK;
            Close();
        }

        private void Cancel_Button_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }


        private void List_DataGridView_SelectionChanged(object sender, EventArgs e)
        {
            UpdateOKButton();
        }

        private void SearchValue_TextBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Enter in the value box runs the same search as the Search button.
            if (e.KeyChar == '\r')
            {
                this.SetWaitCursor();
                ExecuteSearch();
                this.SetDefaultCursor();
            }
        }

        private void BaseSearch_Form_Shown(object sender, EventArgs e)
        {
            // Prior results are shown without a new query. Otherwise focus goes to the value box
            // so the user can type at once.
            if (_initialSearchResults != null && _initialSearchResults.Count() > 0)
            {
                this.SetWaitCursor();
                AppendResultsToGrid(_initialSearchResults);
                this.SetDefaultCursor();
            }
            else
            {
                SearchValue_TextBox.Focus();
            }
        }

        private void List_DataGridView_KeyDown(object sender, KeyEventArgs e)
        {
            // Hitting enter selects (and closes the form) only if ONE row is selected
            if (e.KeyValue == '\r')
            {
                // Suppressing the key keeps the grid from moving the selection down a row on
                // Enter.
                e.SuppressKeyPress = true;
                // With no row selected, Enter is swallowed and the dialog stays open.
                if (List_DataGridView.SelectedRows.Count == 1)
                {
                    DialogResult = DialogResult.OK;
                    Close();
                }
            }
        }

        /// <summary>
        /// The button is hidden in SetupForm, so this handler does nothing.
        /// </summary>
        private void Add_Button_Click(object sender, EventArgs e)
        {
            // Unsupported in multi-search
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                // Disposes the container that holds the tooltip.
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out three stacked rows: the search bar on top, the result grid filling the middle,
        /// and the max-results and dialog buttons at the bottom.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            DataGridViewCellStyle alternatingRowsCellStyle = new DataGridViewCellStyle();
            DataGridViewCellStyle columnHeadersCellStyle = new DataGridViewCellStyle();
            DataGridViewCellStyle column1CellStyle = new DataGridViewCellStyle();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(Search_Form));
            List_DataGridView = new DataGridView();
            Column1 = new DataGridViewTextBoxColumn();
            Column2 = new DataGridViewTextBoxColumn();
            Main_TableLayoutPanel = new TableLayoutPanel();
            Buttons_TableLayoutPanel = new TableLayoutPanel();
            OK_Button = new Button();
            Cancel_Button = new Button();
            MaxResults_Label = new Label();
            MaxResults_NumericUpDown = new NumericUpDown();
            Add_Button = new Button();
            Search_TableLayoutPanel = new TableLayoutPanel();
            Search_Button = new Button();
            SearchField_Label = new Label();
            SearchValue_Label = new Label();
            SearchValue_TextBox = new TextBox();
            SearchField_ComboBox = new ComboBox();
            Main_ToolTip = new ToolTip(components);
            ((ISupportInitialize)List_DataGridView).BeginInit();
            Main_TableLayoutPanel.SuspendLayout();
            Buttons_TableLayoutPanel.SuspendLayout();
            ((ISupportInitialize)MaxResults_NumericUpDown).BeginInit();
            Search_TableLayoutPanel.SuspendLayout();
            SuspendLayout();
            //
            // List_DataGridView
            //
            List_DataGridView.AllowUserToAddRows = false;
            List_DataGridView.AllowUserToDeleteRows = false;
            List_DataGridView.AllowUserToResizeRows = false;
            alternatingRowsCellStyle.BackColor = Color.LightYellow;
            List_DataGridView.AlternatingRowsDefaultCellStyle = alternatingRowsCellStyle;
            List_DataGridView.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            List_DataGridView.BackgroundColor = Color.WhiteSmoke;
            List_DataGridView.BorderStyle = BorderStyle.Fixed3D;
            List_DataGridView.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            columnHeadersCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            columnHeadersCellStyle.BackColor = Color.Moccasin;
            columnHeadersCellStyle.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            columnHeadersCellStyle.ForeColor = Color.Black;
            columnHeadersCellStyle.SelectionBackColor = SystemColors.Highlight;
            columnHeadersCellStyle.SelectionForeColor = SystemColors.HighlightText;
            columnHeadersCellStyle.WrapMode = DataGridViewTriState.True;
            List_DataGridView.ColumnHeadersDefaultCellStyle = columnHeadersCellStyle;
            List_DataGridView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            List_DataGridView.Columns.AddRange(new DataGridViewColumn[] { Column1, Column2 });
            List_DataGridView.Dock = DockStyle.Fill;
            List_DataGridView.EditMode = DataGridViewEditMode.EditProgrammatically;
            List_DataGridView.EnableHeadersVisualStyles = false;
            List_DataGridView.Location = new Point(3, 45);
            List_DataGridView.MultiSelect = false;
            List_DataGridView.Name = "List_DataGridView";
            List_DataGridView.ReadOnly = true;
            List_DataGridView.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            List_DataGridView.ShowCellErrors = false;
            List_DataGridView.ShowEditingIcon = false;
            List_DataGridView.ShowRowErrors = false;
            List_DataGridView.Size = new Size(572, 266);
            List_DataGridView.TabIndex = 1;
            List_DataGridView.SelectionChanged += new EventHandler(List_DataGridView_SelectionChanged);
            List_DataGridView.KeyDown += new KeyEventHandler(List_DataGridView_KeyDown);
            //
            // Column1
            //
            column1CellStyle.BackColor = Color.Moccasin;
            Column1.DefaultCellStyle = column1CellStyle;
            Column1.HeaderText = "Column1";
            Column1.Name = "Column1";
            Column1.ReadOnly = true;
            //
            // Column2
            //
            Column2.HeaderText = "Column2";
            Column2.Name = "Column2";
            Column2.ReadOnly = true;
            //
            // Main_TableLayoutPanel
            //
            Main_TableLayoutPanel.ColumnCount = 1;
            Main_TableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            Main_TableLayoutPanel.Controls.Add(List_DataGridView, 0, 1);
            Main_TableLayoutPanel.Controls.Add(Buttons_TableLayoutPanel, 0, 2);
            Main_TableLayoutPanel.Controls.Add(Search_TableLayoutPanel, 0, 0);
            Main_TableLayoutPanel.Dock = DockStyle.Fill;
            Main_TableLayoutPanel.Location = new Point(3, 3);
            Main_TableLayoutPanel.Name = "Main_TableLayoutPanel";
            Main_TableLayoutPanel.RowCount = 3;
            Main_TableLayoutPanel.RowStyles.Add(new RowStyle());
            Main_TableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            Main_TableLayoutPanel.RowStyles.Add(new RowStyle());
            Main_TableLayoutPanel.Size = new Size(578, 356);
            Main_TableLayoutPanel.TabIndex = 0;
            //
            // Buttons_TableLayoutPanel
            //
            Buttons_TableLayoutPanel.AutoSize = true;
            Buttons_TableLayoutPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Buttons_TableLayoutPanel.ColumnCount = 6;
            Buttons_TableLayoutPanel.ColumnStyles.Add(new ColumnStyle());
            Buttons_TableLayoutPanel.ColumnStyles.Add(new ColumnStyle());
            Buttons_TableLayoutPanel.ColumnStyles.Add(new ColumnStyle());
            Buttons_TableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            Buttons_TableLayoutPanel.ColumnStyles.Add(new ColumnStyle());
            Buttons_TableLayoutPanel.ColumnStyles.Add(new ColumnStyle());
            Buttons_TableLayoutPanel.Controls.Add(OK_Button, 4, 0);
            Buttons_TableLayoutPanel.Controls.Add(Cancel_Button, 5, 0);
            Buttons_TableLayoutPanel.Controls.Add(MaxResults_Label, 1, 0);
            Buttons_TableLayoutPanel.Controls.Add(MaxResults_NumericUpDown, 3, 0);
            Buttons_TableLayoutPanel.Controls.Add(Add_Button, 0, 0);
            Buttons_TableLayoutPanel.Dock = DockStyle.Fill;
            Buttons_TableLayoutPanel.Location = new Point(3, 317);
            Buttons_TableLayoutPanel.Name = "Buttons_TableLayoutPanel";
            Buttons_TableLayoutPanel.RowCount = 1;
            Buttons_TableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            Buttons_TableLayoutPanel.Size = new Size(572, 36);
            Buttons_TableLayoutPanel.TabIndex = 2;
            //
            // OK_Button
            //
            OK_Button.AutoSize = true;
            OK_Button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            OK_Button.Location = new Point(403, 3);
            OK_Button.MinimumSize = new Size(80, 30);
            OK_Button.Name = "OK_Button";
            OK_Button.Size = new Size(80, 30);
            OK_Button.TabIndex = 2;
            OK_Button.Text = "&OK";
            OK_Button.UseVisualStyleBackColor = true;
            OK_Button.Click += new EventHandler(OK_Button_Click);
            //
            // Cancel_Button
            //
            Cancel_Button.AutoSize = true;
            Cancel_Button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Cancel_Button.Location = new Point(489, 3);
            Cancel_Button.MinimumSize = new Size(80, 30);
            Cancel_Button.Name = "Cancel_Button";
            Cancel_Button.Size = new Size(80, 30);
            Cancel_Button.TabIndex = 3;
            Cancel_Button.Text = "&Cancel";
            Cancel_Button.UseVisualStyleBackColor = true;
            Cancel_Button.Click += new EventHandler(Cancel_Button_Click);
            //
            // MaxResults_Label
            //
            MaxResults_Label.Anchor = AnchorStyles.Right;
            MaxResults_Label.AutoSize = true;
            MaxResults_Label.Location = new Point(89, 10);
            MaxResults_Label.Name = "MaxResults_Label";
            MaxResults_Label.Size = new Size(72, 15);
            MaxResults_Label.TabIndex = 0;
            MaxResults_Label.Text = "Max Results:";
            //
            // MaxResults_NumericUpDown
            //
            MaxResults_NumericUpDown.Anchor = AnchorStyles.Left;
            MaxResults_NumericUpDown.Location = new Point(167, 6);
            MaxResults_NumericUpDown.Maximum = new decimal(new int[] { 800, 0, 0, 0 });
            MaxResults_NumericUpDown.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            MaxResults_NumericUpDown.Name = "MaxResults_NumericUpDown";
            MaxResults_NumericUpDown.Size = new Size(57, 23);
            MaxResults_NumericUpDown.TabIndex = 1;
            MaxResults_NumericUpDown.Value = new decimal(new int[] { 200, 0, 0, 0 });
            //
            // Add_Button
            //
            Add_Button.AutoSize = true;
            Add_Button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Add_Button.Location = new Point(3, 3);
            Add_Button.MinimumSize = new Size(80, 30);
            Add_Button.Name = "Add_Button";
            Add_Button.Size = new Size(80, 30);
            Add_Button.TabIndex = 4;
            Add_Button.Text = "&Add";
            Add_Button.UseVisualStyleBackColor = true;
            Add_Button.Click += new EventHandler(Add_Button_Click);
            //
            // Search_TableLayoutPanel
            //
            Search_TableLayoutPanel.AutoSize = true;
            Search_TableLayoutPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Search_TableLayoutPanel.ColumnCount = 5;
            Search_TableLayoutPanel.ColumnStyles.Add(new ColumnStyle());
            Search_TableLayoutPanel.ColumnStyles.Add(new ColumnStyle());
            Search_TableLayoutPanel.ColumnStyles.Add(new ColumnStyle());
            Search_TableLayoutPanel.ColumnStyles.Add(new ColumnStyle());
            Search_TableLayoutPanel.ColumnStyles.Add(new ColumnStyle());
            Search_TableLayoutPanel.Controls.Add(Search_Button, 4, 0);
            Search_TableLayoutPanel.Controls.Add(SearchField_Label, 0, 0);
            Search_TableLayoutPanel.Controls.Add(SearchValue_Label, 2, 0);
            Search_TableLayoutPanel.Controls.Add(SearchValue_TextBox, 3, 0);
            Search_TableLayoutPanel.Controls.Add(SearchField_ComboBox, 1, 0);
            Search_TableLayoutPanel.Dock = DockStyle.Top;
            Search_TableLayoutPanel.Location = new Point(3, 3);
            Search_TableLayoutPanel.Name = "Search_TableLayoutPanel";
            Search_TableLayoutPanel.RowCount = 1;
            Search_TableLayoutPanel.RowStyles.Add(new RowStyle());
            Search_TableLayoutPanel.Size = new Size(572, 36);
            Search_TableLayoutPanel.TabIndex = 0;
            //
            // Search_Button
            //
            Search_Button.Anchor = AnchorStyles.Left;
            Search_Button.AutoSize = true;
            Search_Button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Search_Button.Location = new Point(441, 3);
            Search_Button.MinimumSize = new Size(80, 30);
            Search_Button.Name = "Search_Button";
            Search_Button.Size = new Size(80, 30);
            Search_Button.TabIndex = 4;
            Search_Button.Text = "&Search";
            Search_Button.UseVisualStyleBackColor = true;
            Search_Button.Click += new EventHandler(Search_Button_Click);
            //
            // SearchField_Label
            //
            SearchField_Label.Anchor = AnchorStyles.Left;
            SearchField_Label.AutoSize = true;
            SearchField_Label.Location = new Point(3, 10);
            SearchField_Label.Name = "SearchField_Label";
            SearchField_Label.Size = new Size(42, 15);
            SearchField_Label.TabIndex = 0;
            SearchField_Label.Text = "Search";
            //
            // SearchValue_Label
            //
            SearchValue_Label.Anchor = AnchorStyles.Right;
            SearchValue_Label.AutoSize = true;
            SearchValue_Label.Location = new Point(207, 10);
            SearchValue_Label.Name = "SearchValue_Label";
            SearchValue_Label.Size = new Size(22, 15);
            SearchValue_Label.TabIndex = 2;
            SearchValue_Label.Text = "for";
            //
            // SearchValue_TextBox
            //
            SearchValue_TextBox.Anchor = AnchorStyles.Left;
            SearchValue_TextBox.Location = new Point(235, 6);
            SearchValue_TextBox.MinimumSize = new Size(200, 4);
            SearchValue_TextBox.Name = "SearchValue_TextBox";
            SearchValue_TextBox.Size = new Size(200, 23);
            SearchValue_TextBox.TabIndex = 3;
            SearchValue_TextBox.KeyPress += new KeyPressEventHandler(SearchValue_TextBox_KeyPress);
            //
            // SearchField_ComboBox
            //
            SearchField_ComboBox.Anchor = AnchorStyles.Left;
            SearchField_ComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            SearchField_ComboBox.FormattingEnabled = true;
            SearchField_ComboBox.Location = new Point(51, 7);
            SearchField_ComboBox.MinimumSize = new Size(150, 0);
            SearchField_ComboBox.Name = "SearchField_ComboBox";
            SearchField_ComboBox.Size = new Size(150, 23);
            SearchField_ComboBox.TabIndex = 1;
            //
            // Search_Form
            //
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(584, 362);
            Controls.Add(Main_TableLayoutPanel);
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            Icon = (Icon)resources.GetObject("$this.Icon");
            MinimizeBox = false;
            MinimumSize = new Size(600, 400);
            Name = "Search_Form";
            Padding = new Padding(3);
            Text = "Sage 200";
            Shown += new EventHandler(BaseSearch_Form_Shown);
            ((ISupportInitialize)List_DataGridView).EndInit();
            Main_TableLayoutPanel.ResumeLayout(false);
            Main_TableLayoutPanel.PerformLayout();
            Buttons_TableLayoutPanel.ResumeLayout(false);
            Buttons_TableLayoutPanel.PerformLayout();
            ((ISupportInitialize)MaxResults_NumericUpDown).EndInit();
            Search_TableLayoutPanel.ResumeLayout(false);
            Search_TableLayoutPanel.PerformLayout();
            ResumeLayout(false);
        }
    }
}

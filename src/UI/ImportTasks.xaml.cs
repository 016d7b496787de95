/*
 * Lets the user map the columns of an Excel sheet onto a fixed set of task fields, then hands back
 * the mapped rows. The grid has one column per supported field, and each column header holds a
 * combo box; all the combo boxes share one item list. Choosing a file reads its rows into
 * dictionaries, fills the shared list with "NONE" plus the sheet's headers, adds blank rows and
 * auto-selects any header whose name matches a field. Picking a header in a combo copies that
 * sheet column into the grid column, and picking "NONE" blanks it. OK succeeds only when every
 * required field is mapped, after which the caller reads the cells back through GetSelectedObj.
 */
using CsvHelper;
using CsvHelper.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Data;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Reflection;
using System.Collections.ObjectModel;
using Microsoft.Win32;
using System.Windows.Input;

namespace PlannerAddIn.UI
{
    /// <summary>
    /// ImportTasks.xaml 的交互逻辑
    /// </summary>
    public partial class ImportTasks : MahApps.Metro.Controls.MetroWindow
    {
        /// <summary>
        /// Logger named after the declaring class; it records the exceptions caught while browsing
        /// and while reading the grid back.
        /// </summary>
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        bool isCmbUsedFirst = true;
        string comboboxSelectedColumn = string.Empty;
        private DataTable _data = new DataTable();
        /// <summary>
        /// Shared by every header combo box: once a file is loaded, entry 0 is the "NONE" item and
        /// the loaded sheet's headers follow it.
        /// </summary>
        ObservableCollection<ComboBoxItemData> comboBoxItemSource = new ObservableCollection<ComboBoxItemData>();
        private ComboBox cmbReports = new ComboBox();
        /// <summary>
        /// Defines the grid columns and their order; GetSelectedObj depends on this order matching
        /// the grid column indexes.
        /// </summary>
        private List<string> SupportedColumns = new List<string> { "title", "bucket name", "due date", "start date", "assigned to", "progress", "target hours", "goal", "description", "completed date" };
        /// <summary>
        /// Fields that must be mapped to a sheet header before OK is accepted, compared ignoring
        /// case.
        /// </summary>
        private List<string> RequiredColumns = new List<string> { "title", "due date", "assigned to" };
        private List<string> Headers = new List<string>();
        /// <summary>
        /// One dictionary per sheet row, keyed by header text ignoring case;
        /// ComboBox_SelectionChanged pairs these with grid rows by position.
        /// </summary>
        private List<Dictionary<string, string>> UserObjects = new List<Dictionary<string, string>>();
        public ImportTasks()
        {
            InitializeComponent();
            // Builds the columns before any file is chosen, so the combo boxes exist while their
            // shared item list is still empty.
            SetComboColumn(SupportedColumns);
        }
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            var message = string.Empty;
            // The window closes with true only after validation passes; otherwise it stays open
            // and shows the message.
            if (IsValid(out message))
            {
                this.DialogResult = true;
            }
            else
            {
                MessageBox.Show(message, "Alert", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }
        /// <summary>
        /// Fails when no rows are loaded or when any required field has no header chosen; if only
        /// "title" is mapped, for example, the message names "due date, assigned to".
        /// </summary>
        private bool IsValid(out string message)
        {
            message = string.Empty;
            bool isValid = true;
            var missingColumns = new List<string>();
            if (dgvReports.Items.Count == 0)
            {
                message = "Please select file to continue with import process";
                return false;
            }
            List<string> requireData = new List<string>();
            foreach (DataGridColumn column in dgvReports.Columns)
            {
                // The combo is the header panel's second child; its SelectedValue is the
                // lowercased Value, which is why the test against "NONE" ignores case.
                if (!((column.Header as StackPanel).Children[1] as ComboBox).SelectedValue.ToString().Equals("NONE", StringComparison.OrdinalIgnoreCase))
                {
                    // Collects the field name from the header Tag, not the sheet header chosen in
                    // the combo.
                    requireData.Add((column.Header as StackPanel).Tag.ToString());
                }
            }
            foreach (var item in RequiredColumns)
            {
                if (!requireData.Contains(item, StringComparer.OrdinalIgnoreCase))
                {
                    missingColumns.Add(item);
                }
            }
            if (missingColumns.Count > 0)
            {
                message = string.Format("Required data columns missing to process: {0}. Please select respective values to continue the process.", string.Join(", ", missingColumns.ToArray()));
                isValid = false;
            }
            return isValid;
        }
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
        private void btnBrowseDialog_Click(object sender, RoutedEventArgs e)
        {
            // The arrow cursor is restored after the try/catch, so it comes back even when loading
            // fails.
            this.Cursor = System.Windows.Input.Cursors.Wait;
            try
            {
                var txtboxLoc = tbBrowse;
                var dlg = new Microsoft.Win32.OpenFileDialog();
                dlg.Filter = "Excel sheet (.xlsx)|*.xlsx";
                dlg.Multiselect = false;
                // ShowDialog returns a nullable bool, and its Value is true only when the user
                // confirmed a file.
                if (dlg.ShowDialog().Value)
                {
                    // Setting each combo to lowercase "none" raises SelectionChanged, which blanks
                    // the previous sheet's cells before the new data loads.
                    if (comboBoxItemSource.Count > 0)
                    {
                        foreach (DataGridColumn columns in dgvReports.Columns)
                        {
                            (((columns as DataGridTextColumn).Header as StackPanel).Children[1] as ComboBox).SelectedValue = "NONE".ToLower();
                        }
                    }
                    // Multiselect is off, so this holds one path; UpdateGrid splits it on the same
                    // "|" separator.
                    txtboxLoc.Text = string.Join("|", dlg.FileNames);
                    UpdateGrid();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                MessageBox.Show(ex.Message, "Alert", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            this.Cursor = System.Windows.Input.Cursors.Arrow;
        }
        /// <summary>
        /// Rebuilds Headers and UserObjects from each path in the text box, then refreshes the
        /// combo items and refills the grid; Headers must be complete first, because DataUpdate
        /// looks fields up in it to auto-select the combos.
        /// </summary>
        private void UpdateGrid()
        {
            // reset objects
            Headers = new List<string>();
            UserObjects = new List<Dictionary<string, string>>();
            foreach (var path in tbBrowse.Text.Split('|'))
            {
                var headers = new List<string>();
                var data = GetDataFromCsv(path, ref headers);
                // With several paths, each file's headers and rows would be appended one after
                // another.
                Headers.AddRange(headers);
                UserObjects.AddRange(data);
            }
            ResolveComboColumn();
            DataUpdate(UserObjects);
        }
        /// <summary>
        /// Reads the grid back into one dictionary per row, keyed by supported field name ignoring
        /// case; fields mapped to "NONE" come back as empty strings. On any exception the error is
        /// shown and an empty list is returned.
        /// </summary>
        public List<Dictionary<string, string>> GetSelectedObj()
        {
            List<Dictionary<string, string>> objs = new List<Dictionary<string, string>>();
            try
            {
                var selectedColumns = new List<string>();
                // Field names from each header panel's Tag, in grid column order.
                List<string> gridColumns = dgvReports.Columns.Cast<DataGridColumn>().Select(column => (column.Header as StackPanel).Tag.ToString()).ToList();
                foreach (var item in SupportedColumns)
                {
                    // The grid columns are built from SupportedColumns, so the fields match here
                    // in the same order and the counter below lines up with the grid column index.
                    if (gridColumns.Any(a => a.Equals(item, StringComparison.OrdinalIgnoreCase)))
                    {
                        selectedColumns.Add(item);
                    }
                }
                if (selectedColumns.Count > 0)
                {
                    for (int k = 0; k < dgvReports.Items.Count; k++)
                    {
                        var record = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        var column = 0;
                        foreach (var item in selectedColumns)
                        {
                            // Reads the text of the realized cell; GetCell may scroll the row into
                            // view first.
                            record[item] = ((DataGridHelper.GetCell(this.dgvReports, k, column).Content) as TextBlock).Text;
                            column++;
                        }
                        objs.Add(record);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                MessageBox.Show(ex.Message, "Alert", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                objs.Clear();
            }
            return objs;
        }
        /// <summary>
        /// Replaces all grid columns with one per name; each header panel holds the name and a
        /// combo box whose Tag is the column index that ComboBox_SelectionChanged uses.
        /// </summary>
        public void SetComboColumn(List<string> columns)
        {
            dgvReports.Columns.Clear();
            foreach (var item in columns)
            {
                DataGridTextColumn gridcolumn = new DataGridTextColumn();
                gridcolumn.IsReadOnly = false;
                //ComboBox column in datagrid
                StackPanel headerSP = new StackPanel();
                headerSP.Tag = item;
                headerSP.HorizontalAlignment = HorizontalAlignment.Stretch;
                headerSP.Orientation = Orientation.Vertical;
                TextBlock headerTB = new TextBlock();
                headerTB.VerticalAlignment = VerticalAlignment.Center;
                headerTB.Text = item;
                ComboBox cmb = new ComboBox();
                cmb.Tag = columns.IndexOf(item);
                // Integer division over a fixed width of 910: for example, 10 columns give each
                // combo 91 - 30 = 61.
                var width = (910 / columns.Count) - 30; // set grid combobox width
                cmb.Width = width;
                cmb.BorderThickness = new Thickness(1);
                cmb.SelectionChanged += ComboBox_SelectionChanged;
                // Both the displayed text and the selected value come from Value, which
                // ComboBoxItemData lowercases, so code that selects by value must pass lowercase
                // text.
                cmb.DisplayMemberPath = "Value";
                cmb.SelectedValuePath = "Value";
                cmb.SelectedItem = columns.IndexOf(item);
                // Every combo shares this collection, so one change to it updates the item lists
                // in all headers.
                cmb.ItemsSource = comboBoxItemSource;
                cmb.Margin = new Thickness(0, 5, 0, 0);
                cmb.Height = 12;
                cmb.FontSize = 11;
                cmb.FontWeight = FontWeights.ExtraLight;
                headerSP.Children.Add(headerTB);
                headerSP.Children.Add(cmb);
                gridcolumn.Header = headerSP;
                // An empty path binds each cell to its row item, an empty string added by
                // DataUpdate, so cells start blank and their text is written directly afterwards.
                gridcolumn.Binding = new System.Windows.Data.Binding("");
                gridcolumn.Width = dgvReports.ActualWidth;
                dgvReports.Columns.Add(gridcolumn);
            }
            SetGridColumnWidth();
        }
        private void SetGridColumnWidth()
        {
            int columnCount = dgvReports.Columns.Count;
            // Each column gets an equal integer share of 910; for example, 10 columns get 91 each.
            var width = 910 / columnCount;
            foreach (DataGridColumn col in dgvReports.Columns)
            {
                col.Width = width;
            }
        }
        private void ResolveComboColumn()
        {
            // Removes the old rows before DataUpdate adds one per new record.
            dgvReports.Items.Clear();
            var count = comboBoxItemSource.Count;
            if (count > 0)
            {
                // Counts down and stops above index 0, so the "NONE" entry from the first load
                // survives and only the previous sheet's headers are removed.
                for (int i = count - 1; i > 0; i--)
                {
                    comboBoxItemSource.RemoveAt(i);
                }
            }
            else
            {
                // Runs only on the first load, while the shared list is still empty.
                comboBoxItemSource.Add(new ComboBoxItemData() { Key = "NONE", Value = "NONE" });
            }
            foreach (var item in Headers)
            {
                comboBoxItemSource.Add(new ComboBoxItemData() { Key = item, Value = item });
            }
            SetGridColumnWidth();
        }
        /// <summary>
        /// Adds one empty row per record, then for each record and column selects the matching
        /// sheet header in the combo, or "none" when there is no match, and writes the record's
        /// value into the cell.
        /// </summary>
        private void DataUpdate(List<Dictionary<string, string>> userobjects)
        {
            int row;
            for (int i = 0; i < userobjects.Count; i++)
            {
                // The rows must exist before GetCell can find their containers.
                dgvReports.Items.Add(@"");
            }
            row = 0;
            foreach (var recordobj in userobjects)
            {
                var column = 0;
                foreach (DataGridColumn rColumn in dgvReports.Columns)
                {
                    var key = (rColumn.Header as StackPanel).Tag.ToString();
                    // Matches the field name against the sheet headers ignoring case; a header
                    // "Title", for example, is found for the field "title".
                    int keyindex = Headers.FindIndex(a => a.Equals(key, StringComparison.OrdinalIgnoreCase));
                    ComboBox cmbcolumn = ((((rColumn as DataGridTextColumn).Header as StackPanel).Children[1] as ComboBox));
                    if (keyindex != -1)
                    {
                        // Lowercased so it matches the item's lowercased Value; changing the
                        // selection raises SelectionChanged, which fills this whole column from
                        // UserObjects.
                        cmbcolumn.SelectedValue = key.ToLower();
                    }
                    else
                    {
                        cmbcolumn.SelectedValue = "NONE".ToLower();
                    }
                    // The records use an OrdinalIgnoreCase comparer, so this check ignores case.
                    if (recordobj.ContainsKey(key))
                    {
                        ((DataGridHelper.GetCell(this.dgvReports, row, column).Content) as TextBlock).Text = recordobj[key];
                    }
                    else
                    {
                        // GetCell returns null when no row container can be found, so the cell is
                        // cleared only when one exists.
                        var cell = DataGridHelper.GetCell(this.dgvReports, row, column);
                        if (cell != null)
                        {
                            ((cell).Content as TextBlock).Text = string.Empty;
                        }
                    }
                    column++;
                }
                row++;
            }
        }
        /// <summary>
        /// Refills this combo's grid column for every loaded record, pairing records with grid rows
        /// by position: a sheet header copies that header's value from each record, while "NONE"
        /// blanks the cells.
        /// </summary>
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var data = (sender as ComboBox).SelectedItem as ComboBoxItemData;
            // SelectedItem is null when nothing is selected, so there is nothing to copy.
            if (data == null)
            {
                return;
            }
            var selectedcolumn = data.Key.ToString();
            // The Tag set in SetComboColumn gives the grid column index.
            var selectedindex = int.Parse((sender as ComboBox).Tag.ToString());
            // Key keeps the header's original text, and only the "NONE" entry has exactly this
            // key.
            if (selectedcolumn != "NONE")
            {
                int rindex = 0;
                foreach (var userrecord in UserObjects)
                {
                    var cell = DataGridHelper.GetCell(this.dgvReports, rindex, selectedindex);
                    if (cell != null)
                    {
                        ((cell).Content as TextBlock).Text = userrecord[selectedcolumn];
                    }
                    rindex++;
                }
            }
            else
            {
                int rindex = 0;
                foreach (var userrecord in UserObjects)
                {
                    var cell = DataGridHelper.GetCell(this.dgvReports, rindex, selectedindex);
                    if (cell != null)
                    {
                        ((cell).Content as TextBlock).Text = string.Empty;
                    }
                    rindex++;
                }
            }
        }
        /// <summary>
        /// Reads an .xlsx file through CsvHelper's Excel parser into one case-insensitive
        /// dictionary per data row, keyed by header. The headers list is replaced from the header
        /// row on every Read, so it keeps the caller's value when the sheet has no data rows.
        /// </summary>
        public static List<Dictionary<string, string>> GetDataFromCsv(string path, ref List<string> headers)
        {
            List<Dictionary<string, string>> userObjects = new List<Dictionary<string, string>>();
            using (CsvReader csvReader = new CsvReader(new ExcelParser(path)))
            {
                csvReader.Configuration.QuoteNoFields = true;
                while (csvReader.Read())
                {
                    headers = csvReader.FieldHeaders.ToList();
                    Dictionary<string, string> records = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < headers.Count; i++)
                        records.Add(headers[i], csvReader.GetField(i));
                    userObjects.Add(records);
                }
            }
            return userObjects;
        }
    }
    /// <summary>
    /// Item in the header combos: Key keeps the header as written, while Value is lowercased and
    /// serves as both the displayed text and the selected value.
    /// </summary>
    public class ComboBoxItemData
    {
        private string _key;
        private string _value;
        public string Key
        {
            get { return _key; }
            set
            {
                _key = value;
            }
        }
        public string Value
        {
            get { return _value; }
            set
            {
                _value = value.ToLower();
            }
        }
    }
    #region DataGrid Helper
    /// <summary>
    /// Finds the realized row and cell containers of a DataGrid, so callers can read or write each
    /// cell's TextBlock directly.
    /// </summary>
    public static class DataGridHelper
    {
        //Helper method to loop Visual Tree of Control passed and return found children
        public static T GetVisualChild<T>(Visual parent) where T : Visual
        {
            // Searches depth first: each child is tested, then its subtree, and the first match in
            // visual order is returned; the result is null when no match exists.
            T child = default(T);
            int numVisuals = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < numVisuals; i++)
            {
                Visual v = (Visual)VisualTreeHelper.GetChild(parent, i);
                child = v as T;
                if (child == null)
                {
                    child = GetVisualChild<T>(v);
                }
                if (child != null)
                {
                    break;
                }
            }
            return child;
        }
        public static DataGridRow GetSelectedRow(this DataGrid grid)
        {
            // ContainerFromItem gives null when the selected item has no generated row container.
            return (DataGridRow)grid.ItemContainerGenerator.ContainerFromItem(grid.SelectedItem);
        }
        public static DataGridRow GetRow(this DataGrid grid, int index)
        {
            // Gives null for a row whose container has not been generated, such as one virtualized
            // off screen.
            var row = (DataGridRow)grid.ItemContainerGenerator.ContainerFromIndex(index);
            if (row == null)
            {
                // May be virtualized, bring into view and try again.
                grid.UpdateLayout();
                // Scrolling the item into view makes the grid generate its container, so the
                // second lookup can succeed.
                grid.ScrollIntoView(grid.Items[index]);
                row = (DataGridRow)grid.ItemContainerGenerator.ContainerFromIndex(index);
            }
            return row;
        }
        public static DataGridCell GetCell(this DataGrid grid, DataGridRow row, int column)
        {
            if (row != null)
            {
                // The cells presenter sits inside the row's template, so it is found by searching
                // the row's visual tree.
                var presenter = GetVisualChild<DataGridCellsPresenter>(row);
                if (presenter == null)
                {

                    // Scrolls the requested column into view so the row's cells are generated,
                    // then searches again.
                    grid.ScrollIntoView(row, grid.Columns[column]);
                    presenter = GetVisualChild<DataGridCellsPresenter>(row);
                }
                // Returns the cell at the column index from the presenter's generator.
                return (DataGridCell)presenter.ItemContainerGenerator.ContainerFromIndex(column);
            }
            // A missing row container yields a null cell, which some callers check for.
            return null;
        }
        public static DataGridCell GetCell(this DataGrid grid, int row, int column)
        {
            // Resolves the row index to a container first, realizing it if needed, and then finds
            // the cell inside it.
            DataGridRow rowContainer = grid.GetRow(row);
            return grid.GetCell(rowContainer, column);
        }
    }
    #endregion
}

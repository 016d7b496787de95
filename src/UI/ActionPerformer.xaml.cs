/*
 * A WPF window that runs one bulk Planner operation (importing rows, or changing assignees,
 * bucket, progress, dates, categories, or deleting tasks) on a BackgroundWorker and shows per-task
 * results in a grid. Each constructor stores the inputs plus one operation parameter. When
 * ActionPerformer_Load runs, it starts the worker, and DoWork picks the ActionManager call by
 * testing those fields in a fixed order. ActionManager pushes partial results through
 * SetActionResult, which marshals to the UI thread; completion then rebuilds the grid from the
 * final list. Results can be filtered by search text and exported to xlsx, and cancelling goes
 * through the shared static flag ActionManager.ActionThreadCancelled.
 */
using log4net;
using MahApps.Metro.Controls;
using Microsoft.Win32;
using PlannerAddIn.BE;
using PlannerAddIn.Consent;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;




namespace PlannerAddIn.UI
{
    /// <summary>
    /// Interaction logic for ActionPerformer.xaml
    /// </summary>
    public partial class ActionPerformer : MetroWindow
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static Random rng = new Random();
        List<Dictionary<string, string>> objects;
        List<Object> targetObjects;
        /// <summary>
        /// Each constructor fills _tasks (or objects) and one of the operation fields below. DoWork
        /// picks the operation from whichever is set, testing assignees, bucket, progress, dates,
        /// categories, then delete.
        /// </summary>
        List<TaskWrapper> _tasks;
        string _bucket;
        List<UserDetails> _assignees;
        /// <summary>
        /// Zero means "no progress change": a progress constructor given 0, with no other field
        /// set, matches no branch, and actionResults stays null.
        /// </summary>
        int _progress;
        DateTime? _startDate;
        DateTime? _dueDate;
        List<int> _categories;
        bool _isDelete;
        /// <summary>
        /// Final result rows; every key of every dictionary becomes a grid and table column.
        /// </summary>
        List<Dictionary<string, object>> actionResults;
        /// <summary>
        /// Cached column count, reused by SetGridColumnsWidth when the window is resized.
        /// </summary>
        int noOfGridColumns;

        /// <summary>
        /// A separate view over the results that the search box filters; after the first search it
        /// also becomes the grid's ItemsSource.
        /// </summary>
        DataView dgvReportData;
        public ActionUpdateDelegate callback { get; set; }
        /// <summary>
        /// The constructors create a worker, but ActionPerformer_Load replaces it with the one that
        /// is actually wired and run.
        /// </summary>
        BackgroundWorker backgroundWorker1 = null;
        /// <summary>
        /// Import mode: when objects is non-empty, DoWork takes this branch ahead of any _tasks
        /// operation.
        /// </summary>
        public ActionPerformer(List<Dictionary<string, string>> actionObjects)
        {
            backgroundWorker1 = new BackgroundWorker();
            InitializeComponent();
            objects = actionObjects;
            lbMessage.Text = "Processing : " + objects.Count.ToString() + " Tasks.";
        }

        /// <summary>
        /// Delete is reached only when no other operation field is set, since it is tested last.
        /// </summary>
        public ActionPerformer(List<TaskWrapper> actionObjects, bool isDelete)
        {
            backgroundWorker1 = new BackgroundWorker();
            InitializeComponent();
            _tasks = actionObjects;
            _isDelete = isDelete;
            lbMessage.Text = "Processing : " + _tasks.Count.ToString() + " Tasks.";
        }

        public ActionPerformer(List<TaskWrapper> actionObjects, string bucketId)
        {
            backgroundWorker1 = new BackgroundWorker();
            InitializeComponent();
            _tasks = actionObjects;
            _bucket = bucketId;
            lbMessage.Text = "Processing : " + _tasks.Count.ToString() + " Tasks.";
        }

        public ActionPerformer(List<TaskWrapper> actionObjects, List<Consent.UserDetails> assignee)
        {
            backgroundWorker1 = new BackgroundWorker();
            InitializeComponent();
            _tasks = actionObjects;
            _assignees = assignee;
            lbMessage.Text = "Processing : " + _tasks.Count.ToString() + " Tasks.";
        }

        public ActionPerformer(List<TaskWrapper> actionObjects, int progress)
        {
            backgroundWorker1 = new BackgroundWorker();
            InitializeComponent();
            _tasks = actionObjects;
            _progress = progress;
            lbMessage.Text = "Processing : " + _tasks.Count.ToString() + " Tasks.";
        }

        public ActionPerformer(List<TaskWrapper> actionObjects, DateTime? startDate, DateTime? dueDate)
        {
            backgroundWorker1 = new BackgroundWorker();
            InitializeComponent();
            _tasks = actionObjects;
            _startDate = startDate;
            _dueDate = dueDate;
            lbMessage.Text = "Processing : " + _tasks.Count.ToString() + " Tasks.";
        }

        /// <summary>
        /// A non-null list selects UpdateCategories even when it is empty, because the Count &gt;=
        /// 0 test holds for any list.
        /// </summary>
        public ActionPerformer(List<TaskWrapper> actionObjects, List<int> categories)
        {
            backgroundWorker1 = new BackgroundWorker();
            InitializeComponent();
            _tasks = actionObjects;
            _categories = categories;
            lbMessage.Text = "Processing : " + _tasks.Count.ToString() + " Tasks.";
        }

        /// <summary>
        /// Enables cancellation and wires both handlers before RunWorkerAsync. DoWork runs off the
        /// UI thread, so it touches no controls and leaves UI updates to the completion handler and
        /// SetActionResult.
        /// </summary>
        private void ActionPerformer_Load(object sender, RoutedEventArgs e)
        {
            backgroundWorker1 = new BackgroundWorker();
            backgroundWorker1.WorkerSupportsCancellation = true;
            backgroundWorker1.DoWork += BackgroundWorker1_DoWork;
            backgroundWorker1.RunWorkerCompleted += BackgroundWorker1_RunWorkerCompleted;
            backgroundWorker1.RunWorkerAsync();
        }

        private void BackgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {

            try
            {
                // Gives ActionManager a way to report partial results while it works;
                // SetActionResult handles the thread switch.
                callback = new ActionUpdateDelegate(SetActionResult);
                // Reset before each run, because an earlier Cancel click sets this static flag to
                // true and it would otherwise stop the new run.
                ActionManager.ActionThreadCancelled = false;
                if (objects != null && objects.Count > 0)
                {
                    actionResults = ActionManager.ImportTasks(objects, callback);
                }
                else if (_tasks != null && _tasks.Count > 0)
                {
                    // At most one branch runs. For example, a window built with assignees never
                    // reaches the bucket, progress or date branches.
                    if (_assignees != null && _assignees.Count > 0)
                    {
                        actionResults = ActionManager.UpdateAssignee(_tasks, _assignees, callback);
                    }
                    else if (!string.IsNullOrEmpty(_bucket))
                    {
                        actionResults = ActionManager.UpdateBucket(_tasks, _bucket, callback);
                    }
                    else if (_progress != 0)
                    {
                        actionResults = ActionManager.UpdateProgress(_tasks, _progress, callback);
                    }
                    else if (_startDate != null || _dueDate != null)
                    {
                        actionResults = ActionManager.UpdateStartDueDateTime(_tasks, _startDate, _dueDate, callback);
                    }
                    else if (_categories != null && _categories.Count >= 0)
                    {
                        actionResults = ActionManager.UpdateCategories(_tasks, _categories, callback);
                    }
                    else if (_isDelete == true)
                    {
                        actionResults = ActionManager.DeleteTasks(_tasks, callback);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure becomes a single result row, so the grid shows it. It carries a
                // SubjectForThread key because GetDataAsDataTable moves that column.
                Log.Error(ex);
                List<Dictionary<string, object>> results = new List<Dictionary<string, object>>();
                Dictionary<string, object> resultDict = new Dictionary<string, object>();
                resultDict["SubjectForThread"] = "General Error.";
                resultDict["ExceptionMessage"] = ex.Message;
                results.Add(resultDict);
                actionResults = results;
            }
        }

        /// <summary>
        /// Runs on the UI thread. Date, category and delete runs all fall to the generic "Updated
        /// for" message.
        /// </summary>
        private void BackgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {

            if (objects != null && objects.Count > 0)
            {
                lbMessage.Text = "Processed : " + objects.Count.ToString() + " Tasks.";
            }
            else if (_tasks != null && _tasks.Count > 0)
            {
                if (_assignees != null && _assignees.Count > 0)
                {
                    lbMessage.Text = "Updated Assignee for : " + _tasks.Count.ToString() + " Tasks.";
                }
                else if (_bucket != null)
                {
                    lbMessage.Text = "Moved : " + _tasks.Count.ToString() + " Tasks.";
                }
                else if (_progress != 0)
                {
                    lbMessage.Text = "Updated Progress of : " + _tasks.Count.ToString() + " Tasks.";
                }
                else
                {
                    lbMessage.Text = "Updated for : " + _tasks.Count.ToString() + " Tasks.";
                }
            }
            // Also runs after a Cancel click, so the grid is rebuilt again from whatever
            // actionResults then holds.
            StopProcessAndUpdateResults();
        }

        /// <summary>
        /// Switching the button text to "Close" makes the next btCancel click close the window. The
        /// count reads the grid's current items, so with an active search filter it counts only the
        /// matching rows.
        /// </summary>
        private void StopProcessAndUpdateResults()
        {
            btCancel.Content = "Close";
            pbProgress.Visibility = Visibility.Collapsed;
            if (actionResults != null && actionResults.Count > 0)
            {
                LoadDataGrid(actionResults);
                // Two separate tables are built, so ItemsSource and dgvReportData are different
                // views until a search makes them the same.
                dgvReports.ItemsSource = GetDataAsDataTable(actionResults).DefaultView;
                dgvReportData = GetDataAsDataTable(actionResults).DefaultView;
            }
            lbActionResults.Text = "Results : " + dgvReports.Items.Count;
        }

        /// <summary>
        /// Columns are the union of keys across all dictionaries, in first-seen order. For example,
        /// [{A,B},{B,C}] gives columns A, B, C.
        /// </summary>
        private void LoadDataGrid(List<Dictionary<string, object>> actionResults)
        {
            if (actionResults != null && actionResults.Count > 0)
            {
                var singleDict = actionResults[0];
                dgvReports.Columns.Clear();
                dgvReports.ItemsSource = null;
                dgvReportData = null;
                //loop new dictionaries
                foreach (var dict in actionResults)
                {

                    //Loop dictionary
                    foreach (var column in dict)
                    {
                        // Matching on the header text keeps each key to one column, even when many
                        // dictionaries repeat it.
                        if (!dgvReports.Columns.Any(a => a.Header.ToString() == column.Key))
                        {
                            DataGridTextColumn dnGridColumn = GetColumnForSelectedName(column.Key);
                            dgvReports.Columns.Add(dnGridColumn);
                        }
                    }
                }
                noOfGridColumns = dgvReports.Columns.Count;
                SetGridColumnsWidth();
            }
        }

        /// <summary>
        /// Splits the width evenly after reserving 20 pixels. For example, an ActualWidth of 820
        /// with 4 columns gives 200 each. Nothing happens before the window has a measured width;
        /// the resize handler applies the widths later.
        /// </summary>
        private void SetGridColumnsWidth()
        {
            if(noOfGridColumns != 0 && this.ActualWidth > 0)
            {
                for (var i = 0; i < dgvReports.Columns.Count; i++)
                {
                    dgvReports.Columns[i].Width = (this.ActualWidth - 20) / noOfGridColumns;
                }
            }
        }

        private DataGridTextColumn GetColumnForSelectedName(string name)
        {
            DataGridTextColumn dGridTextColumn = new DataGridTextColumn();
            dGridTextColumn.Header = name;
            // The binding path is the key, which matches the DataTable column name of the same
            // key, so each cell binds to its row's value.
            dGridTextColumn.Binding = new Binding(name);
            return dGridTextColumn;
        }


        /// <summary>
        /// ActionManager calls this from the worker thread. BeginInvoke queues the update at Send
        /// priority and returns at once, so the try only covers queuing; the lambda runs later on
        /// the UI thread.
        /// </summary>
        public void SetActionResult(List<Dictionary<string, object>> result)
        {
            try
            {
                Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    // A null result leaves the grid as it is and only refreshes the count.
                    if (result != null)
                    {
                        LoadDataGrid(result);
                        dgvReports.ItemsSource = GetDataAsDataTable(result).DefaultView;
                        dgvReportData = GetDataAsDataTable(result).DefaultView;
                    }
                    lbActionResults.Text = "Results : " + dgvReports.Items.Count;
                }), System.Windows.Threading.DispatcherPriority.Send);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }

        }

        /// <summary>
        /// Columns are created with the default string type, one per distinct key. Values a row
        /// lacks stay DBNull.
        /// </summary>
        public DataTable GetDataAsDataTable(List<Dictionary<string, object>> results)
        {
            DataTable dt = new DataTable();
            try
            {
                if (results.Count > 0)
                {
                    bool consistentColumns = false;
                    foreach (var item in results)
                    {
                        foreach (KeyValuePair<string, object> entry1 in item)
                        {
                            if (!dt.Columns.Contains(entry1.Key))
                            {
                                dt.Columns.Add(entry1.Key);
                            }
                            else
                            {
                                // Becomes true as soon as any key appears in a second dictionary,
                                // so a single result row is never reordered.
                                consistentColumns = true;
                            }
                        }

                    }

                    // Moves SubjectForThread to the last column. If no row has that key, the
                    // indexer gives null and this throws; the catch then returns a table with
                    // columns but no rows.
                    dt.Columns["SubjectForThread"].SetOrdinal(dt.Columns.Count - 1);


                    // Rows without SubjectForThread, or whose value starts with "<prefix>", sort
                    // first under an empty key; the rest sort by subject. For example, subjects
                    // Beta, Alpha and a missing one end up as missing, Alpha, Beta. OrderBy is
                    // stable among equal keys.
                    var dictionaries = consistentColumns == true ? results.OrderBy(x => !x.ContainsKey("SubjectForThread") || x["SubjectForThread"].ToString().StartsWith("<prefix>") ? string.Empty : x["SubjectForThread"]).ToList() : results;
                    foreach (var item1 in dictionaries)
                    {
                        DataRow newDataRow = dt.NewRow();
                        foreach (DataColumn dtcol in dt.Columns)
                        {
                            if (item1.Keys.Contains(dtcol.ColumnName))
                            {
                                newDataRow[dtcol] = item1[dtcol.ColumnName];
                            }
                        }
                        dt.Rows.Add(newDataRow);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }

            return dt;
        }

        /// <summary>
        /// The button text tells whether the run is in progress. DoWork does not poll
        /// CancellationPending, so the stop reaches ActionManager through the static flag set after
        /// the UI has been switched to its finished state.
        /// </summary>
        private void btCancel_Click(object sender, RoutedEventArgs e)
        {
            if (btCancel.Content.Equals("Cancel"))
            {
                backgroundWorker1.CancelAsync();
                lbMessage.Text = "Cancelling Action, Please wait.";
                StopProcessAndUpdateResults();
                ActionManager.ActionThreadCancelled = true;
            }
            else
            {
                Close();
            }
        }

        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing until results have been bound to the grid.
            if (dgvReports.ItemsSource == null)
            {
                return;
            }
            var saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "XLSX|*.xlsx";
            if (saveFileDialog.ShowDialog() == true)
            {
                Export(saveFileDialog.FileName);
            }
        }

        private void Export(string filePath)
        {
            DataTable dt = GetReportData();
            ExportForm exportForm = new ExportForm(filePath, dt);
            exportForm.Show();
        }

        /// <summary>
        /// ToTable copies only the rows in the current view, so an active search filter limits the
        /// export. Hidden columns are removed by header, which equals the column name.
        /// </summary>
        public DataTable GetReportData()
        {
            DataTable dt = ((DataView)dgvReports.ItemsSource).ToTable();
            foreach (System.Windows.Controls.DataGridColumn column in dgvReports.Columns)
            {
                if (column.Visibility == Visibility.Collapsed)
                {
                    dt.Columns.Remove(column.Header.ToString());
                    continue;
                }
            }
            return dt;
        }

        private void btnRetryProcess_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Retry Process");
        }

        /// <summary>
        /// Builds one OR'ed LIKE test over every column. For example, columns A and B with text x
        /// give "[A] LIKE '%x%' OR [B] LIKE '%x%' "; the Remove drops the trailing "OR ".
        /// </summary>
        private void tbSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            var searchText = (sender as TextBox).Text;
            if (dgvReportData != null)
            {
                DataView dataView = dgvReportData;
                StringBuilder filter = new StringBuilder();
                foreach (DataColumn column in dataView.Table.Columns)
                {
                    filter.AppendFormat("[{0}] LIKE '%{1}%' OR ", column.ColumnName, EscapeLikeValue(searchText));
                }
                filter.Remove(filter.Length - 3, 3);
                dataView.RowFilter = filter.ToString();
                // Binding the filtered dgvReportData shows the filter; it also replaces the view
                // set by StopProcessAndUpdateResults.
                dgvReports.ItemsSource = dataView;
                dgvReports.Items.Refresh();
            }
        }

        /// <summary>
        /// Escapes text for a DataView LIKE literal. Wildcards and brackets are wrapped in brackets
        /// so they match literally, and quotes are doubled to stay inside the string: "50%" becomes
        /// "50[%]" and "O'Brien" becomes "O''Brien". Null is treated as empty.
        /// </summary>
        private static string EscapeLikeValue(string value)
        {
            StringBuilder escaped = new StringBuilder();
            foreach (char c in value ?? string.Empty)
            {
                if (c == '*' || c == '%' || c == '[' || c == ']')
                    escaped.Append('[').Append(c).Append(']');
                else if (c == '\'')
                    escaped.Append("''");
                else
                    escaped.Append(c);
            }
            return escaped.ToString();
        }

        /// <summary>
        /// Re-spreads the column widths whenever the window size changes.
        /// </summary>
        private void MetroWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            SetGridColumnsWidth();
        }
    }
}

/*
 * Exports task data to a spreadsheet file on a background thread while a progress window is shown.
 * The caller passes a file path and either a task list or a ready DataTable; loading the window
 * starts the worker. The worker turns a task list into a table through GetTasksAsDataTable, then
 * writes a header row and one record per row. The completion handler runs afterwards and either
 * reports an error, reports success, or deletes the file after a cancel.
 */
using CsvHelper;
using log4net;
using PlannerAddIn.Consent;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

using CsvHelper.Excel;
using MahApps.Metro.Controls;

namespace PlannerAddIn.UI
{
    public partial class ExportForm : MetroWindow
    {
        /// <summary>
        /// Controls belong to the UI thread, so the worker cannot touch them directly; these
        /// delegates are queued onto the window's Dispatcher instead.
        /// </summary>
        private delegate void MoveProgressBarDelegate();
        private MoveProgressBarDelegate moveProgressBar;

        private delegate void DisableCancelButtonDelegate();
        private DisableCancelButtonDelegate disableCancelButton;

        private string filePath;
        private object exportData;

        private BackgroundWorker backgroundWorker1;

        /// <summary>
        /// The logger is named after the declaring type, so entries appear under ExportForm.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        public ExportForm(string filepath, object exportdata)
        {
            InitializeComponent();

            // Sets all the variables, creates the delegates and hooks up the background worker events
            // with support for cancellation.
            filePath = filepath;
            exportData = exportdata;

            backgroundWorker1 = new BackgroundWorker();

            moveProgressBar = new MoveProgressBarDelegate(this.MoveProgressBar);
            disableCancelButton = new DisableCancelButtonDelegate(this.DisableCancelButton);

            this.backgroundWorker1.DoWork += new DoWorkEventHandler(this.BackgroundWorker1_DoWork);
            this.backgroundWorker1.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.BackgroundWorker1_RunWorkerCompleted);
            this.backgroundWorker1.WorkerSupportsCancellation = true;
        }

        /// <summary>
        /// Runs on the worker thread. An exception thrown here does not reach the caller;
        /// BackgroundWorker hands it to the completion handler as e.Error.
        /// </summary>
        private void BackgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs the progress bar in the UI thread so it moves around while the data is exported.
            Dispatcher.BeginInvoke(moveProgressBar);

            DataTable reportData;

            // Anything that is neither a task list nor a DataTable leaves reportData null, so the
            // Columns access below throws and the completion handler reports a failed export.
            if (exportData is List<ResolvedTaskWrapper>)
            {
                reportData = GetTasksAsDataTable(exportData as List<ResolvedTaskWrapper>);
            }
            else
            {
                reportData = exportData as DataTable;
            }

            // The using block closes the writer before RunWorkerCompleted runs, so the file is
            // already released when a cancelled export deletes it.
            using (var fileWriter = new CsvWriter(new ExcelSerializer(filePath)))
            {
                // Writes all of the columns to the file without quotation marks around them.
                fileWriter.Configuration.QuoteNoFields = true;
                // The header is written before any cancellation check, so a cancelled export still
                // produces a header row.
                foreach (DataColumn dc in reportData.Columns)
                {
                    fileWriter.WriteField(dc.ColumnName);
                }
                fileWriter.NextRecord();

                // Writes all of the data in the rows of the ReportData structure to the file previously opened.
                foreach (DataRow dr in reportData.Rows)
                {
                    // Cancellation is checked once per row, so rows already written stay in the
                    // file. If the last row is written before the cancel arrives, the export
                    // counts as successful.
                    if (backgroundWorker1.CancellationPending)
                    {
                        e.Cancel = true;
                        break;
                    }
                    // Fields are written by index, so the output keeps the table's column order.
                    for (int x = 0; x < reportData.Columns.Count; x++)
                    {
                        fileWriter.WriteField(dr[x]);
                    }
                    fileWriter.NextRecord();
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread once DoWork ends. The outcome is chosen in this order: error, then
        /// success, then cancellation.
        /// </summary>
        private void BackgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                Log.Error(e.Error);
                // The window closes before the modal message box so the progress window is no
                // longer shown behind it.
                Close();
                MessageBox.Show("Export failed: " + e.Error.Message, "Alert", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else if (e.Cancelled == false)
            {

                // Closes the form and shows a message box.
                Close();
                MessageBox.Show("CSV File was successfully exported.", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                // Removes the partly written file when the export was cancelled.
                System.IO.File.Delete(filePath);
            }
        }

        private void MoveProgressBar()
        {
            // Sets the progress bar to indeterminate which means it moves around instead of filling up.
            progressBar1.IsIndeterminate = true;
        }

        private void DisableCancelButton()
        {
            // Disables the cancel button.
            btCancel.IsEnabled = false;
        }

        private void ExportForm_Loaded(object sender, RoutedEventArgs e)
        {
            // Starts the export in the background.
            backgroundWorker1.RunWorkerAsync();
        }

        #region Control Methods
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Stops the background work and closes the form.
            backgroundWorker1.CancelAsync();
            // The window closes right away without waiting for the worker. The worker stops at its
            // next row check, and the completion handler then deletes the file.
            this.Close();
        }
        #endregion

        #region Support Methods

        /// <summary>
        /// A simple implementation of creating a table based on a list of tasks.
        /// </summary>
        public DataTable GetTasksAsDataTable(List<ResolvedTaskWrapper> tasks)
        {
            // Columns added by name alone hold strings, so every value assigned below is stored as
            // text.
            DataTable dataTable = new DataTable();
            dataTable.Columns.Add("Title");
            dataTable.Columns.Add("PlanId");
            dataTable.Columns.Add("BucketId");
            dataTable.Columns.Add("AssignedTo");
            dataTable.Columns.Add("StartDateTime");
            dataTable.Columns.Add("DueDateTime");
            dataTable.Columns.Add("AssignedBy");
            dataTable.Columns.Add("AssignedDateTime");
            dataTable.Columns.Add("CreatedBy");
            dataTable.Columns.Add("PercentComplete");
            dataTable.Columns.Add("CompletedDateTime");
            dataTable.Columns.Add("ID");
            dataTable.Columns.Add("CompletedBy");
            dataTable.Columns.Add("Categories");
            dataTable.Columns.Add("Description");
            dataTable.Columns.Add("Checklist");
            dataTable.Columns.Add("Attachments");

            try
            {
                // An empty list skips the loop and returns a table that has the columns but no
                // rows.
                if (tasks.Count > 0)
                {
                    foreach (var task in tasks)
                    {
                        DataRow row = dataTable.NewRow();
                        row["Title"] = task.title;
                        row["PlanId"] = task.planId;
                        row["BucketId"] = task.bucketId;
                        row["AssignedTo"] = task.assignedTo;
                        row["StartDateTime"] = task.startDateTime;
                        row["DueDateTime"] = task.dueDateTime;
                        row["AssignedBy"] = task.assignedBy;
                        row["AssignedDateTime"] = task.assignedDateTime;
                        row["CreatedBy"] = task.createdBy;
                        row["PercentComplete"] = task.percentComplete;
                        row["CompletedDateTime"] = task.completedDateTime;
                        row["ID"] = task.id;
                        row["CompletedBy"] = task.completedBy;
                        // Only categories whose Status is true are kept. For example, A (true), B
                        // (false) and C (true) give "{A};{C}".
                        row["Categories"] = string.Join(";", task.categories.Where(a => a.Status == true).Select(b => "{" + b.Name + "}").ToList());
                        row["Description"] = task.description;

                        // The cell starts as DBNull, which concatenates as an empty string. Two
                        // items give "{Buy;True}{Call;False}" with no separator between them, and
                        // an empty checklist leaves the cell DBNull.
                        foreach (var item in task.checklist)
                        {
                            row["Checklist"] += "{" + item.Title + ";" + item.Completed.ToString() + "}";
                        }

                        foreach (var item in task.attachments)
                        {
                            row["Attachments"] += "{" + item.Name + ";" + item.Url + "}";
                        }

                        dataTable.Rows.Add(row);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged here and then rethrown, so it still reaches the worker's
                // error handling.
                Log.Error(ex);
                throw;
            }

            return dataTable;
        }

        /// <summary>
        /// Searches the task tree depth-first for the task whose direct children include id, then
        /// returns that task's row in reportData. For example, with A→B→C and id C, the search
        /// returns B's row. It returns null when no parent is found or the parent has no row.
        /// </summary>
        private DataRow GetParentTaskRow(string id, List<ResolvedTaskWrapper> tasks, DataTable reportData)
        {
            var parentTaskId = string.Empty;

            foreach (var item in tasks)
            {
                if (item.childTasks.Any(a => a.id == id))
                {
                    parentTaskId = item.id;
                    break;
                }
                // A task is checked for a direct match before the search descends into its
                // children, and the first match found anywhere in the tree wins.
                var parentTaskRow = GetParentTaskRow(id, item.childTasks.ToList(), reportData);

                if (parentTaskRow != null)
                {
                    return parentTaskRow;
                }
            }

            if (!string.IsNullOrEmpty(parentTaskId))
            {
                // IDs are compared as strings because the table stores every value as text.
                return reportData.AsEnumerable().FirstOrDefault(r => r["ID"].ToString() == parentTaskId);
            }
            else
                return null;
        }

        #endregion
    }
}

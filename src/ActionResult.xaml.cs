/*
 * Shows the outcome of a batch action as two lists of ResolvedTaskWrapper records, succeeded and
 * failed, in one data grid, and can save the rows on screen to a file. Initialize stores both
 * lists and shows their counts, then sets the combo box to its first entry. That change runs
 * cmbResult_SelectionChanged, which binds the chosen list to the grid or shows the no-records
 * text. btnExport_Click then writes whatever the grid currently holds.
 */
using System.Collections.Generic;

namespace PlannerAddIn
{
    using System.Collections.Generic;
    using System.Windows;

    using CsvHelper;
    using CsvHelper.Excel;

    using MahApps.Metro.Controls;

    using Microsoft.Win32;

    /// <summary>
    ///  Interaction for ActionResult.xaml
    /// </summary>
    public partial class ActionResult : MetroWindow
    {
        /// <summary>
        /// Set to empty lists before InitializeComponent so the selection handler can read Count
        /// without a null check, even before Initialize supplies the real lists.
        /// </summary>
        private List<ResolvedTaskWrapper> SuccessRecordRTW;

        private List<ResolvedTaskWrapper> FailureRecordRTW;

        public ActionResult()
        {
            this.SuccessRecordRTW = new List<ResolvedTaskWrapper>();
            this.FailureRecordRTW = new List<ResolvedTaskWrapper>();

            this.InitializeComponent();
        }

        public void Initialize(List<ResolvedTaskWrapper> successRecord, List<ResolvedTaskWrapper> failedRecord)
        {
            // Counts come from the lists as passed, so they stay correct even when the list on
            // screen is a different one.
            this.lbSuccessCount.Content = successRecord.Count;
            this.lbFailureCount.Content = failedRecord.Count;

            this.SuccessRecordRTW = successRecord;
            this.FailureRecordRTW = failedRecord;
            // This must come after both lists are stored, because the selection change runs the
            // handler that reads them.
            this.cmbResult.SelectedIndex = 0;
        }

        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            // An empty or hidden grid has no items, so nothing is exported when the selected list
            // is empty.
            if (this.dgResult != null && this.dgResult.Items.Count > 0)
            {
                var dlg = new SaveFileDialog { Filter = "Comma Separated Value (CSV)|*.csv", DefaultExt = ".csv" };
                if (dlg.ShowDialog() == true)
                {
                    using (var csv = new CsvWriter(new ExcelSerializer(dlg.FileName)))
                    {
                        csv.WriteHeader<ResolvedTaskWrapper>();
                        // Items are read from the grid, not from the fields, so only the list
                        // selected in the combo box is written.
                        foreach (var record in this.dgResult.Items)
                        {
                            csv.WriteRecord(record as ResolvedTaskWrapper);
                        }
                    }
                }
            }
        }

        private void cmbResult_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Clearing first keeps the previous list from staying bound when the newly selected
            // list is empty.
            this.dgResult.ItemsSource = null;
            // Index 0 is the success list and 1 the failure list; any other index leaves the grid
            // unbound and its visibility unchanged.
            if (this.cmbResult.SelectedIndex == 0)
            {
                if (this.SuccessRecordRTW.Count > 0)
                {
                    this.dgResult.Visibility = Visibility.Visible;
                    this.tbNoRecords.Visibility = Visibility.Collapsed;
                    this.dgResult.ItemsSource = this.SuccessRecordRTW;
                }
                else
                {
                    this.dgResult.Visibility = Visibility.Collapsed;
                    this.tbNoRecords.Visibility = Visibility.Visible;
                }
            }
            else if (this.cmbResult.SelectedIndex == 1)
            {
                if (this.FailureRecordRTW.Count > 0)
                {
                    this.dgResult.Visibility = Visibility.Visible;
                    this.tbNoRecords.Visibility = Visibility.Collapsed;
                    this.dgResult.ItemsSource = this.FailureRecordRTW;
                }
                else
                {
                    this.dgResult.Visibility = Visibility.Collapsed;
                    this.tbNoRecords.Visibility = Visibility.Visible;
                }
            }
        }
    }
}

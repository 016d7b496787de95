/*
 * Keeps the task grid's selection in step with per-row checkboxes, refreshes the filtered task
 * views for search, and sorts the linked-task tree by a clicked header. A checkbox change looks up
 * the task by id, sets its IsSelected flag and adds it to or removes it from
 * dgTasks.SelectedItems, which raises dgTasks_SelectionChanged. The sort handler keeps the current
 * header and its adorner in two fields between clicks.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using PlannerAddIn.Consent;

using log4net;
using System.Windows.Markup;
using System.Data;
using Microsoft.Graph;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WF = System.Windows.Forms;
using System.Collections.ObjectModel;
using MahApps.Metro.Controls;
using SD = System.Drawing;
using System.Windows.Media;
using System.Dynamic;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Documents;
using System.Reflection;
using CsvHelper;
using System.Linq;
using CsvHelper.Configuration;
using ExcelDataReader;
using OL = Microsoft.Office.Interop.Outlook;

#pragma warning disable IDE1006 // Naming Styles
#pragma warning disable IDE0008 // Use explicit type
#pragma warning disable IDE1005 // Delegate invocation can be simplified.
#pragma warning disable IDE0003 // Name can be simplified
#pragma warning disable IDE0007 // Use explicit type instead of 'var'
namespace PlannerAddIn
{
	/// <summary>
	/// Interaction logic for ManagePlannerHub.xaml
	/// </summary>
	public partial class ManagePlannerHub : MetroWindow
    {
		public ObservableCollection<TaskWrapper> AllTasks = new ObservableCollection<TaskWrapper>();
		private void ckSelectTask_Checked(object sender, RoutedEventArgs e)
		{
			CheckBox ckSelect = sender as CheckBox;
			if (ckSelect == null)
				return;

			// The checkbox Tag holds the task id; when no task matches, foundItem is null and
			// nothing changes.
			ResolvedTaskWrapper foundItem = AllResolvedTasks.Where(a => a.id == ckSelect.Tag.ToString()).FirstOrDefault();
			if (foundItem != null)
				foundItem.IsSelected = Convert.ToBoolean(ckSelect.IsChecked);
			// A null (indeterminate) IsChecked converts to false, so it takes the removal path.
			if (Convert.ToBoolean(ckSelect.IsChecked))
			{
				if (foundItem != null)
					dgTasks.SelectedItems.Add(foundItem);
			}
			else
			{
				if (foundItem != null)
					dgTasks.SelectedItems.Remove(foundItem);
			}
		}
		private void dgTasks_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Added and removed rows alike take IsSelected from isLinkedTask, whatever the
			// direction of the change.
			foreach (var item in e.AddedItems.OfType<ResolvedTaskWrapper>().Concat(e.RemovedItems.OfType<ResolvedTaskWrapper>()))
				item.IsSelected = item.isLinkedTask;
		}
		/// <summary>
		/// A string argument only refreshes the view, so its filter runs again; a TextBox argument
		/// first clears tbSearch; the sub-task toggle picks tree or grid.
		/// </summary>
		private void ExecuteSearch(object x) { if (x is string) { if (toggleSubTask.IsChecked == true) System.Windows.Data.CollectionViewSource.GetDefaultView(treeLinkedTasks.ItemsSource).Refresh(); else System.Windows.Data.CollectionViewSource.GetDefaultView(dgTasks.ItemsSource).Refresh(); } else if (x is TextBox) { tbSearch.Clear(); if (toggleSubTask.IsChecked == true) System.Windows.Data.CollectionViewSource.GetDefaultView(treeLinkedTasks.ItemsSource).Refresh(); else System.Windows.Data.CollectionViewSource.GetDefaultView(dgTasks.ItemsSource).Refresh(); } }
		private void gridTreeLinkTaskSort_MouseDown(object sender, MouseButtonEventArgs e)
		{
			// Clicks are ignored while no recursive subtasks are loaded.
			if (AllRecursiveSubTasks != null && AllRecursiveSubTasks.Count > 0)
			{
				TextBlock textBlock = sender as TextBlock;
				string column = textBlock.Tag.ToString();
				// Clear current sort descriptions
				if (_treeLinkedTasksSortCol != null)
				{
					// Only one column sorts at a time, so the old header's arrow and sort are
					// removed first.
					AdornerLayer.GetAdornerLayer(_treeLinkedTasksSortCol).Remove(_treeLinkedTasksSortAdorner);
					treeLinkedTasks.Items.SortDescriptions.Clear();
				}
				ListSortDirection newDir = ListSortDirection.Ascending;
				// Clicking the same ascending header gives descending; a third click returns to
				// ascending, and a new header always starts ascending.
				if (_treeLinkedTasksSortCol == textBlock && _treeLinkedTasksSortAdorner.Direction == newDir)
					newDir = ListSortDirection.Descending;

				// Add the new sort description
				_treeLinkedTasksSortCol = textBlock;
				_treeLinkedTasksSortAdorner = new SortAdorner(_treeLinkedTasksSortCol, newDir);
				AdornerLayer.GetAdornerLayer(_treeLinkedTasksSortCol).Add(_treeLinkedTasksSortAdorner);

				treeLinkedTasks.Items.SortDescriptions.Add(new SortDescription(column, newDir));
			}
		}
	}
}

/*
 * Shows each account in the Outlook session as a radio button and records which one the user
 * picks. Initialize must be called after construction to fill the panel and AllAccounts together.
 * Choosing a button maps it back to its account by a case-insensitive SMTP address match. OK
 * closes the dialog with a true result only once an account is selected; otherwise it shows a
 * prompt.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;

namespace PlannerAddIn
{
    /// <summary>
    /// Interaction logic for SelectOutlookAccount.xaml
    /// </summary>
    public partial class SelectOutlookAccount : MahApps.Metro.Controls.MetroWindow
    {
        private Microsoft.Office.Interop.Outlook.Account selectedAccount;
        /// <summary>
        /// Accounts in the order their buttons were added, searched by SMTP address when a button
        /// is checked.
        /// </summary>
        private List<Account> AllAccounts = new List<Account>();

        public Microsoft.Office.Interop.Outlook.Account SelectedAccount
        {
            get { return selectedAccount; }
            set { selectedAccount = value; }
        }
        public SelectOutlookAccount()
        {
            InitializeComponent();
        }

        public void Initialize(Microsoft.Office.Interop.Outlook.Application application)
        {
            foreach (Account acc in application.Session.Accounts)
            {
                RadioButton rbAccount = new RadioButton();
                rbAccount.Content = acc.SmtpAddress;
                rbAccount.Margin = new Thickness(5, 5, 5, 5);
                rbAccount.FontSize = 15;

                rbAccount.Checked += RbAccount_Checked;
                // Both events share one handler, which sets or clears SelectedAccount from the
                // button's current IsChecked.
                rbAccount.Unchecked += RbAccount_Checked;

                spAccounts.Children.Add(rbAccount);
                AllAccounts.Add(acc);
            }
        }

        private void RbAccount_Checked(object sender, RoutedEventArgs e)
        {
            var rbAccount = sender as RadioButton;
            if (rbAccount != null)
            {
                // Convert.ToBoolean turns a null IsChecked into false, and Find returns the first
                // match or null if none matches.
                if (Convert.ToBoolean(rbAccount.IsChecked))
                    SelectedAccount = AllAccounts.Find(a => a.SmtpAddress.Equals(rbAccount.Content.ToString(), StringComparison.OrdinalIgnoreCase));
                else
                    SelectedAccount = null;
            }
        }
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog.
            if (SelectedAccount != null)
                this.DialogResult = true;
            else
                MessageBox.Show("Select the Outlook account below which contains the 'Planner' shared Calendar!", "Select Account", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
        }
    }
}

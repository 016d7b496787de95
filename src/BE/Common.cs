/*
 * Builds the MetroWindow dialogs used by the add-in and parses comma-separated text. GetWindow
 * creates a fixed-size, centered window, can make the active Outlook window its owner, and can add
 * a Save command to the title bar. A click on that command calls whatever delegate is held in the
 * static SaveCurrentTask, so one slot serves every window and must be assigned before the click.
 * GetCommaSeparatedValues is independent and turns quoted CSV text into a flat list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Windows.Input;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using System.Windows;
using Microsoft.Office.Interop.Outlook;
using CsvHelper;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media;
using System.Data.OleDb;
using CsvHelper.Configuration;
using Log = log4net.ILog;
using LogManager = log4net.LogManager;
using log4net;
using System.Reflection;
using Microsoft.VisualBasic.FileIO;

namespace PlannerAddIn.BE
{
    public static class Common
    {
        /// <summary>
        /// Every window from GetWindow shares this one slot, so Save calls the delegate assigned
        /// last, and a click does nothing while it is null.
        /// </summary>
        internal static TaskSaved SaveCurrentTask { get; set; }

        private static readonly Log Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public static MetroWindow GetWindow(string title, double height, double width, bool showMaxRestoreButton, Brush backgroundColor, bool isSaveVisible, bool isMaximizedWindow, Microsoft.Office.Interop.Outlook.Application app = null)
        {
            var window = new MetroWindow
            {

                WindowStyle = WindowStyle.None,
                Title = title,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                ShowMaxRestoreButton = showMaxRestoreButton,
                ShowCloseButton = true,
                ShowMinButton = true,
                TitleCharacterCasing = CharacterCasing.Normal,
                Height = height,
                Width = width,
                BorderThickness = new Thickness(1, 1, 1, 1),
                BorderBrush = Brushes.DodgerBlue,
                Background = backgroundColor,
                WindowState = isMaximizedWindow ? WindowState.Maximized : WindowState.Normal
            };

            // Making the Outlook window the native owner keeps this dialog above Outlook; without
            // an app the window has no owner.
            if(app != null)
                new System.Windows.Interop.WindowInteropHelper(window).Owner = new OutlookWin32Window(app.ActiveWindow()).Handle;

            if (isSaveVisible)
            {
                PackIconMaterial ic = new PackIconMaterial
                {
                    Kind = PackIconMaterialKind.ContentSave,
                    Height = 13,
                    Width = 13,
                    VerticalAlignment = VerticalAlignment.Center
                };
                TextBlock tbSave = new TextBlock
                {
                    Text = HoverMessages.Save,
                    Name = "tbSave",
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(5, 0, 0, 0),
                    FontSize=13,
                    Focusable=true
                };
                // The icon and the label share one handler, so a click on either saves.
                tbSave.MouseDown += TbSave_MouseDown;
                ic.MouseDown += TbSave_MouseDown;
                WrapPanel wp = new WrapPanel();
                wp.Children.Add(ic);
                wp.Children.Add(tbSave);
                WindowCommands wc = new WindowCommands();
                wc.Items.Add(wp);
                window.RightWindowCommands = wc;
            }

            // The window is opened from a non-WPF host, and without this keyboard input such as
            // typing into text boxes may not reach it when shown modelessly.
            System.Windows.Forms.Integration.ElementHost.EnableModelessKeyboardInterop(window);

            return window;

        }

        private static void TbSave_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marks the click handled so it stops bubbling up, for example to the title bar.
            e.Handled = true;
            SaveCurrentTask?.Invoke();
        }
        /// <summary>
        /// For example, a,"b,c" yields a and b,c, and fields from every line go into one flat list.
        /// Null or empty input returns an empty list.
        /// </summary>
        public static List<string> GetCommaSeparatedValues(string input)
        {
            Log.Info(input);
            List<string> values = new List<string>();
            if (!string.IsNullOrEmpty(input))
            {
                try
                {
                    using (var parser = new TextFieldParser(new StringReader(input)))
                    {
                        parser.TextFieldType = FieldType.Delimited;
                        parser.HasFieldsEnclosedInQuotes = true;
                        parser.SetDelimiters(",");
                        while (!parser.EndOfData)
                        {
                            values.AddRange(parser.ReadFields());
                        }
                        parser.Close();
                    }
                }
                catch (System.Exception ex)
                {
                    // Parse errors are logged rather than thrown, so the caller gets the fields
                    // read before the failure.
                    Log.Error(ex);
                }
            }
            return values;
        }
    }
}

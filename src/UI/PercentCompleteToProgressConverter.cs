/*
 * Converts between a stored progress value and a Status value for WPF bindings. Convert accepts
 * the codes "1" to "3" or the display text. ConvertBack accepts the Status name or the display
 * text and returns 1 to 3. Null or unrecognised input becomes not started in both directions.
 */
using PlannerAddIn.Consent;
using System;
using System.Globalization;
using System.Windows.Data;

namespace PlannerAddIn.UI
{
    public class PercentCompleteToProgressConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return Status.NotStarted;

            switch (value.ToString())
            {
                // The value is matched through ToString, so the number 1 and the string "1" both
                // match.
                case "1":
                case "Not started":
                    return Status.NotStarted;
                case "2":
                case "In progress":
                    return Status.InProgress;
                case "3":
                case "Completed":
                    return Status.Completed;
                default:
                    return Status.NotStarted;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return 1;

            switch (value.ToString())
            {
                case "NotStarted":
                case "Not started":
                    return 1;
                case "InProgress":
                case "In progress":
                    return 2;
                // Only "Completed" matches here, because that text is the same in both forms.
                case "Completed":
                    return 3;
                default:
                    return 1;
            }
        }
    }
}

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
                case "Not started":
                    return Status.NotStarted;
                case "In progress":
                    return Status.InProgress;
                case "Completed":
                    return Status.Completed;
                default:
                    return Status.NotStarted;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return Status.NotStarted;

            switch (value.ToString())
            {
                case "Not started":
                    return "Not started";
                case "In progress":
                    return "In progress";
                case "Completed":
                    return "Completed";
                default:
                    return "Not started";
            }
        }
    }
}

/*
 * Formats a bound value as its plain text followed by " %" for one-way bindings. A null value
 * shows as "0 %", and ConvertBack throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace CALNOREN.Interlink
{
    public class PercentageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string defaultString = "{0} %";
            if (value != null)
            {
                // The value is not scaled or rounded, so 0.5 shows as "0.5 %" and 50 shows as "50
                // %".
                return string.Format(defaultString, value);
            }
            return string.Format(defaultString, 0);
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Same format as Convert, for callers that hold a double.
        /// </summary>
        internal string ConvertToString(double value)
        {
            return string.Format("{0} %", value);
        }
    }
}

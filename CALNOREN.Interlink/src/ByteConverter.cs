/*
 * Turns a byte count into a size string for one-way bindings. Counts below 1024 show as bytes,
 * counts below 1024² as KB, counts below 1024³ as MB, and anything larger as GB. A string
 * parameter of "true" switches the output to whole KB or MB, rounded up. The number format comes
 * from the current thread culture, not from the culture argument.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace CALNOREN.Interlink
{
    public class ByteConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Returned only when the bound value is null.
            string defaultFileSize = "0 KB";
            if (value != null)
            {
                bool forceKB = false;
                if (parameter != null && parameter is String)
                {
                    // bool.Parse throws on any string other than "true" or "false", ignoring case,
                    // so a bad ConverterParameter fails the binding.
                    forceKB = bool.Parse((String)parameter);
                }
                // Works for any IConvertible numeric value, such as long file lengths.
                double bytes = System.Convert.ToDouble(value);
                if (bytes < 1024)
                {
                    // Any count under 1024, including 0, shows as "1 KB" in forced mode.
                    if (forceKB)
                        return "1 KB";
                    return string.Format("{0:N0} bytes", bytes);
                }
                if (bytes < 1024 * 1024)
                {
                    // Example: 1536 bytes is 1.5 KB, which Ceiling rounds up to "2 KB". Without
                    // the parameter it shows "1.50 KB".
                    if (forceKB)
                        return string.Format("{0:N0} KB", System.Math.Ceiling(bytes / 1024));
                    return string.Format("{0:N2} KB", bytes / 1024);
                }
                if (bytes < 1024 * 1024 * 1024)
                {
                    if (forceKB)
                        return string.Format("{0:N0} MB", System.Math.Ceiling((bytes / 1024) / 1024));
                    return string.Format("{0:N2} MB", (bytes / 1024) / 1024);
                }
                // The GB branch ignores forceKB and always shows two decimals.
                return string.Format("{0:N2} GB", ((bytes / 1024) / 1024) / 1024);
            }
            return defaultFileSize;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Same thresholds and formats as Convert without the parameter, for callers that hold a
        /// double.
        /// </summary>
        internal string ConvertToString(double value)
        {
            if (value < 1024)
            {
                return string.Format("{0:N0} bytes", value);
            }
            if (value < 1024 * 1024)
            {
                return string.Format("{0:N2} KB", value / 1024);
            }
            if (value < 1024 * 1024 * 1024)
            {
                return string.Format("{0:N2} MB", (value / 1024) / 1024);
            }
            return string.Format("{0:N2} GB", ((value / 1024) / 1024) / 1024);
        }
    }
}

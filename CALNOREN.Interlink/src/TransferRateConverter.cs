/*
 * Turns a transfer rate in bytes per second into a bytes, KB, MB or GB per second string, stepping
 * by 1024. ConvertToString uses the same thresholds for callers holding a double.
 */
using System;
using System.Windows.Data;
using System.Windows;

namespace CALNOREN.Interlink
{
    public class TransferRateConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // This default is returned only when the value is null.
            string message = "0 KB/s";

            if (value != null)
            {
                // The unboxing cast requires a boxed double. An int or any other type throws
                // InvalidCastException.
                double bytes = (double)value;
                if (bytes < 1024) // bytes/second
                {
                    return string.Format("{0:N0} bytes/s", bytes);
                }
                // Rates from 1024 up to 1048575 show whole kilobytes. For example, 5120 prints "5
                // KB/s".
                if (bytes < 1024 * 1024) // Kbytes/second
                {
                    return string.Format("{0:N0} KB/s", bytes / 1024);
                }
                // 1024*1024*1024 is 1073741824, which still fits in an int. Megabytes keep two
                // decimals, so 3145728 prints "3.00 MB/s" with the current culture's separators,
                // not the culture parameter's.
                if (bytes < 1024 * 1024 * 1024) // Mbytes/second
                {
                    return string.Format("{0:N2} MB/s", bytes / (1024 * 1024));
                }
                // Gbytes/second
                return string.Format("{0:N2} GB/s", bytes / (1024 * 1024 * 1024));
            }

            return message;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion

        /// <summary>
        /// The thresholds and formats mirror Convert and must be kept in step with it.
        /// </summary>
        internal string ConvertToString(double bytes)
        {
            if (bytes < 1024) // bytes/second
            {
                return string.Format("{0:N0} bytes/s", bytes);
            }
            if (bytes < 1024 * 1024) // Kbytes/second
            {
                return string.Format("{0:N0} KB/s", bytes / 1024);
            }
            if (bytes < 1024 * 1024 * 1024) // Mbytes/second
            {
                return string.Format("{0:N2} MB/s", bytes / (1024 * 1024));
            }

            // Gbytes/second
            return string.Format("{0:N2} GB/s", bytes / (1024 * 1024 * 1024));
        }

    }
}

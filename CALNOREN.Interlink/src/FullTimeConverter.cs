/*
 * Turns an elapsed time, given as seconds in a double or as a TimeSpan, into a spelled-out string
 * for one-way binding. The string shows hours, minutes, seconds or milliseconds, depending on the
 * largest non-zero part.
 */
using System;
using System.Windows.Data;
using System.Windows;

namespace CALNOREN.Interlink
{
    public class FullTimeConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value != null)
            {
                TimeSpan timeSpan;
                // Any type other than double or TimeSpan falls back to "0 sec".
                if (value is double)
                {
                    timeSpan = TimeSpan.FromSeconds((double)value);
                }
                else if (value is TimeSpan)
                {
                    timeSpan = (TimeSpan)value;
                }
                else
                {
                    return "0 sec";
                }

                // TotalHours counts whole days too, so 90061 seconds gives 25 hours and prints "25
                // hrs  01 min  01 sec".
                if ((int)timeSpan.TotalHours > 0)
                {
                    return string.Format("{0:00} hrs  {1:00} min  {2:00} sec", (int)timeSpan.TotalHours, timeSpan.Minutes, timeSpan.Seconds);
                }
                if (timeSpan.Minutes > 0)
                {
                    return string.Format("{0:00} min  {1:00} sec", timeSpan.Minutes, timeSpan.Seconds);
                }
                // Under one minute, milliseconds are added. For example, 5.25 seconds prints "00
                // min  05 sec  250 ms", because "00" pads but never truncates.
                if (timeSpan.Seconds > 0)
                {
                    return string.Format("{0:00} min  {1:00} sec  {2:00} ms", timeSpan.Minutes, timeSpan.Seconds, timeSpan.Milliseconds);
                }

                // Under one second, only seconds and milliseconds remain. For example, 0.5 prints
                // "00 sec  500 ms".
                return string.Format("{0:00} sec  {1:00} ms", timeSpan.Seconds, timeSpan.Milliseconds);
            }

            return "0 sec";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }

}

/*
 * Turns an elapsed time, given as seconds or a TimeSpan, into a clock-style string.
 * ConvertToString applies the same branches to a raw seconds value for callers outside data
 * binding.
 */
using System;
using System.Windows.Data;
using System.Windows;

namespace CALNOREN.Interlink
{
    public class TimeConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value != null)
            {
                TimeSpan timeSpan;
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
                    // Unsupported types and null return "0 sec" rather than a clock string, so the
                    // output format is not uniform.
                    return "0 sec";
                }

                // Here 3725 seconds gives Hours 1, Minutes 2 and Seconds 5, so it prints
                // "01:02:05".
                if (timeSpan.Hours > 0)
                {
                    return string.Format("{0:00}:{1:00}:{2:00}", timeSpan.Hours, timeSpan.Minutes, timeSpan.Seconds);
                }
                if (timeSpan.Minutes > 0)
                {
                    return string.Format("{0:00}:{1:00}", timeSpan.Minutes, timeSpan.Seconds);
                }

                // TotalSeconds keeps the fraction, which the "00" format rounds. For example, 12.4
                // prints "00:00:12".
                return string.Format("00:00:{0:00}", timeSpan.TotalSeconds);
            }

            return "0 sec";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion

        /// <summary>
        /// Repeats Convert's branches for a double, so any format change must be made in both
        /// places.
        /// </summary>
        internal string ConvertToString(double value)
        {
            TimeSpan timeSpan = TimeSpan.FromSeconds(value);

            if (timeSpan.Hours > 0)
            {
                return string.Format("{0:00}:{1:00}:{2:00}", timeSpan.Hours, timeSpan.Minutes, timeSpan.Seconds);
            }
            if (timeSpan.Minutes > 0)
            {
                return string.Format("{0:00}:{1:00}", timeSpan.Minutes, timeSpan.Seconds);
            }

            return string.Format("00:00:{0:00}", timeSpan.TotalSeconds);

        }
    }
}

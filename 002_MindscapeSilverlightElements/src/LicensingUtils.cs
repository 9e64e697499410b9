/*
 * Shows a trial-version message box at most once every four minutes and never inside a design
 * tool. The method is marked Conditional("TRIAL"), so calls to it are removed at compile time
 * unless the TRIAL symbol is defined where each call is made.
 */
using System.Windows;
using System.Diagnostics;
using System.ComponentModel;
using System;

namespace Mindscape.SilverlightElements
{
    /// <summary>
    /// Provides utility methods for working with trial restrictions.
    /// </summary>
    internal static class LicensingUtils
    {
        private static Random _random = new Random();
        /// <summary>
        /// Starts at DateTime.MinValue, so the first call always passes the four-minute check.
        /// </summary>
        private static DateTime _lastAlerted;

        /// <summary>
        /// Notifies the user if they are using a trial version. Do not show more than once in 4 minutes.
        /// </summary>
        [Conditional("TRIAL")]
        public static void NotifyTrialVersion()
        {
            if ((DateTime.UtcNow - _lastAlerted).TotalMinutes > 4)
            {
                if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
                {
                    MessageBox.Show("This application is using the trial version of Mindscape Silverlight Elements.");
                }

                // The time is stamped even inside a design tool, so the wait also applies there.
                _lastAlerted = DateTime.UtcNow;
            }
        }
    }
}

/*
 * Detects double clicks with one shared 200-millisecond timer: a press on any registered element
 * starts it, and a press while it runs calls OnDoubleClick on the element pressed. The single
 * lazily created instance serves every observer, so quick presses on two different elements count
 * as a double click on the second.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace Mindscape.SilverlightElements
{
    internal class DoubleClickListener
    {
        private DispatcherTimer _doubleClickTimer;
        private static DoubleClickListener _instance;

        /// <summary>
        /// Initializes a new instance of the <see cref="DoubleClickListener"/> class.
        /// Private to ensure singleton behaviour.
        /// </summary>
        private DoubleClickListener()
        {
            _doubleClickTimer = new DispatcherTimer();
            // The window is measured from the first press.
            _doubleClickTimer.Interval = new TimeSpan(0, 0, 0, 0, 200);
            _doubleClickTimer.Tick += new EventHandler(DoubleClick_Timer);
        }

        /// <summary>
        /// Stops the double click timer when the click has expired.
        /// </summary>
        private void DoubleClick_Timer(object sender, EventArgs e)
        {
            // Stopping after the first tick closes the window, so the next press starts a new one.
            _doubleClickTimer.Stop();
        }

        /// <summary>
        /// Adds an observer to the list of elements to check for double clicking.
        /// </summary>
        /// <param name="element">Element that is observing for a double click.</param>
        public void AddObserver(IDoubleClickObserver element)
        {
            element.MouseLeftButtonPressed += new System.Windows.Input.MouseButtonEventHandler(OnElementMousePressed);
        }

        /// <summary>
        /// Handles the observer mouse clicking event.  Returns double click event when
        /// observer has been clicked twice in a short amount of time.
        /// </summary>
        private void OnElementMousePressed(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The timer keeps running here, so a third press inside the same window raises another
            // double click.
            if (_doubleClickTimer.IsEnabled)
            {
                IDoubleClickObserver observer = sender as IDoubleClickObserver;
                observer.OnDoubleClick();
            }
            else
            {
                _doubleClickTimer.Start();
            }
        }

        public static DoubleClickListener Instance
        {
            get
            {
                if (_instance == null)
                {
                    // Created on first access; every caller then shares this timer.
                    _instance = new DoubleClickListener();
                }

                return _instance;
            }
        }
    }
}

/*
 * Forwards browser mouse-wheel events to whichever registered element the mouse is over. The
 * constructor attaches one handler to the page's window and document wheel events, and AddObserver
 * tracks MouseEnter and MouseLeave so _mouseOverElement always names the current target. Each
 * wheel event is reduced to -1, 0 or 1, passed with the modifier keys to that element's
 * OnMouseWheel, and its default browser handling is cancelled. The handlers are detached when the
 * application exits.
 */
using System;
using System.Windows.Browser;
using System.Windows;

namespace Mindscape.SilverlightElements
{
    /// <summary>
    /// Hooks up JavaScript as required to cause mouse wheel events to be forwarded to a given Silverlight panel control.
    /// </summary>
    public class MouseWheel
    {
        /// <summary>
        /// Private instance of self for singleton behaviour.
        /// </summary>
        private static MouseWheel _instance;

        /// <summary>
        /// Reference to the element that the mouse wheel should affect.
        /// </summary>
        private IMouseWheelObserver _mouseOverElement;

        /// <summary>
        /// Initializes a new instance of the <see cref="MouseWheel"/> class.
        /// </summary>
        private MouseWheel()
        {
            // Attaching throws these exceptions when no browser page is available; catching them
            // lets construction finish with no wheel forwarding.
            try
            {
                // Mozilla, Chrome Windows
                if (HtmlPage.Window != null)
                {
                    HtmlPage.Window.AttachEvent("DOMMouseScroll", this.OnMouseWheel);
                    HtmlPage.Window.AttachEvent("onmousewheel", this.OnMouseWheel);
                }

                // IE
                if (HtmlPage.Document != null)
                {
                    HtmlPage.Document.AttachEvent("onmousewheel", this.OnMouseWheel);
                }

                if (Application.Current != null)
                {
                    // Exit runs Dispose, which detaches the same handler from the same three event
                    // targets.
                    Application.Current.Exit += this.OnApplicationExit;
                }
            }
            catch (InvalidOperationException)
            {
                // Running in Blend
            }
            catch (NotSupportedException)
            {
                // Running in Blend in Silverlight 3
            }
        }

        /// <summary>
        /// Disposed the mouse wheel object to clean up after itself
        /// </summary>
        private void Dispose()
        {
            try
            {
                // Mozilla
                HtmlPage.Window.DetachEvent("DOMMouseScroll", this.OnMouseWheel);

                // Opera
                HtmlPage.Window.DetachEvent("onmousewheel", this.OnMouseWheel);

                // IE, Chrome
                HtmlPage.Document.DetachEvent("onmousewheel", this.OnMouseWheel);
            }
            catch (InvalidOperationException)
            {
                // Running in Blend
            }
            catch (NotSupportedException)
            {
                // Running in Blend in Silverlight 3
            }
        }

        /// <summary>
        /// Adds an observer to the list of elements to check for mouse wheel movement.
        /// </summary>
        /// <param name="element">Element that is observing for mouse movement.</param>
        public void AddObserver(IMouseWheelObserver element)
        {
            // All registered elements share the single _mouseOverElement slot, so entering one
            // replaces any previous target.
            element.MouseEnter += new System.Windows.Input.MouseEventHandler(OnElementMouseEnter);
            element.MouseLeave += new System.Windows.Input.MouseEventHandler(OnElementMouseLeave);
        }

        /// <summary>
        /// Called when the mouse wheel is moved whilst the mouse is over a registered control on the page.
        /// The event arguement contains information regarding the mouse wheel movement.
        /// </summary>
        /// <param name="sender">The sender object, for this event it is the page.</param>
        /// <param name="args">Arguements containing information about the mouse move.</param>
        private void OnMouseWheel(object sender, HtmlEventArgs args)
        {
            // Stays 0 when the event carries neither property, and the element then receives 0.
            double deltaValue = 0;
            
            ScriptObject eventObj = args.EventObject;

            // Mozilla
            if (eventObj.GetProperty("detail") != null)
            {
                // detail is used as-is while wheelDelta is negated, so both map a downward scroll
                // to a positive value.
                deltaValue = (double)eventObj.GetProperty("detail");
            }

            // Everyone else
            else if (eventObj.GetProperty("wheelDelta") != null)
            {
                deltaValue = -(double)eventObj.GetProperty("wheelDelta");

                if (HtmlPage.BrowserInformation.UserAgent.Contains("Chrome"))
                {
                    deltaValue = deltaValue / 140;
                }
            }

            // Clean up the number being returned
            deltaValue = Math.Sign(deltaValue);

            // Fire the mouse wheel event on the element
            if (_mouseOverElement != null)
            {
                // Only the sign is forwarded: a wheelDelta of -240 becomes 240 and then 1, and a
                // detail of -3 becomes -1.
                _mouseOverElement.OnMouseWheel(new System.Windows.Input.MouseWheelEventArgs(System.Windows.Input.Mouse.PrimaryDevice, Environment.TickCount, (int)deltaValue));
            }

            // Mark the event as handled to prevent usual browser behaviour
            args.PreventDefault();
        }

        private void OnElementMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Leaving a registered element clears the target, so wheel events elsewhere reach no
            // element but are still cancelled below.
            _mouseOverElement = null;
        }

        private void OnElementMouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Only elements passed to AddObserver raise this handler, and they are all
            // IMouseWheelObserver.
            _mouseOverElement = (IMouseWheelObserver)sender;
        }

        private void OnApplicationExit(object sender, EventArgs e)
        {
            Dispose();
        }

        public static MouseWheel Instance
        {
            get
            {
                if (_instance == null)
                {
                    // First access attaches the browser handlers, once for the whole application.
                    _instance = new MouseWheel();
                }

                return _instance;
            }
        }
    }
}

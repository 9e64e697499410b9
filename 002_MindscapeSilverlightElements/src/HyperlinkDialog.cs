/*
 * Shows the control as the child of a new Popup at the mouse pointer until one of two template
 * buttons closes it: OK sets DialogResult to true, Cancel to false. Close uses the popup that Show
 * creates, so Show must come first. The dialog reads neither Url nor DialogType; they are for the
 * template and the caller. Closed is raised after the popup is shut, so a handler can read
 * DialogResult and Url.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Mindscape.SilverlightElements
{
    /// <summary>
    /// Asks for a hyperlink's URL. Show opens it in a popup at the mouse; OK or Cancel closes it,
    /// and Closed is raised with DialogResult telling which.
    /// </summary>
    [TemplatePart(Name = "PART_OkButton", Type = typeof(ButtonBase))]
    [TemplatePart(Name = "PART_CancelButton", Type = typeof(ButtonBase))]
    public class HyperlinkDialog : Control
    {
        public static readonly DependencyProperty DialogTypeProperty =
            DependencyProperty.Register("DialogType", typeof(HyperlinkDialogType), typeof(HyperlinkDialog), null);

        public static readonly DependencyProperty UrlProperty =
            DependencyProperty.Register("Url", typeof(string), typeof(HyperlinkDialog), null);

        private Popup _popup;

        public HyperlinkDialog()
        {
            DefaultStyleKey = typeof(HyperlinkDialog);
        }

        public HyperlinkDialogType DialogType
        {
            get { return (HyperlinkDialogType)GetValue(DialogTypeProperty); }
            set { SetValue(DialogTypeProperty, value); }
        }

        public string Url
        {
            get { return (string)GetValue(UrlProperty); }
            set { SetValue(UrlProperty, value); }
        }

        public bool? DialogResult { get; private set; }

        public event EventHandler Closed;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // A missing part leaves that button unwired rather than failing.
            ButtonBase ok = GetTemplateChild("PART_OkButton") as ButtonBase;
            if (ok != null)
            {
                ok.Click += (s, e) => Close(true);
            }
            ButtonBase cancel = GetTemplateChild("PART_CancelButton") as ButtonBase;
            if (cancel != null)
            {
                cancel.Click += (s, e) => Close(false);
            }
        }

        public void Show()
        {
            // DialogResult is cleared so that a result from an earlier showing is not taken for
            // this one.
            DialogResult = null;
            _popup = new Popup { Child = this, Placement = PlacementMode.MousePoint, StaysOpen = true };
            _popup.IsOpen = true;
        }

        private void Close(bool result)
        {
            DialogResult = result;
            _popup.IsOpen = false;
            // The dialog is detached from the old popup because an element can have only one
            // parent, and the next Show puts it in a new popup.
            _popup.Child = null;
            if (Closed != null)
            {
                Closed(this, EventArgs.Empty);
            }
        }
    }
}

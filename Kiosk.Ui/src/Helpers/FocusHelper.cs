using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Kiosk.Ui.Helpers
{
    /// <summary>
    /// Attached property that moves focus to an element when IsFocused becomes true, for example
    /// from a binding.
    /// </summary>
    public static class FocusHelper
    {
        /*********************************************************************************************
        * Function Name    : GetIsFocused
        * Purpose          : Gets the focus on the touchscreen keyboard
        * Arguments        : DependencyObject obj        Dependency object for the soft keys
        * Functions Called : None
        *********************************************************************************************/
        public static bool GetIsFocused(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsFocusedProperty);
        }

        /*********************************************************************************************
        * Function Name    : SetIsFocused
        * Purpose          : Sets the focus on the touchscreen keyboard
        * Arguments        : DependencyObject obj        Dependency object for the soft keys;
        *                    bool value 			        Determiens whether the keypad iis focused
        * Functions Called : None
        *********************************************************************************************/
        public static void SetIsFocused(DependencyObject obj, bool value)
        {
            obj.SetValue(IsFocusedProperty, value);
        }

        /// <summary>
        /// The callback runs only when the value changes. It must go back to false before focus can
        /// be requested again.
        /// </summary>
        public static readonly DependencyProperty IsFocusedProperty =
            DependencyProperty.RegisterAttached(
                "IsFocused", typeof(bool), typeof(FocusHelper), new UIPropertyMetadata(false, OnIsFocusedPropertyChanged));

        /*********************************************************************************************
        * Function Name    : OnIsFocusedPropertyChanged
        * Purpose          : Callback to notify if focus has changed
        * Arguments        : DependencyObject d                        Object instance
        *                    DependencyPropertyChangedEventArgs e 	    Event data
        * Functions Called : Application.Current.Dispatcher.Invoke       Invokes action
        *********************************************************************************************/
        private static void OnIsFocusedPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Throws if the property is attached to something that is not a UIElement.
            var uie = (UIElement)d;
            if ((bool)e.NewValue)
            {
                // Invoke runs synchronously on the UI thread.
                Application.Current.Dispatcher.Invoke(delegate
                {
                    uie.Focus(); // Don't care about false values.
                    // Exact type check, so subclasses of TextBox get focus but do not get their
                    // text selected.
                    if(uie.GetType() == typeof(TextBox))
                    {
                        (uie as TextBox).SelectAll();
                        Keyboard.Focus(uie);
                    }
                });
            }
        }
    }
}

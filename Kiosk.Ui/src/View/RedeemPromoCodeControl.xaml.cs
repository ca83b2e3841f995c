/*
 * Code-behind for a WPF user control that moves focus to its promo code text box once loaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for RedeemPromoCodeControl.xaml
    /// </summary>
    public partial class RedeemPromoCodeControl : UserControl
    {
        public RedeemPromoCodeControl()
        {
            InitializeComponent();
            // Focus is set in Loaded rather than the constructor, so the text box is already in
            // the live element tree.
            Loaded += (object o, RoutedEventArgs e) =>
            {
                FocusManager.SetFocusedElement(this, TbPromoCode);
            };
        }
    }
}

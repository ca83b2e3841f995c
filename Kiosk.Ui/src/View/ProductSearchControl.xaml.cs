/*
 * Code-behind for the product search view: it builds the XAML-defined content and puts focus on
 * the search box once loaded.
 */
using Kiosk.Ui.ViewModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for ProductSearchControl.xaml
    /// </summary>
    public partial class ProductSearchControl : UserControl
    {
        public ProductSearchControl()
        {
            InitializeComponent();

            // Focus is set in Loaded, after the control has joined the visual tree.
            Loaded += (s, e) =>
            {
                FocusManager.SetFocusedElement (this, TbSearchString);
            };
        }
    }
}

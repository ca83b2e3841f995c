/*
 * Code-behind for the unsaved-changes view; it only loads its XAML layout and adds no logic of its
 * own.
 */
using Kiosk.Ui.ViewModel;
using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for AdminChangesNotSavedControl.xaml
    /// </summary>
    public partial class AdminChangesNotSavedControl : UserControl
    {
        public AdminChangesNotSavedControl()
        {
            InitializeComponent();
        }
    }
}

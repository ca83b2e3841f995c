/*
 * Code-behind for the temperature configuration view that steers keyboard focus. Choosing an item
 * in any of the five temperature combo boxes moves focus to the matching maximum text box.
 * Switching tabs focuses the tab that was selected.
 */
using System.Windows;
using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for AdminConfigurationControl.xaml
    /// </summary>
    public partial class AdminConfigurationControl : UserControl
    {
        public AdminConfigurationControl()
        {
            InitializeComponent();
        }

        // These handlers put the cursor in the right text
        // box for the data selected. This improves user experience.
        #region InitialTextBoxFocus

        private void cbTemp1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The null check skips focusing while the text box is still unassigned, for example if
            // SelectionChanged fires during InitializeComponent before this field is set.
            tbTempMax1?.Focus();
        }

        private void cbTemp2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            tbTempMax2?.Focus();
        }

        private void cbTemp3_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            tbTempMax3?.Focus();
        }

        private void cbTemp4_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            tbTempMax4?.Focus();
        }

        private void cbTemp5_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            tbTempMax5?.Focus();
        }

        private void TempsTabControlSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Indexes 0 to 4 map to tabTemp1 through tabTemp5; any other index, such as -1 when no
            // tab is selected, leaves focus where it is.
            switch (tabTempSettings.SelectedIndex)
            {
                case 0:
                    tabTemp1.Focus();
                    break;
                case 1:
                    tabTemp2.Focus();
                    break;
                case 2:
                    tabTemp3.Focus();
                    break;
                case 3:
                    tabTemp4.Focus();
                    break;
                case 4:
                    tabTemp5.Focus();
                    break;
            }
        }
        #endregion
    }
}

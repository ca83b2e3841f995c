/*
 * Code-behind for the zip code step of fingerprint registration. Beyond loading its XAML, it
 * places focus in the zip code box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for FingerprintRegistrationZipcodeControl.xaml
    /// </summary>
    public partial class FingerprintRegistrationZipcodeControl : UserControl
    {
        public FingerprintRegistrationZipcodeControl()
        {
            InitializeComponent();
            // Runs on every Loaded event, so the zip code box gets focus again each time the
            // control is shown anew.
            Loaded += (s, e) =>
            {
                FocusManager.SetFocusedElement(this, TbZipCode);
            };
        }
    }
}

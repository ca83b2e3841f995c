// Stand-in for WPFTabTip (WPFTabTip.dll), which opens the Windows on-screen touch keyboard
// (TabTip) and can't be had here: called members only; every call does nothing.

namespace WPFTabTip
{
    public enum HardwareKeyboardIgnoreOptions
    {
        IgnoreAll
    }

    public static class TabTip
    {
        public static void Open()
        {
        }

        public static void Close()
        {
        }
    }

    public static class TabTipAutomation
    {
        public static HardwareKeyboardIgnoreOptions IgnoreHardwareKeyboard { get; set; }

        /// <summary>
        /// Would open the keyboard when a control of type T gets focus.
        /// </summary>
        public static void BindTo<T>()
        {
        }
    }
}

namespace WPFTabTipAutomation
{
    /// <summary>
    /// Two view models import this namespace without using anything from it; a namespace only
    /// exists with a type in it.
    /// </summary>
    public static class NamespaceMarker
    {
    }
}

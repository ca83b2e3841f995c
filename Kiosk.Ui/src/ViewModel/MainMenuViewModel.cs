/*
 * Composes the main menu screen from panel controls that the constructor creates once and exposes
 * as bindable properties; CurrentContent is the one panel that changes at run time. While the view
 * is loaded, the view model listens on the MVVM Light messenger for NotificationMessage<Type>. A
 * "SwitchViewContent" notification whose Type differs from the current content's type replaces
 * CurrentContent with a new instance of that type. Unloading the view unregisters the handler, so
 * switch messages sent while the view is not loaded are not acted on.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Ui.View;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Kiosk.Ui.ViewModel
{
    public class MainMenuViewModel : ViewModelBase
    {
        private UserControl currentContent;
        private UserControl hotButtonMenu;
        private UserControl horizontalHotButtonMenu;
        private UserControl camera;
        private UserControl logoImage;
        private UserControl buttonMenu;
        private UserControl timeAndWeather;
        private GridLength _scaleY;

        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }

        public UserControl CurrentContent
        {
            get { return currentContent; }
            // This is a reference comparison, so assigning the control already shown raises no
            // change notification.
            set {
                if(value != currentContent)
                {
                    currentContent = value;
                    RaisePropertyChanged("CurrentContent");
                }
                
                    
            }
        }

        public UserControl HotButtonMenu
        {
            get { return hotButtonMenu; }
            set { hotButtonMenu = value; RaisePropertyChanged("HotButtonMenu"); }
        }

        public UserControl HorizontalHotButtonMenu
        {
            get { return horizontalHotButtonMenu; }
            set { horizontalHotButtonMenu = value; RaisePropertyChanged("HorizontalHotButtonMenu"); }
        }

        public UserControl Camera
        {
            get { return camera; }
            set { camera = value; RaisePropertyChanged("Camera"); }
        }
        public UserControl LogoImage
        {
            get { return logoImage; }
            set { logoImage = value; RaisePropertyChanged("LogoImage"); }
        }

        public UserControl ButtonMenu
        {
            get { return buttonMenu; }
            set { buttonMenu = value; RaisePropertyChanged("ButtonMenu"); }
        }

        public UserControl TimeAndWeather
        {
            get { return timeAndWeather;}
            set { timeAndWeather = value; RaisePropertyChanged("TimeAndWeather"); }
        }

        public GridLength ScaleY
        {
            get { return _scaleY; }
            set { _scaleY = value; RaisePropertyChanged("ScaleY"); }
        }

        public MainMenuViewModel()
		{
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);

            // The shopping cart is the starting content until a switch message arrives; it also
            // keeps currentContent non-null for the type check in SwitchViewContext.
            CurrentContent = new ShoppingCartControl();
            Camera = new CameraControl();
            ButtonMenu = new ButtonMenuControl();
            HotButtonMenu = new HotButtonControl();
            HorizontalHotButtonMenu = new HorizontalHotButtonControl();
            TimeAndWeather = new TimeAndWeatherControl();
            LogoImage = new AdBannerControl();

            // This is 2* star sizing: bound to a Grid row or column, it takes twice the share of a
            // 1* sibling.
            ScaleY = new GridLength(2, GridUnitType.Star);
        }

        private void ViewUnloaded()
        {
            MessengerInstance.Unregister<NotificationMessage<Type>>(this, SwitchViewContext);
        }

        private void ViewLoaded()
        {
            MessengerInstance.Register<NotificationMessage<Type>>(this, SwitchViewContext);
        }

        private void SwitchViewContext(NotificationMessage<Type> msgType)
        {
            // Example: with a ShoppingCartControl shown, a message carrying
            // typeof(ShoppingCartControl) is ignored, so the existing control and its state are
            // kept.
            if (msgType.Notification == "SwitchViewContent" && currentContent.GetType() != msgType.Content)
            {
                // The type needs a public parameterless constructor and must derive from
                // UserControl, or CreateInstance or the cast throws; each switch builds a fresh
                // control and drops the old one.
                CurrentContent = (UserControl)Activator.CreateInstance(msgType.Content);
            }       
        }
	}
}

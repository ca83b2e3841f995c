/*
 * Holds two main-screen view models that differ mainly in which controls they place. Each creates
 * its child controls once in its constructor and registers with the MvvmLight messenger. It
 * replaces only the central CurrentContent when a SwitchViewContent notification names a different
 * control type. Legacy puts a ButtonMenuControl in RightMenu and uses HorizontalHotButtonControl.
 * TalveNo puts the same menu in LeftMenu, uses HotButtonControl, and adds DebugPanel and
 * BottomRow, which its constructor leaves at their default values.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Ui.View;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Kiosk.Ui.ViewModel
{
    public class LegacyMainMenuViewModel : ViewModelBase
    {
        private UserControl _currentContent;
        public UserControl CurrentContent
        {
            get { return _currentContent; }
            set
            {
                // The reference comparison skips the notification when the same control instance
                // is assigned again, so bindings are only refreshed when the central view really
                // changes.
                if (value != _currentContent)
                {
                    _currentContent = value;
                    this.RaisePropertyChanged();
                }
            }
        }

        private UserControl _hotButtonMenu;
        public UserControl HotButtonMenu
        {
            get { return _hotButtonMenu; }
            set
            {
                _hotButtonMenu = value;
                this.RaisePropertyChanged();
            }
        }

        private UserControl _camera;
        public UserControl Camera
        {
            get { return _camera; }
            set
            {
                _camera = value;
                this.RaisePropertyChanged();
            }
        }

        private UserControl _logoImage;
        public UserControl LogoImage
        {
            get { return _logoImage; }
            set
            {
                _logoImage = value;
                this.RaisePropertyChanged();
            }
        }

        private UserControl _rightMenu;
        public UserControl RightMenu
        {
            get { return _rightMenu; }
            set
            {
                _rightMenu = value;
                this.RaisePropertyChanged();
            }
        }

        private UserControl _timeAndWeather;
        public UserControl TimeAndWeather
        {
            get { return _timeAndWeather; }
            set
            {
                _timeAndWeather = value;
                this.RaisePropertyChanged();
            }
        }

        private SessionService.iSessionService SessionService { get; set; }

        public LegacyMainMenuViewModel()
        {
            // The handler is registered before the controls are built. Because both classes
            // register for NotificationMessage of Type, every live instance of either class reacts
            // to the same switch request.
            MessengerInstance.Register<NotificationMessage<Type>>(this, SwitchViewContext);

            // Each control is created once here and kept for the life of the view model; only
            // CurrentContent is replaced later, by SwitchViewContext.
            CurrentContent = new View.ShoppingCartControl();
            Camera = new View.CameraControl();
            RightMenu = new View.ButtonMenuControl();
            HotButtonMenu = new View.HorizontalHotButtonControl();
            TimeAndWeather = new View.TimeAndWeatherControl();
            LogoImage = new View.LogoControl();
        }

        public void OnExit()
        {
            // Shutdown ends the whole application, not just this view.
            Application.Current.Shutdown();
        }

        public void SwitchViewContext(NotificationMessage<Type> msgType)
        {
            // Any other notification text carrying a Type is ignored. The match is exact and
            // case-sensitive.
            if (msgType.Notification == "SwitchViewContent")
            {
                // A request for the type already shown keeps the existing instance and its state
                // instead of creating a fresh one.
                if (_currentContent.GetType() != msgType.Content)
                {
                    // The Type must be a UserControl with a public parameterless constructor;
                    // otherwise CreateInstance or the cast throws, and CurrentContent keeps its
                    // previous value.
                    CurrentContent = (UserControl)Activator.CreateInstance(msgType.Content);
                }
            }
        }
    }


    public class TalveNoMainMenuViewModel : ViewModelBase
    {
        private UserControl _currentContent;
        public UserControl CurrentContent
        {
            get { return _currentContent; }
            set
            {
                if (value != _currentContent)
                {
                    _currentContent = value;
                    this.RaisePropertyChanged();
                }
            }
        }

        private UserControl _hotButtonMenu;
        public UserControl HotButtonMenu
        {
            get { return _hotButtonMenu; }
            set
            {
                _hotButtonMenu = value;
                this.RaisePropertyChanged();
            }
        }

        private UserControl _camera;
        public UserControl Camera
        {
            get { return _camera; }
            set
            {
                _camera = value;
                this.RaisePropertyChanged();
            }
        }

        private UserControl _logoImage;
        public UserControl LogoImage
        {
            get { return _logoImage; }
            set
            {
                _logoImage = value;
                this.RaisePropertyChanged();
            }
        }

        private UserControl _leftMenu;
        public UserControl LeftMenu
        {
            get { return _leftMenu; }
            set
            {
                _leftMenu = value;
                this.RaisePropertyChanged();
            }
        }

        private UserControl _timeAndWeather;
        public UserControl TimeAndWeather
        {
            get { return _timeAndWeather; }
            set
            {
                _timeAndWeather = value;
                this.RaisePropertyChanged();
            }
        }

        private UserControl _debugPanel;
        public UserControl DebugPanel
        {
            get { return _debugPanel; }
            set
            {
                _debugPanel = value;
                this.RaisePropertyChanged();
            }
        }

        private SessionService.iSessionService SessionService { get; set; }

        private GridLength _bottomRow;
        public GridLength BottomRow
        {
            get { return _bottomRow; }
            set
            {
                _bottomRow = value;
                this.RaisePropertyChanged();
            }
        }

        public TalveNoMainMenuViewModel()
        {
            // The registration is done the same way as in LegacyMainMenuViewModel, so a single
            // SwitchViewContent message switches the central content of both classes if both
            // exist.
            MessengerInstance.Register<NotificationMessage<Type>>(this, SwitchViewContext);

            CurrentContent = new View.ShoppingCartControl();
            Camera = new View.CameraControl();
            LeftMenu = new View.ButtonMenuControl();
            // This variant uses HotButtonControl for the hot buttons and puts the button menu in
            // LeftMenu instead of a right-hand slot.
            HotButtonMenu = new View.HotButtonControl();
            TimeAndWeather = new View.TimeAndWeatherControl();
            LogoImage = new View.LogoControl();
        }

        public void OnExit()
        {
            Application.Current.Shutdown();
        }

        public void SwitchViewContext(NotificationMessage<Type> msgType)
        {
            if (msgType.Notification == "SwitchViewContent")
            {
                // The same rule applies here: an instance is created only when the requested type
                // differs from the one shown, and the type needs a public parameterless
                // constructor and must derive from UserControl.
                if (_currentContent.GetType() != msgType.Content)
                {
                    CurrentContent = (UserControl)Activator.CreateInstance(msgType.Content);
                }
            }
        }
    }
}

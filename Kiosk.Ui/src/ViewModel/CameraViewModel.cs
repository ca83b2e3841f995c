/*
 * Shows the live camera feed and, when a shopping cart is cancelled, captures the current frame as
 * a snapshot. The view's load command hooks the camera's FrameChanged event and a messenger
 * registration for ShoppingCartCancelledMessage, and unload removes both. Each frame is converted
 * on the UI thread into VideoFrame. TakeSnapShot clones whatever VideoFrame holds and hands it to
 * the shared ShowSnapshotViewModel; unless it is still the placeholder image, it also saves it to
 * disk and, optionally, stores its bytes as a DataFile row. The camera-enabled setting is checked
 * both on load and again when the snapshot is taken.
 */
using Kiosk.Database;
using DeviceService.Devices;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using NLog;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Kiosk.Ui.Helpers;
using Kiosk.Ui.Model;
using ConfigurationService;
using DeviceService;
using Kiosk.Ui.View;

namespace Kiosk.Ui.ViewModel {
  public class CameraViewModel : ViewModelBase {

    #region Private Variables
    private BitmapImage videoFrame;
    private iDeviceService deviceService;
    private DeviceService.Devices.iCamera camera;
    private AutoResetEvent takeNextTrigger;
    private iConfigurationService configurationService;
    /// <summary>
    /// Placeholder from the application resources, shown until the first frame arrives;
    /// TakeSnapShot compares against it so the placeholder itself is not saved as a snapshot.
    /// </summary>
    private BitmapImage noCameraImage;
    private Logger logger = LogManager.GetCurrentClassLogger();
    #endregion

    #region Public Properties
    public ICommand ViewLoadedCommand { get; private set; }
    public ICommand ViewUnloadedCommand { get; private set; }
    public BitmapImage VideoFrame {
      get { return videoFrame; }
      set {
        videoFrame = value;
        RaisePropertyChanged("VideoFrame");
      }
    }
    #endregion

    #region Constructor
    public CameraViewModel(iDeviceService deviceService, iConfigurationService configurationService) {
      this.deviceService = deviceService;
      this.configurationService = configurationService;
      ViewLoadedCommand = new RelayCommand(ViewLoaded);
      ViewUnloadedCommand = new RelayCommand(ViewUnloaded);
      takeNextTrigger = new AutoResetEvent(true);
      noCameraImage = (BitmapImage)((App)Application.Current).FindResource("NoCameraImage");

      ((App)Application.Current).ServicesRestarted += CameraViewModel_ServicesRestarted;
    }

    /// <summary>
    /// Swaps in the services the application holds after a restart; the view's next load
    /// hooks their events.
    /// </summary>
    private void CameraViewModel_ServicesRestarted(object sender, EventArgs e) {
      this.deviceService = ((App)Application.Current).DeviceService;
    }
    #endregion    
    private void ViewUnloaded() {

      // camera is only assigned when the camera was enabled at load, so this check also covers the
      // disabled case where nothing was hooked.
      if (camera != null) {
        camera.FrameChanged -= Camera_FrameChanged;
        MessengerInstance.Unregister<NotificationMessage<ShoppingCartCancelledMessage>>(this, TakeSnapShot);
      }
    }

    #region Private Methods

    private void ViewLoaded() {
      // true is passed as the default value, so the camera branch runs unless the setting says
      // otherwise.
      if (configurationService.GetValue(SettingNames.CAMERAENABLED, true)) {
        camera = deviceService.GetDevice<iCamera>();
        camera.FrameChanged += Camera_FrameChanged;
        // Starting on the placeholder gives the view something to show and lets TakeSnapShot tell
        // that no real frame has arrived yet.
        VideoFrame = noCameraImage;
        MessengerInstance.Register<NotificationMessage<ShoppingCartCancelledMessage>>(this, TakeSnapShot);
      }
      else
        videoFrame = null;
    }

    private void Camera_FrameChanged(object sender, System.Drawing.Bitmap bitmap) {
      try {
        // Invoke waits while the UI thread builds and assigns the bound BitmapImage; any exception
        // from the conversion or the dispatch is logged here rather than passed back to whoever
        // raised the camera event.
        Application.Current.Dispatcher.Invoke(new Action(() =>
        {
          VideoFrame = bitmap.ToBitmapImage();

        }));
      }
      catch(Exception ex) {
        logger.Error(ex,"An exception was thrown by the camera");
      }
    }

    private void TakeSnapShot(NotificationMessage<ShoppingCartCancelledMessage> msg) {
      try {
        if (configurationService.GetValue(SettingNames.CAMERAENABLED, true)) {
          // The clone keeps the snapshot apart from VideoFrame, which the next camera frame
          // replaces.
          var image = videoFrame.Clone();
          var showsnapshotViewModel = SimpleIoc.Default.GetInstance<ShowSnapshotViewModel>();
          showsnapshotViewModel.SetImageBrush(image);

          // A frame equal to the placeholder means no camera image has arrived, so only the
          // display step above runs.
          if (!image.IsEqual(noCameraImage)) {
            image.Save(configurationService.GetValue(SettingNames.CAMERASNAPSHOTPATH));
            if (configurationService.GetValue(SettingNames.CAMERASNAPSHOTUPLOAD, false)) {
              using (var dbEFContext = new EfDbContext()) {
                var DataFile = new DataFile()
                {
                  Id = Guid.NewGuid().ToString(),
                  Data = image.ToBytes(),
                  LastAccessed = DateTime.Now,
                  Created = DateTime.Now
                };
                dbEFContext.DataFiles.Add(DataFile);
                // The id reaches the snapshot view before SaveChanges writes the row.
                showsnapshotViewModel.SnapshotGuid = DataFile.Id;
                dbEFContext.SaveChanges();
              }
            }
          }
        }
      }
      catch(Exception ex) {
        // Any failure is logged, and then a TakeSnapshot dialog naming ShowSnapshotControl is sent
        // with a 7000 ms timeout named DisplaySnapShot.
        logger.Error(ex, "An exception was thrown while attempting to take a camera snapshot");
        MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage {
          UserControlType = typeof(ShowSnapshotControl),
          DialogTimeout = new DialogTimeoutMessage {
            Name = "DisplaySnapShot",
            Timeout = 7000
          }
        }, "TakeSnapshot"));
      }
  }

    #endregion
  }
}

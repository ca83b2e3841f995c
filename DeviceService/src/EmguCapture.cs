/*
 * Streams frames from the first camera through Emgu's VideoCapture and watches for the stream
 * stopping. Start detects and opens the camera on a background task, and each grabbed frame raises
 * FrameChanged. A timer checks every interval whether a frame arrived, and calls Stop then Start
 * when none did. alertSent limits alerts to one per outage, and the first good frame afterwards
 * sends a recovery alert.
 */
using Emgu.CV;
using Emgu.CV.ML.Structure;
using Kiosk.Configuration;
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using Timer = System.Timers.Timer;

namespace DeviceService.Devices
{
    internal class EmguCapture : DeviceAbstract, iCamera
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private VideoCapture videoCapture;
        private Mat frame;
        private bool status;


        public event EventHandler<Bitmap> FrameChanged;
        public override event EventHandler<DeviceAlertArgs> DeviceAlert;

        private Timer timeoutTimer;
        private int width;
        private int height;
        private double interval; // 1 frame per interval
        /// <summary>
        /// The time of the last frame with a bitmap. It starts at MinValue, so the first watchdog
        /// tick restarts the camera unless a frame has arrived.
        /// </summary>
        private DateTime lastFrame;
        /// <summary>
        /// Set when an outage alert goes out and cleared by the next good frame, so each outage
        /// alerts only once.
        /// </summary>
        private bool alertSent;

        public EmguCapture(int width = 640, int height = 360)
        {
            this.width = width;
            this.height = height;
            frame = new Mat();
            interval = 60000;
            timeoutTimer = new Timer(interval);
            timeoutTimer.Elapsed += TimeoutTimer_Elapsed;
            lastFrame = DateTime.MinValue;          
        }

        /// <summary>
        /// Runs on a timer thread once every interval of 60000 ms. A tick 30 s after the last frame
        /// does nothing, while a tick 70 s after it restarts the camera.
        /// </summary>
        private void TimeoutTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (lastFrame.AddMilliseconds(interval) < DateTime.Now)
            {
                var message = string.Format("Camera - Error: No frames in {0}ms - restarting camera", interval);
                logger.Error(message);
                if (!alertSent)
                {
                    DeviceAlert?.Invoke(this, new DeviceAlertArgs("DeviceAlert", message));
                    alertSent = true;
                }
                status = false;
                // Stop halts the timer and disposes the capture. Start then opens a new capture on
                // a task and restarts the timer from there.
                Stop();
                Start();
            }
        }

        /// <summary>
        /// Raised by Emgu's grab loop. The shared frame Mat is refilled on each call, and only a
        /// frame with a bitmap counts as the camera being alive.
        /// </summary>
        private void VideoCapture_ImageGrabbed(object sender, EventArgs e)
        {
            videoCapture.Retrieve(frame, 0);
            if(frame.Bitmap != null)
            {
                lastFrame = DateTime.Now;
                FrameChanged?.Invoke(this, frame.Bitmap);
                if (alertSent)
                {
                    var message = $"Camera has come back online";
                    DeviceAlert?.Invoke(this, new DeviceAlertArgs("DeviceAlert", message));
                    logger.Info(message);
                    alertSent = false;
                }
            }
        }

        /// <summary>
        /// Returns at once, because detection and opening run on a task. The timer starts whether
        /// or not a camera opened, so a failed start is retried by the watchdog.
        /// </summary>
        public override void Start()
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                var cameras = Devices.Camera.GetWebCameras();

                if (cameras.Count > 0)
                {
                    var cameraList = string.Join(", ", cameras);
                    logger.Info($"Detected ({cameraList}) Starting {cameras[0]}");
                    // Opens capture device index 0 with any backend. The names list is used only
                    // to check that a camera exists and for logging.
                    videoCapture = new VideoCapture(0, VideoCapture.API.Any);
                    videoCapture.SetCaptureProperty(Emgu.CV.CvEnum.CapProp.FrameWidth, width);
                    videoCapture.SetCaptureProperty(Emgu.CV.CvEnum.CapProp.FrameHeight, height);


                    videoCapture.ImageGrabbed += VideoCapture_ImageGrabbed;
                    videoCapture.Start();
                    status = true;
                    logger.Info($"Camera: {cameras[0]} started");
                }
                else
                {
                    if (!alertSent)
                    {
                        var message = $"No cameras detected, please attach camera";
                        DeviceAlert?.Invoke(this, new DeviceAlertArgs("DeviceAlert", message));
                        logger.Error(message);
                        alertSent = true;
                    }
                }
                }
                catch (Exception ex)
                {
                    var message = $"Camera - Error: failed to start camera: {ex.Message}";
                    logger.Error(ex, message);
                    if (!alertSent)
                    {
                        DeviceAlert?.Invoke(this, new DeviceAlertArgs("DeviceAlert", message));
                        alertSent = true;
                    }
                }

                timeoutTimer.Start();
            });
        }

        public override bool Status()
        {
            return status;
        }

        /// <summary>
        /// Also runs when no capture was ever opened. The disposed capture is not cleared, and the
        /// next Start replaces it.
        /// </summary>
        public override void Stop()
        {
           
            timeoutTimer.Stop();
            if (videoCapture != null)
            {
                videoCapture.Stop();
                videoCapture.ImageGrabbed -= VideoCapture_ImageGrabbed;
                videoCapture.Dispose();
            }

            status = false;
        }
    }
}

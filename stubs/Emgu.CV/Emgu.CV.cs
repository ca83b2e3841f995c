// Stand-in for Emgu CV (Emgu.CV.dll with its native OpenCV library), which can't be had here:
// called members only; it reports no camera data: a capture never grabs a frame, and a Mat holds
// no image.
using System;
using System.Drawing;

namespace Emgu.CV
{
    public class Mat
    {
        public Mat()
        {
        }

        /// <summary>
        /// The image held: none.
        /// </summary>
        public Bitmap Bitmap => null;
    }

    public class VideoCapture : IDisposable
    {
        public enum API
        {
            Any
        }

        /// <summary>
        /// Raised for each frame grabbed: never, here.
        /// </summary>
        public event EventHandler ImageGrabbed;

        public VideoCapture(int camIndex, API captureApi)
        {
        }

        public void SetCaptureProperty(CvEnum.CapProp property, double value)
        {
        }

        public void Start()
        {
        }

        public void Stop()
        {
        }

        /// <summary>
        /// There is no frame: the Mat is left as it is and false is returned.
        /// </summary>
        public bool Retrieve(Mat image, int channel)
        {
            return false;
        }

        public void Dispose()
        {
        }
    }
}

namespace Emgu.CV.CvEnum
{
    public enum CapProp
    {
        FrameWidth,
        FrameHeight
    }
}

namespace Emgu.CV.ML.Structure
{
    /// <summary>
    /// EmguCapture imports this namespace without using anything from it; a namespace only exists
    /// with a type in it.
    /// </summary>
    public static class NamespaceMarker
    {
    }
}

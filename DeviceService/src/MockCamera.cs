/*
 * A camera with no device; nothing in it raises FrameChanged.
 */
using Emgu.CV;
using System;
using System.Drawing;

namespace DeviceService.Devices
{
    public class MockCamera : DeviceAbstract, iCamera
    {
        public event EventHandler<Bitmap> FrameChanged;
    }
}

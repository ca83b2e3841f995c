/*
 * Builds the kiosk camera and holds image and device helpers. Factory creates an EmguCapture at
 * the configured size and falls back to MockCamera if construction throws. ShaHash and AreEqual
 * compare images by size and SHA-256 hash. GetWebCameras lists the friendly names of video input
 * devices through DirectShow COM interop; EmguCapture.Start uses that list to decide whether a
 * camera exists.
 */
using Emgu.CV;
using Kiosk.Configuration;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;

namespace DeviceService.Devices
{
    public static class Camera
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// EmguCapture's constructor only stores the size and builds its frame buffer and timer, so
        /// this fallback covers failures there. A missing camera is found later, in Start.
        /// </summary>
        public static iCamera Factory(KioskConfiguration kioskConfiguration, iDeviceService deviceService)
        {
            iCamera camera = null;

            logger.Info($"Camera loading config, selecting device");

            try
            {
                camera = new EmguCapture(kioskConfiguration.CameraWidth, kioskConfiguration.CameraHeight);    
            }
            catch (Exception ex)
            {
                camera = new MockCamera();
                logger.Error(ex, deviceService.CreateDeviceServiceAlert("DeviceAlert", "Camera Failure - Failed to initialize"));
            }

            return camera;
        }

        /// <summary>
        /// An extension method that hashes ImageConverter's byte form of the image with SHA-256,
        /// giving 32 bytes.
        /// </summary>
        public static byte[] ShaHash(this Image image)
        {
            Byte[] imageByteArray = new Byte[1];
            imageByteArray = (Byte[])new ImageConverter().ConvertTo(image, imageByteArray.GetType());

            var sha384 = new SHA256Managed();
            return sha384.ComputeHash(imageByteArray);
        }

        /// <summary>
        /// Images of different width or height are unequal without any hashing. Otherwise they
        /// count as equal when the two hashes agree at every byte index.
        /// </summary>
        public static bool AreEqual(Image imageA, Image imageB)
        {
            if (imageA.Width != imageB.Width)
                return false;
            if (imageA.Height != imageB.Height)
                return false;

            var hashA = ShaHash(imageA);
            var hashB = ShaHash(imageB);

            return !hashA.Where((nextByte, index) => nextByte != hashB[index]).Any();
        }


        /// <summary>
        /// Returns to you a list of the available video input devices on the current system. 
        /// </summary>
        /// <returns></returns>
        public static List<string> GetWebCameras()
        {
            List<string> webCameraFriendlyNames = new List<string>();
            object deviceObject = null;
            IEnumMoniker devEnum = null;
            // Next fetches one moniker per call into slot 0, and the rest of the array is never
            // used.
            IMoniker[] moniker = new IMoniker[100];

            // DirectShow is COM, which exists only on Windows; elsewhere (Mono aborts on it) no
            // camera is listed.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return webCameraFriendlyNames;
            }

            try
            {
                // The enumerator is created through COM from the SystemDeviceEnum class ID and
                // asked for the VideoInputDevice category. The returned HRESULT is not checked; if
                // no enumerator comes back, the list stays empty.
                ICreateDevEnum sysDevEnum = (ICreateDevEnum)Activator.CreateInstance(Type.GetTypeFromCLSID(SystemDeviceEnum));
                Guid videoInputDevice = VideoInputDevice;

                sysDevEnum.CreateClassEnumerator(ref videoInputDevice, out devEnum, 0);
                if (devEnum != null)
                {
                    var dSize = devEnum.Next(1, moniker, IntPtr.Zero);
                    Guid bagId = typeof(IPropertyBag).GUID;
                    // Next returns 0 while it has fetched a moniker, and any other result ends the
                    // loop.
                    while (dSize == 0)
                    {
                        // Each device's property bag is bound and its FriendlyName read into an
                        // object, which is then cast to string.
                        moniker[0].BindToStorage(null, null, ref bagId, out deviceObject);

                        var bag = (IPropertyBag)deviceObject;
                        object friendlyName = "";

                        bag.Read("FriendlyName", ref friendlyName, IntPtr.Zero);

                        webCameraFriendlyNames.Add((string)friendlyName);

                        dSize = devEnum.Next(1, moniker, IntPtr.Zero);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception is logged, and the names gathered before it are still returned.
                logger.Error(ex, $"An unhandled exception has occurred");
            }
            finally
            {
                // Releases the property bag bound last.
                if (deviceObject != null)
                {
                    Marshal.ReleaseComObject(deviceObject);
                    deviceObject = null;
                }

                devEnum = null;
                moniker = null;
            }

            return webCameraFriendlyNames;
        }

        /// <summary>
        /// The class ID used to create the system device enumerator, and the category ID passed to
        /// that enumerator in GetWebCameras.
        /// </summary>
        internal static readonly Guid SystemDeviceEnum = new Guid("{62BE5D10-60EB-11d0-BD3B-00A0C911CE86}");
        internal static readonly Guid VideoInputDevice = new Guid("{860BB310-5D01-11d0-BD3B-00A0C911CE86}");

        /// <summary>
        /// These are COM interface declarations. The Guid is the interface ID that COM matches, and
        /// PreserveSig makes each method return its HRESULT as an int instead of throwing.
        /// </summary>
        [ComImport, Guid("29840822-5B84-11D0-BD3B-00A0C911CE86"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface ICreateDevEnum
        {
            [PreserveSig]
            int CreateClassEnumerator([In] ref Guid type, [Out] out IEnumMoniker enumMoniker, [In] int flags);
        }

        [ComImport, Guid("55272A00-42CB-11CE-8135-00AA004BB851"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IPropertyBag
        {
            [PreserveSig]
            int Read([In, MarshalAs(UnmanagedType.LPWStr)] string propertyName, [In, Out, MarshalAs(UnmanagedType.Struct)] ref object var, IntPtr errorLog);

            [PreserveSig]
            int Write([In, MarshalAs(UnmanagedType.LPWStr)] string propertyName, [In, MarshalAs(UnmanagedType.Struct)] ref object var);
        }
    }
}

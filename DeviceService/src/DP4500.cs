/*
 * Wraps a fingerprint reader. The constructor requires at least one reader to be attached and
 * settles the match threshold from configuration. Start launches a background loop that runs every
 * ten seconds. On each pass it either opens the first reader and begins asynchronous capture, or,
 * when the open reader stops reporting success, tears it down so the next pass reopens it.
 * Captures arrive through the reader's callback, which turns good-quality images into an ISO
 * template and raises FingerprintScanned. The reader field is shared by the loop, Stop and Status,
 * and Stop relies on the token source that Start creates.
 */
using DPUruNet;
using Kiosk.Configuration;
using NLog;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static DPUruNet.Constants;

namespace DeviceService.Devices
{
    public class DP4500 : DeviceAbstract, iFingerprintScanner
    {
        public event EventHandler<FingerprintData> FingerprintScanned;

        private ReaderCollection readers;
        private Reader reader;
        private readonly int comparisonThreshold;
        private CancellationTokenSource cts;
        private TaskScheduler scheduler;

        private const string deviceName = "DigitalPersona 4500";

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public DP4500(KioskConfiguration kioskConfiguration)
        {
            // This enumeration only proves that a reader exists; the reader actually used is
            // enumerated again and opened by the poller.
            readers = ReaderCollection.GetReaders();

            if (readers.Any()) // Check to see if any DP4500 devices were detected on the system
            {
                // C2007348 - Tweaking comparison sensitivity
                int comparisonThreshold = 0;

                // Check the comparisonThreshold setting from the file
                if (!int.TryParse(kioskConfiguration.DP4500ComparisonThreshold, out comparisonThreshold))
                {
                    // Failed on load. Writing to Event and log.
                    logger.Error("Unable to read comparisonThreshold from Settings, setting to default 100000");
                    comparisonThreshold = 100000;
                }

                // An int can never exceed 2^31-1, so only parsed values of zero or below reach the
                // fallback. Example: "abc" fails to parse, becomes 100000 and passes the check;
                // "-5" parses but fails the check, so 10000 is used.
                if (comparisonThreshold > 0 && comparisonThreshold <= Math.Pow(2, 31) - 1)
                {
                    logger.Info($"FingerprintScanner {deviceName} loaded config, setting comparison score match threshold: {comparisonThreshold}");

                    this.comparisonThreshold = comparisonThreshold;
                }
                else
                {
                    this.comparisonThreshold = 10000;

                    logger.Warn($"FingerprintScanner {deviceName} loaded config setting comparison score match threshold: {comparisonThreshold} Not within acceptable range (0 > <= 2^31-1) defaulting to {this.comparisonThreshold}");
                }
            }
            else
            {
                // With no reader attached, construction fails outright, so callers get no instance
                // rather than an idle one.
                throw new Exception("No fingerprint scanner hardware detected on the system. Please re-check connections and retry");
            }
        }

        /// <summary>
        /// Called by the reader for every capture. FingerprintScanned is raised only when the
        /// capture succeeded, its quality is good and template extraction succeeded. Every other
        /// outcome is only logged, and exceptions are logged rather than thrown back into the
        /// reader's callback.
        /// </summary>
        private void Reader_On_Captured(CaptureResult capture)
        {
            try
            {
                logger.Info("FingerprintScanner On_Captured - A new fingerprint has been scanned with result code: " + ((Result)capture).ResultCode.ToString() + ", capture quality: " + capture.Quality.ToString());

                // Check the result code
                if (((Result)capture).ResultCode == Constants.ResultCode.DP_SUCCESS)
                {
                    if (capture.Quality == Constants.CaptureQuality.DP_QUALITY_GOOD)
                    {
                        var result = FeatureExtraction.CreateFmdFromFid(capture.Data, Constants.Formats.Fmd.ISO);

                        if (((Result)result).ResultCode == Constants.ResultCode.DP_SUCCESS)
                        {
                            // Fmd carries the extracted ISO template and Fid the raw capture it
                            // was made from.
                            FingerprintScanned?.Invoke(this, new FingerprintData { Fmd = result.Data, Fid = capture.Data });
                        }
                    }
                }

                logger.Info("FingerprintScanner On_Captured - Reader Status: " + reader.Status.Status.ToString());
            }
            catch (Exception ex)
            {
                logger.Error(ex, "FingerprintScanner On_Captured Error - An unhandled exception has occurred during fingerprint capture");
            }
        }

        private void CapturePoller()
        {
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    if (reader != null) // Is the Reader already set?
                    {
                        // A non-success status is treated as a lost connection. The handler is
                        // detached and capture is cancelled before disposal, and nulling the field
                        // sends the next pass down the enumeration branch.
                        if (reader.GetStatus() != DPUruNet.Constants.ResultCode.DP_SUCCESS)
                        {
                            logger.Info($"Lost Connection to Fingerprint Reader: {reader.Description}");

                            if (reader != null) // Dispose of the reader
                            {
                                reader.On_Captured -= Reader_On_Captured;
                                reader.CancelCapture();
                                reader.Dispose();

                                reader = null;
                            }
                        }
                    }
                    else
                    {
                        readers = ReaderCollection.GetReaders(); // Enumerate all available DigitalPersona reader instances

                        // FirstOrDefault yields null if the reader was unplugged since
                        // construction; Open then throws, and the catch below handles it like any
                        // failed open.
                        reader = readers.FirstOrDefault(); // Get the first available device, we already know at least one exists hence the intial IF statement on the Init of the Class

                        try
                        {
                            reader.Open(Constants.CapturePriority.DP_PRIORITY_EXCLUSIVE); // Take exclusive acces of the reader

                            // Capture runs at the highest resolution the reader lists.
                            var readerResolutions = reader.Capabilities.Resolutions.OrderByDescending(item => item).FirstOrDefault(); // Get the highest resolution

                            // Begin the scanner on callback
                            logger.Info($"Starting Fingerprint Reader: {reader.Description} @ Resolution(DPI): {readerResolutions}");

                            reader.CaptureAsync(Constants.Formats.Fid.ISO, Constants.CaptureProcessing.DP_IMG_PROC_DEFAULT, readerResolutions);
                        }
                        catch
                        {
                            var failedReader = reader;
                            reader = null;
                            failedReader?.Dispose();
                            throw;
                        }
                        // If Open or CaptureAsync throws, the reader is released and the next pass
                        // opens it again.
                        reader.On_Captured += Reader_On_Captured;
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e, "An unhandled exeption has occurred while polling the fingerprint reader");
                }

                // Waiting on the token's handle instead of sleeping lets Stop end the ten-second
                // pause at once.
                cts.Token.WaitHandle.WaitOne(10000);
            }
        }

        public override void Start()
        {
            // A fresh token source is made on every Start, so a stopped instance can be started
            // again.
            cts = new CancellationTokenSource();
            scheduler = TaskScheduler.Default;

            // LongRunning asks the scheduler for a dedicated thread, since the loop blocks for its
            // whole life.
            Task.Factory.StartNew(() => { CapturePoller(); }, cts.Token, TaskCreationOptions.LongRunning, scheduler);
        }

        public override void Stop()
        {
            // Cancelling first ends the poller loop after its current pass; the open reader is
            // then released here rather than by the loop.
            cts.Cancel();

            if (reader != null)
            {
                reader.On_Captured -= Reader_On_Captured;

                reader.CancelCapture();
                reader.Dispose();

                reader = null;
            }
        }

        public bool Status()
        {
            bool ret = false; // Set return return value to false (Reader Not Connected)

            if (reader != null)
            {
                // Reports connected only when a reader is open and its status is ready, so before
                // Start or between reconnects it returns false.
                ret = reader.Status != null && reader.Status.Status == ReaderStatuses.DP_STATUS_READY;
            }

            return ret;
        }
    }
}

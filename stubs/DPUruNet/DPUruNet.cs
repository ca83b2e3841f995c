// Stand-in for the DigitalPersona U.are.U SDK (DPUruNet.dll), which can't be had here: called
// members only; it reports no reader attached.
// An Fmd is the XML text it was read from (Fmd.DeserializeXml); Identify matches only Fmds with
// identical text, and enrollment of identical Fmds gives that Fmd. A Fid only comes from a
// reader, so none exists here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace DPUruNet
{
    public static class Constants
    {
        public enum ResultCode
        {
            DP_SUCCESS = 0,
            DP_FAILURE,
            DP_INVALID_PARAMETER
        }

        public enum CaptureQuality
        {
            DP_QUALITY_GOOD = 0
        }

        public enum CapturePriority
        {
            DP_PRIORITY_EXCLUSIVE
        }

        public enum CaptureProcessing
        {
            DP_IMG_PROC_DEFAULT
        }

        public enum ReaderStatuses
        {
            DP_STATUS_READY
        }

        public static class Formats
        {
            public enum Fmd
            {
                ISO
            }

            public enum Fid
            {
                ISO
            }
        }
    }

    public class Result
    {
        internal Result(Constants.ResultCode resultCode)
        {
            ResultCode = resultCode;
        }

        public Constants.ResultCode ResultCode { get; }
    }

    public class DataResult<T> : Result
    {
        internal DataResult(Constants.ResultCode resultCode, T data) : base(resultCode)
        {
            Data = data;
        }

        public T Data { get; }
    }

    public class CaptureResult : DataResult<Fid>
    {
        internal CaptureResult(Constants.ResultCode resultCode, Fid data, Constants.CaptureQuality quality) : base(resultCode, data)
        {
            Quality = quality;
        }

        public Constants.CaptureQuality Quality { get; }
    }

    public class IdentifyResult : Result
    {
        internal IdentifyResult(Constants.ResultCode resultCode, int[][] indexes) : base(resultCode)
        {
            Indexes = indexes;
        }

        /// <summary>
        /// One entry per candidate found: { index in the list searched, 0 }.
        /// </summary>
        public int[][] Indexes { get; }
    }

    /// <summary>
    /// A fingerprint image. Only a reader makes one, and there is none here.
    /// </summary>
    public class Fid
    {
        private Fid()
        {
        }
    }

    /// <summary>
    /// A fingerprint template, held as the XML text it was read from.
    /// </summary>
    public class Fmd
    {
        private Fmd(string xml)
        {
            Xml = xml;
        }

        internal string Xml { get; }

        public static string SerializeXml(Fmd fmd)
        {
            if (fmd == null)
            {
                throw new ArgumentNullException(nameof(fmd));
            }

            return fmd.Xml;
        }

        /// <summary>
        /// Throws on null, empty or malformed XML.
        /// </summary>
        public static Fmd DeserializeXml(string xml)
        {
            if (string.IsNullOrEmpty(xml))
            {
                throw new ArgumentException("No Fmd XML given", nameof(xml));
            }

            XElement.Parse(xml);

            return new Fmd(xml);
        }
    }

    public static class FeatureExtraction
    {
        /// <summary>
        /// Fails: there is no image to extract from.
        /// </summary>
        public static DataResult<Fmd> CreateFmdFromFid(Fid fid, Constants.Formats.Fmd format)
        {
            var code = fid == null ? Constants.ResultCode.DP_INVALID_PARAMETER : Constants.ResultCode.DP_FAILURE;
            return new DataResult<Fmd>(code, null);
        }
    }

    public static class Comparison
    {
        /// <summary>
        /// Finds up to candidateCount Fmds in fmds with the same text as fmd. Those score 0, so
        /// they match under any threshold; other Fmds never match.
        /// </summary>
        public static IdentifyResult Identify(Fmd fmd, int fingerPosition, IEnumerable<Fmd> fmds, int thresholdScore, int candidateCount)
        {
            if (fmd == null || fmds == null || thresholdScore < 0 || candidateCount < 1)
            {
                return new IdentifyResult(Constants.ResultCode.DP_INVALID_PARAMETER, new int[0][]);
            }

            var found = new List<int[]>();
            int index = 0;
            foreach (var candidate in fmds)
            {
                if (found.Count >= candidateCount)
                {
                    break;
                }

                if (candidate != null && candidate.Xml == fmd.Xml)
                {
                    found.Add(new[] { index, 0 });
                }

                index++;
            }

            return new IdentifyResult(Constants.ResultCode.DP_SUCCESS, found.ToArray());
        }
    }

    public static class Enrollment
    {
        /// <summary>
        /// Succeeds when all given Fmds have the same text, and gives an Fmd of that text.
        /// </summary>
        public static DataResult<Fmd> CreateEnrollmentFmd(Constants.Formats.Fmd format, IEnumerable<Fmd> fmds)
        {
            var list = fmds?.ToList();
            if (list == null || list.Count == 0 || list.Any(x => x == null))
            {
                return new DataResult<Fmd>(Constants.ResultCode.DP_INVALID_PARAMETER, null);
            }

            if (list.Any(x => x.Xml != list[0].Xml))
            {
                return new DataResult<Fmd>(Constants.ResultCode.DP_FAILURE, null);
            }

            return new DataResult<Fmd>(Constants.ResultCode.DP_SUCCESS, Fmd.DeserializeXml(list[0].Xml));
        }
    }

    /// <summary>
    /// The readers attached: always none.
    /// </summary>
    public class ReaderCollection : IEnumerable<Reader>
    {
        private readonly List<Reader> readers = new List<Reader>();

        private ReaderCollection()
        {
        }

        public static ReaderCollection GetReaders()
        {
            return new ReaderCollection();
        }

        public IEnumerator<Reader> GetEnumerator()
        {
            return readers.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class ReaderStatus
    {
        internal ReaderStatus(Constants.ReaderStatuses status)
        {
            Status = status;
        }

        public Constants.ReaderStatuses Status { get; }
    }

    public class Capabilities
    {
        internal Capabilities(int[] resolutions)
        {
            Resolutions = resolutions;
        }

        public int[] Resolutions { get; }
    }

    /// <summary>
    /// A fingerprint reader. ReaderCollection lists none, so no instance is ever made; its members
    /// answer as a reader that is gone.
    /// </summary>
    public class Reader : IDisposable
    {
        public delegate void CaptureCallback(CaptureResult result);

        public event CaptureCallback On_Captured;

        private Reader()
        {
        }

        public string Description => string.Empty;

        public ReaderStatus Status => null;

        public Capabilities Capabilities => new Capabilities(new int[0]);

        public Constants.ResultCode Open(Constants.CapturePriority priority)
        {
            return Constants.ResultCode.DP_FAILURE;
        }

        public Constants.ResultCode GetStatus()
        {
            return Constants.ResultCode.DP_FAILURE;
        }

        public Constants.ResultCode CaptureAsync(Constants.Formats.Fid format, Constants.CaptureProcessing processing, int resolution)
        {
            return Constants.ResultCode.DP_FAILURE;
        }

        public Constants.ResultCode CancelCapture()
        {
            return Constants.ResultCode.DP_FAILURE;
        }

        public void Dispose()
        {
        }
    }
}

// Stand-in for the utilities of the maker's common assemblies (not to be had): disposal, tracing, messages,
// progress events, cancellation and the device, chromatogram and scan-type rules.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Agilent.MassSpectrometry;

namespace Agilent.MassSpectrometry.DataAnalysis
{
    public abstract class DisposableBase : IDisposable
    {
        private bool m_Disposed;

        public void Dispose()
        {
            if (!m_Disposed)
            {
                m_Disposed = true;
                Cleanup();
            }
            GC.SuppressFinalize(this);
        }

        protected virtual void Cleanup() { }
    }

    public static class BUF
    {
        private static readonly Dictionary<string, string> s_Messages = new Dictionary<string, string>
        {
            { "ScanType_Unspecified", "The MS scan type must be specified." },
            { "Ionpolarity_Unassigned", "The ion polarity must be assigned." },
        };

        public static void DumpTrace(Exception ex) { Trace.WriteLine(ex.Message); }

        public static void DumpTraceWithStack(Exception ex) { Trace.WriteLine(ex.ToString()); }

        /// <summary>The text of a message key, formatted with the arguments.</summary>
        public static string FormatMessageString(string messageKey, params object[] args)
        {
            string text;
            if (!s_Messages.TryGetValue(messageKey, out text))
                text = messageKey;
            return args == null ? text : string.Format(text, args);
        }

        public static void ThrowUserMessageError(string message, params object[] args)
        {
            throw new InvalidOperationException(string.Format(message, args));
        }
    }

    public static class BaseDataAccessMessages
    {
        public static string No_Compatible_Designated_Background_Spectrum_Found
        {
            get { return "No compatible designated background spectrum was found for {0}."; }
        }
    }

    /// <summary>Trace texts for the start and the end of a method.</summary>
    public static class Tm
    {
        public static string Start { get { return "Start " + new StackFrame(1).GetMethod().Name; } }
        public static string Finish { get { return "Finish " + new StackFrame(1).GetMethod().Name; } }
    }

    public class ProgressEventArgs : EventArgs
    {
        public ProgressEventArgs(ProgressStage stage, string message, int percentComplete)
        {
            ProgressStage = stage;
            Message = message;
            PercentComplete = percentComplete;
        }

        public ProgressStage ProgressStage { get; private set; }
        public string Message { get; private set; }
        public int PercentComplete { get; private set; }
    }

    public delegate void ProgressEventHandler(object sender, ProgressEventArgs e);

    public static class EventHelper
    {
        /// <summary>Calls each handler in turn on this thread.</summary>
        public static void FireEventSynchronously(ProgressEventHandler handler, object sender, ProgressEventArgs args)
        {
            if (handler != null)
                handler(sender, args);
        }
    }

    public class CancelIndicator
    {
        public bool Cancel { get; set; }
    }

    public static class BaseUtilities
    {
        public static bool IsScanTypeMSMS(MSScanType scanType) { return scanType == MSScanType.ProductIon; }

        public static bool IsScanTypeMS(MSScanType scanType)
        {
            return scanType != MSScanType.Unspecified && !IsScanTypeMSMS(scanType);
        }

        public static bool IsMSChromType(ChromType chromType)
        {
            bool isMS = false, is1d = false, is2d = false;
            GetChromTypeFlags(chromType, ref isMS, ref is1d, ref is2d);
            return isMS;
        }

        /// <summary>A chromatogram made from spectra: the MS types and the wavelength chromatogram.</summary>
        public static bool IsSpectrumBasedChromType(ChromType chromType)
        {
            return IsMSChromType(chromType) || chromType == ChromType.Wavelength;
        }

        public static void GetChromTypeFlags(ChromType chromType, ref bool isMSChrom, ref bool isNonMSChrom1d, ref bool isNonMSChrom2d)
        {
            isNonMSChrom1d = chromType == ChromType.Signal;
            isNonMSChrom2d = chromType == ChromType.Wavelength;
            isMSChrom = chromType != ChromType.Null && !isNonMSChrom1d && !isNonMSChrom2d;
        }

        public static bool DoesDeviceStoreUVSpectra(DeviceType deviceType) { return deviceType == DeviceType.DiodeArrayDetector; }

        public static bool IsMSDevice(DeviceType deviceType)
        {
            return deviceType == DeviceType.QTOF || deviceType == DeviceType.TandemQuadrupole || deviceType == DeviceType.ICPMS;
        }

        public static void GetDeviceTypeFlags(DeviceType deviceType, out bool isMSDevice, out bool isAD7Device)
        {
            isMSDevice = IsMSDevice(deviceType);
            isAD7Device = false;
        }
    }

    public static class BaseDataObjectsUtility
    {
        /// <summary>Profile spectra are sampled continuously; peak-detected ones are point lists.</summary>
        public static XSamplingType GetSpectrumXSamplingType(MSStorageMode msStorageMode, XSamplingType formatXSamplingType, DataValueType xValueType,
            MSOverallScanRecordInfo scanRecordInfo, bool forceDeltaMZ, bool isICPDataFile)
        {
            if (msStorageMode == MSStorageMode.ProfileSpectrum && !isICPDataFile)
                return XSamplingType.ContinuousTime;
            return formatXSamplingType;
        }

        /// <summary>Peak-detected m/z values are as certain as the scan's sampling period.</summary>
        public static void GetSpectrumXUncertainty(MSStorageMode msStorageMode, MSOverallScanRecordInfo scanRecordInfo, WtcCalibration calibration,
            DataValueType xValueType, bool forceDeltaMZ, ref double sigmaX, ref UncertaintyType uncertaintyType)
        {
            sigmaX = 0.0;
            uncertaintyType = UncertaintyType.None;
            if (msStorageMode == MSStorageMode.PeakDetectedSpectrum && scanRecordInfo.SamplingPeriod > 0)
            {
                sigmaX = scanRecordInfo.SamplingPeriod;
                uncertaintyType = UncertaintyType.Absolute;
            }
        }
    }

    public static class FilterPropagator
    {
        /// <summary>One range from the lowest start to the highest end of the ranges.</summary>
        public static RangeCollection ChangeRangeCollectionToSingleRangeCollection(RangeCollection ranges)
        {
            RangeCollection single = new RangeCollection();
            single.InitializeUnitsAndPrecision(ranges.DataUnit, ranges.DataValueType, ranges.PrecisionType, ranges.PrecisionDigits);
            if (ranges.IsEmpty())
                return single;
            double min = double.MaxValue, max = double.MinValue;
            for (int i = 0; i < ranges.Count; i++)
            {
                min = Math.Min(min, ranges[i].Start);
                max = Math.Max(max, ranges[i].End);
            }
            MinMaxRange r = new MinMaxRange(min, max);
            r.InitializeUnitsAndPrecision(ranges.DataUnit, ranges.DataValueType, ranges.PrecisionType, ranges.PrecisionDigits);
            single.Add(r);
            return single;
        }
    }
}

// Stand-in for the enums of the maker's object-model and base-data-access assemblies (not to be had):
// the members that the library and its callers name.
namespace Agilent.MassSpectrometry
{
    public enum SpecType { Unspecified, MS, TOFMS, UV, WavelengthMajorSpectrum, IntensityMajorSpectrum }
}

namespace Agilent.MassSpectrometry.DataAnalysis
{
    public enum ProgressStage { Start, Begin, Beginning, Interim, CallingFunction, End, Done }

    public enum ChromType { Null, TIC, BPC, EIC, TrueTIC, Signal, Wavelength, XicScanSegment, BpcTimeSegment }

    public enum ChromSubType { None }

    public enum SpecSubType { None }

    /// <summary>MS level; its value is the MS stage.</summary>
    public enum MSLevel { NotSpecified = 0, MS = 1, MS1 = MS, MSMS = 2 }

    public enum MSScanType { Unspecified, NotSpecified, Any, All, Scan, ProductIon }

    public enum MSStorageMode { Unspecified, ProfileSpectrum, PeakDetectedSpectrum }

    public enum IonPolarity { Positive, Negative, Mixed, AgnosticPolarity, Unassigned }

    public enum IonizationMode { Unspecified }

    public enum FragmentationMode { Unspecified }

    public enum DesiredMSStorageType { Default, Profile, Peak, ProfileOrPeak }

    public enum XSamplingType { Unspecified, Uniform, ContinuousTime, CentroidedPointListTime, Expanded }

    public enum DrawingMode { Auto, Profile, Bar }

    public enum UncertaintyType { None, Absolute }

    public enum ResultAttribute
    {
        Width, BaseLineStart, BaseLineEnd, BaseLineWidthStart, BaseLineWidthEnd,
        StartBaselineY, EndBaselineY, BasePeakMass, ChargeState
    }

    public enum MzOperatingRange { AtDetectedPeakApex, UseForSpectrum, UseForPeak, UseFromSourceChromatogram }

    public enum BackgroundSourceType
    {
        None, DesignatedScanRange, DesignatedSpectra, SameAsPeakSourceTimeRange, PeakStartWithApexWidth, ApexWithPeakEndWidth
    }

    /// <summary>The base layer's names for the background sources it subtracts over a time range.</summary>
    public static class ApseBackgroundSource
    {
        public const BackgroundSourceType DesignatedSpectra = BackgroundSourceType.DesignatedSpectra;
        public const BackgroundSourceType PeakStartEnd = BackgroundSourceType.DesignatedScanRange;
    }

    public enum DataSourceType { MassSpecDevice, SpectrumFile }

    public enum DeviceType { Unknown, QTOF, TandemQuadrupole, ICPMS, DiodeArrayDetector }

    public enum IonDetectorMode { Pulse, Analog }

    public enum SampleCategory { All, General, Compound, UserDefined }

    public enum DataUnit { Unknown, Unspecified, Minutes, Minute = Minutes, Seconds, Counts, Percent, Thomsons, MZ, Mz = MZ, Nanometers }

    public enum DataValueType
    {
        Unknown, Unspecified, RetentionTime, IonAbundance, MassToCharge, MZ = MassToCharge, MzFragments,
        StartEnd, DoublePrecision, SinglePrecision, DomainCoordinate
    }

    public enum DisplayPrecisionType { Decimal }

    public enum StoredDataType { ScanRecord }
}

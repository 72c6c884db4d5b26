// Stand-in for the types of the maker's base data access (BDA) assembly (not to be had): filters, extracted
// chromatogram and spectrum data, scan records and the interfaces that BDADataAccess implements.
using System;
using System.Collections.Generic;
using System.Data;
using Agilent.MassSpectrometry;

namespace Agilent.MassSpectrometry.DataAnalysis
{
    /// <summary>
    /// Declares the progress-event, file-access, chromatogram and spectrum interfaces, along with
    /// mutable classes that fill the filter, peak and result shapes. The filter classes hold only
    /// properties, and their Clone uses MemberwiseClone, so a copy shares its range objects and
    /// arrays with the original. The result classes work out their axis descriptions when asked. A
    /// chromatogram always reports minutes of retention time and takes its Y unit from the internal
    /// YUnit. A spectrum reports nanometers for UV and otherwise Thomsons with ion abundance.
    /// Several descriptive properties return fixed values instead of stored ones.
    /// </summary>
    public delegate void BDAProgressEventHandler(object sender, BDAProgressEventArgs args);

    public class BDAProgressEventArgs : EventArgs
    {
        public BDAProgressEventArgs(ProgressStage stage, int percentComplete, string stageMessage)
        {
            ProgressStage = stage;
            PercentComplete = percentComplete;
            StageMessage = stageMessage;
        }

        public ProgressStage ProgressStage { get; private set; }
        public int PercentComplete { get; private set; }
        public string StageMessage { get; private set; }
    }

    public interface IBDAEvents
    {
        event BDAProgressEventHandler ProgressEvent;
        CancelIndicator CancelIndicator { set; }
    }

    public interface IBDAAcquisitionData
    {
        double[] RetentionTimeArray { get; }
        double[] BPMassArray { get; }
        int PointCount { get; }
    }

    public interface IBDAFileInformation
    {
        DataTable GetDeviceTable(StoredDataType storedDataType);
        IBDAMSScanFileInformation MSScanFileInformation { get; }
    }

    public interface IBDAMSScanFileInformation
    {
        int[] ScanMethodNumbers { get; }
    }

    public interface IBdaMsScanRecordCollection : IReadOnlyList<MSOverallScanRecordInfo> { }

    public interface IBDASample
    {
        DataSet GetSampleData(string internalNamePrefix);
        DataSet GetSampleData(SampleCategory category);
        string GetSampleValue(string internalName);
    }

    public interface IBDAActuals
    {
        bool IsActualsPresent();
        string[] GetActualNames();
        void GetActualValue(string actualDisplayName, out double[] xArray, out double[] yArray);
        DataSet GetActuals(double inputValue);
    }

    public interface IBDAUserCalibration
    {
        bool IsUserCalibrationPresent();
        void ClearUserCalibration();
        void SaveUserCalibration(WtcCalibration calibration, IBDASpecFilter[] specFilterArray);
        void SaveUserCalibration(WtcCalibration calibration, IonPolarity ionPolarity);
    }

    public interface IBDAReadChromatogram
    {
        IBDAChromData[] GetChromatogram(IBDAChromFilter chromFilter, IRange[] excludeMassRanges);
    }

    public interface IBDAReadSpectra
    {
        IBDASpecData[] ReadSpectrum(IBDAPeakSpectrumParameters peakSpectrumParameters);
        IBDASpecData[] ReadSpectrum(IBDASpecFilter specFilter);
        IBDASpecData[] ReadSpectrum(IBDASpecFilter specFilter, IBDAPeakSpecFilter peakSpecFilter);
        IBDASpecData[] ReadSpectrum(IBDASpecFilter specFilter, IRange startRange, IRange endRange);
        IBDASpecData ReadSpectrum(int rowIndex, bool bMassUnits, DesiredMSStorageType desiredStorageMode);
    }

    public interface IBDADataAccess
    {
        bool IsAcquisitionStatusComplete();
        bool OpenDataFile(string fileName, bool bOptimizeFileHandling);
        IBDAAcquisitionData AcquisitionMetaData { get; }
        void CloseDataFile();
        bool RefreshDataFile(out bool isNewDataPresent);
        IRange[] GetTimeSegmentRanges();
        IBDAFileInformation FileInformation { get; }
        IRange MassRangesOverallLimit { get; }
        string DataFileName { get; }
        IBdaMsScanRecordCollection GetDataDependentScanInfo();
        bool IsDataDependentScanInfoPresent();
        IBdaMsScanRecordCollection GetScanRecordsInfo(MSScanType scanType);
        DataTable ScanRejectionFlagValueTable { get; set; }
        void ClearScanRejectionFlagValueTable();
        void PersistScanRejectionFlagValueTable();
        Dictionary<double, string> GetElementNameCollection(int timesegmentID);
        IRange GetTimeSegmentDetails(int timesegmentID, out int numOfScans);
        int[] GetTimeSegmentsIDArray();
        string SchemaDefaultDirectory { get; set; }
        DesiredMSStorageType DesiredMSStorageTypeToUse { get; set; }
        QqqAcqMethodReader QqqAcqMethodReader { get; }
    }

    /// <summary>Reads the acquisition method of a triple-quad data file.</summary>
    public class QqqAcqMethodReader
    {
        internal QqqAcqMethodReader(string dataFileName) { DataFileName = dataFileName; }
        public string DataFileName { get; private set; }
    }

    public class BDARangeCollection
    {
        private readonly List<IRange> m_Ranges;
        internal BDARangeCollection(IEnumerable<IRange> ranges) { m_Ranges = new List<IRange>(ranges); }
        public int Count { get { return m_Ranges.Count; } }
        public IRange this[int index] { get { return m_Ranges[index]; } }
    }

    /// <summary>What the scans of an extraction share: a value all of them have, or the "mixed" value.</summary>
    public class MSOverallScanRecordInfo
    {
        public int ScanID { get; internal set; }
        public int ParentScanID { get; internal set; }
        public double CollisionEnergy { get; internal set; }
        public double FragmentorVoltage { get; internal set; }
        public float CompensationField { get { return float.NaN; } }
        public float DispersionField { get { return float.NaN; } }
        public double AbundanceLimit { get; internal set; }
        public IonizationMode IonizationMode { get { return IonizationMode.Unspecified; } }
        public IonPolarity IonPolarity { get; internal set; }
        public MSScanType MSScanType { get; internal set; }
        public BDARangeCollection MzOfInterestRanges { get; internal set; }
        public MSLevel MSLevel { get; internal set; }
        public int ChargeState { get { return 0; } }
        public FragmentationMode FragmentationMode { get { return FragmentationMode.Unspecified; } }
        public bool IsCollisionEnergyDynamic { get { return false; } }
        public bool IsFragmentorDynamic { get { return false; } }
        public bool IsCEAssignedFromAcqMethod { get { return false; } }
        public bool IsFVAssignedFromAcqMethod { get { return false; } }
        public bool IsPrimaryMrm { get { return false; } }
        public MSStorageMode MSStorageModeInfo { get; internal set; }
        public int MethodNumber { get; internal set; }
        public int TimeSegmentID { get; internal set; }
        public double Threshold { get; internal set; }
        public double SamplingPeriod { get; internal set; }
        internal bool PolarityFiltered { get; set; }
        internal bool FragmentorFiltered { get; set; }
        internal bool CollisionEnergyFiltered { get; set; }

        public void GetFilteredOnDetails(out bool isIonPolarityFilteredOn, out bool isIonizationModeFilteredOn, out bool isFragmentorFilteredOn,
            out bool isCollisionEnergyFilteredOn, out bool filteredOn5, out bool filteredOn6)
        {
            isIonPolarityFilteredOn = PolarityFiltered;
            isIonizationModeFilteredOn = false;
            isFragmentorFilteredOn = FragmentorFiltered;
            isCollisionEnergyFilteredOn = CollisionEnergyFiltered;
            filteredOn5 = filteredOn6 = false;
        }
    }

    /// <summary>The per-point arrays of ICP-MS data.</summary>
    public class XSpecificData
    {
        public float[] AccumulationTimeArrayInfo { get; internal set; }
        public IonDetectorMode[] DetectorModeArrayInfo { get; internal set; }
        public float[] StandardDeviationArray { get; internal set; }
        public bool[] RejectionFlagArrayInfo { get; internal set; }
        public Dictionary<double, string> NameArrayInfo { get; internal set; }
    }

    public interface IBDAChromFilter
    {
        ChromType ChromatogramType { get; set; }
        ChromSubType ChromatogramSubType { get; }
        string DeviceName { get; set; }
        string Description { get; set; }
        IRange FragmentorVoltage { get; set; }
        IRange CollisionEnergy { get; set; }
        IRange CompensationField { get; set; }
        IRange DispersionField { get; set; }
        IRange[] IncludeMassRanges { get; set; }
        IonizationMode IonizationMode { get; set; }
        IonPolarity IonPolarityFilter { get; set; }
        bool Integrate { get; set; }
        MSLevel MSLevelFilter { get; set; }
        MSScanType MSScanTypeFilter { get; set; }
        IRange[] MzOfInterestFilter { get; set; }
        long OrdinalNumber { get; set; }
        IRange ReferenceWavelength { get; set; }
        IRange ScanRange { get; set; }
        string SignalDescription { get; set; }
        string SignalName { get; set; }
        IRange SignalWavelength { get; set; }
        bool SingleChromatogramForAllMasses { get; set; }
        bool UseReference { get; set; }
        bool DoCycleSum { get; set; }
        bool ExtractOneChromatogramPerScanSegment { get; set; }
        IRange ScanSegmentNumber { get; set; }
        bool YValueInCounts { get; set; }
        DesiredMSStorageType DesiredMSStorageType { get; set; }
        IRange ChargeStateLimits { get; set; }
        IBDAChromFilter Clone();
    }

    public interface IBDAChromFilterIcp
    {
        DataValueType YDataValueType { get; set; }
    }

    public class BDAChromFilter : IBDAChromFilter
    {
        public ChromType ChromatogramType { get; set; }
        public ChromSubType ChromatogramSubType { get; set; }
        public string DeviceName { get; set; }
        public string Description { get; set; }
        public IRange FragmentorVoltage { get; set; }
        public IRange CollisionEnergy { get; set; }
        public IRange CompensationField { get; set; }
        public IRange DispersionField { get; set; }
        public IRange[] IncludeMassRanges { get; set; }
        public IonizationMode IonizationMode { get; set; }
        public IonPolarity IonPolarityFilter { get; set; }
        public bool Integrate { get; set; }
        public MSLevel MSLevelFilter { get; set; }
        public MSScanType MSScanTypeFilter { get; set; }
        public IRange[] MzOfInterestFilter { get; set; }
        public long OrdinalNumber { get; set; }
        public IRange ReferenceWavelength { get; set; }
        public IRange ScanRange { get; set; }
        public string SignalDescription { get; set; }
        public string SignalName { get; set; }
        public IRange SignalWavelength { get; set; }
        public bool SingleChromatogramForAllMasses { get; set; }
        public bool UseReference { get; set; }
        public bool DoCycleSum { get; set; }
        public bool ExtractOneChromatogramPerScanSegment { get; set; }
        public IRange ScanSegmentNumber { get; set; }
        public bool YValueInCounts { get; set; }
        public DesiredMSStorageType DesiredMSStorageType { get; set; }
        public IRange ChargeStateLimits { get; set; }
        public bool Smoothed { get { return false; } }

        public IBDAChromFilter Clone() { return (IBDAChromFilter)MemberwiseClone(); }
    }

    public class BDAChromFilterIcp : BDAChromFilter, IBDAChromFilterIcp
    {
        public DataValueType YDataValueType { get; set; }
    }

    public interface IBDASpecFilter
    {
        IRange FragmentorVoltage { get; set; }
        IRange CollisionEnergy { get; set; }
        IRange CompensationField { get; set; }
        IRange DispersionField { get; set; }
        IonizationMode IonizationMode { get; set; }
        IonPolarity IonPolarityFilter { get; set; }
        IRange MassRange { get; set; }
        bool MassUnits { get; set; }
        MSLevel MSLevelFilter { get; set; }
        MSScanType MSScanTypeFilter { get; set; }
        DesiredMSStorageType DesiredMSStorageType { get; set; }
        IRange[] MzOfInterestFilter { get; set; }
        IRange[] ScanRange { get; set; }
        SpecType SpectrumType { get; set; }
        SpecSubType SpectrumSubType { get; }
        bool ExtractByCycle { get; set; }
        int[] ScanIds { get; set; }
        bool AverageSpectrum { get; set; }
        string DeviceName { get; set; }
        long OrdinalNumber { get; set; }
        int ChromPeakIndex { get; }
        IRange[] BackgroundScanRanges { get; }
        IBDASpecFilter Clone();
    }

    public interface IBDASpecFilterIcp
    {
        DataValueType YDataValueType { get; set; }
    }

    public class BDASpecFilter : IBDASpecFilter
    {
        public BDASpecFilter()
        {
            ChromPeakIndex = -1;
        }

        public IRange FragmentorVoltage { get; set; }
        public IRange CollisionEnergy { get; set; }
        public IRange CompensationField { get; set; }
        public IRange DispersionField { get; set; }
        public IonizationMode IonizationMode { get; set; }
        public IonPolarity IonPolarityFilter { get; set; }
        public IRange MassRange { get; set; }
        public bool MassUnits { get; set; }
        public MSLevel MSLevelFilter { get; set; }
        public MSScanType MSScanTypeFilter { get; set; }
        public DesiredMSStorageType DesiredMSStorageType { get; set; }
        public IRange[] MzOfInterestFilter { get; set; }
        public IRange[] ScanRange { get; set; }
        public SpecType SpectrumType { get; set; }
        public SpecSubType SpectrumSubType { get; set; }
        public bool ExtractByCycle { get; set; }
        public int[] ScanIds { get; set; }
        public bool AverageSpectrum { get; set; }
        public string DeviceName { get; set; }
        public long OrdinalNumber { get; set; }
        public int ScanMethodNumber { get; set; }
        public int ChromPeakIndex { get; set; }
        public IRange[] BackgroundScanRanges { get; set; }

        public IBDASpecFilter Clone() { return (IBDASpecFilter)MemberwiseClone(); }
    }

    public class BDASpecFilterIcp : BDASpecFilter, IBDASpecFilterIcp
    {
        public DataValueType YDataValueType { get; set; }
    }

    public interface IBDAPeak
    {
        double CenterX { get; set; }
        double CenterY { get; set; }
        double Height { get; set; }
        double EndBaselineY { get; set; }
        double StartBaselineY { get; set; }
        double BasePeakMass { get; set; }
        int ChargeState { get; set; }
    }

    public class BDAPeak : IBDAPeak
    {
        public double CenterX { get; set; }
        public double CenterY { get; set; }
        public double Height { get; set; }
        public double EndBaselineY { get; set; }
        public double StartBaselineY { get; set; }
        public double BasePeakMass { get; set; }
        public int ChargeState { get; set; }
    }

    public interface IBDAPeakSpecFilter
    {
        double PeakHeightThreshold { get; set; }
        IRange[] TofSaturationMzRanges { get; set; }
        double TofSaturationThreshold { get; set; }
        bool UseApexScan { get; set; }
        bool UseTofSaturationFilter { get; set; }
        bool UseTofSaturationMzRange { get; set; }
        bool GetSaturationMzRangesFromChromatogram { get; set; }
        bool AvoidReturningEmtpySpectrum { get; set; }
        BackgroundSourceType BackgroundSource { get; set; }
        IRange BackgroundRtRange { get; set; }
        IBDAPeakSpecFilter Clone();
    }

    public class BDAPeakSpecFilter : IBDAPeakSpecFilter
    {
        public double PeakHeightThreshold { get; set; }
        public IRange[] TofSaturationMzRanges { get; set; }
        public double TofSaturationThreshold { get; set; }
        public bool UseApexScan { get; set; }
        public bool UseTofSaturationFilter { get; set; }
        public bool UseTofSaturationMzRange { get; set; }
        public bool GetSaturationMzRangesFromChromatogram { get; set; }
        public bool AvoidReturningEmtpySpectrum { get; set; }
        public BackgroundSourceType BackgroundSource { get; set; }
        public IRange BackgroundRtRange { get; set; }

        public IBDAPeakSpecFilter Clone() { return (IBDAPeakSpecFilter)MemberwiseClone(); }
    }

    public interface IBDAPeakSpectrumParameters
    {
        ILwChromPeak ChromPeak { get; set; }
        ILwChromPeak PrevChromPeak { get; set; }
        ILwChromPeak NextChromPeak { get; set; }
        int PeakIndex { get; set; }
        IBDAPeakSpecFilter PeakSpecFilter { get; set; }
        IBDASpecFilter SpecFilter { get; set; }
        void SetChromXYData(double[] xArray, float[] yArray);
    }

    public class BDAPeakSpectrumParameters : IBDAPeakSpectrumParameters
    {
        public ILwChromPeak ChromPeak { get; set; }
        public ILwChromPeak PrevChromPeak { get; set; }
        public ILwChromPeak NextChromPeak { get; set; }
        public int PeakIndex { get; set; }
        public IBDAPeakSpecFilter PeakSpecFilter { get; set; }
        public IBDASpecFilter SpecFilter { get; set; }
        public double[] ChromXArray { get; private set; }
        public float[] ChromYArray { get; private set; }

        public void SetChromXYData(double[] xArray, float[] yArray)
        {
            ChromXArray = xArray;
            ChromYArray = yArray;
        }
    }

    public interface IBDAChromData
    {
        double[] XArray { get; }
        float[] YArray { get; }
        ChromType ChromatogramType { get; }
        DeviceType DeviceType { get; }
        long OrdinalNumber { get; }
        string DeviceName { get; }
        string SignalName { get; }
        string SignalDescription { get; }
        bool IsCycleSummed { get; }
        bool MzRegionsWereExcluded { get; }
        IRange[] MeasuredMassRange { get; }
    }

    /// <summary>One extracted chromatogram, x in minutes.</summary>
    public class BDAChromData : IBDAChromData
    {
        public double[] XArray { get; internal set; }
        public float[] YArray { get; internal set; }
        public ChromType ChromatogramType { get; internal set; }
        public DeviceType DeviceType { get; internal set; }
        public long OrdinalNumber { get; internal set; }
        public string DeviceName { get; internal set; }
        public string SignalName { get; internal set; }
        public string SignalDescription { get; internal set; }
        public bool IsCycleSummed { get { return false; } }
        public bool MzRegionsWereExcluded { get; internal set; }
        public IRange[] MeasuredMassRange { get; internal set; }
        public MSOverallScanRecordInfo MSOverallScanRecordInformation { get; internal set; }
        public bool IsICPData { get { return XSpecificData != null; } }
        public XSpecificData XSpecificData { get; internal set; }
        public IBDAChromFilter ChromFilter { get; internal set; }
        public string DeviceIDInfo { get { return DeviceName + OrdinalNumber; } }
        public BDARangeCollection MeasuredMassRangeInfo { get { return new BDARangeCollection(MeasuredMassRange); } }
        internal DataUnit YUnit { get; set; }

        public void GetXAxisInfo(ref DataUnit xDataUnit, ref DataValueType xValueType)
        {
            xDataUnit = DataUnit.Minutes;
            xValueType = DataValueType.RetentionTime;
        }

        public void GetYAxisInfo(ref DataUnit yDataUnit, ref DataValueType yValueType, ref string yDataTypeName)
        {
            yDataUnit = YUnit;
            yValueType = YUnit == DataUnit.Counts ? DataValueType.IonAbundance : DataValueType.Unspecified;
            yDataTypeName = YUnit == DataUnit.Counts ? "Counts" : SignalName;
        }
    }

    public interface IBDASpecData
    {
        double[] XArray { get; }
        float[] YArray { get; }
        IRange MeasuredMassRange { get; }
        IBDASpecFilter SpecFilter { get; }
        int TotalDataPoints { get; }
        DeviceType DeviceType { get; }
        string DeviceName { get; }
        long OrdinalNumber { get; }
        double AbundanceLimit { get; }
    }

    /// <summary>One extracted spectrum: m/z (or wavelength) and abundance, with what its scans share.</summary>
    public class BDASpecData : IBDASpecData
    {
        public double[] XArray { get; internal set; }
        public float[] YArray { get; internal set; }
        public IRange MeasuredMassRange { get; internal set; }
        public IBDASpecFilter SpecFilter { get; internal set; }
        public int TotalDataPoints { get { return YArray.Length; } }
        public DeviceType DeviceType { get; internal set; }
        public string DeviceName { get; internal set; }
        public long OrdinalNumber { get; internal set; }
        public double AbundanceLimit { get; internal set; }
        public SpecType SpectrumTypeInfo { get; internal set; }
        public WtcCalibration Calibration { get; internal set; }
        public MSOverallScanRecordInfo MSOverallScanRecordInformation { get; internal set; }
        public IRange MeasuredMassRangeInfo { get { return MeasuredMassRange; } }
        public double[] XArrayNotExpanded { get { return XArray; } }
        public XSpecificData XSpecificData { get; internal set; }
        public XSamplingType FileXSamplingType { get { return XSamplingType.Unspecified; } }
        public bool IsNullMSSpectrumFormat { get { return MSOverallScanRecordInformation == null; } }
        public MSStorageMode StorageMode { get { return MSOverallScanRecordInformation.MSStorageModeInfo; } }
        public XSamplingType MSSpectrumFormatXSamplingType { get { return XSamplingType.Unspecified; } }
        public double[] SelectedIonsInfo { get; internal set; }
        public IRange OverallAcqTimeRangeInfo { get; internal set; }
        public int FilteredScanCountInfo { get; internal set; }
        public BDARangeCollection AcquiredTimeRangesInfo { get; internal set; }
        public string DeviceIDInfo { get { return DeviceName + OrdinalNumber; } }

        public void GetXAxisInfo(ref DataUnit xDataUnit, ref DataValueType xValueType)
        {
            bool uv = SpectrumTypeInfo == SpecType.UV;
            xDataUnit = uv ? DataUnit.Nanometers : DataUnit.Thomsons;
            xValueType = uv ? DataValueType.DoublePrecision : DataValueType.MassToCharge;
        }

        public void GetYAxisInfo(ref DataUnit yDataUnit, ref DataValueType yValueType)
        {
            bool uv = SpectrumTypeInfo == SpecType.UV;
            yDataUnit = uv ? DataUnit.Unspecified : DataUnit.Counts;
            yValueType = uv ? DataValueType.Unspecified : DataValueType.IonAbundance;
        }
    }
}

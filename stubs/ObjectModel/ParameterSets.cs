// Stand-in for the parameter sets of the maker's object-model assembly (not to be had): the members the
// library uses, plus the public constructors and setters a caller needs to state a request.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Agilent.MassSpectrometry
{
    /// <summary>A TOF mass calibration: m/z = (A * (t - T0))^2.</summary>
    public class WtcCalibration
    {
        public WtcCalibration(double a, double t0)
        {
            A = a;
            T0 = t0;
        }

        public double A { get; private set; }
        public double T0 { get; private set; }
    }
}

namespace Agilent.MassSpectrometry.DataAnalysis
{
    public interface IParameterSet { }

    /// <summary>Keeps the parameters a caller has set, by key; GetParameter is null for one never set.</summary>
    public class ParameterSet : IParameterSet
    {
        private Dictionary<string, object> m_Parameters = new Dictionary<string, object>();

        public ParameterSet() { }

        protected ParameterSet(ParameterSet source)
        {
            if (source == null)
                return;
            foreach (KeyValuePair<string, object> kv in source.m_Parameters)
            {
                object v = kv.Value;
                if (v is IRange) v = ((IRange)v).Clone();
                else if (v is RangeCollection) v = ((RangeCollection)v).Clone();
                else if (v is List<int>) v = new List<int>((List<int>)v);
                m_Parameters[kv.Key] = v;
            }
        }

        public object GetParameter(string key)
        {
            object value;
            return m_Parameters.TryGetValue(key, out value) ? value : null;
        }

        protected T Get<T>(string key, T defaultValue)
        {
            object value = GetParameter(key);
            return value == null ? defaultValue : (T)value;
        }

        protected void Set(string key, object value) { m_Parameters[key] = value; }

        protected static bool IsValid(IRange range)
        {
            return range == null || range.IsEmpty() || range.Start <= range.End;
        }

        protected static bool IsValid(RangeCollection ranges)
        {
            for (int i = 0; ranges != null && i < ranges.Count; i++)
                if (!IsValid(ranges[i]))
                    return false;
            return true;
        }

        protected static RangeCollection ToCollection(IRange[] ranges, DataUnit unit)
        {
            RangeCollection c = new RangeCollection();
            c.DataUnit = unit;
            foreach (IRange r in ranges ?? new IRange[0])
                c.Add(r.Clone());
            return c;
        }

        protected static IRange TimeRange()
        {
            MinMaxRange r = new MinMaxRange();
            r.DataUnit = DataUnit.Minutes;
            return r;
        }
    }

    public interface IPSetUnits
    {
        IPSetUnits Clone();
        DataUnit ChromXValueUnitType { get; set; }
        DataUnit IonAbundanceUnitType { get; set; }
    }

    public class PSetUnits : IPSetUnits, IParameterSet
    {
        public PSetUnits()
        {
            ChromXValueUnitType = DataUnit.Minutes;
            IonAbundanceUnitType = DataUnit.Counts;
        }

        public DataUnit ChromXValueUnitType { get; set; }
        public DataUnit IonAbundanceUnitType { get; set; }
        public IPSetUnits Clone() { return (IPSetUnits)MemberwiseClone(); }
    }

    public interface IPSetExtractChrom
    {
        ChromType ChromatogramType { get; set; }
        string DeviceName { get; }
        string Description { get; }
        IRange FragmentorVoltage { get; set; }
        IRange CollisionEnergy { get; set; }
        IRange CompensationField { get; set; }
        IRange DispersionField { get; set; }
        RangeCollection IncludeMassRanges { get; set; }
        IonizationMode IonizationMode { get; set; }
        IonPolarity IonPolarityFilter { get; set; }
        bool Integrate { get; }
        MSLevel MSLevelFilter { get; }
        MSScanType MSScanTypeFilter { get; }
        RangeCollection MzOfInterestFilter { get; set; }
        long OrdinalNumber { get; }
        IRange ReferenceWavelength { get; }
        IRange ScanRange { get; set; }
        string SignalDescription { get; set; }
        string SignalName { get; set; }
        IRange SignalWavelength { get; }
        bool SingleChromatogram { get; }
        bool UseReference { get; }
        bool DoCycleSum { get; set; }
        bool ExtractOneChromatogramPerScanSegment { get; set; }
        IRange ScanSegmentNumber { get; set; }
        bool YValueInCounts { get; }
        DesiredMSStorageType DesiredMSStorage { get; }
        IRange ChargeStateLimits { get; }
        bool Validate();
        IPSetExtractChrom Clone();
    }

    public interface IPSetExtractChromIcp
    {
        DataValueType YDataValueType { get; }
    }

    public class PSetExtractChrom : ParameterSet, IPSetExtractChrom
    {
        public PSetExtractChrom() : this(null) { }

        public PSetExtractChrom(PSetExtractChrom source) : base(source)
        {
            if (source != null)
                return;
            foreach (string key in new[] { "FragmentorVoltage", "CollisionEnergy", "CompensationField", "DispersionField",
                                           "ReferenceWavelength", "SignalWavelength", "ScanSegmentNumber", "ChargeStateLimits" })
                Set(key, new MinMaxRange());
            ScanRange = TimeRange();
            IncludeMassRanges = new RangeCollection();
            MzOfInterestFilter = new RangeCollection();
        }

        public ChromType ChromatogramType { get { return Get("ChromatogramType", ChromType.TIC); } set { Set("ChromatogramType", value); } }
        public string DeviceName { get { return Get("DeviceName", ""); } set { Set("DeviceName", value); } }
        public string Description { get { return Get("Description", ""); } set { Set("Description", value); } }
        public IRange FragmentorVoltage { get { return Get<IRange>("FragmentorVoltage", null); } set { Set("FragmentorVoltage", value); } }
        public IRange CollisionEnergy { get { return Get<IRange>("CollisionEnergy", null); } set { Set("CollisionEnergy", value); } }
        public IRange CompensationField { get { return Get<IRange>("CompensationField", null); } set { Set("CompensationField", value); } }
        public IRange DispersionField { get { return Get<IRange>("DispersionField", null); } set { Set("DispersionField", value); } }
        public RangeCollection IncludeMassRanges { get { return Get<RangeCollection>("IncludeMassRanges", null); } set { Set("IncludeMassRanges", value); } }
        public IonizationMode IonizationMode { get { return Get("IonizationMode", IonizationMode.Unspecified); } set { Set("IonizationMode", value); } }
        public IonPolarity IonPolarityFilter { get { return Get("IonPolarityFilter", IonPolarity.AgnosticPolarity); } set { Set("IonPolarityFilter", value); } }
        public bool Integrate { get { return Get("Integrate", false); } set { Set("Integrate", value); } }
        public MSLevel MSLevelFilter { get { return Get("MSLevelFilter", MSLevel.NotSpecified); } set { Set("MSLevelFilter", value); } }
        public MSScanType MSScanTypeFilter { get { return Get("MSScanTypeFilter", MSScanType.All); } set { Set("MSScanTypeFilter", value); } }
        public RangeCollection MzOfInterestFilter { get { return Get<RangeCollection>("MzOfInterestFilter", null); } set { Set("MzOfInterestFilter", value); } }
        public long OrdinalNumber { get { return Get("OrdinalNumber", 1L); } set { Set("OrdinalNumber", value); } }
        public IRange ReferenceWavelength { get { return Get<IRange>("ReferenceWavelength", null); } set { Set("ReferenceWavelength", value); } }
        public IRange ScanRange { get { return Get<IRange>("ScanRange", null); } set { Set("ScanRange", value); } }
        public string SignalDescription { get { return Get("SignalDescription", ""); } set { Set("SignalDescription", value); } }
        public string SignalName { get { return Get("SignalName", ""); } set { Set("SignalName", value); } }
        public IRange SignalWavelength { get { return Get<IRange>("SignalWavelength", null); } set { Set("SignalWavelength", value); } }
        public bool SingleChromatogram { get { return Get("SingleChromatogram", false); } set { Set("SingleChromatogram", value); } }
        public bool UseReference { get { return Get("UseReference", false); } set { Set("UseReference", value); } }
        public bool DoCycleSum { get { return Get("DoCycleSum", false); } set { Set("DoCycleSum", value); } }
        public bool ExtractOneChromatogramPerScanSegment { get { return Get("ExtractOneChromatogramPerScanSegment", false); } set { Set("ExtractOneChromatogramPerScanSegment", value); } }
        public IRange ScanSegmentNumber { get { return Get<IRange>("ScanSegmentNumber", null); } set { Set("ScanSegmentNumber", value); } }
        public bool YValueInCounts { get { return Get("YValueInCounts", false); } set { Set("YValueInCounts", value); } }
        public DesiredMSStorageType DesiredMSStorage { get { return Get("DesiredMSStorage", DesiredMSStorageType.Default); } set { Set("DesiredMSStorage", value); } }
        public IRange ChargeStateLimits { get { return Get<IRange>("ChargeStateLimits", null); } set { Set("ChargeStateLimits", value); } }

        /// <summary>An EIC needs mass ranges, a signal its device, a wavelength chromatogram its device and wavelength; ranges run upwards.</summary>
        public virtual bool Validate()
        {
            switch (ChromatogramType)
            {
                case ChromType.Null:
                    return false;
                case ChromType.EIC:
                case ChromType.XicScanSegment:
                    if (IncludeMassRanges == null || IncludeMassRanges.IsEmpty())
                        return false;
                    break;
                case ChromType.Signal:
                    if (string.IsNullOrEmpty(DeviceName))
                        return false;
                    break;
                case ChromType.Wavelength:
                    if (string.IsNullOrEmpty(DeviceName) || SignalWavelength.IsEmpty())
                        return false;
                    break;
            }
            return IsValid(ScanRange) && IsValid(IncludeMassRanges) && IsValid(MzOfInterestFilter);
        }

        public virtual IPSetExtractChrom Clone() { return new PSetExtractChrom(this); }
    }

    public class PSetExtractChromIcp : PSetExtractChrom, IPSetExtractChromIcp
    {
        public PSetExtractChromIcp(PSetExtractChromIcp source) : base(source) { }
        public DataValueType YDataValueType { get { return Get("YDataValueType", DataValueType.IonAbundance); } set { Set("YDataValueType", value); } }
        public override IPSetExtractChrom Clone() { return new PSetExtractChromIcp(this); }
    }

    /// <summary>A parameter set that wraps a base-layer chromatogram filter.</summary>
    public class PSetExtractChromLw : PSetExtractChrom
    {
        public PSetExtractChromLw(IBDAChromFilter bdaChromFilter)
        {
            BDAChromFilter f = (BDAChromFilter)bdaChromFilter;
            BDAChromFilter = bdaChromFilter;
            ChromatogramType = f.ChromatogramType;
            DeviceName = f.DeviceName;
            OrdinalNumber = f.OrdinalNumber;
            SignalName = f.SignalName;
            SignalDescription = f.SignalDescription;
            IncludeMassRanges = ToCollection(f.IncludeMassRanges, DataUnit.MZ);
            MzOfInterestFilter = ToCollection(f.MzOfInterestFilter, DataUnit.MZ);
            IonPolarityFilter = f.IonPolarityFilter;
            MSLevelFilter = f.MSLevelFilter;
            MSScanTypeFilter = f.MSScanTypeFilter;
            ScanRange = f.ScanRange;
            ScanSegmentNumber = f.ScanSegmentNumber;
            SignalWavelength = f.SignalWavelength;
            ReferenceWavelength = f.ReferenceWavelength;
            UseReference = f.UseReference;
            SingleChromatogram = f.SingleChromatogramForAllMasses;
            ExtractOneChromatogramPerScanSegment = f.ExtractOneChromatogramPerScanSegment;
            YValueInCounts = f.YValueInCounts;
        }

        public IBDAChromFilter BDAChromFilter { get; private set; }

        public override IPSetExtractChrom Clone() { return new PSetExtractChromLw(BDAChromFilter.Clone()); }
    }

    public interface IPSetExcludeMass
    {
        bool Validate();
        bool ExcludeMasses { get; }
        RangeCollection ExcludeMassRanges { get; }
    }

    public class PSetExcludeMass : ParameterSet, IPSetExcludeMass
    {
        public PSetExcludeMass()
        {
            ExcludeMassRanges = new RangeCollection();
        }

        public bool ExcludeMasses { get; set; }
        public RangeCollection ExcludeMassRanges { get; set; }
        public bool Validate() { return IsValid(ExcludeMassRanges); }
    }

    public interface IPSetExtractSpectrum
    {
        IRange FragmentorVoltage { get; set; }
        IRange CollisionEnergy { get; set; }
        IRange CompensationField { get; set; }
        IRange DispersionField { get; set; }
        IonizationMode IonizationMode { get; set; }
        IonPolarity IonPolarityFilter { get; set; }
        IRange MassRange { get; }
        bool MassUnits { get; set; }
        MSLevel MSLevelFilter { get; set; }
        MSScanType MSScanTypeFilter { get; set; }
        DesiredMSStorageType DesiredMSStorage { get; set; }
        RangeCollection MzOfInterestFilter { get; set; }
        RangeCollection ScanRange { get; set; }
        SpecType SpectrumType { get; set; }
        bool ExtractByCycle { get; set; }
        List<int> ScanIds { get; set; }
        int ScanMethodNumber { get; set; }
        bool AverageSpectrum { get; }
        string UVDeviceName { get; set; }
        long OrdinalNumber { get; set; }
        bool Validate();
        IPSetExtractSpectrum Clone();
    }

    public interface IPSetExtractSpectrumIcp
    {
        DataValueType YDataValueType { get; }
    }

    public class PSetExtractSpectrum : ParameterSet, IPSetExtractSpectrum
    {
        public const string KeyCompensationField = "CompensationField";
        public const string KeyDispersionField = "DispersionField";

        public PSetExtractSpectrum() : this(null) { }

        public PSetExtractSpectrum(PSetExtractSpectrum source) : base(source)
        {
            if (source != null)
                return;
            FragmentorVoltage = new MinMaxRange();
            CollisionEnergy = new MinMaxRange();
            MassRange = new MinMaxRange();
            MzOfInterestFilter = new RangeCollection();
            ScanRange = new RangeCollection();
            ScanRange.DataUnit = DataUnit.Minutes;
            ScanIds = new List<int>();
        }

        public IRange FragmentorVoltage { get { return Get<IRange>("FragmentorVoltage", null); } set { Set("FragmentorVoltage", value); } }
        public IRange CollisionEnergy { get { return Get<IRange>("CollisionEnergy", null); } set { Set("CollisionEnergy", value); } }
        public IRange CompensationField { get { return Get<IRange>(KeyCompensationField, new MinMaxRange()); } set { Set(KeyCompensationField, value); } }
        public IRange DispersionField { get { return Get<IRange>(KeyDispersionField, new MinMaxRange()); } set { Set(KeyDispersionField, value); } }
        public IonizationMode IonizationMode { get { return Get("IonizationMode", IonizationMode.Unspecified); } set { Set("IonizationMode", value); } }
        public IonPolarity IonPolarityFilter { get { return Get("IonPolarityFilter", IonPolarity.AgnosticPolarity); } set { Set("IonPolarityFilter", value); } }
        public IRange MassRange { get { return Get<IRange>("MassRange", null); } set { Set("MassRange", value); } }
        public bool MassUnits { get { return Get("MassUnits", true); } set { Set("MassUnits", value); } }
        public MSLevel MSLevelFilter { get { return Get("MSLevelFilter", MSLevel.NotSpecified); } set { Set("MSLevelFilter", value); } }
        public MSScanType MSScanTypeFilter { get { return Get("MSScanTypeFilter", MSScanType.All); } set { Set("MSScanTypeFilter", value); } }
        public DesiredMSStorageType DesiredMSStorage { get { return Get("DesiredMSStorage", DesiredMSStorageType.Default); } set { Set("DesiredMSStorage", value); } }
        public RangeCollection MzOfInterestFilter { get { return Get<RangeCollection>("MzOfInterestFilter", null); } set { Set("MzOfInterestFilter", value); } }
        public RangeCollection ScanRange { get { return Get<RangeCollection>("ScanRange", null); } set { Set("ScanRange", value); } }
        public SpecType SpectrumType { get { return Get("SpectrumType", SpecType.MS); } set { Set("SpectrumType", value); } }
        public bool ExtractByCycle { get { return Get("ExtractByCycle", false); } set { Set("ExtractByCycle", value); } }
        public List<int> ScanIds { get { return Get<List<int>>("ScanIds", null); } set { Set("ScanIds", value); } }
        public int ScanMethodNumber { get { return Get("ScanMethodNumber", 0); } set { Set("ScanMethodNumber", value); } }
        public bool AverageSpectrum { get { return Get("AverageSpectrum", true); } set { Set("AverageSpectrum", value); } }
        public string UVDeviceName { get { return Get("UVDeviceName", ""); } set { Set("UVDeviceName", value); } }
        public long OrdinalNumber { get { return Get("OrdinalNumber", 0L); } set { Set("OrdinalNumber", value); } }
        public bool ConvertedToStdUnits { get; set; }

        public bool Validate() { return IsValid(MassRange) && IsValid(ScanRange) && IsValid(MzOfInterestFilter); }

        public virtual IPSetExtractSpectrum Clone() { return new PSetExtractSpectrum(this); }
    }

    public class PSetExtractSpectrumIcp : PSetExtractSpectrum, IPSetExtractSpectrumIcp
    {
        public PSetExtractSpectrumIcp(PSetExtractSpectrumIcp source) : base(source) { }
        public DataValueType YDataValueType { get { return Get("YDataValueType", DataValueType.IonAbundance); } set { Set("YDataValueType", value); } }
        public override IPSetExtractSpectrum Clone() { return new PSetExtractSpectrumIcp(this); }
    }

    /// <summary>A parameter set that wraps a base-layer spectrum filter.</summary>
    public class PSetExtractSpectrumLw : PSetExtractSpectrum
    {
        public PSetExtractSpectrumLw(IBDASpecFilter bdaSpecFilter)
        {
            BDASpecFilter f = (BDASpecFilter)bdaSpecFilter;
            BDASpecFilter = bdaSpecFilter;
            SpectrumType = f.SpectrumType;
            IonPolarityFilter = f.IonPolarityFilter;
            MSLevelFilter = f.MSLevelFilter;
            MSScanTypeFilter = f.MSScanTypeFilter;
            MzOfInterestFilter = ToCollection(f.MzOfInterestFilter, DataUnit.MZ);
            ScanRange = ToCollection(f.ScanRange, DataUnit.Minutes);
            ScanIds = new List<int>(f.ScanIds ?? new int[0]);
            ScanMethodNumber = f.ScanMethodNumber;
            ExtractByCycle = f.ExtractByCycle;
            UVDeviceName = f.DeviceName;
            OrdinalNumber = f.OrdinalNumber;
            if (f.MassRange != null)
                MassRange = f.MassRange;
        }

        public IBDASpecFilter BDASpecFilter { get; private set; }

        public override IPSetExtractSpectrum Clone() { return new PSetExtractSpectrumLw(BDASpecFilter.Clone()); }
    }

    public interface IPSetPeakSpectrumExtraction
    {
        double PeakHeightThreshold { get; }
        RangeCollection TofSaturationMzRanges { get; }
        double TofSaturationThreshold { get; }
        bool UseApexScan { get; }
        bool UseTofSaturationFilter { get; }
        bool UseTofSaturationMzRange { get; }
        MzOperatingRange TofSaturationMzRangeOption { get; }
        bool NeverReturnEmptySpectrum { get; }
        BackgroundSourceType UVBackgroundSource { get; }
        BackgroundSourceType MsBackgroundSource { get; set; }
        BackgroundSourceType MsMsBackgroundSource { get; set; }
        IRange DesignatedMinMaxTimeRange { get; set; }
    }

    public class PSetPeakSpectrumExtraction : IPSetPeakSpectrumExtraction, IParameterSet
    {
        public PSetPeakSpectrumExtraction()
        {
            TofSaturationMzRanges = new RangeCollection();
            DesignatedMinMaxTimeRange = new MinMaxRange();
            DesignatedMinMaxTimeRange.DataUnit = DataUnit.Minutes;
        }

        public double PeakHeightThreshold { get; set; }
        public RangeCollection TofSaturationMzRanges { get; set; }
        public double TofSaturationThreshold { get; set; }
        public bool UseApexScan { get; set; }
        public bool UseTofSaturationFilter { get; set; }
        public bool UseTofSaturationMzRange { get; set; }
        public MzOperatingRange TofSaturationMzRangeOption { get; set; }
        public bool NeverReturnEmptySpectrum { get; set; }
        public BackgroundSourceType UVBackgroundSource { get; set; }
        public BackgroundSourceType MsBackgroundSource { get; set; }
        public BackgroundSourceType MsMsBackgroundSource { get; set; }
        public IRange DesignatedMinMaxTimeRange { get; set; }
    }

    public interface IPSetPeakID
    {
        int PeakID { get; }
    }

    public class PSetPeakID : IPSetPeakID, IParameterSet
    {
        public int PeakID { get; set; }
    }

    public interface IPSetRangeCollection
    {
        RangeCollection Ranges { get; }
    }

    public class PSetRangeCollection : IPSetRangeCollection, IParameterSet
    {
        public PSetRangeCollection()
        {
            Ranges = new RangeCollection();
        }

        public RangeCollection Ranges { get; private set; }
    }

    public interface IPSetTofCalibration
    {
        IonPolarity IonPolarity { get; }
    }

    public class PSetTofCalibration : IPSetTofCalibration, IParameterSet
    {
        public PSetTofCalibration(WtcCalibration calibration)
        {
            InnerCalibration = calibration;
        }

        public IonPolarity IonPolarity { get; set; }
        public WtcCalibration InnerCalibration { get; private set; }
    }

    public interface IDeviceDelayInfo
    {
        DeviceType DeviceType { get; }
        long OrdinalNumber { get; }
        double Delay { get; }
        bool Used { get; }
    }

    public class DeviceDelayInfoParameter
    {
        internal DeviceDelayInfoParameter(IDeviceDelayInfo value) { Value = value; }
        public IDeviceDelayInfo Value { get; private set; }
    }

    public interface IPSetDeviceDelayInfo : IEnumerable { }

    /// <summary>The delay of one device, used.</summary>
    public class PSetDeviceDelayInfo : IPSetDeviceDelayInfo, IDeviceDelayInfo, IParameterSet
    {
        public PSetDeviceDelayInfo(DeviceType deviceType, long ordinalNumber, double delay)
        {
            DeviceType = deviceType;
            OrdinalNumber = ordinalNumber;
            Delay = delay;
        }

        public DeviceType DeviceType { get; private set; }
        public long OrdinalNumber { get; private set; }
        public double Delay { get; private set; }
        public bool Used { get { return true; } }

        public IEnumerator GetEnumerator()
        {
            yield return new DeviceDelayInfoParameter(this);
        }
    }
}

// Stand-in for the data objects of the maker's object-model assembly (not to be had): chromatograms,
// spectra, their stores, descriptions, peaks, processing history and spectrum arithmetic.
using System;
using System.Collections.Generic;
using Agilent.MassSpectrometry;

namespace Agilent.MassSpectrometry.DataAnalysis
{
    public interface IXYLimits
    {
        int Capacity { get; set; }
        int Count { get; set; }
    }

    public interface IXYStore
    {
        XSamplingType XSamplingType { get; set; }
        double XUncertainty { get; set; }
        UncertaintyType UncertaintyType { get; set; }
    }

    public interface IFXStore : IXYStore
    {
        IXYLimits Limits { get; }
    }

    public interface IFXArrayStore : IFXStore
    {
        void SetData(double[] xArray, float[] yArray, int totalDataPoints, IRange measuredRange);
        void SetData(double xStart, double xStep, float[] yArray, IRange measuredRange);
        double[] GetXArray();
        float[] GetYArray();
        IDataUnits DataUnits { get; }
    }

    public interface IIcpFxArrayStore : IFXArrayStore
    {
        void SetData(double[] xArray, float[] yArray, float[] accumTimeArray, float[] stdDevArray, IonDetectorMode[] detectorModeArray, int totalDataPoints, IRange measuredRange);
        float[] GetAccumulationTimeArray();
        IonDetectorMode[] GetDetectorModeArray();
    }

    /// <summary>The x/y arrays of a data object (with the per-point arrays of ICP-MS data).</summary>
    public class XYData : IIcpFxArrayStore
    {
        private class XYLimits : IXYLimits
        {
            public int Capacity { get; set; }
            public int Count { get; set; }
        }

        private readonly FXDataBase m_Owner;
        private double[] m_X = new double[0];
        private float[] m_Y = new float[0];
        private float[] m_AccumTime = new float[0];
        private IonDetectorMode[] m_DetectorMode = new IonDetectorMode[0];

        internal XYData(FXDataBase owner)
        {
            m_Owner = owner;
            Limits = new XYLimits();
        }

        internal XYData Copy(FXDataBase owner)
        {
            XYData c = new XYData(owner);
            c.SetData((double[])m_X.Clone(), (float[])m_Y.Clone(), m_X.Length, null);
            c.m_AccumTime = m_AccumTime;
            c.m_DetectorMode = m_DetectorMode;
            c.XSamplingType = XSamplingType;
            c.XUncertainty = XUncertainty;
            c.UncertaintyType = UncertaintyType;
            return c;
        }

        public XSamplingType XSamplingType { get; set; }
        public double XUncertainty { get; set; }
        public UncertaintyType UncertaintyType { get; set; }
        public IXYLimits Limits { get; private set; }
        public IDataUnits DataUnits { get { return m_Owner.DataUnits; } }

        public void SetData(double[] xArray, float[] yArray, int totalDataPoints, IRange measuredRange)
        {
            m_X = new double[totalDataPoints];
            m_Y = new float[totalDataPoints];
            Array.Copy(xArray, m_X, totalDataPoints);
            Array.Copy(yArray, m_Y, totalDataPoints);
            Limits.Capacity = Limits.Count = totalDataPoints;
        }

        public void SetData(double xStart, double xStep, float[] yArray, IRange measuredRange)
        {
            double[] x = new double[yArray.Length];
            for (int i = 0; i < x.Length; i++)
                x[i] = xStart + i * xStep;
            SetData(x, yArray, x.Length, measuredRange);
        }

        public void SetData(double[] xArray, float[] yArray, float[] accumTimeArray, float[] stdDevArray, IonDetectorMode[] detectorModeArray, int totalDataPoints, IRange measuredRange)
        {
            SetData(xArray, yArray, totalDataPoints, measuredRange);
            m_AccumTime = accumTimeArray;
            m_DetectorMode = detectorModeArray;
        }

        public double[] GetXArray() { return m_X; }
        public float[] GetYArray() { return m_Y; }
        public float[] GetAccumulationTimeArray() { return m_AccumTime; }
        public IonDetectorMode[] GetDetectorModeArray() { return m_DetectorMode; }
    }

    public interface IConvertibleValueContainer
    {
        bool ConvertUnits(IPSetUnits psetUnits, IAcqMetaData acqMetaData);
    }

    public interface IFXData
    {
        IFXStore XYStore { get; }
        IXYLimits Limits { get; }
        XYProcessingHistory XYProcessingHistory { get; }
    }

    public interface IXYData
    {
        IDataUnits DataUnits { get; set; }
        DrawingMode DefaultDrawingMode { get; set; }
        bool DefaultSuppressNegativeYValues { get; set; }
    }

    /// <summary>Base of chromatograms and spectra: the store, units, description and processing history.</summary>
    public abstract class FXDataBase : IFXData, IXYData, IConvertibleValueContainer
    {
        private XYData m_Store;

        protected FXDataBase()
        {
            m_Store = new XYData(this);
            DataUnits = new DataUnits();
        }

        public IFXStore XYStore { get { return m_Store; } }
        public IXYLimits Limits { get { return m_Store.Limits; } }
        public XYProcessingHistory XYProcessingHistory { get; internal set; }
        public IDataUnits DataUnits { get; set; }
        public DrawingMode DefaultDrawingMode { get; set; }
        public bool DefaultSuppressNegativeYValues { get; set; }
        public string SubYValueLabel { get; set; }
        public IAcqMetaData AcquisitionMetaData { get; set; }
        internal IDescription DescriptionObject { get; set; }

        internal FXDataBase Copy()
        {
            FXDataBase c = (FXDataBase)MemberwiseClone();
            c.m_Store = m_Store.Copy(c);
            return c;
        }

        internal static bool IsTimeUnit(DataUnit unit) { return unit == DataUnit.Minutes || unit == DataUnit.Seconds; }

        /// <summary>Time x values to the caller's chromatogram unit; counts to percent of the largest when asked.</summary>
        public virtual bool ConvertUnits(IPSetUnits psetUnits, IAcqMetaData acqMetaData)
        {
            if (IsTimeUnit(DataUnits.XUnit) && DataUnits.XUnit != psetUnits.ChromXValueUnitType)
            {
                acqMetaData.Interpolate(DataUnits.XUnit, psetUnits.ChromXValueUnitType, m_Store.GetXArray());
                DataUnits.XUnit = psetUnits.ChromXValueUnitType;
            }
            if (DataUnits.YUnit == DataUnit.Counts && psetUnits.IonAbundanceUnitType == DataUnit.Percent)
            {
                float[] y = m_Store.GetYArray();
                float max = 0;
                foreach (float v in y)
                    max = Math.Max(max, v);
                for (int i = 0; max > 0 && i < y.Length; i++)
                    y[i] = y[i] * 100 / max;
                DataUnits.YUnit = DataUnit.Percent;
            }
            return true;
        }

        /// <summary>The delay of a device, in minutes, in this object's time unit.</summary>
        protected double DelayInUnit(double delay, DataUnit unit)
        {
            return AcquisitionMetaData == null ? delay : AcquisitionMetaData.Convert(DataUnit.Minutes, unit, delay);
        }

        /// <summary>Moves time x values acquired with no delay to the device's delay.</summary>
        public virtual void AdjustToDelay(IPSetDeviceDelayInfo deviceDelayInfo)
        {
            foreach (DeviceDelayInfoParameter p in deviceDelayInfo)
                if (p.Value.Used && IsTimeUnit(DataUnits.XUnit))
                    DelayCalculator.Adjust(0.0, DelayInUnit(p.Value.Delay, DataUnits.XUnit), DataUnits.XUnit, m_Store.GetXArray());
        }
    }

    public interface IAlgorithmInfo
    {
        string Name { get; }
        string VariationName { get; }
    }

    public class AlgorithmInfo : IAlgorithmInfo
    {
        public AlgorithmInfo(string name, string variationName, string version, string author, List<IParameterSet> parameters)
        {
            Name = name;
            VariationName = variationName;
        }

        public string Name { get; private set; }
        public string VariationName { get; private set; }
    }

    /// <summary>The algorithms that made a data object, the inputs' steps first.</summary>
    public class XYProcessingHistory
    {
        private List<IAlgorithmInfo> m_Steps = new List<IAlgorithmInfo>();

        public IList<IAlgorithmInfo> Steps { get { return m_Steps; } }
        public bool InfoOnly { get; set; }

        public static void CreateAndFillProcessingHistory(IAlgorithmInfo algorithmInfo, IDescription description, IFXData outputData)
        {
            CreateAndFillProcessingHistory(algorithmInfo, description, new List<IFXData>(), outputData);
        }

        public static void CreateAndFillProcessingHistory(IAlgorithmInfo algorithmInfo, IDescription description, List<IFXData> inputDataList, IFXData outputData)
        {
            XYProcessingHistory history = new XYProcessingHistory();
            foreach (IFXData input in inputDataList)
                if (input.XYProcessingHistory != null)
                    history.m_Steps.AddRange(input.XYProcessingHistory.m_Steps);
            history.m_Steps.Add(algorithmInfo);
            FXDataBase output = (FXDataBase)outputData;
            output.XYProcessingHistory = history;
            output.DescriptionObject = description;
        }
    }

    public interface IDescription { }

    public interface IAcqDataSource
    {
        string SourcePath { get; set; }
        DataSourceType DataSourceType { get; set; }
        string DeviceId { get; set; }
        DeviceType DeviceType { get; set; }
        string DeviceName { get; set; }
        long DeviceNumber { get; set; }
    }

    public class AcqDataSource : IAcqDataSource
    {
        public string SourcePath { get; set; }
        public DataSourceType DataSourceType { get; set; }
        public string DeviceId { get; set; }
        public DeviceType DeviceType { get; set; }
        public string DeviceName { get; set; }
        public long DeviceNumber { get; set; }
    }

    public interface IMSDetails
    {
        int ScanID { get; set; }
        int ParentScanID { get; set; }
        double CollisionEnergy { get; set; }
        double FragmentorVoltage { get; set; }
        float CompensationField { get; set; }
        float DispersionField { get; set; }
        double AbundanceLimit { get; set; }
        IonizationMode IonizationMode { get; set; }
        IonPolarity IonPolarity { get; set; }
        MSScanType MSScanType { get; set; }
        RangeCollection MZOfInterest { get; set; }
        int MSStage { get; set; }
        MSStorageMode MSStorageMode { get; set; }
        int ChargeState { get; set; }
        FragmentationMode FragmentationMode { get; set; }
        bool CollisionEnergyIsDynamic { get; set; }
        bool FragmentorIsDynamic { get; set; }
        bool IsCollisionEnergyFromAcqMethod { get; set; }
        bool IsFragmentorVoltageFromAcqMethod { get; set; }
        bool FilteredOnIonPolarity { get; set; }
        bool FilteredOnIonizationMode { get; set; }
        bool FilteredOnFragmentor { get; set; }
        bool FilteredOnCollisionEnergy { get; set; }
        bool IsPrimary { get; set; }
        int NumScanForExtractSpectrum { get; set; }
    }

    public class MSDetails : IMSDetails
    {
        public MSDetails()
        {
            MZOfInterest = new RangeCollection();
            CompensationField = DispersionField = float.NaN;
        }

        public int ScanID { get; set; }
        public int ParentScanID { get; set; }
        public double CollisionEnergy { get; set; }
        public double FragmentorVoltage { get; set; }
        public float CompensationField { get; set; }
        public float DispersionField { get; set; }
        public double AbundanceLimit { get; set; }
        public IonizationMode IonizationMode { get; set; }
        public IonPolarity IonPolarity { get; set; }
        public MSScanType MSScanType { get; set; }
        public RangeCollection MZOfInterest { get; set; }
        public int MSStage { get; set; }
        public MSStorageMode MSStorageMode { get; set; }
        public int ChargeState { get; set; }
        public FragmentationMode FragmentationMode { get; set; }
        public bool CollisionEnergyIsDynamic { get; set; }
        public bool FragmentorIsDynamic { get; set; }
        public bool IsCollisionEnergyFromAcqMethod { get; set; }
        public bool IsFragmentorVoltageFromAcqMethod { get; set; }
        public bool FilteredOnIonPolarity { get; set; }
        public bool FilteredOnIonizationMode { get; set; }
        public bool FilteredOnFragmentor { get; set; }
        public bool FilteredOnCollisionEnergy { get; set; }
        public bool IsPrimary { get; set; }
        public int NumScanForExtractSpectrum { get; set; }
    }

    public interface IChromDescription : IDescription
    {
        ChromType ChromType { get; set; }
        ChromSubType ChromSubType { get; set; }
        IAcqDataSource DataSource { get; set; }
        string SignalName { get; set; }
        string SignalDescription { get; set; }
        bool IsCycleSummed { get; set; }
    }

    public interface ISpectralChromDescription : IChromDescription
    {
        RangeCollection SignalRanges { get; set; }
        IRange ReferenceRange { get; set; }
    }

    public interface IMSChromDescription : ISpectralChromDescription
    {
        IRange ScanRange { get; set; }
        IRange ScanSegmentNumber { get; set; }
        IRange TimeSegmentNumber { get; set; }
        IMSDetails MSDetails { get; }
        bool MzRegionsWereExcluded { get; set; }
    }

    public class ChromDescription : IChromDescription
    {
        public ChromType ChromType { get; set; }
        public ChromSubType ChromSubType { get; set; }
        public IAcqDataSource DataSource { get; set; }
        public string SignalName { get; set; }
        public string SignalDescription { get; set; }
        public bool IsCycleSummed { get; set; }
    }

    public class SpectralChromDescription : ChromDescription, ISpectralChromDescription
    {
        public SpectralChromDescription()
        {
            SignalRanges = new RangeCollection();
            ReferenceRange = new MinMaxRange();
        }

        public RangeCollection SignalRanges { get; set; }
        public IRange ReferenceRange { get; set; }
    }

    public class MSChromDescription : SpectralChromDescription, IMSChromDescription
    {
        public MSChromDescription()
        {
            ScanRange = new MinMaxRange();
            ScanSegmentNumber = new MinMaxRange();
            TimeSegmentNumber = new MinMaxRange();
            MSDetails = new MSDetails();
        }

        public IRange ScanRange { get; set; }
        public IRange ScanSegmentNumber { get; set; }
        public IRange TimeSegmentNumber { get; set; }
        public IMSDetails MSDetails { get; private set; }
        public bool MzRegionsWereExcluded { get; set; }
    }

    public interface ISpecDescription : IDescription
    {
        IAcqDataSource DataSource { get; set; }
        SpecType SpecType { get; set; }
        SpecSubType SpecSubType { get; set; }
        IRange OverallAcqTimeRange { get; set; }
        RangeCollection AcqTimeRanges { get; set; }
        int ScanMethodNumber { get; set; }
        RangeCollection BackgroundTimeRanges { get; set; }
    }

    public interface IMassSpecDescription : ISpecDescription
    {
        int[] ScanIDs { get; }
        IMSDetails MSDetails { get; }
    }

    public class SpecDescription : ISpecDescription
    {
        public SpecDescription()
        {
            OverallAcqTimeRange = new MinMaxRange();
            AcqTimeRanges = new RangeCollection();
        }

        public IAcqDataSource DataSource { get; set; }
        public SpecType SpecType { get; set; }
        public SpecSubType SpecSubType { get; set; }
        public IRange OverallAcqTimeRange { get; set; }
        public RangeCollection AcqTimeRanges { get; set; }
        public int ScanMethodNumber { get; set; }
        public RangeCollection BackgroundTimeRanges { get; set; }
    }

    public class MassSpecDescription : SpecDescription, IMassSpecDescription
    {
        public MassSpecDescription()
        {
            MSDetails = new MSDetails();
        }

        /// <summary>The scan of a single-scan spectrum; none for an averaged one.</summary>
        public int[] ScanIDs { get { return MSDetails.ScanID > 0 ? new[] { MSDetails.ScanID } : new int[0]; } }
        public IMSDetails MSDetails { get; private set; }
    }

    public class UVSpecDescription : SpecDescription { }

    public interface IPeak
    {
        double CenterX { get; set; }
        double MaxY { get; set; }
        double Height { get; set; }
        string Label { get; set; }
    }

    public interface IPeakList
    {
        int Count { get; }
        IPeak this[int index] { get; }
        void Add(IPeak peak);
    }

    public class PeakList : IPeakList
    {
        private readonly List<IPeak> m_Peaks = new List<IPeak>();

        public int Count { get { return m_Peaks.Count; } }
        public IPeak this[int index] { get { return m_Peaks[index]; } }
        public virtual void Add(IPeak peak) { m_Peaks.Add(peak); }
    }

    public class MsPeakList<T> : PeakList where T : IPeak
    {
        public override void Add(IPeak peak) { base.Add((T)peak); }
    }

    public interface IResultAttributes
    {
        bool HasValue(ResultAttribute attribute);
        object Value(ResultAttribute attribute);
    }

    public interface IChromPeak : IPeak
    {
        double Width { get; }
        double StartX { get; }
        double EndX { get; }
        IUnitsAndPrecision UnitsAndPrecision(DataValueType valueType);
        object Clone();
        void AdjustPeakDelay(double delay, double newDelay);
    }

    public interface ILwChromPeak
    {
        double StartX { get; }
        double CenterX { get; }
        double EndX { get; }
        double Height { get; }
    }

    public interface ILwChromPeakList
    {
        int Count { get; }
        ILwChromPeak this[int index] { get; }
    }

    public class LwChromPeakList : List<ILwChromPeak>, ILwChromPeakList { }

    /// <summary>A chromatogram peak from StartX to EndX, its apex at CenterX; x in the unit of UnitsAndPrecision(RetentionTime).</summary>
    public class ChromPeak : IChromPeak, IResultAttributes, IConvertibleValueContainer
    {
        private class LwChromPeak : ILwChromPeak
        {
            public double StartX { get; set; }
            public double CenterX { get; set; }
            public double EndX { get; set; }
            public double Height { get; set; }
        }

        private UnitsAndPrecision m_XUnits = new UnitsAndPrecision { DataUnit = DataUnit.Minutes, DataValueType = DataValueType.RetentionTime };
        private UnitsAndPrecision m_YUnits = new UnitsAndPrecision { DataUnit = DataUnit.Counts, DataValueType = DataValueType.IonAbundance };

        public ChromPeak(double startX, double centerX, double endX, double height)
        {
            StartX = startX;
            CenterX = centerX;
            EndX = endX;
            Height = MaxY = height;
        }

        public double StartX { get; private set; }
        public double CenterX { get; set; }
        public double EndX { get; private set; }
        public double MaxY { get; set; }
        public double Height { get; set; }
        public string Label { get; set; }
        public double Width { get { return EndX - StartX; } }

        public bool HasValue(ResultAttribute attribute) { return attribute == ResultAttribute.Width; }

        public object Value(ResultAttribute attribute)
        {
            if (!HasValue(attribute))
                throw new ArgumentException("No value for " + attribute);
            return Width;
        }

        public IUnitsAndPrecision UnitsAndPrecision(DataValueType valueType)
        {
            return valueType == DataValueType.RetentionTime ? m_XUnits : m_YUnits;
        }

        public object Clone()
        {
            ChromPeak c = (ChromPeak)MemberwiseClone();
            c.m_XUnits = m_XUnits.Copy();
            return c;
        }

        public void AdjustPeakDelay(double delay, double newDelay)
        {
            StartX += newDelay - delay;
            CenterX += newDelay - delay;
            EndX += newDelay - delay;
        }

        public bool ConvertUnits(IPSetUnits psetUnits, IAcqMetaData acqMetaData)
        {
            DataUnit from = m_XUnits.DataUnit, to = psetUnits.ChromXValueUnitType;
            StartX = acqMetaData.Convert(from, to, StartX);
            CenterX = acqMetaData.Convert(from, to, CenterX);
            EndX = acqMetaData.Convert(from, to, EndX);
            m_XUnits.DataUnit = to;
            return true;
        }

        public ILwChromPeak MakeLwPeak()
        {
            return new LwChromPeak { StartX = StartX, CenterX = CenterX, EndX = EndX, Height = Height };
        }
    }

    public interface IMsPeak
    {
        string TargetCpdIonSpecies { get; set; }
    }

    public interface IIcpMsPeak : IPeak, IMsPeak
    {
        float AccumulationTime { get; set; }
        IonDetectorMode IonDetectorMode { get; set; }
        bool RejectionFlag { get; set; }
    }

    public class IcpMsPeak : IIcpMsPeak
    {
        public double CenterX { get; set; }
        public double MaxY { get; set; }
        public double Height { get; set; }
        public string Label { get; set; }
        public string TargetCpdIonSpecies { get; set; }
        public float AccumulationTime { get; set; }
        public IonDetectorMode IonDetectorMode { get; set; }
        public bool RejectionFlag { get; set; }
    }

    public interface IChromatogram : IFXData, IConvertibleValueContainer
    {
        IChromDescription Description { get; }
        IPeakList PeakList { get; }
    }

    public interface ISpectralChromatogram : IChromatogram { }

    public interface IMSChromatogram
    {
        IMSChromDescription Description { get; }
        RangeCollection TimeSegments { get; set; }
    }

    public class Chromatogram : FXDataBase, IChromatogram
    {
        public Chromatogram()
        {
            PeakList = new PeakList();
        }

        public IChromDescription Description { get { return (IChromDescription)DescriptionObject; } }
        public IPeakList PeakList { get; private set; }
    }

    public class SpectralChromatogram : Chromatogram, ISpectralChromatogram { }

    public class MSChromatogram : SpectralChromatogram, IMSChromatogram
    {
        IMSChromDescription IMSChromatogram.Description { get { return (IMSChromDescription)Description; } }
        public RangeCollection TimeSegments { get; set; }
    }

    public class IcpMsChromatogram : MSChromatogram { }

    public interface ISpectrum : IFXData, IXYData
    {
        ISpecDescription Description { get; }
        int PeakId { get; set; }
        double SamplingPeriod { get; set; }
        IPeakList PeakList { get; set; }
    }

    public interface IMassSpectrum : ISpectrum
    {
        double Threshold { get; set; }
        double[] SelectionIons { get; set; }
        string Title { get; }
        ISpectrum CompatibleSpectrum(IMassSpectrum[] spectra);
    }

    public interface IUVSpectrum : ISpectrum { }

    public abstract class Spectrum : FXDataBase, ISpectrum
    {
        public ISpecDescription Description { get { return (ISpecDescription)DescriptionObject; } }
        public int PeakId { get; set; }
        public double SamplingPeriod { get; set; }
        public IPeakList PeakList { get; set; }

        /// <summary>Besides x and y, the acquired time ranges of the description go to the caller's unit.</summary>
        public override bool ConvertUnits(IPSetUnits psetUnits, IAcqMetaData acqMetaData)
        {
            base.ConvertUnits(psetUnits, acqMetaData);
            ISpecDescription d = Description;
            if (d != null && d.OverallAcqTimeRange.DataUnit != psetUnits.ChromXValueUnitType && IsTimeUnit(d.OverallAcqTimeRange.DataUnit))
            {
                acqMetaData.Convert(d.OverallAcqTimeRange.DataUnit, psetUnits.ChromXValueUnitType, d.OverallAcqTimeRange);
                d.OverallAcqTimeRange.DataUnit = psetUnits.ChromXValueUnitType;
                d.AcqTimeRanges.ConvertUnits(psetUnits, acqMetaData);
            }
            return true;
        }

        /// <summary>Moves the acquired time ranges of the description to the device's delay.</summary>
        public override void AdjustToDelay(IPSetDeviceDelayInfo deviceDelayInfo)
        {
            ISpecDescription d = Description;
            foreach (DeviceDelayInfoParameter p in deviceDelayInfo)
            {
                double delay = DelayInUnit(p.Value.Delay, d.OverallAcqTimeRange.DataUnit);
                DelayCalculator.Adjust(0.0, delay, d.OverallAcqTimeRange);
                DelayCalculator.Adjust(0.0, delay, d.OverallAcqTimeRange.DataUnit, d.AcqTimeRanges);
            }
        }
    }

    public class MassSpectrum : Spectrum, IMassSpectrum
    {
        public double Threshold { get; set; }
        public double[] SelectionIons { get; set; }

        /// <summary>Polarity, scan type and acquired time range, as "+ Scan (0.5-0.6 min)".</summary>
        public string Title
        {
            get
            {
                IMassSpecDescription d = (IMassSpecDescription)Description;
                string sign = d.MSDetails.IonPolarity == IonPolarity.Positive ? "+" : d.MSDetails.IonPolarity == IonPolarity.Negative ? "-" : "";
                return sign + " " + d.MSDetails.MSScanType + " (" + d.OverallAcqTimeRange + " " + d.OverallAcqTimeRange.DataUnit + ")";
            }
        }

        /// <summary>The first spectrum of the same polarity, MS stage and scan type.</summary>
        public ISpectrum CompatibleSpectrum(IMassSpectrum[] spectra)
        {
            IMSDetails mine = ((IMassSpecDescription)Description).MSDetails;
            foreach (IMassSpectrum s in spectra)
            {
                IMSDetails other = ((IMassSpecDescription)s.Description).MSDetails;
                if (other.IonPolarity == mine.IonPolarity && other.MSStage == mine.MSStage && other.MSScanType == mine.MSScanType)
                    return s;
            }
            return null;
        }
    }

    public class TofSpectrum : MassSpectrum
    {
        public IPSetTofCalibration Calibration { get; set; }
    }

    public class IcpMassSpectrum : MassSpectrum { }

    public class UVSpectrum : Spectrum, IUVSpectrum { }

    public interface IObjectMath2D
    {
        object Subtract(ISpectrum specObject, ISpectrum backgroundObject, bool check);
    }

    /// <summary>Spectrum arithmetic.</summary>
    public class ObjMath2D : IObjectMath2D
    {
        /// <summary>A copy of the spectrum less the background abundance at each of its x values (linear between
        /// background points, none outside them). With check, the x units must agree.</summary>
        public object Subtract(ISpectrum specObject, ISpectrum backgroundObject, bool check)
        {
            if (check && specObject.DataUnits.XUnit != backgroundObject.DataUnits.XUnit)
                throw new ArgumentException("The spectrum and its background have different x units.");
            IFXArrayStore bg = (IFXArrayStore)backgroundObject.XYStore;
            double[] bx = bg.GetXArray();
            float[] by = bg.GetYArray();
            FXDataBase result = ((FXDataBase)specObject).Copy();
            IFXArrayStore store = (IFXArrayStore)result.XYStore;
            double[] x = store.GetXArray();
            float[] y = store.GetYArray();
            for (int i = 0; i < x.Length; i++)
            {
                int j = Array.BinarySearch(bx, x[i]);
                if (j >= 0)
                    y[i] -= by[j];
                else if (~j > 0 && ~j < bx.Length)
                {
                    int k = ~j;
                    y[i] -= (float)(by[k - 1] + (by[k] - by[k - 1]) * (x[i] - bx[k - 1]) / (bx[k] - bx[k - 1]));
                }
            }
            List<IFXData> inputs = new List<IFXData> { specObject, backgroundObject };
            XYProcessingHistory.CreateAndFillProcessingHistory(
                new AlgorithmInfo("Subtract", "Background", "1.0", "", new List<IParameterSet>()), specObject.Description, inputs, result);
            return result;
        }
    }
}

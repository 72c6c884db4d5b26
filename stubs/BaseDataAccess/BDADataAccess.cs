// Stand-in for the maker's base data access (not to be had): opens the stand-in data file (see AcqDataFile.cs
// and the README), extracts chromatograms and spectra from its scans, signals and UV spectra, and reads and
// writes its sample information, actuals, user calibration and scan rejection flags.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Agilent.MassSpectrometry;

namespace Agilent.MassSpectrometry.DataAnalysis
{
    public class BDADataAccess : IBDADataAccess, IBDAEvents, IBDAReadChromatogram, IBDAReadSpectra, IBDASample, IBDAActuals,
        IBDAUserCalibration, IBDAFileInformation, IBDAMSScanFileInformation, IBDAAcquisitionData
    {
        private class ScanRecordCollection : List<MSOverallScanRecordInfo>, IBdaMsScanRecordCollection
        {
            public ScanRecordCollection(IEnumerable<MSOverallScanRecordInfo> records) : base(records) { }
        }

        private AcqDataFile m_File;
        private CancelIndicator m_CancelIndicator;
        private DataTable m_RejectionFlags;
        private Dictionary<IonPolarity, WtcCalibration> m_UserCalibrations;

        public BDADataAccess()
        {
            DesiredMSStorageTypeToUse = DesiredMSStorageType.ProfileOrPeak;
        }

        #region file
        public event BDAProgressEventHandler ProgressEvent;

        public CancelIndicator CancelIndicator { set { m_CancelIndicator = value; } }

        /// <summary>Reports progress, and stops the work when the caller has cancelled it.</summary>
        private void Progress(int percent, string message)
        {
            if (m_CancelIndicator != null && m_CancelIndicator.Cancel)
                throw new OperationCanceledException();
            if (ProgressEvent != null)
                ProgressEvent(this, new BDAProgressEventArgs(ProgressStage.CallingFunction, percent, message));
        }

        private string FilePath(string name) { return Path.Combine(DataFileName, AcqDataFile.AcqDataFolder, name); }

        public bool OpenDataFile(string fileName, bool bOptimizeFileHandling)
        {
            Progress(0, "Reading " + fileName);
            m_File = AcqDataFile.Read(fileName);
            DataFileName = fileName;
            Progress(50, "Reading user calibration and scan rejection flags");
            string calibrations = FilePath("UserCalibration.xml");
            m_UserCalibrations = File.Exists(calibrations)
                ? AcqDataFile.ReadCalibrations(XElement.Load(calibrations)) : new Dictionary<IonPolarity, WtcCalibration>();
            m_RejectionFlags = new DataTable("ScanRejectionFlags");
            if (File.Exists(FilePath("ScanRejectionFlags.xml")))
                m_RejectionFlags.ReadXml(FilePath("ScanRejectionFlags.xml"));
            else
            {
                m_RejectionFlags.Columns.Add("ScanID", typeof(int));
                m_RejectionFlags.Columns.Add("RejectionFlag", typeof(int));
            }
            Progress(100, "Done reading " + fileName);
            return true;
        }

        public void CloseDataFile()
        {
            m_File = null;
            DataFileName = null;
        }

        public bool RefreshDataFile(out bool isNewDataPresent)
        {
            int oldCount = m_File.Scans.Count;
            m_File = AcqDataFile.Read(DataFileName);
            isNewDataPresent = m_File.Scans.Count > oldCount;
            return true;
        }

        public string DataFileName { get; private set; }
        public string SchemaDefaultDirectory { get; set; }
        public DesiredMSStorageType DesiredMSStorageTypeToUse { get; set; }
        public bool IsAcquisitionStatusComplete() { return m_File.Complete; }

        public IBDAAcquisitionData AcquisitionMetaData { get { return this; } }
        public double[] RetentionTimeArray { get { return m_File.Scans.Select(s => s.Time).ToArray(); } }
        public int PointCount { get { return m_File.Scans.Count; } }

        /// <summary>The m/z of the most abundant point of each scan.</summary>
        public double[] BPMassArray
        {
            get { return m_File.Scans.Select(s => s.Y.Length == 0 ? 0.0 : s.Mz[Array.IndexOf(s.Y, s.Y.Max())]).ToArray(); }
        }

        public IBDAFileInformation FileInformation { get { return this; } }
        public IBDAMSScanFileInformation MSScanFileInformation { get { return this; } }
        public int[] ScanMethodNumbers { get { return m_File.Scans.Select(s => s.Method).Distinct().OrderBy(m => m).ToArray(); } }

        public IRange MassRangesOverallLimit
        {
            get
            {
                double[] mz = m_File.Scans.SelectMany(s => s.Mz).ToArray();
                return mz.Length == 0 ? new MinMaxRange() : new MinMaxRange(mz.Min(), mz.Max());
            }
        }

        public DataTable GetDeviceTable()
        {
            return DeviceTable(m_File.Devices);
        }

        /// <summary>The devices that store spectra: the MS devices and the diode-array devices.</summary>
        public DataTable GetDeviceTable(StoredDataType storedDataType)
        {
            return DeviceTable(m_File.Devices.Where(d => BaseUtilities.IsMSDevice(d.Type) || BaseUtilities.DoesDeviceStoreUVSpectra(d.Type)));
        }

        private static DataTable DeviceTable(IEnumerable<AcqDevice> devices)
        {
            DataTable table = new DataTable("Devices");
            table.Columns.Add("Type", typeof(int));
            table.Columns.Add("OrdinalNumber", typeof(int));
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("DisplayName", typeof(string));
            foreach (AcqDevice d in devices)
                table.Rows.Add((int)d.Type, d.Ordinal, d.Name, d.DisplayName);
            return table;
        }

        public QqqAcqMethodReader QqqAcqMethodReader
        {
            get
            {
                AcqDevice ms = m_File.MSDevice;
                return ms != null && ms.Type == DeviceType.TandemQuadrupole ? new QqqAcqMethodReader(DataFileName) : null;
            }
        }

        public static long GetMsScanDirSize(string filename)
        {
            return new FileInfo(AcqDataFile.AcqDataPath(filename)).Length;
        }
        #endregion

        #region time segments and scan records
        private IEnumerable<IGrouping<int, AcqScan>> Segments() { return m_File.Scans.GroupBy(s => s.Segment).OrderBy(g => g.Key); }

        private static IRange TimeRange(IEnumerable<AcqScan> scans)
        {
            if (!scans.Any())
                return new MinMaxRange();
            return new MinMaxRange(scans.Min(s => s.Time), scans.Max(s => s.Time)) { DataUnit = DataUnit.Minutes };
        }

        public IRange[] GetTimeSegmentRanges() { return Segments().Select(g => TimeRange(g)).ToArray(); }

        public int[] GetTimeSegmentsIDArray() { return Segments().Select(g => g.Key).ToArray(); }

        public IRange GetTimeSegmentDetails(int timesegmentID, out int numOfScans)
        {
            List<AcqScan> scans = m_File.Scans.Where(s => s.Segment == timesegmentID).ToList();
            numOfScans = scans.Count;
            return TimeRange(scans);
        }

        public Dictionary<double, string> GetElementNameCollection(int timesegmentID)
        {
            Dictionary<double, string> names;
            return m_File.Elements.TryGetValue(timesegmentID, out names) ? new Dictionary<double, string>(names) : new Dictionary<double, string>();
        }

        public IBdaMsScanRecordCollection GetScanRecordsInfo(MSScanType scanType)
        {
            ScanFilter filter = new ScanFilter { Type = scanType };
            return new ScanRecordCollection(m_File.Scans.Where(s => Matches(s, filter)).Select(s => Record(new[] { s }, filter)));
        }

        public IBdaMsScanRecordCollection GetDataDependentScanInfo()
        {
            return new ScanRecordCollection(m_File.Scans.Where(s => s.Level == MSLevel.MSMS && s.Parent > 0).Select(s => Record(new[] { s }, new ScanFilter())));
        }

        public bool IsDataDependentScanInfoPresent() { return GetDataDependentScanInfo().Count > 0; }

        public DataTable ScanRejectionFlagValueTable
        {
            get { return m_RejectionFlags; }
            set { m_RejectionFlags = value; }
        }

        public void ClearScanRejectionFlagValueTable() { m_RejectionFlags.Clear(); }

        public void PersistScanRejectionFlagValueTable()
        {
            if (string.IsNullOrEmpty(m_RejectionFlags.TableName))
                m_RejectionFlags.TableName = "ScanRejectionFlags";
            m_RejectionFlags.WriteXml(FilePath("ScanRejectionFlags.xml"), XmlWriteMode.WriteSchema);
        }
        #endregion

        #region scan selection
        /// <summary>What a scan must fit; a null or empty range, or an "any" value, lets every scan through.</summary>
        private class ScanFilter
        {
            public MSLevel Level = MSLevel.NotSpecified;
            public MSScanType Type = MSScanType.All;
            public IonPolarity Polarity = IonPolarity.AgnosticPolarity;
            public IRange Fragmentor, CollisionEnergy, ScanSegment;
            public IRange[] Times, MzOfInterest;
            public int[] ScanIds;
            public int Method;
            public DesiredMSStorageType Storage = DesiredMSStorageType.ProfileOrPeak;
        }

        private static bool In(IRange range, double value)
        {
            return range == null || range.IsEmpty() || (value >= range.Start && value <= range.End);
        }

        private static bool InAny(IRange[] ranges, double value)
        {
            return ranges == null || ranges.Length == 0 || ranges.Any(r => In(r, value));
        }

        private static bool IsAny(MSScanType t)
        {
            return t == MSScanType.All || t == MSScanType.Any || t == MSScanType.NotSpecified || t == MSScanType.Unspecified;
        }

        private static bool IsSet(IRange range) { return range != null && !range.IsEmpty(); }

        private static bool IsPolarity(IonPolarity p) { return p == IonPolarity.Positive || p == IonPolarity.Negative; }

        private bool Matches(AcqScan s, ScanFilter f)
        {
            DesiredMSStorageType storage = f.Storage == DesiredMSStorageType.Default ? DesiredMSStorageTypeToUse : f.Storage;
            return (f.Level == MSLevel.NotSpecified || s.Level == f.Level)
                && (IsAny(f.Type) || s.Type == f.Type)
                && (!IsPolarity(f.Polarity) || s.Polarity == f.Polarity)
                && In(f.Fragmentor, s.Fragmentor) && In(f.CollisionEnergy, s.CollisionEnergy)
                && InAny(f.Times, s.Time) && In(f.ScanSegment, s.Method)
                && (f.Method == 0 || s.Method == f.Method)
                && (f.MzOfInterest == null || f.MzOfInterest.Length == 0 || InAny(f.MzOfInterest, s.Precursor))
                && (f.ScanIds == null || f.ScanIds.Length == 0 || f.ScanIds.Contains(s.Id))
                && (storage != DesiredMSStorageType.Profile || s.Storage == MSStorageMode.ProfileSpectrum)
                && (storage != DesiredMSStorageType.Peak || s.Storage == MSStorageMode.PeakDetectedSpectrum);
        }

        private List<AcqScan> Select(ScanFilter f) { return m_File.Scans.Where(s => Matches(s, f)).ToList(); }

        private static T Shared<T>(IEnumerable<AcqScan> scans, Func<AcqScan, T> value, T mixed)
        {
            List<T> values = scans.Select(value).Distinct().ToList();
            return values.Count == 1 ? values[0] : mixed;
        }

        /// <summary>The record of what the scans share.</summary>
        private static MSOverallScanRecordInfo Record(IList<AcqScan> scans, ScanFilter f)
        {
            float[] y = scans.SelectMany(s => s.Y).ToArray();
            double[] steps = scans.SelectMany(s => s.Mz.Zip(s.Mz.Skip(1), (a, b) => b - a)).Where(d => d > 0).ToArray();
            return new MSOverallScanRecordInfo
            {
                ScanID = scans.Count == 1 ? scans[0].Id : 0,
                ParentScanID = scans.Count == 1 ? scans[0].Parent : 0,
                CollisionEnergy = Shared(scans, s => s.CollisionEnergy, -1.0),
                FragmentorVoltage = Shared(scans, s => s.Fragmentor, 0.0),
                AbundanceLimit = y.Length == 0 ? 0.0 : y.Max(),
                Threshold = y.Length == 0 ? 0.0 : y.Min(),
                SamplingPeriod = steps.Length == 0 ? 0.0 : steps.Min(),
                IonPolarity = Shared(scans, s => s.Polarity, IonPolarity.Mixed),
                MSScanType = Shared(scans, s => s.Type, MSScanType.All),
                MSLevel = Shared(scans, s => s.Level, MSLevel.NotSpecified),
                MzOfInterestRanges = new BDARangeCollection(scans.Where(s => !double.IsNaN(s.Precursor)).Select(s => s.Precursor).Distinct()
                    .Select(p => (IRange)new MinMaxRange(p, p))),
                MSStorageModeInfo = Shared(scans, s => s.Storage, MSStorageMode.Unspecified),
                MethodNumber = scans.Count == 0 ? 0 : scans[0].Method,
                TimeSegmentID = scans.Count == 0 ? 0 : scans[0].Segment,
                PolarityFiltered = IsPolarity(f.Polarity),
                FragmentorFiltered = IsSet(f.Fragmentor),
                CollisionEnergyFiltered = IsSet(f.CollisionEnergy),
            };
        }
        #endregion

        #region chromatograms
        public IBDAChromData[] GetChromatogram(IBDAChromFilter chromFilter, IRange[] excludeMassRanges)
        {
            BDAChromFilter f = (BDAChromFilter)chromFilter;
            List<BDAChromData> result = new List<BDAChromData>();
            Progress(0, "Extracting " + f.ChromatogramType);
            string deviceName = f.DeviceName + f.OrdinalNumber;
            if (f.ChromatogramType == ChromType.Signal)
            {
                foreach (AcqTrace t in m_File.Signals.Where(t => t.Device == deviceName && (string.IsNullOrEmpty(f.SignalName) || t.Name == f.SignalName)))
                {
                    int[] points = Enumerable.Range(0, t.X.Length).Where(i => In(f.ScanRange, t.X[i])).ToArray();
                    result.Add(NonMSChrom(f, deviceName, points.Select(i => t.X[i]), points.Select(i => t.Y[i]), t.Name, t.Description));
                }
            }
            else if (f.ChromatogramType == ChromType.Wavelength)
            {
                List<AcqTrace> spectra = m_File.UVSpectra.Where(t => t.Device == deviceName && In(f.ScanRange, t.Time)).OrderBy(t => t.Time).ToList();
                IEnumerable<float> y = spectra.Select(t => Mean(t, f.SignalWavelength) - (f.UseReference ? Mean(t, f.ReferenceWavelength) : 0f));
                result.Add(NonMSChrom(f, deviceName, spectra.Select(t => t.Time), y, "Sig=" + f.SignalWavelength, ""));
            }
            else
            {
                ScanFilter sf = new ScanFilter
                {
                    Level = f.MSLevelFilter, Type = f.MSScanTypeFilter, Polarity = f.IonPolarityFilter, Fragmentor = f.FragmentorVoltage,
                    CollisionEnergy = f.CollisionEnergy, Times = f.ScanRange == null ? null : new[] { f.ScanRange }, ScanSegment = f.ScanSegmentNumber,
                    MzOfInterest = f.MzOfInterestFilter, Storage = f.DesiredMSStorageType,
                };
                List<AcqScan> scans = Select(sf);
                bool byTimeSegment = f.ChromatogramType == ChromType.BpcTimeSegment;
                IEnumerable<List<AcqScan>> groups = f.ExtractOneChromatogramPerScanSegment
                    ? scans.GroupBy(s => byTimeSegment ? s.Segment : s.Method).OrderBy(g => g.Key).Select(g => g.ToList())
                    : new[] { scans };
                bool isEic = f.ChromatogramType == ChromType.EIC || f.ChromatogramType == ChromType.XicScanSegment;
                IRange[] include = f.IncludeMassRanges ?? new IRange[0];
                IEnumerable<IRange[]> massSets = isEic && !f.SingleChromatogramForAllMasses && include.Length > 1
                    ? include.Select(r => new[] { r }) : new[] { include };
                foreach (List<AcqScan> group in groups)
                    foreach (IRange[] masses in massSets)
                        result.Add(MSChrom(f, sf, group, isEic ? masses : null, excludeMassRanges));
            }
            Progress(100, "Extracted " + result.Count + " chromatograms");
            return result.ToArray();
        }

        private static float Mean(AcqTrace t, IRange range)
        {
            float[] y = Enumerable.Range(0, t.X.Length).Where(i => In(range, t.X[i])).Select(i => t.Y[i]).ToArray();
            return y.Length == 0 ? 0f : y.Average();
        }

        private BDAChromData NonMSChrom(BDAChromFilter f, string deviceName, IEnumerable<double> x, IEnumerable<float> y, string name, string description)
        {
            AcqDevice device = m_File.Device(deviceName);
            return new BDAChromData
            {
                XArray = x.ToArray(), YArray = y.ToArray(), ChromatogramType = f.ChromatogramType, ChromFilter = f,
                DeviceType = device == null ? DeviceType.Unknown : device.Type, DeviceName = f.DeviceName, OrdinalNumber = f.OrdinalNumber,
                SignalName = name, SignalDescription = description, MeasuredMassRange = new IRange[0],
                MSOverallScanRecordInformation = Record(new AcqScan[0], new ScanFilter()), YUnit = DataUnit.Unspecified,
            };
        }

        /// <summary>One point a scan: the sum (TIC, EIC) or the largest (BPC) of its abundances inside the mass
        /// ranges and outside the excluded ones.</summary>
        private BDAChromData MSChrom(BDAChromFilter f, ScanFilter sf, List<AcqScan> scans, IRange[] include, IRange[] exclude)
        {
            bool largest = f.ChromatogramType == ChromType.BPC || f.ChromatogramType == ChromType.BpcTimeSegment;
            bool excluding = exclude != null && exclude.Length > 0;
            AcqDevice device = m_File.MSDevice;
            bool icp = device.Type == DeviceType.ICPMS;
            float[] y = new float[scans.Count];
            float[] accum = new float[scans.Count];
            IonDetectorMode[] detector = new IonDetectorMode[scans.Count];
            for (int i = 0; i < scans.Count; i++)
            {
                AcqScan s = scans[i];
                int first = -1;
                for (int j = 0; j < s.Mz.Length; j++)
                {
                    if ((excluding && exclude.Any(r => In(r, s.Mz[j]))) || (include != null && !InAny(include, s.Mz[j])))
                        continue;
                    y[i] = largest ? Math.Max(y[i], s.Y[j]) : y[i] + s.Y[j];
                    if (first < 0)
                        first = j;
                }
                if (icp && first >= 0)
                {
                    accum[i] = s.Accum[first];
                    detector[i] = s.Detector[first];
                }
            }
            double[] mz = scans.SelectMany(s => s.Mz).ToArray();
            return new BDAChromData
            {
                XArray = scans.Select(s => s.Time).ToArray(), YArray = y, ChromatogramType = f.ChromatogramType, ChromFilter = f,
                DeviceType = device.Type, DeviceName = device.Name, OrdinalNumber = device.Ordinal,
                SignalName = f.ChromatogramType.ToString(), SignalDescription = f.SignalDescription ?? "",
                MzRegionsWereExcluded = excluding,
                MeasuredMassRange = include != null ? include.Select(r => r.Clone()).ToArray()
                    : mz.Length == 0 ? new IRange[0] : new IRange[] { new MinMaxRange(mz.Min(), mz.Max()) },
                MSOverallScanRecordInformation = Record(scans, sf),
                XSpecificData = icp ? new XSpecificData { AccumulationTimeArrayInfo = accum, DetectorModeArrayInfo = detector } : null,
                YUnit = DataUnit.Counts,
            };
        }
        #endregion

        #region spectra
        public IBDASpecData[] ReadSpectrum(IBDASpecFilter specFilter)
        {
            BDASpecFilter f = (BDASpecFilter)specFilter;
            bool each = (f.ScanIds != null && f.ScanIds.Length > 0) || f.ExtractByCycle;
            Progress(0, "Extracting spectra");
            if (f.SpectrumType == SpecType.UV)
            {
                string deviceName = f.DeviceName + f.OrdinalNumber;
                List<AcqTrace> uv = m_File.UVSpectra.Where(t => t.Device == deviceName && InAny(f.ScanRange, t.Time)).OrderBy(t => t.Time).ToList();
                return Groups(uv, each).Select(g => UVSpec(f, g)).ToArray();
            }
            ScanFilter sf = ToScanFilter(f);
            List<AcqScan> scans = Select(sf);
            return Groups(scans, each).Select(g => MSSpec(f, sf, g)).ToArray();
        }

        /// <summary>One group a scan, or one group of all the scans; none without scans.</summary>
        private static IEnumerable<List<T>> Groups<T>(List<T> scans, bool each)
        {
            return each ? scans.Select(s => new List<T> { s }) : scans.Count == 0 ? new List<T>[0] : new[] { scans };
        }

        private static ScanFilter ToScanFilter(BDASpecFilter f)
        {
            return new ScanFilter
            {
                Level = f.MSLevelFilter, Type = f.MSScanTypeFilter, Polarity = f.IonPolarityFilter, Fragmentor = f.FragmentorVoltage,
                CollisionEnergy = f.CollisionEnergy, Times = f.ScanRange, MzOfInterest = f.MzOfInterestFilter, ScanIds = f.ScanIds,
                Method = f.ScanMethodNumber, Storage = f.DesiredMSStorageType,
            };
        }

        /// <summary>Equal x values summed, divided by the count of spectra; x outside the mass range left out.</summary>
        private static SortedDictionary<double, double> Average(IRange massRange, IEnumerable<double[]> xs, IEnumerable<float[]> ys, int count)
        {
            SortedDictionary<double, double> sum = new SortedDictionary<double, double>();
            foreach (var xy in xs.Zip(ys, (x, y) => new { x, y }))
                for (int i = 0; i < xy.x.Length; i++)
                    if (In(massRange, xy.x[i]))
                    {
                        double v;
                        sum.TryGetValue(xy.x[i], out v);
                        sum[xy.x[i]] = v + xy.y[i];
                    }
            foreach (double x in sum.Keys.ToList())
                sum[x] /= count;
            return sum;
        }

        private static BDASpecData Spec(BDASpecFilter f, SortedDictionary<double, double> points, IEnumerable<double> times)
        {
            double[] x = points.Keys.ToArray();
            float[] y = points.Values.Select(v => (float)v).ToArray();
            IRange overall = times.Any() ? new MinMaxRange(times.Min(), times.Max()) : new MinMaxRange();
            return new BDASpecData
            {
                XArray = x, YArray = y, SpecFilter = f, SpectrumTypeInfo = f.SpectrumType,
                MeasuredMassRange = IsSet(f.MassRange) ? new MinMaxRange(f.MassRange.Start, f.MassRange.End)
                    : x.Length == 0 ? new MinMaxRange() : new MinMaxRange(x[0], x[x.Length - 1]),
                AbundanceLimit = y.Length == 0 ? 0.0 : y.Max(),
                OverallAcqTimeRangeInfo = overall,
                FilteredScanCountInfo = times.Count(),
                AcquiredTimeRangesInfo = new BDARangeCollection(f.ScanRange != null && f.ScanRange.Length > 0 ? f.ScanRange : new[] { overall }),
            };
        }

        private BDASpecData UVSpec(BDASpecFilter f, List<AcqTrace> spectra)
        {
            BDASpecData d = Spec(f, Average(f.MassRange, spectra.Select(t => t.X), spectra.Select(t => t.Y), spectra.Count), spectra.Select(t => t.Time));
            d.DeviceName = f.DeviceName;
            d.OrdinalNumber = f.OrdinalNumber;
            d.DeviceType = DeviceType.DiodeArrayDetector;
            return d;
        }

        private BDASpecData MSSpec(BDASpecFilter f, ScanFilter sf, List<AcqScan> scans)
        {
            BDASpecData d = Spec(f, Average(f.MassRange, scans.Select(s => s.Mz), scans.Select(s => s.Y), scans.Count), scans.Select(s => s.Time));
            AcqDevice device = m_File.MSDevice;
            d.DeviceName = device.Name;
            d.OrdinalNumber = device.Ordinal;
            d.DeviceType = device.Type;
            d.MSOverallScanRecordInformation = Record(scans, sf);
            d.SelectedIonsInfo = scans.Where(s => !double.IsNaN(s.Precursor)).Select(s => s.Precursor).Distinct().ToArray();
            if (f.SpectrumType == SpecType.TOFMS)
                d.Calibration = Calibration(d.MSOverallScanRecordInformation.IonPolarity);
            if (device.Type == DeviceType.ICPMS && scans.Count > 0)
                d.XSpecificData = IcpData(scans, d.XArray);
            return d;
        }

        /// <summary>The per-point arrays at each m/z, from the first scan that has it; the element names of its time segment at those m/z.</summary>
        private XSpecificData IcpData(List<AcqScan> scans, double[] x)
        {
            var points = x.Select(mz => scans.Where(s => s.Mz.Contains(mz)).Select(s => new { s, i = Array.IndexOf(s.Mz, mz) }).First()).ToArray();
            return new XSpecificData
            {
                AccumulationTimeArrayInfo = points.Select(p => p.s.Accum[p.i]).ToArray(),
                DetectorModeArrayInfo = points.Select(p => p.s.Detector[p.i]).ToArray(),
                RejectionFlagArrayInfo = points.Select(p => p.s.Rejected[p.i]).ToArray(),
                StandardDeviationArray = points.Select(p => p.s.Sd[p.i]).ToArray(),
                NameArrayInfo = GetElementNameCollection(scans[0].Segment).Where(kv => x.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value),
            };
        }

        private WtcCalibration Calibration(IonPolarity polarity)
        {
            WtcCalibration c;
            if (m_UserCalibrations.TryGetValue(polarity, out c) || m_File.Calibrations.TryGetValue(polarity, out c))
                return c;
            return null;
        }

        /// <summary>Points below the peak height threshold left out, unless that would leave none and the filter avoids empty spectra.</summary>
        private static void ApplyThreshold(BDASpecData d, IBDAPeakSpecFilter p)
        {
            int[] keep = Enumerable.Range(0, d.YArray.Length).Where(i => d.YArray[i] >= p.PeakHeightThreshold).ToArray();
            if (keep.Length == 0 && p.AvoidReturningEmtpySpectrum)
                return;
            d.XArray = keep.Select(i => d.XArray[i]).ToArray();
            d.YArray = keep.Select(i => d.YArray[i]).ToArray();
        }

        public IBDASpecData[] ReadSpectrum(IBDASpecFilter specFilter, IBDAPeakSpecFilter peakSpecFilter)
        {
            IBDASpecData[] spectra = ReadSpectrum(specFilter);
            foreach (BDASpecData d in spectra)
                ApplyThreshold(d, peakSpecFilter);
            return spectra;
        }

        /// <summary>One spectrum averaged over the scans inside either range.</summary>
        public IBDASpecData[] ReadSpectrum(IBDASpecFilter specFilter, IRange startRange, IRange endRange)
        {
            BDASpecFilter f = (BDASpecFilter)specFilter.Clone();
            f.ScanRange = new[] { startRange, endRange }.Where(r => r != null).ToArray();
            f.ScanIds = new int[0];
            f.ExtractByCycle = false;
            return ReadSpectrum(f);
        }

        public IBDASpecData ReadSpectrum(int rowIndex, bool bMassUnits, DesiredMSStorageType desiredStorageMode)
        {
            AcqScan scan = m_File.Scans[rowIndex];
            BDASpecFilter f = new BDASpecFilter
            {
                SpectrumType = SpecType.MS, MassUnits = bMassUnits, DesiredMSStorageType = desiredStorageMode, ScanIds = new[] { scan.Id },
                IonPolarityFilter = IonPolarity.AgnosticPolarity,
            };
            return MSSpec(f, ToScanFilter(f), new List<AcqScan> { scan });
        }

        /// <summary>The spectrum of a chromatogram peak: its apex scan, or its scans from start to end averaged,
        /// less the average over the background time range that the peak filter names.</summary>
        public IBDASpecData[] ReadSpectrum(IBDAPeakSpectrumParameters peakSpectrumParameters)
        {
            IBDAPeakSpecFilter p = peakSpectrumParameters.PeakSpecFilter;
            ILwChromPeak peak = peakSpectrumParameters.ChromPeak;
            BDASpecFilter f = (BDASpecFilter)peakSpectrumParameters.SpecFilter.Clone();
            f.ScanIds = new int[0];
            f.ExtractByCycle = false;
            IRange peakRange = new MinMaxRange(peak.StartX, peak.EndX);
            if (p.UseApexScan)
            {
                f.ScanRange = null;
                double[] times = f.SpectrumType == SpecType.UV
                    ? m_File.UVSpectra.Where(t => t.Device == f.DeviceName + f.OrdinalNumber).Select(t => t.Time).ToArray()
                    : Select(ToScanFilter(f)).Select(s => s.Time).ToArray();
                double apex = times.OrderBy(t => Math.Abs(t - peak.CenterX)).FirstOrDefault();
                peakRange = new MinMaxRange(apex, apex);
            }
            f.ScanRange = new[] { peakRange };
            IBDASpecData[] found = ReadSpectrum(f);
            if (found.Length == 0)
                return found;
            BDASpecData d = (BDASpecData)found[0];
            bool designated = p.BackgroundSource == BackgroundSourceType.DesignatedScanRange || p.BackgroundSource == BackgroundSourceType.DesignatedSpectra;
            IBDASpecData[] backgrounds = designated && IsSet(p.BackgroundRtRange) ? ReadSpectrum(f, p.BackgroundRtRange, null) : new IBDASpecData[0];
            foreach (IBDASpecData background in backgrounds)
            {
                for (int i = 0; i < d.XArray.Length; i++)
                {
                    int j = Array.BinarySearch(background.XArray, d.XArray[i]);
                    if (j >= 0)
                        d.YArray[i] -= background.YArray[j];
                }
                BDASpecFilter subtracted = (BDASpecFilter)f.Clone();
                subtracted.BackgroundScanRanges = new[] { p.BackgroundRtRange.Clone() };
                d.SpecFilter = subtracted;
            }
            ApplyThreshold(d, p);
            return new IBDASpecData[] { d };
        }
        #endregion

        #region sample information and actuals
        private static IEnumerable<XElement> SampleFields(string dataFileName)
        {
            return XElement.Load(Path.Combine(dataFileName, AcqDataFile.AcqDataFolder, "sample_info.xml")).Elements("Field");
        }

        private static DataSet SampleDataSet(IEnumerable<XElement> fields)
        {
            DataTable table = new DataTable("SampleInfo");
            foreach (string column in new[] { "InternalName", "DisplayName", "DisplayValue", "Category" })
                table.Columns.Add(column, typeof(string));
            foreach (XElement e in fields)
                table.Rows.Add((string)e.Attribute("name"), (string)e.Attribute("display"), (string)e.Attribute("value"), (string)e.Attribute("category"));
            DataSet set = new DataSet("Sample");
            set.Tables.Add(table);
            return set;
        }

        private static IEnumerable<XElement> InCategory(IEnumerable<XElement> fields, SampleCategory category)
        {
            return fields.Where(e => category == SampleCategory.All || (string)e.Attribute("category") == category.ToString());
        }

        public static DataSet GetSampleData(string strFileName, SampleCategory category)
        {
            return SampleDataSet(InCategory(SampleFields(strFileName), category));
        }

        public static void GetSampleData(string strFileName, SampleCategory category, out string[] internalNameArray,
            out string[] displayNameArray, out string[] displayValueArray)
        {
            List<XElement> fields = InCategory(SampleFields(strFileName), category).ToList();
            internalNameArray = fields.Select(e => (string)e.Attribute("name")).ToArray();
            displayNameArray = fields.Select(e => (string)e.Attribute("display")).ToArray();
            displayValueArray = fields.Select(e => (string)e.Attribute("value")).ToArray();
        }

        public DataSet GetSampleData(string internalNamePrefix)
        {
            return SampleDataSet(SampleFields(DataFileName).Where(e => ((string)e.Attribute("name")).StartsWith(internalNamePrefix, StringComparison.Ordinal)));
        }

        public DataSet GetSampleData(SampleCategory category) { return GetSampleData(DataFileName, category); }

        public string GetSampleValue(string internalName)
        {
            XElement field = SampleFields(DataFileName).FirstOrDefault(e => (string)e.Attribute("name") == internalName);
            if (field == null)
                throw new ArgumentException("The data file holds no sample field " + internalName, "internalName");
            return (string)field.Attribute("value");
        }

        public bool IsActualsPresent() { return m_File.Actuals.Count > 0; }

        public string[] GetActualNames() { return m_File.Actuals.Select(a => a.Name).ToArray(); }

        private AcqTrace Actual(string name)
        {
            AcqTrace actual = m_File.Actuals.FirstOrDefault(a => a.Name == name);
            if (actual == null)
                throw new ArgumentException("The data file holds no actual " + name, "actualDisplayName");
            return actual;
        }

        public void GetActualValue(string actualDisplayName, out double[] xArray, out double[] yArray)
        {
            AcqTrace actual = Actual(actualDisplayName);
            xArray = (double[])actual.X.Clone();
            yArray = actual.Y.Select(v => (double)v).ToArray();
        }

        /// <summary>Each actual's value at the time (minutes): linear between its points, its first or last value outside them.</summary>
        public DataSet GetActuals(double inputValue)
        {
            DataTable table = new DataTable("Actuals");
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("Value", typeof(double));
            foreach (AcqTrace a in m_File.Actuals.Where(a => a.X.Length > 0))
            {
                int i = Array.BinarySearch(a.X, inputValue);
                double value;
                if (i >= 0) value = a.Y[i];
                else if (~i == 0) value = a.Y[0];
                else if (~i == a.X.Length) value = a.Y[a.X.Length - 1];
                else
                {
                    int k = ~i;
                    value = a.Y[k - 1] + (a.Y[k] - a.Y[k - 1]) * (inputValue - a.X[k - 1]) / (a.X[k] - a.X[k - 1]);
                }
                table.Rows.Add(a.Name, value);
            }
            DataSet set = new DataSet("Actuals");
            set.Tables.Add(table);
            return set;
        }
        #endregion

        #region user calibration
        public bool IsUserCalibrationPresent() { return m_UserCalibrations.Count > 0; }

        public void ClearUserCalibration()
        {
            m_UserCalibrations.Clear();
            File.Delete(FilePath("UserCalibration.xml"));
        }

        public void SaveUserCalibration(WtcCalibration calibration, IonPolarity ionPolarity)
        {
            m_UserCalibrations[ionPolarity] = calibration;
            new XElement("UserCalibration", m_UserCalibrations.Select(kv => AcqDataFile.WriteCalibration(kv.Key, kv.Value)))
                .Save(FilePath("UserCalibration.xml"));
        }

        /// <summary>The calibration saved for the polarity of each filter.</summary>
        public void SaveUserCalibration(WtcCalibration calibration, IBDASpecFilter[] specFilterArray)
        {
            foreach (IBDASpecFilter f in specFilterArray)
                SaveUserCalibration(calibration, f.IonPolarityFilter);
        }
        #endregion
    }
}

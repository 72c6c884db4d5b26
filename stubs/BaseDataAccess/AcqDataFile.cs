// Stand-in for the maker's base data access (not to be had): the stand-in data file NAME.d, read from and
// written to the plain XML files of its AcqData folder (the format is in the README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Agilent.MassSpectrometry;

namespace Agilent.MassSpectrometry.DataAnalysis
{
    internal class AcqDevice
    {
        public string Name;
        public DeviceType Type;
        public int Ordinal;
        public string DisplayName { get { return Name + Ordinal; } }
    }

    internal class AcqScan
    {
        public int Id, Segment, Method, Parent;
        public double Time, Fragmentor, CollisionEnergy, Precursor;
        public MSLevel Level;
        public MSScanType Type;
        public IonPolarity Polarity;
        public MSStorageMode Storage;
        public double[] Mz;
        public float[] Y, Accum, Sd;
        public IonDetectorMode[] Detector;
        public bool[] Rejected;
    }

    /// <summary>A signal, an actual or a UV spectrum: a named array of y values over x (time or wavelength).</summary>
    internal class AcqTrace
    {
        public string Device, Name, Description;
        public double Time;
        public double[] X;
        public float[] Y;
    }

    internal class AcqDataFile
    {
        public const string AcqDataFolder = "AcqData";
        public bool Complete;
        public List<AcqDevice> Devices;
        public List<AcqScan> Scans;
        public List<AcqTrace> Signals, UVSpectra, Actuals;
        public Dictionary<int, Dictionary<double, string>> Elements;
        public Dictionary<IonPolarity, WtcCalibration> Calibrations;

        public static string AcqDataPath(string dataFileName) { return Path.Combine(dataFileName, AcqDataFolder, "AcqData.xml"); }

        public static AcqDataFile Read(string dataFileName)
        {
            string path = AcqDataPath(dataFileName);
            if (!File.Exists(path))
                throw new FileNotFoundException("Not an acquisition data file: " + dataFileName, path);
            XElement root = XDocument.Load(path).Root;
            AcqDataFile f = new AcqDataFile();
            f.Complete = (bool?)root.Attribute("complete") ?? true;
            f.Devices = root.Elements("Device").Select(e => new AcqDevice
            {
                Name = (string)e.Attribute("name"),
                Type = Enum<DeviceType>(e, "type", DeviceType.Unknown),
                Ordinal = (int?)e.Attribute("ordinal") ?? 1,
            }).ToList();
            f.Scans = root.Elements("Scan").Select(e => new AcqScan
            {
                Id = (int)e.Attribute("id"),
                Time = (double)e.Attribute("time"),
                Segment = (int?)e.Attribute("segment") ?? 1,
                Method = (int?)e.Attribute("method") ?? 1,
                Level = (MSLevel)((int?)e.Attribute("level") ?? 1),
                Type = Enum<MSScanType>(e, "type", MSScanType.Scan),
                Polarity = Enum<IonPolarity>(e, "polarity", IonPolarity.Positive),
                Fragmentor = (double?)e.Attribute("fragmentor") ?? 0.0,
                CollisionEnergy = (double?)e.Attribute("ce") ?? 0.0,
                Precursor = (double?)e.Attribute("precursor") ?? double.NaN,
                Parent = (int?)e.Attribute("parent") ?? 0,
                Storage = (string)e.Attribute("storage") == "Peak" ? MSStorageMode.PeakDetectedSpectrum : MSStorageMode.ProfileSpectrum,
                Mz = Doubles(e, "mz"),
                Y = Floats(e, "y"),
                Accum = Floats(e, "accum"),
                Sd = Floats(e, "sd"),
                Detector = Words(e, "detector").Select(w => (IonDetectorMode)System.Enum.Parse(typeof(IonDetectorMode), w)).ToArray(),
                Rejected = Words(e, "rejected").Select(w => w == "1").ToArray(),
            }).OrderBy(s => s.Time).ToList();
            f.Signals = root.Elements("Signal").Select(e => Trace(e, "time", "y")).ToList();
            f.UVSpectra = root.Elements("UVSpectrum").Select(e => Trace(e, "wavelength", "y")).ToList();
            f.Actuals = root.Elements("Actual").Select(e => Trace(e, "time", "y")).ToList();
            f.Elements = root.Elements("Element").GroupBy(e => (int)e.Attribute("segment"))
                .ToDictionary(g => g.Key, g => g.ToDictionary(e => (double)e.Attribute("mass"), e => (string)e.Attribute("name")));
            f.Calibrations = ReadCalibrations(root);
            return f;
        }

        public static Dictionary<IonPolarity, WtcCalibration> ReadCalibrations(XElement root)
        {
            return root.Elements("Calibration").ToDictionary(e => Enum<IonPolarity>(e, "polarity", IonPolarity.Positive),
                e => new WtcCalibration((double)e.Attribute("a"), (double)e.Attribute("t0")));
        }

        public static XElement WriteCalibration(IonPolarity polarity, WtcCalibration c)
        {
            return new XElement("Calibration", new XAttribute("polarity", polarity), new XAttribute("a", c.A), new XAttribute("t0", c.T0));
        }

        private static AcqTrace Trace(XElement e, string xName, string yName)
        {
            return new AcqTrace
            {
                Device = (string)e.Attribute("device"),
                Name = (string)e.Attribute("name"),
                Description = (string)e.Attribute("description") ?? "",
                Time = xName == "time" ? 0.0 : (double)e.Attribute("time"),
                X = Doubles(e, xName),
                Y = Floats(e, yName),
            };
        }

        private static T Enum<T>(XElement e, string name, T defaultValue) where T : struct
        {
            string value = (string)e.Attribute(name);
            return value == null ? defaultValue : (T)System.Enum.Parse(typeof(T), value);
        }

        private static string[] Words(XElement e, string name)
        {
            return ((string)e.Attribute(name) ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        }

        private static double[] Doubles(XElement e, string name)
        {
            return Words(e, name).Select(w => double.Parse(w, CultureInfo.InvariantCulture)).ToArray();
        }

        private static float[] Floats(XElement e, string name)
        {
            return Words(e, name).Select(w => float.Parse(w, CultureInfo.InvariantCulture)).ToArray();
        }

        public AcqDevice MSDevice { get { return Devices.FirstOrDefault(d => BaseUtilities.IsMSDevice(d.Type)); } }

        public AcqDevice Device(string displayName) { return Devices.FirstOrDefault(d => d.DisplayName == displayName); }
    }
}

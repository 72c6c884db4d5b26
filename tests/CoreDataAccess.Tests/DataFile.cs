/*
 * Builds a test data file in its own temporary folder and opens it through DataAccess. The
 * constructor adds one Device element with ordinal 1, named and typed by its argument. Add and
 * Scan then append elements to the AcqData root, and each takes its attributes from the properties
 * of an anonymous object. Write saves AcqData.xml and sample_info.xml under Run1.d/AcqData. Open
 * writes the file and hands its path to a new DataAccess. X and Y read the arrays behind a
 * chromatogram, and Dispose removes the whole folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Agilent.MassSpectrometry.DataAnalysis;

namespace CoreDataAccess.Tests
{
    /// <summary>A data file in the stand-in format (see the README), written to a temporary folder.</summary>
    internal sealed class DataFile : IDisposable
    {
        /// <summary>
        /// A fresh GUID in the folder name gives each DataFile its own folder, so tests running
        /// side by side do not write into the same files.
        /// </summary>
        private readonly string m_Folder = Path.Combine(Path.GetTempPath(), "cda-" + Guid.NewGuid().ToString("N"));
        public readonly XElement Root = new XElement("AcqData", new XAttribute("complete", "true"));
        public readonly XElement SampleInfo = new XElement("SampleInfo");

        public DataFile(string msDeviceType = "QTOF")
        {
            Add("Device", new { name = msDeviceType, type = msDeviceType, ordinal = 1 });
        }

        public string Name { get { return Path.Combine(m_Folder, "Run1.d"); } }

        /// <summary>Adds an element whose attributes are the properties of the object.</summary>
        public DataFile Add(string element, object attributes)
        {
            // Each public property becomes an attribute of the same name; for example new { id =
            // 1, time = 0.1 } gives <Scan id="1" time="0.1" />. Returning this lets the calls
            // chain.
            Root.Add(new XElement(element, attributes.GetType().GetProperties().Select(p => new XAttribute(p.Name, p.GetValue(attributes)))));
            return this;
        }

        public DataFile Scan(int id, double time, string mz, string y, object more = null)
        {
            Add("Scan", new { id, time, mz, y });
            if (more != null)
                foreach (var p in more.GetType().GetProperties())
                    Root.Elements().Last().SetAttributeValue(p.Name, p.GetValue(more));
            return this;
        }

        public string Write()
        {
            // CreateDirectory also creates the Run1.d parent. Calling Write again overwrites both
            // XML files.
            Directory.CreateDirectory(Path.Combine(Name, "AcqData"));
            Root.Save(Path.Combine(Name, "AcqData", "AcqData.xml"));
            SampleInfo.Save(Path.Combine(Name, "AcqData", "sample_info.xml"));
            return Name;
        }

        /// <summary>Writes the file and opens it through a new DataAccess.</summary>
        public DataAccess Open()
        {
            DataAccess dataAccess = new DataAccess();
            ((IDataAccess)dataAccess).OpenDataFile(Write());
            return dataAccess;
        }

        /// <summary>
        /// The cast throws if the chromatogram's store does not implement IFXArrayStore.
        /// </summary>
        public static double[] X(IFXData data) { return ((IFXArrayStore)data.XYStore).GetXArray(); }
        public static float[] Y(IFXData data) { return ((IFXArrayStore)data.XYStore).GetYArray(); }

        public void Dispose()
        {
            // The Exists check lets Dispose run when Write was never called.
            if (Directory.Exists(m_Folder))
                Directory.Delete(m_Folder, true);
        }
    }
}

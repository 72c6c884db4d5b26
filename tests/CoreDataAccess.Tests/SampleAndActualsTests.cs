/*
 * Tests sample information and actuals read from a file built with three sample fields and two
 * actual traces. Sample fields come either from an open file through ISample or from the folder
 * alone through static DataAccess methods. They can be selected by name or by category. Actuals
 * are read as named time series or as values at one time. The expected numbers show those values
 * interpolated linearly between the recorded points, in the caller's time unit.
 */
using System;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using Agilent.MassSpectrometry.DataAnalysis;
using Xunit;

namespace CoreDataAccess.Tests
{
    public class SampleAndActualsTests
    {
        /// <summary>
        /// Each sample field has an internal name, a display name, a value and a category: two are
        /// General and one UserDefined. Pressure has three points and Temperature two.
        /// </summary>
        private static DataFile WithSampleAndActuals()
        {
            DataFile file = new DataFile().Scan(1, 0.1, "100", "10")
                .Add("Actual", new { name = "Pressure", time = "0 0.5 1", y = "400 420 410" })
                .Add("Actual", new { name = "Temperature", time = "0 1", y = "30 40" });
            foreach (var f in new[] { new[] { "SampleName", "Sample Name", "Caffeine", "General" },
                                      new[] { "SamplePosition", "Sample Position", "P1-A1", "General" },
                                      new[] { "Dilution", "Dilution", "10", "UserDefined" } })
                file.SampleInfo.Add(new XElement("Field", new XAttribute("name", f[0]), new XAttribute("display", f[1]),
                    new XAttribute("value", f[2]), new XAttribute("category", f[3])));
            return file;
        }

        /// <summary>
        /// Reads InternalName from each row of the first table, the shape that both sample-data
        /// readers below return.
        /// </summary>
        private static string[] Names(DataSet set) { return set.Tables[0].Rows.Cast<DataRow>().Select(r => (string)r["InternalName"]).ToArray(); }

        [Fact]
        public void ReadsTheSampleInformation()
        {
            using (DataFile file = WithSampleAndActuals())
            {
                ISample sample = file.Open();
                Assert.Equal("Caffeine", sample.GetSampleValue("SampleName"));
                // The partial name SampleP picks out SamplePosition alone, not SampleName. An
                // internal name that no field has is refused with ArgumentException.
                Assert.Equal(new[] { "SamplePosition" }, Names(sample.GetSampleData("SampleP")));
                Assert.Equal(new[] { "Dilution" }, Names(sample.GetSampleData(SampleCategory.UserDefined)));
                Assert.Equal(3, sample.GetSampleData(SampleCategory.All).Tables[0].Rows.Count);
                Assert.Throws<ArgumentException>(() => sample.GetSampleValue("Operator"));
            }
        }

        [Fact]
        public void ReadsTheSampleInformationWithoutOpeningTheFile()
        {
            using (DataFile file = WithSampleAndActuals())
            {
                file.Write();
                // The static readers take the folder path, so the fixture is written first and
                // never opened.
                Assert.Equal(new[] { "SampleName", "SamplePosition" }, Names(DataAccess.GetSampleData(file.Name, SampleCategory.General)));
                string[] names, displayNames, values;
                DataAccess.GetSampleData(file.Name, SampleCategory.UserDefined, out names, out displayNames, out values);
                Assert.Equal(new[] { "Dilution" }, displayNames);
                Assert.Equal(new[] { "10" }, values);
            }
        }

        [Fact]
        public void ReadsTheActuals()
        {
            using (DataFile file = WithSampleAndActuals())
            {
                DataAccess dataAccess = file.Open();
                IActuals actuals = dataAccess;
                Assert.True(actuals.IsActualsPresent());
                Assert.Equal(new[] { "Pressure", "Temperature" }, actuals.GetActualNames());
                double[] x, y;
                actuals.GetActualValue("Pressure", out x, out y);
                Assert.Equal(new[] { 0, 0.5, 1 }, x);
                Assert.Equal(new double[] { 400, 420, 410 }, y);
                Assert.Throws<ArgumentException>(() => actuals.GetActualValue("Flow", out x, out y));

                // At 0.75, Pressure lies halfway between 420 at 0.5 and 410 at 1, giving 415.
                // Temperature lies three quarters of the way from 30 to 40, giving 37.5.
                DataRow[] rows = actuals.GetActuals(0.75).Tables[0].Rows.Cast<DataRow>().ToArray();
                Assert.Equal(415.0, (double)rows[0]["Value"], 6);
                Assert.Equal(37.5, (double)rows[1]["Value"], 6);
                ((IDataAccess)dataAccess).SetUnitValue(new PSetUnits { ChromXValueUnitType = DataUnit.Seconds });
                // With seconds as the chromatogram unit, 15 is read as 0.25 minutes, halfway from
                // 400 to 420, so Pressure gives 410.
                Assert.Equal(410.0, (double)actuals.GetActuals(15).Tables[0].Rows[0]["Value"], 6);
                // without acquisition meta data (a closed file) the conversion refuses, whether or not the delay can be set
                Assert.Throws<InvalidOperationException>(() => new UnitConverterMgr().ConvertToInternalChromUnitsAndDelay(true, string.Empty, 15));
            }
        }
    }
}

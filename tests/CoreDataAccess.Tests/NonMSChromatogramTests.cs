/*
 * Tests the reading of non-MS chromatograms, along with ICP-MS chromatograms and device delays.
 * DiodeArray builds a file with one MS scan on the constructor's QTOF device and two DAD devices
 * with ordinals 1 and 2. It adds signals for both devices and two UV spectra on DAD1. The cases
 * cover a signal picked by device name and ordinal, and a wavelength chromatogram averaged over
 * each UV spectrum with an optional reference. They also cover an ICP-MS EIC with its per-point
 * arrays and a delay that shifts only the device it names.
 */
using System.Linq;
using Agilent.MassSpectrometry.DataAnalysis;
using Xunit;

namespace CoreDataAccess.Tests
{
    public class NonMSChromatogramTests
    {
        private static DataFile DiodeArray()
        {
            // The tests read the device attribute "DAD1" as the device named DAD with ordinal 1,
            // and "DAD2" as the one with ordinal 2.
            return new DataFile()
                .Scan(1, 0.1, "100", "10")
                .Add("Device", new { name = "DAD", type = "DiodeArrayDetector", ordinal = 1 })
                .Add("Device", new { name = "DAD", type = "DiodeArrayDetector", ordinal = 2 })
                .Add("Signal", new { device = "DAD1", name = "A", description = "Sig=254", time = "0.1 0.2 0.3", y = "1.5 -0.5 2" })
                .Add("Signal", new { device = "DAD1", name = "B", description = "Sig=280", time = "0.1 0.2 0.3", y = "9 9 9" })
                .Add("Signal", new { device = "DAD2", name = "A", description = "Sig=254", time = "0.1 0.2 0.3", y = "3 4 5" })
                .Add("UVSpectrum", new { device = "DAD1", time = 0.1, wavelength = "250 254 258 360", y = "1 2 3 0.5" })
                .Add("UVSpectrum", new { device = "DAD1", time = 0.2, wavelength = "250 254 258 360", y = "4 5 6 1" });
        }

        private static IChromatogram Read(DataAccess dataAccess, PSetExtractChrom pset)
        {
            // Single() requires each parameter set here to yield exactly one chromatogram.
            return ((IReadChromatogram)dataAccess).ReadChromatogram(pset).Single();
        }

        private static PSetExtractChrom Signal(long ordinal)
        {
            // Signal A exists on both DAD devices, so the ordinal alone decides which one is read.
            return new PSetExtractChrom { ChromatogramType = ChromType.Signal, DeviceName = "DAD", OrdinalNumber = ordinal, SignalName = "A" };
        }

        [Fact]
        public void ReadsTheSignalOfADevice()
        {
            using (DataFile file = DiodeArray())
            {
                IChromatogram signal = Read(file.Open(), Signal(1));
                Assert.IsType<Chromatogram>(signal);
                Assert.Equal(new[] { 0.1, 0.2, 0.3 }, DataFile.X(signal));
                // The negative point is kept as written.
                Assert.Equal(new float[] { 1.5f, -0.5f, 2 }, DataFile.Y(signal));
                Assert.Equal("Sig=254", signal.Description.SignalDescription);
                Assert.Equal(DeviceType.DiodeArrayDetector, signal.Description.DataSource.DeviceType);
            }
        }

        [Fact]
        public void AWavelengthChromatogramIsTheMeanInTheSignalRangeLessTheReference()
        {
            using (DataFile file = DiodeArray())
            {
                DataAccess dataAccess = file.Open();
                PSetExtractChrom pset = new PSetExtractChrom
                {
                    ChromatogramType = ChromType.Wavelength, DeviceName = "DAD", SignalWavelength = new MinMaxRange(252, 260),
                    ReferenceWavelength = new MinMaxRange(350, 370),
                };
                IChromatogram chrom = Read(dataAccess, pset);
                Assert.IsType<SpectralChromatogram>(chrom);
                // The range 252–260 takes wavelengths 254 and 258, giving (2+3)/2=2.5 and
                // (5+6)/2=5.5. Wavelengths 250 and 360 fall outside it.
                Assert.Equal(new float[] { 2.5f, 5.5f }, DataFile.Y(chrom));
                pset.UseReference = true;
                chrom = Read(dataAccess, pset);
                // The reference range 350–370 holds only 360, so the points become 2.5−0.5=2 and
                // 5.5−1=4.5.
                Assert.Equal(new float[] { 2, 4.5f }, DataFile.Y(chrom));
                ISpectralChromDescription description = (ISpectralChromDescription)chrom.Description;
                Assert.Equal(252, description.SignalRanges[0].Start);
                Assert.Equal(350, description.ReferenceRange.Start);
            }
        }

        [Fact]
        public void IcpMsChromatogramsCarryTheirPerPointArraysInPercentUnlessCountsAreAsked()
        {
            using (DataFile file = new DataFile("ICPMS")
                .Scan(1, 0.1, "7 118", "50 200", new { accum = "0.1 0.3", detector = "Pulse Analog", rejected = "0 0", sd = "1 2" })
                .Scan(2, 0.2, "7 118", "25 100", new { accum = "0.1 0.3", detector = "Pulse Analog", rejected = "0 1", sd = "1 2" }))
            {
                DataAccess dataAccess = file.Open();
                RangeCollection tin = new RangeCollection();
                tin.Add(new MinMaxRange(117.5, 118.5));
                PSetExtractChrom pset = new PSetExtractChrom { ChromatogramType = ChromType.EIC, IncludeMassRanges = tin };
                // The range 117.5–118.5 takes m/z 118, whose counts are 200 and 100.
                IChromatogram chrom = Read(dataAccess, pset);
                Assert.IsType<IcpMsChromatogram>(chrom);
                // By default Y is a percent of the largest point, so 200 and 100 become 100 and
                // 50.
                Assert.Equal(new float[] { 100, 50 }, DataFile.Y(chrom));
                Assert.Equal(DataUnit.Percent, ((IXYData)chrom).DataUnits.YUnit);
                IIcpFxArrayStore store = (IIcpFxArrayStore)chrom.XYStore;
                // The per-point arrays take the entry at the extracted peak's position, which is
                // the second of "0.1 0.3" and of "Pulse Analog".
                Assert.Equal(new[] { 0.3f, 0.3f }, store.GetAccumulationTimeArray());
                Assert.Equal(new[] { IonDetectorMode.Analog, IonDetectorMode.Analog }, store.GetDetectorModeArray());
                pset.YValueInCounts = true;
                Assert.Equal(new float[] { 200, 100 }, DataFile.Y(Read(dataAccess, pset)));
                // Asking for counts in the parameter set also changes the abundance unit held by
                // DataAccess.
                Assert.Equal(DataUnit.Counts, ((IDataAccess)dataAccess).DataUnit.IonAbundanceUnitType);
            }
        }

        [Fact]
        public void ADeviceDelayShiftsThatDevicesChromatogramsOnly()
        {
            using (DataFile file = DiodeArray())
            {
                DataAccess dataAccess = file.Open();
                IDataAccess da = dataAccess;
                // This sets a 0.05 min delay on DAD ordinal 1. No device has ordinal 7, so the 1.0
                // delay on the next line has nothing to act on.
                da.UpdateDelayInformation(new PSetDeviceDelayInfo(DeviceType.DiodeArrayDetector, 1, 0.05));
                da.UpdateDelayInformation(new PSetDeviceDelayInfo(DeviceType.DiodeArrayDetector, 7, 1.0));
                // DAD1 times move by 0.05. Rounding absorbs the floating-point error of the
                // addition.
                Assert.Equal(new[] { 0.15, 0.25, 0.35 }, DataFile.X(Read(dataAccess, Signal(1))).Select(x => System.Math.Round(x, 6)));
                // DAD2 and the MS scan keep their written times.
                Assert.Equal(new[] { 0.1, 0.2, 0.3 }, DataFile.X(Read(dataAccess, Signal(2))));
                Assert.Equal(new[] { 0.1 }, DataFile.X(Read(dataAccess, new PSetExtractChrom())));

                PSetExtractChrom range = Signal(1);
                // The scan range is applied to the shifted times 0.15, 0.25 and 0.35, so only the
                // point at 0.25, with value −0.5, remains.
                range.ScanRange = new MinMaxRange(0.2, 0.3) { DataUnit = DataUnit.Minutes };
                Assert.Equal(new float[] { -0.5f }, DataFile.Y(Read(dataAccess, range)));

                double delay;
                // This stays false until a delay is given for the MS device; the DAD delays do not
                // count.
                Assert.False(da.GetMsDeviceDelayTime(out delay));
                da.UpdateDelayInformation(new PSetDeviceDelayInfo(DeviceType.QTOF, 1, 0.02));
                Assert.True(da.GetMsDeviceDelayTime(out delay));
                Assert.Equal(0.02, delay);
            }
        }
    }
}

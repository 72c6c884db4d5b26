/*
 * Tests reading mass, TOF, UV and ICP-MS spectra through IReadSpectra: by time range, by scan ID
 * or index, and filtered by mass, precursor, storage and polarity. It also covers designated
 * background subtraction, the caller's units with a device delay, and the base-layer conversions.
 * The Scans fixture has two MS1 scans, a peak-stored product-ion scan, a negative scan, a TOF
 * calibration, and UV spectra from two diode arrays. Pset builds the MS1 filter over one time
 * range that most tests use and that PeakSpectrumTests also borrows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Agilent.MassSpectrometry;
using Agilent.MassSpectrometry.DataAnalysis;
using Xunit;

namespace CoreDataAccess.Tests
{
    public class SpectrumTests
    {
        /// <summary>
        /// Scans 1 and 2, at 0.1 and 0.2 minutes, share m/z 100 and 150 but differ at 200 and 250.
        /// Scan 3 is an MS2 of 150 stored as peaks, and scan 4 is negative. DAD1 has spectra at 0.1
        /// and 0.2, while DAD2 has one at 0.2.
        /// </summary>
        private static DataFile Scans()
        {
            return new DataFile()
                .Add("Device", new { name = "DAD", type = "DiodeArrayDetector", ordinal = 1 })
                .Add("Device", new { name = "DAD", type = "DiodeArrayDetector", ordinal = 2 })
                .Add("Calibration", new { polarity = "Positive", a = 1.25, t0 = 0.5 })
                .Scan(1, 0.1, "100 150 200", "10 20 30")
                .Scan(2, 0.2, "100 150 250", "30 40 50")
                .Scan(3, 0.3, "60 90", "6 9", new { level = 2, type = "ProductIon", precursor = 150, parent = 2, storage = "Peak" })
                .Scan(4, 0.4, "100 150", "2 4", new { polarity = "Negative" })
                .Add("UVSpectrum", new { device = "DAD1", time = 0.1, wavelength = "250 260", y = "1 2" })
                .Add("UVSpectrum", new { device = "DAD1", time = 0.2, wavelength = "250 260", y = "3 4" })
                .Add("UVSpectrum", new { device = "DAD2", time = 0.2, wavelength = "250 260", y = "7 8" });
        }

        /// <summary>
        /// Always filters to MS level MS and adds one range given in minutes. The spectrum type
        /// defaults to MS.
        /// </summary>
        internal static PSetExtractSpectrum Pset(double from, double to, SpecType type = SpecType.MS)
        {
            PSetExtractSpectrum pset = new PSetExtractSpectrum { SpectrumType = type, MSLevelFilter = MSLevel.MS };
            pset.ScanRange.Add(new MinMaxRange(from, to) { DataUnit = DataUnit.Minutes });
            return pset;
        }

        private static IReadSpectra Open(DataFile file) { return file.Open(); }

        [Fact]
        public void ReadsAMassSpectrumAveragedOverTheTimeRange()
        {
            using (DataFile file = Scans())
            {
                IReadSpectra reader = Open(file);
                // Only scans 1 and 2 fall in 0.05 to 0.25, and a mass missing from one scan counts
                // as zero there. So 100 gives (10 + 30) / 2 = 20, 150 gives 30, 200 gives 30 / 2 =
                // 15, and 250 gives 50 / 2 = 25.
                ISpectrum spectrum = reader.ReadSpectrum(Pset(0.05, 0.25)).Single();
                Assert.IsType<MassSpectrum>(spectrum);
                Assert.Equal(new[] { 100.0, 150, 200, 250 }, DataFile.X(spectrum));
                Assert.Equal(new float[] { 20, 30, 15, 25 }, DataFile.Y(spectrum));
                Assert.Equal(DataUnit.Thomsons, spectrum.DataUnits.XUnit);
                Assert.Equal(DataUnit.Counts, spectrum.DataUnits.YUnit);
                Assert.Equal(DrawingMode.Profile, spectrum.DefaultDrawingMode);
                IMassSpecDescription description = (IMassSpecDescription)spectrum.Description;
                // The overall range is the times of the scans actually read, while the acquisition
                // range keeps the requested end 0.25. No scan IDs are listed for an averaged
                // spectrum.
                Assert.Equal(new[] { 0.1, 0.2 }, new[] { description.OverallAcqTimeRange.Start, description.OverallAcqTimeRange.End });
                Assert.Equal(0.25, description.AcqTimeRanges[0].End);
                Assert.Equal(1, description.MSDetails.MSStage);
                Assert.Equal(2, description.MSDetails.NumScanForExtractSpectrum);
                Assert.Empty(description.ScanIDs);
                Assert.Equal("ReadSpectrum", spectrum.XYProcessingHistory.Steps.Single().Name);

                // Asking for TOFMS over the same range gives a TofSpectrum that carries the file's
                // positive calibration.
                TofSpectrum tof = (TofSpectrum)reader.ReadSpectrum(Pset(0.05, 0.25, SpecType.TOFMS)).Single();
                PSetTofCalibration calibration = (PSetTofCalibration)tof.Calibration;
                Assert.Equal(1.25, calibration.InnerCalibration.A);
                Assert.Equal(IonPolarity.Positive, calibration.IonPolarity);
            }
        }

        [Fact]
        public void ReadsOneSpectrumAScan()
        {
            using (DataFile file = Scans())
            {
                IReadSpectra reader = Open(file);
                // spectra[1] is scan 3, stored as peaks, so it draws as bars and is returned only
                // when peak or default storage is asked for. UV is not supported by this overload.
                ISpectrum[] spectra = reader.ReadSpectrum(SpecType.MS, new[] { 1, 3 });
                Assert.Equal(new float[] { 6, 9 }, DataFile.Y(spectra[1]));
                Assert.Equal(new[] { 3 }, ((IMassSpecDescription)spectra[1].Description).ScanIDs);
                Assert.Equal(DrawingMode.Bar, spectra[1].DefaultDrawingMode);
                Assert.Single(reader.ReadSpectrum(SpecType.MS, new[] { 3 }, DesiredMSStorageType.Peak));
                Assert.Empty(reader.ReadSpectrum(SpecType.MS, new[] { 3 }, DesiredMSStorageType.Profile));
                Assert.Throws<NotSupportedException>(() => reader.ReadSpectrum(SpecType.UV, new[] { 1 }));

                // The integer overload takes a zero-based index, not a scan ID. Index 2 is scan 3
                // with m/z 60 and 90, and index 3 is scan 4 with 100 and 150.
                Assert.Equal(new[] { 60.0, 90 }, DataFile.X(reader.ReadSpectrum(2, true)));
                Assert.Equal(new[] { 100.0, 150 }, DataFile.X(reader.ReadSpectrum(3, true, DesiredMSStorageType.Default)));
            }
        }

        [Fact]
        public void TheMassRangeAndTheMzOfInterestSelect()
        {
            using (DataFile file = Scans())
            {
                IReadSpectra reader = Open(file);
                PSetExtractSpectrum pset = Pset(0.05, 0.25);
                // The mass range 120 to 210 keeps 150 and 200 of the averaged spectrum.
                pset.MassRange = new MinMaxRange(120, 210);
                Assert.Equal(new[] { 150.0, 200 }, DataFile.X(reader.ReadSpectrum(pset).Single()));
                pset = new PSetExtractSpectrum { MSLevelFilter = MSLevel.MSMS };
                // An m/z-of-interest range around 150 selects scan 3 by its precursor, which then
                // appears as the selection ion.
                pset.MzOfInterestFilter.Add(new MinMaxRange(149, 151));
                ISpectrum msms = reader.ReadSpectrum(pset).Single();
                Assert.Equal(new[] { 150.0 }, ((IMassSpectrum)msms).SelectionIons);
                Assert.Equal(new float[] { 6, 9 }, DataFile.Y(msms));
            }
        }

        [Fact]
        public void SubtractsTheCompatibleDesignatedBackground()
        {
            using (DataFile file = Scans())
            {
                IReadSpectra reader = Open(file);
                ISpectrum[] background = reader.ReadSpectrum(Pset(0.05, 0.15));
                // Background scan 1 is subtracted from scan 2. 100 gives 30 - 10 = 20, 150 gives
                // 40 - 20 = 20, and 250 keeps 50. 200, present only in the background, is gone.
                ISpectrum spectrum = reader.ReadSpectrum(Pset(0.15, 0.25), background).Single();
                Assert.Equal(new[] { 100.0, 150, 250 }, DataFile.X(spectrum));
                Assert.Equal(new float[] { 20, 20, 50 }, DataFile.Y(spectrum));

                PSetExtractSpectrum negative = Pset(0.35, 0.45);
                negative.IonPolarityFilter = IonPolarity.Negative;
                ISpectrum[] negativeBackground = reader.ReadSpectrum(negative);
                // A background made only of the negative scan 4 does not match the positive
                // spectrum, so the read throws with the message checked here.
                InvalidOperationException e = Assert.Throws<InvalidOperationException>(() => reader.ReadSpectrum(Pset(0.15, 0.25), negativeBackground));
                Assert.StartsWith("No compatible designated background spectrum was found for + Scan", e.Message);
            }
        }

        [Fact]
        public void ReadsUVSpectraOfTheNamedDeviceOrOfEveryDiodeArray()
        {
            using (DataFile file = Scans())
            {
                IReadSpectra reader = Open(file);
                // With a device name and ordinal, only DAD1 is read, averaged over its two
                // spectra: (1 + 3) / 2 = 2 and (2 + 4) / 2 = 3. Without them, each diode array
                // gives its own spectrum in device order.
                PSetExtractSpectrum pset = new PSetExtractSpectrum { SpectrumType = SpecType.UV, UVDeviceName = "DAD", OrdinalNumber = 1 };
                ISpectrum uv = reader.ReadSpectrum(pset).Single();
                Assert.IsType<UVSpectrum>(uv);
                Assert.Equal(new float[] { 2, 3 }, DataFile.Y(uv));
                ISpectrum[] all = reader.ReadSpectrum(new PSetExtractSpectrum { SpectrumType = SpecType.UV });
                Assert.Equal(new[] { "DAD1", "DAD2" }, all.Select(s => ((IAcqDataSource)s.Description.DataSource).DeviceId));
                Assert.Equal(new float[] { 7, 8 }, DataFile.Y(all[1]));
            }
        }

        [Fact]
        public void SpectraComeInTheCallersUnitsWithTheMSDeviceDelay()
        {
            using (DataFile file = Scans())
            {
                DataAccess dataAccess = file.Open();
                IDataAccess da = dataAccess;
                da.SetUnitValue(new PSetUnits { ChromXValueUnitType = DataUnit.Seconds, IonAbundanceUnitType = DataUnit.Percent });
                // The QTOF delay of 0.01 minutes shifts scan times 0.1 and 0.2 to 0.11 and 0.21,
                // which are 6.6 and 12.6 in seconds. Abundances become percent of the largest
                // averaged value, 30: 150 gives 100, and 200, averaged to 15, gives 50.
                da.UpdateDelayInformation(new PSetDeviceDelayInfo(DeviceType.QTOF, 1, 0.01));
                ISpectrum spectrum = ((IReadSpectra)dataAccess).ReadSpectrum(Pset(0.1, 0.25)).Single();
                Assert.Equal(new float[] { 100, 50 }, DataFile.Y(spectrum).Skip(1).Take(2));
                IRange time = spectrum.Description.OverallAcqTimeRange;
                Assert.Equal(DataUnit.Seconds, time.DataUnit);
                Assert.Equal(new[] { 6.6, 12.6 }, new[] { Math.Round(time.Start, 6), Math.Round(time.End, 6) });

                // a read after a UV read with the diode array's delay takes the MS delay again
                da.UpdateDelayInformation(new PSetDeviceDelayInfo(DeviceType.DiodeArrayDetector, 1, 0.05));
                IReadSpectra reader = dataAccess;
                PSetExtractSpectrum uv = new PSetExtractSpectrum { SpectrumType = SpecType.UV, UVDeviceName = "DAD", OrdinalNumber = 1 };
                PSetRangeCollection ranges = new PSetRangeCollection();
                ranges.Ranges.Add(new MinMaxRange(0.15, 0.25));
                // Each MS read below follows a UV read yet still shifts by the MS delay of 0.6
                // seconds, not the diode array's 3. The background range 0.15 to 0.25 starts at
                // scan 2's 12.6, and scan ID 1 and index 0 both start at 6.6.
                reader.ReadSpectrum(uv);
                Assert.Equal(12.6, Math.Round(reader.ReadSpectrum(Pset(0, 1), new PSetPeakSpectrumExtraction(), new PSetPeakID(), ranges).Single().Description.OverallAcqTimeRange.Start, 6));
                reader.ReadSpectrum(uv);
                Assert.Equal(6.6, Math.Round(reader.ReadSpectrum(SpecType.MS, new[] { 1 }).Single().Description.OverallAcqTimeRange.Start, 6));
                reader.ReadSpectrum(uv);
                Assert.Equal(6.6, Math.Round(reader.ReadSpectrum(0, true).Description.OverallAcqTimeRange.Start, 6));
            }
        }

        [Fact]
        public void RefusesOtherSpectrumTypesAndAnyScanType()
        {
            using (DataFile file = Scans())
            {
                IReadSpectra reader = Open(file);
                // A wavelength-major spectrum type is refused with ArgumentException, while the
                // scan type Any is refused with InvalidDataException.
                Assert.Throws<ArgumentException>(() => reader.ReadSpectrum(Pset(0, 1, SpecType.WavelengthMajorSpectrum)));
                PSetExtractSpectrum any = Pset(0, 1);
                any.MSScanTypeFilter = MSScanType.Any;
                Assert.Throws<InvalidDataException>(() => reader.ReadSpectrum(any));
            }
        }

        [Fact]
        public void ConvertsToAndFromTheBaseLayer()
        {
            using (DataFile file = Scans())
            {
                DataAccess dataAccess = file.Open();
                // The base-layer filter keeps the range start. Reading with it directly gives scan
                // 2 alone, and converting back gives its abundances 30, 40 and 50.
                IBDASpecFilter filter = ((IBDAConversion)dataAccess).ToBdaSpecFilter(Pset(0.15, 0.25));
                Assert.Equal(0.15, filter.ScanRange[0].Start);
                IBDASpecData data = ((IBDAReadSpectra)((IDataAccess)dataAccess).BaseDataAccess).ReadSpectrum(filter).Single();
                ISpectrum spectrum = ((IBDAConversion)dataAccess).FromBdaSpecData(data);
                Assert.Equal(new float[] { 30, 40, 50 }, DataFile.Y(spectrum));
            }
        }

        [Fact]
        public void IcpMsSpectraHaveAPeakForEachElementOfTheTimeSegment()
        {
            // Each ICP-MS scan carries per-mass accumulation times, detector modes, rejection
            // flags and sd values, and segment 1's element names label each peak. So peak 1, at
            // mass 118, is Sn with height 200, time 0.3, an analog detector and a set rejection
            // flag.
            using (DataFile file = new DataFile("ICPMS")
                .Add("Element", new { segment = 1, mass = 7, name = "Li" })
                .Add("Element", new { segment = 1, mass = 118, name = "Sn" })
                .Scan(1, 0.1, "7 118", "50 200", new { accum = "0.1 0.3", detector = "Pulse Analog", rejected = "0 1", sd = "1 2" }))
            {
                ISpectrum spectrum = Open(file).ReadSpectrum(SpecType.MS, new[] { 1 }).Single();
                Assert.IsType<IcpMassSpectrum>(spectrum);
                IIcpMsPeak tin = (IIcpMsPeak)spectrum.PeakList[1];
                Assert.Equal("Sn", tin.Label);
                Assert.Equal(200, tin.Height);
                Assert.Equal(0.3f, tin.AccumulationTime);
                Assert.Equal(IonDetectorMode.Analog, tin.IonDetectorMode);
                Assert.True(tin.RejectionFlag);
            }
        }
    }
}

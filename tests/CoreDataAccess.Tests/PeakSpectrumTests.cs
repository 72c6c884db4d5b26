/*
 * Covers reading the spectrum under a chromatogram peak, with and without background subtraction,
 * by peak index and by peak ID, along with the conversions of these parameters to the base layer.
 * Every test uses the Peak file: six scans from 0.1 to 0.6 minutes. Their m/z 100 abundances 1, 1,
 * 10, 30, 20, 2 rise and fall while m/z 200 stays at 5. TicWithPeak reads the TIC and adds two
 * peaks to its peak list, and PeakSpectrum reads the spectrum of peak index 1 from it. The
 * expected values below are therefore averages or apex values of those scans, minus a background.
 */
using System;
using System.Linq;
using Agilent.MassSpectrometry;
using Agilent.MassSpectrometry.DataAnalysis;
using Xunit;

namespace CoreDataAccess.Tests
{
    public class PeakSpectrumTests
    {
        /// <summary>A peak of m/z 100 from 0.3 to 0.5 minutes, its apex at 0.4, over a flat m/z 200.</summary>
        private static DataFile Peak()
        {
            DataFile file = new DataFile();
            float[] abundance = { 1, 1, 10, 30, 20, 2 };
            for (int i = 0; i < abundance.Length; i++)
                file.Scan(i + 1, (i + 1) / 10.0, "100 200", abundance[i] + " 5");
            return file;
        }

        /// <summary>
        /// Index 0 is a small peak around scan 1, whose TIC is 1 + 5 = 6. Index 1 spans 0.25 to
        /// 0.55 with its apex at 0.4, where the TIC is 30 + 5 = 35.
        /// </summary>
        private static IChromatogram TicWithPeak(DataAccess dataAccess)
        {
            IChromatogram tic = ((IReadChromatogram)dataAccess).ReadChromatogram(new PSetExtractChrom { MSLevelFilter = MSLevel.MS })[0];
            tic.PeakList.Add(new ChromPeak(0.05, 0.1, 0.15, 6));
            tic.PeakList.Add(new ChromPeak(0.25, 0.4, 0.55, 35));
            return tic;
        }

        /// <summary>
        /// Always asks for peak index 1, the second peak added in TicWithPeak. The background
        /// spectra are passed straight through and may be null.
        /// </summary>
        private static float[] PeakSpectrum(DataAccess dataAccess, PSetPeakSpectrumExtraction apse, ISpectrum[] background = null)
        {
            PSetExtractSpectrum pset = new PSetExtractSpectrum { MSLevelFilter = MSLevel.MS };
            return DataFile.Y(((IReadSpectra)dataAccess).ReadSpectrum(apse, pset, TicWithPeak(dataAccess), background, 1).Single());
        }

        [Fact]
        public void ReadsTheSpectrumOfAChromatogramPeak()
        {
            using (DataFile file = Peak())
            {
                DataAccess dataAccess = file.Open();
                // Without UseApexScan the spectrum averages scans 3 to 5 inside the peak, giving
                // (10 + 30 + 20) / 3 = 20 at m/z 100. With UseApexScan only the apex scan 4 is
                // used, giving 30.
                Assert.Equal(new float[] { 20, 5 }, PeakSpectrum(dataAccess, new PSetPeakSpectrumExtraction()));
                Assert.Equal(new float[] { 30, 5 }, PeakSpectrum(dataAccess, new PSetPeakSpectrumExtraction { UseApexScan = true }));
            }
        }

        [Fact]
        public void SubtractsTheBackgroundTheParametersName()
        {
            using (DataFile file = Peak())
            {
                DataAccess dataAccess = file.Open();
                PSetPeakSpectrumExtraction range = new PSetPeakSpectrumExtraction
                {
                    MsBackgroundSource = BackgroundSourceType.DesignatedScanRange,
                    DesignatedMinMaxTimeRange = new MinMaxRange(0.05, 0.25) { DataUnit = DataUnit.Minutes },
                };
                // The designated range 0.05 to 0.25 holds scans 1 and 2, a background of 1 at m/z
                // 100 and 5 at m/z 200. The averaged peak therefore gives 20 - 1 = 19 and 5 - 5 =
                // 0.
                Assert.Equal(new float[] { 19, 0 }, PeakSpectrum(dataAccess, range));

                // The designated spectrum over 0.55 to 0.65 is scan 6 alone, with abundance 2, so
                // the apex value 30 drops to 28.
                ISpectrum[] designated = ((IReadSpectra)dataAccess).ReadSpectrum(SpectrumTests.Pset(0.55, 0.65));
                PSetPeakSpectrumExtraction spectra = new PSetPeakSpectrumExtraction { MsBackgroundSource = BackgroundSourceType.DesignatedSpectra, UseApexScan = true };
                Assert.Equal(new float[] { 28, 0 }, PeakSpectrum(dataAccess, spectra, designated));
            }
        }

        [Fact]
        public void RefusesAPeakIndexOutsideThePeakList()
        {
            using (DataFile file = Peak())
            {
                DataAccess dataAccess = file.Open();
                IChromatogram tic = TicWithPeak(dataAccess);
                IReadSpectra reader = dataAccess;
                // The peak list holds indexes 0 and 1, so 2 is out of range. A freshly read
                // chromatogram has no peaks at all, so even index 0 is refused.
                Assert.Throws<ArgumentException>(() => reader.ReadSpectrum(new PSetPeakSpectrumExtraction(), new PSetExtractSpectrum(), tic, null, 2));
                IChromatogram noPeaks = ((IReadChromatogram)dataAccess).ReadChromatogram(new PSetExtractChrom())[0];
                Assert.Throws<ArgumentException>(() => reader.ReadSpectrum(new PSetPeakSpectrumExtraction(), new PSetExtractSpectrum(), noPeaks, null, 0));
            }
        }

        [Fact]
        public void ReadsTheSpectrumOfAPeakIdWithThePeakFilter()
        {
            using (DataFile file = Peak())
            {
                ISpectrum spectrum = ((IReadSpectra)file.Open()).ReadSpectrum(SpectrumTests.Pset(0.25, 0.55),
                    new PSetPeakSpectrumExtraction { PeakHeightThreshold = 6 }, new PSetPeakID { PeakID = 3 }).Single();
                Assert.Equal(new[] { 100.0 }, DataFile.X(spectrum));
                Assert.Equal(3, spectrum.PeakId);
            }
        }

        [Fact]
        public void ReadsTheBackgroundSpectrumOverOneOrTwoTimeRanges()
        {
            using (DataFile file = Peak())
            {
                IReadSpectra reader = file.Open();
                PSetRangeCollection ranges = new PSetRangeCollection();
                ranges.Ranges.Add(new MinMaxRange(0.05, 0.15));
                ranges.Ranges.Add(new MinMaxRange(0.55, 0.65));
                // The two ranges hold scan 1 and scan 6, so m/z 100 averages (1 + 2) / 2 = 1.5 and
                // m/z 200 stays at 5. A range that holds no scan is refused with
                // ArgumentException.
                ISpectrum background = reader.ReadSpectrum(new PSetExtractSpectrum(), new PSetPeakSpectrumExtraction(), new PSetPeakID(), ranges).Single();
                Assert.Equal(new float[] { 1.5f, 5 }, DataFile.Y(background));
                PSetRangeCollection empty = new PSetRangeCollection();
                empty.Ranges.Add(new MinMaxRange(0.7, 0.8));
                Assert.Throws<ArgumentException>(() => reader.ReadSpectrum(new PSetExtractSpectrum(), new PSetPeakSpectrumExtraction(), new PSetPeakID(), empty));
            }
        }

        [Fact]
        public void ConvertsPeakParametersToTheBaseLayer()
        {
            using (DataFile file = Peak())
            {
                DataAccess dataAccess = file.Open();
                IBDAConversion conversion = dataAccess;
                PSetPeakSpectrumExtraction apse = new PSetPeakSpectrumExtraction
                {
                    UseApexScan = true, MsBackgroundSource = BackgroundSourceType.DesignatedScanRange,
                    DesignatedMinMaxTimeRange = new MinMaxRange(0.05, 0.25) { DataUnit = DataUnit.Minutes },
                };
                // The base-layer peak filter keeps the background source and the designated range
                // end as given.
                IBDAPeakSpecFilter peakFilter = conversion.ToBdaPeakSpecFilter(apse, SpecType.MS, MSLevel.MS);
                Assert.Equal(BackgroundSourceType.DesignatedScanRange, peakFilter.BackgroundSource);
                Assert.Equal(0.25, peakFilter.BackgroundRtRange.End);

                IBDAChromData chrom = ((IBDAReadChromatogram)((IDataAccess)dataAccess).BaseDataAccess).GetChromatogram(conversion.ToBdaChromFilter(new PSetExtractChrom()), null)[0];
                LwChromPeakList peaks = new LwChromPeakList { new ChromPeak(0.25, 0.4, 0.55, 35).MakeLwPeak() };
                // The base-layer parameters take a list of lightweight peaks and an index into it.
                // Index 0 here is the only peak, 0.25 to 0.55, so its apex scan value 30 minus the
                // background 1 gives 29.
                IBDAPeakSpectrumParameters parameters = conversion.ToBdaPeakSpectrumParameters(
                    peakFilter, conversion.ToBdaSpecFilter(new PSetExtractSpectrum()), chrom, peaks, 0);
                IBDASpecData data = ((IBDAReadSpectra)((IDataAccess)dataAccess).BaseDataAccess).ReadSpectrum(parameters).Single();
                Assert.Equal(new float[] { 29, 0 }, data.YArray);

                // The overload taking app-layer parameters selects index 1 of TicWithPeak's list
                // and keeps that peak's apex, 0.4, as CenterX.
                parameters = conversion.ToBdaPeakSpectrumParameters(apse, new PSetExtractSpectrum(), TicWithPeak(dataAccess), null, 1);
                Assert.Equal(0.4, ((BDAPeakSpectrumParameters)parameters).ChromPeak.CenterX);
            }
        }
    }
}

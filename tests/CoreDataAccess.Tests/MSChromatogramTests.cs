/*
 * Tests the MS chromatogram path of DataAccess against the four scans built by Scans. Each test
 * writes and opens the file, then reads through IReadChromatogram with a PSetExtractChrom and an
 * optional exclusion set. The X and Y arrays are compared with values worked out by hand from the
 * scans. The cases cover TIC, BPC and EIC, splitting by mass range and by scan segment, the scan
 * filters, mass exclusion, and the refusal of invalid sets. They also cover unit conversion,
 * progress events and cancel, and the round trip through the base-layer filter and data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Agilent.MassSpectrometry.DataAnalysis;
using Xunit;

namespace CoreDataAccess.Tests
{
    public class MSChromatogramTests
    {
        /// <summary>Four scans that differ in polarity, level, scan type, fragmentor, collision energy, segment and precursor.</summary>
        private static DataFile Scans()
        {
            // Per-scan totals used below: TIC 35, 6, 10 and 44, and base peaks 20, 3, 7 and 40.
            // Scan 2 is the only negative scan. The tests treat scans 1 and 2 as segment 1.
            return new DataFile()
                .Scan(1, 0.1, "100 150 200", "10 20 5", new { fragmentor = 100 })
                .Scan(2, 0.2, "100 150 200", "1 2 3", new { fragmentor = 100, polarity = "Negative" })
                .Scan(3, 0.3, "60 90", "7 3", new { segment = 2, method = 2, level = 2, type = "ProductIon", fragmentor = 150, ce = 20, precursor = 150, parent = 1 })
                .Scan(4, 0.4, "100 150", "4 40", new { segment = 2, method = 2, fragmentor = 150 });
        }

        private static IRange Range(double min, double max, DataUnit unit = DataUnit.Minutes)
        {
            // Ranges default to minutes, the unit the scan times are written in. Pass
            // DataUnit.Seconds to exercise unit conversion.
            return new MinMaxRange(min, max) { DataUnit = unit };
        }

        private static RangeCollection Ranges(params IRange[] ranges)
        {
            RangeCollection c = new RangeCollection();
            foreach (IRange r in ranges)
                c.Add(r);
            return c;
        }

        private static IChromatogram[] Read(DataAccess dataAccess, PSetExtractChrom pset, IPSetExcludeMass exclude = null)
        {
            // A null exclude means that no masses are excluded.
            return ((IReadChromatogram)dataAccess).ReadChromatogram(pset, exclude);
        }

        [Fact]
        public void ReadsTicBpcAndEicFromTheScans()
        {
            using (DataFile file = Scans())
            {
                DataAccess dataAccess = file.Open();
                IChromatogram tic = Read(dataAccess, new PSetExtractChrom { ChromatogramType = ChromType.TIC })[0];
                Assert.IsType<MSChromatogram>(tic);
                Assert.Equal(new[] { 0.1, 0.2, 0.3, 0.4 }, DataFile.X(tic));
                // Each TIC point is the sum of one scan's y values; for scan 1 that is 10+20+5=35.
                Assert.Equal(new float[] { 35, 6, 10, 44 }, DataFile.Y(tic));
                Assert.Equal(DataUnit.Minutes, ((IXYData)tic).DataUnits.XUnit);
                Assert.Equal(DataUnit.Counts, ((IXYData)tic).DataUnits.YUnit);
                IMSChromDescription description = (IMSChromDescription)tic.Description;
                Assert.Equal(ChromType.TIC, description.ChromType);
                Assert.Equal(file.Name, description.DataSource.SourcePath);
                Assert.Equal("QTOF", description.DataSource.DeviceName);
                // The polarity is Mixed because scan 2 alone is negative.
                Assert.Equal(IonPolarity.Mixed, description.MSDetails.IonPolarity);
                // Scans 3 and 4 are in segment 2, so the chromatogram spans two time segments.
                Assert.Equal(2, ((IMSChromatogram)tic).TimeSegments.Count);
                Assert.Equal("ExtractChrom", tic.XYProcessingHistory.Steps.Single().Name);

                // BPC takes the largest y of each scan. TrueTIC gives the same sums as TIC for
                // these scans.
                Assert.Equal(new float[] { 20, 3, 7, 40 }, DataFile.Y(Read(dataAccess, new PSetExtractChrom { ChromatogramType = ChromType.BPC })[0]));
                Assert.Equal(new float[] { 35, 6, 10, 44 }, DataFile.Y(Read(dataAccess, new PSetExtractChrom { ChromatogramType = ChromType.TrueTIC })[0]));
                IChromatogram eic = Read(dataAccess, new PSetExtractChrom { ChromatogramType = ChromType.EIC, IncludeMassRanges = Ranges(Range(95, 105)) })[0];
                // The range 95–105 holds only m/z 100. Scan 3 has only 60 and 90, so it gives a 0
                // point rather than being dropped.
                Assert.Equal(new float[] { 10, 1, 0, 4 }, DataFile.Y(eic));
                Assert.Equal(95, ((ISpectralChromDescription)eic.Description).SignalRanges[0].Start);
            }
        }

        [Fact]
        public void AnEicHasOneChromatogramARangeUnlessOneForAllIsAsked()
        {
            using (DataFile file = Scans())
            {
                DataAccess dataAccess = file.Open();
                PSetExtractChrom pset = new PSetExtractChrom { ChromatogramType = ChromType.EIC, IncludeMassRanges = Ranges(Range(99, 101), Range(149, 151)) };
                IChromatogram[] each = Read(dataAccess, pset);
                Assert.Equal(new float[] { 10, 1, 0, 4 }, DataFile.Y(each[0]));
                Assert.Equal(new float[] { 20, 2, 0, 40 }, DataFile.Y(each[1]));
                pset.SingleChromatogram = true;
                // With SingleChromatogram set, the two ranges are summed point by point: 10+20=30,
                // 1+2=3, 0, and 4+40=44.
                Assert.Equal(new float[] { 30, 3, 0, 44 }, DataFile.Y(Read(dataAccess, pset).Single()));
            }
        }

        [Fact]
        public void ExtractsOneChromatogramAScanSegmentWhenAsked()
        {
            using (DataFile file = Scans())
            {
                DataAccess dataAccess = file.Open();
                IChromatogram[] bpc = Read(dataAccess, new PSetExtractChrom { ChromatogramType = ChromType.BpcTimeSegment, ExtractOneChromatogramPerScanSegment = true });
                // Segment 1 holds the scans at 0.1 and 0.2. The second chromatogram holds the base
                // peaks of scans 3 and 4.
                Assert.Equal(new[] { 0.1, 0.2 }, DataFile.X(bpc[0]));
                Assert.Equal(new float[] { 7, 40 }, DataFile.Y(bpc[1]));
                Assert.Equal(2, ((IMSChromDescription)bpc[1].Description).TimeSegmentNumber.Start);
                IChromatogram[] xic = Read(dataAccess, new PSetExtractChrom
                {
                    ChromatogramType = ChromType.XicScanSegment, ExtractOneChromatogramPerScanSegment = true, IncludeMassRanges = Ranges(Range(99, 101)),
                });
                // Split by segment, the 99–101 trace [10, 1, 0, 4] becomes [10, 1] and [0, 4].
                Assert.Equal(new float[] { 10, 1 }, DataFile.Y(xic[0]));
                Assert.Equal(new float[] { 0, 4 }, DataFile.Y(xic[1]));
            }
        }

        [Fact]
        public void TheFiltersSelectTheScans()
        {
            using (DataFile file = Scans())
            {
                DataAccess dataAccess = file.Open();
                // Applies one filter to a default parameter set and returns the times of the first
                // chromatogram, so each assert shows which scans pass that filter.
                Func<Action<PSetExtractChrom>, double[]> times = set =>
                {
                    PSetExtractChrom pset = new PSetExtractChrom();
                    set(pset);
                    return DataFile.X(Read(dataAccess, pset)[0]);
                };
                // Scan 3 is the only level 2 scan.
                Assert.Equal(new[] { 0.1, 0.2, 0.4 }, times(p => p.MSLevelFilter = MSLevel.MS));
                Assert.Equal(new[] { 0.3 }, times(p => p.MSScanTypeFilter = MSScanType.ProductIon));
                Assert.Equal(new[] { 0.2 }, times(p => p.IonPolarityFilter = IonPolarity.Negative));
                // Scans 3 and 4 both have fragmentor 150.
                Assert.Equal(new[] { 0.3, 0.4 }, times(p => p.FragmentorVoltage = Range(140, 160)));
                // Only scan 3 has a collision energy, and its value is 20.
                Assert.Equal(new[] { 0.3 }, times(p => p.CollisionEnergy = Range(15, 25)));
                Assert.Equal(new[] { 0.2, 0.3 }, times(p => p.ScanRange = Range(0.15, 0.35)));
                Assert.Equal(new[] { 0.3, 0.4 }, times(p => p.ScanSegmentNumber = Range(2, 2)));
                // Scans 1, 2 and 4 hold a peak at 150 but are not picked. This filter therefore
                // matches scan 3's precursor of 150, not the peaks.
                Assert.Equal(new[] { 0.3 }, times(p => p.MzOfInterestFilter = Ranges(Range(149, 151))));
            }
        }

        [Fact]
        public void ExcludedMassesAreLeftOut()
        {
            using (DataFile file = Scans())
            {
                DataAccess dataAccess = file.Open();
                PSetExcludeMass exclude = new PSetExcludeMass { ExcludeMassRanges = Ranges(Range(145, 155)) };
                // The ranges have no effect until ExcludeMasses is true.
                Assert.Equal(new float[] { 35, 6, 10, 44 }, DataFile.Y(Read(dataAccess, new PSetExtractChrom(), exclude)[0]));
                exclude.ExcludeMasses = true;
                IChromatogram tic = Read(dataAccess, new PSetExtractChrom(), exclude)[0];
                // Each scan loses its peak at m/z 150: 35−20=15, 6−2=4, scan 3 has no such peak,
                // and 44−40=4.
                Assert.Equal(new float[] { 15, 4, 10, 4 }, DataFile.Y(tic));
                Assert.True(((IMSChromDescription)tic.Description).MzRegionsWereExcluded);
            }
        }

        [Fact]
        public void InvalidParameterSetsAreRefused()
        {
            using (DataFile file = Scans())
            {
                DataAccess dataAccess = file.Open();
                // An EIC with no mass ranges fails validation. The other two messages equal the
                // texts that BUF holds for ScanType_Unspecified and Ionpolarity_Unassigned.
                InvalidDataException e = Assert.Throws<InvalidDataException>(() => Read(dataAccess, new PSetExtractChrom { ChromatogramType = ChromType.EIC }));
                Assert.Equal("The chromatogram extraction parameter set is not valid.", e.Message);
                e = Assert.Throws<InvalidDataException>(() => Read(dataAccess, new PSetExtractChrom { MSScanTypeFilter = MSScanType.Unspecified }));
                Assert.Equal("The MS scan type must be specified.", e.Message);
                e = Assert.Throws<InvalidDataException>(() => Read(dataAccess, new PSetExtractChrom { IonPolarityFilter = IonPolarity.Unassigned }));
                Assert.Equal("The ion polarity must be assigned.", e.Message);
            }
        }

        [Fact]
        public void ChromatogramsComeBackInTheCallersUnits()
        {
            using (DataFile file = Scans())
            {
                DataAccess dataAccess = file.Open();
                IDataAccess da = dataAccess;
                Assert.Throws<ArgumentNullException>(() => da.SetUnitValue(null));
                da.SetUnitValue(new PSetUnits { ChromXValueUnitType = DataUnit.Seconds, IonAbundanceUnitType = DataUnit.Percent });
                // The next assert shows that writing to the returned DataUnit object leaves the
                // units held by DataAccess at seconds.
                da.DataUnit.ChromXValueUnitType = DataUnit.Minutes;
                Assert.Equal(DataUnit.Seconds, da.DataUnit.ChromXValueUnitType);
                // 9–21 s is 0.15–0.35 min, which keeps scans 2 and 3.
                IChromatogram tic = Read(dataAccess, new PSetExtractChrom { ScanRange = Range(9, 21, DataUnit.Seconds) })[0];
                // 0.2 and 0.3 min become 12 and 18 s. Rounding absorbs the floating-point error of
                // the conversion.
                Assert.Equal(new[] { 12.0, 18.0 }, DataFile.X(tic).Select(x => Math.Round(x, 6)));
                // Percent is relative to the largest point: 6/10 gives 60 and 10/10 gives 100.
                Assert.Equal(new float[] { 60, 100 }, DataFile.Y(tic));
                Assert.Equal(DataUnit.Seconds, ((IXYData)tic).DataUnits.XUnit);
                Assert.Equal(DataUnit.Percent, ((IXYData)tic).DataUnits.YUnit);
            }
        }

        [Fact]
        public void CancelReturnsNoChromatogramAndProgressReachesTheCaller()
        {
            using (DataFile file = Scans())
            {
                DataAccess dataAccess = file.Open();
                List<ProgressStage> stages = new List<ProgressStage>();
                dataAccess.ProgressEvent += (sender, e) => stages.Add(e.ProgressStage);
                Read(dataAccess, new PSetExtractChrom());
                // These are the progress stages, in order, that reach a ProgressEvent subscriber
                // during one read.
                Assert.Equal(new[] { ProgressStage.Start, ProgressStage.Begin, ProgressStage.CallingFunction, ProgressStage.Begin, ProgressStage.End }, stages);
                dataAccess.CancelIndicator.Cancel = true;
                // Once Cancel is set, the read returns an empty array instead of throwing.
                Assert.Empty(Read(dataAccess, new PSetExtractChrom()));
            }
        }

        [Fact]
        public void ConvertsToAndFromTheBaseLayer()
        {
            using (DataFile file = Scans())
            {
                DataAccess dataAccess = file.Open();
                IDataAccess da = dataAccess;
                IBDAConversion conversion = dataAccess;
                da.SetUnitValue(new PSetUnits { ChromXValueUnitType = DataUnit.Seconds });
                IBDAChromFilter filter = conversion.ToBdaChromFilter(new PSetExtractChrom { ScanRange = Range(9, 21, DataUnit.Seconds) });
                // ToBdaChromFilter converts the range to minutes, so 9 s becomes 0.15 min.
                Assert.Equal(0.15, filter.ScanRange.Start, 6);
                Assert.Equal(DataUnit.Minutes, filter.ScanRange.DataUnit);
                // The base layer works in minutes and returns scans 2 and 3 unconverted.
                IBDAChromData data = ((IBDAReadChromatogram)da.BaseDataAccess).GetChromatogram(filter, null)[0];
                Assert.Equal(new[] { 0.2, 0.3 }, data.XArray);
                // FromBdaChromData converts X back to the caller's seconds. Y stays at the counts
                // 6 and 10 because only the X unit was set.
                IChromatogram tic = conversion.FromBdaChromData(data);
                Assert.Equal(new[] { 12.0, 18.0 }, DataFile.X(tic).Select(x => Math.Round(x, 6)));
                Assert.Equal(new float[] { 6, 10 }, DataFile.Y(tic));
            }
        }
    }
}

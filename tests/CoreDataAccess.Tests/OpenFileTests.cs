/*
 * Exercises opening an acquisition folder through DataAccess and reading what the open file
 * reports: its TIC, overview tables, time segments, progress events, refreshed scan counts and
 * storage choice. Each test builds a folder with the DataFile fixture, then writes and opens it.
 * Most reads go through the IDataAccess or IReadChromatogram interfaces that DataAccess
 * implements. OpenDataFile must come before any read. A read before opening, or after a failed
 * open, throws InvalidOperationException. Each fixture is disposed by its using block.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Agilent.MassSpectrometry.DataAnalysis;
using Xunit;

namespace CoreDataAccess.Tests
{
    public class OpenFileTests
    {
        /// <summary>
        /// The TIC sums each scan's abundances, with X taken from the retention times 0.1 and 0.2.
        /// Scan 1 gives 10 + 5 = 15 and scan 2 gives 30 + 15 = 45.
        /// </summary>
        [Fact]
        public void ReadsTheTicOfAFile()
        {
            using (DataFile file = new DataFile().Scan(1, 0.1, "100 200", "10 5").Scan(2, 0.2, "100 200", "30 15"))
            {
                DataAccess dataAccess = new DataAccess();
                ((IDataAccess)dataAccess).OpenDataFile(file.Write());
                IChromatogram[] tic = ((IReadChromatogram)dataAccess).ReadChromatogram(new PSetExtractChrom { ChromatogramType = ChromType.TIC });
                Assert.Equal(new[] { 0.1, 0.2 }, DataFile.X(tic[0]));
                Assert.Equal(new float[] { 15, 45 }, DataFile.Y(tic[0]));
            }
        }

        /// <summary>
        /// The refusal is checked by its exact message text, so rewording that message in
        /// DataAccess breaks this test.
        /// </summary>
        [Fact]
        public void ReadingBeforeOpeningIsRefused()
        {
            IReadChromatogram dataAccess = new DataAccess();
            InvalidOperationException e = Assert.Throws<InvalidOperationException>(() => dataAccess.ReadChromatogram(new PSetExtractChrom()));
            Assert.Equal("OpenDataFile must be called first.", e.Message);
        }

        /// <summary>
        /// Builds a two-segment file. Scans 1 and 2 form segment 1 with method 1, and scan 3 forms
        /// segment 2 with method 3. A diode array is added as a device, and segment 2 carries one
        /// element name. Several tests below depend on these exact times and masses.
        /// </summary>
        private static DataFile TwoSegments()
        {
            return new DataFile()
                .Add("Device", new { name = "DAD", type = "DiodeArrayDetector", ordinal = 1 })
                .Scan(1, 0.1, "100 150", "10 20", new { segment = 1, method = 1 })
                .Scan(2, 0.2, "100 150", "30 40", new { segment = 1, method = 1 })
                .Scan(3, 0.4, "120 300", "5 6", new { segment = 2, method = 3 })
                .Add("Element", new { segment = 2, mass = 120, name = "Sn" });
        }

        /// <summary>
        /// The expected values trace back to TwoSegments. The mass limits 100 and 300 are the
        /// lowest and highest m/z of any scan. Each base-peak mass is the m/z with the larger
        /// abundance: 150 in scans 1 and 2 (20 and 40) and 300 in scan 3 (6 over 5).
        /// </summary>
        [Fact]
        public void ReadsTheOverviewOfAFile()
        {
            using (DataFile file = TwoSegments())
            {
                DataAccess dataAccess = file.Open();
                IDataAccess da = dataAccess;
                Assert.True(da.IsFileOpen());
                Assert.True(da.IsAcquisitionStatusComplete());
                Assert.Equal(file.Name, da.DataFileName);
                // The MS device is listed as QTOF1, ahead of the added diode array, which displays
                // as DAD1.
                Assert.Equal(new[] { "QTOF1", "DAD1" },
                    da.FileInformation.GetDeviceTable(StoredDataType.ScanRecord).Rows.Cast<DataRow>().Select(r => (string)r["DisplayName"]));
                Assert.Equal(new[] { 1, 3 }, da.FileInformation.MSScanFileInformation.ScanMethodNumbers);
                Assert.Equal(100, da.MassRangesOverallLimit.Min);
                Assert.Equal(300, da.MassRangesOverallLimit.Max);
                Assert.Equal(new[] { 0.1, 0.2, 0.4 }, da.BaseDataAccess.AcquisitionMetaData.RetentionTimeArray);
                Assert.Equal(new[] { 150.0, 150.0, 300.0 }, da.BaseDataAccess.AcquisitionMetaData.BPMassArray);
                Assert.Equal(60.0, da.AcquisitionMetaData.Convert(DataUnit.Minutes, DataUnit.Seconds, 1.0));
                da.SchemaDefaultDirectory = "schemas";
                Assert.Equal("schemas", da.SchemaDefaultDirectory);
                // The MS scan directory size is expected to equal the length of the fixture's
                // AcqData.xml alone.
                Assert.Equal(new FileInfo(Path.Combine(file.Name, "AcqData", "AcqData.xml")).Length, DataAccess.GetMsScanDirSize(file.Name));
                // A file that is not of the triple quad type gives no acquisition method reader.
                // The last test covers one that does.
                Assert.Null(dataAccess.GetQqqAcqMethodReader());
                da.CloseDataFile();
                Assert.False(da.IsFileOpen());
            }
        }

        /// <summary>
        /// Segment 2 holds only scan 3, so its range starts and ends at 0.4. Segment 1 spans the
        /// times of scans 1 and 2, from 0.1 to 0.2.
        /// </summary>
        [Fact]
        public void ReadsTheTimeSegments()
        {
            using (DataFile file = TwoSegments())
            {
                DataAccess dataAccess = file.Open();
                IDataAccess da = dataAccess;
                RangeCollection ranges = da.GetTimeSegmentRanges();
                Assert.Equal(2, ranges.Count);
                Assert.Equal(new[] { 0.1, 0.2, 0.4, 0.4 }, new[] { ranges[0].Start, ranges[0].End, ranges[1].Start, ranges[1].End });
                Assert.Equal(DataUnit.Minutes, ranges[1].DataUnit);
                Assert.Equal(DataValueType.StartEnd, ranges[1].DataValueType);
                Assert.Equal(3, ranges[1].PrecisionDigits);
                int scans;
                // Segment IDs follow the segment numbers given to the scans, starting at 1, so
                // segment 1 reports 2 scans ending at 0.2.
                IRange first = da.GetTimeSegmentDetails(1, out scans);
                Assert.Equal(2, scans);
                Assert.Equal(0.2, first.End);
                Assert.Equal(new[] { 1, 2 }, dataAccess.GetTimeSegmentsIDArray());
                // Element names are looked up per segment and keyed by mass, so segment 2 maps 120
                // to Sn while segment 1 has none.
                Assert.Equal("Sn", da.GetElementNameCollection(2)[120]);
                Assert.Empty(da.GetElementNameCollection(1));
            }
        }

        /// <summary>
        /// The file is written as incomplete so that refreshing checks it for growth. The first
        /// refresh finds nothing new. After scan 4 is appended and the file rewritten, the second
        /// refresh reports new data.
        /// </summary>
        [Fact]
        public void RefreshFindsTheScansAddedSinceTheFileWasRead()
        {
            using (DataFile file = TwoSegments())
            {
                file.Root.SetAttributeValue("complete", "false");
                IDataAccess da = file.Open();
                bool isNew;
                da.RefreshDataFile(out isNew);
                Assert.False(isNew);
                Assert.False(da.IsAcquisitionStatusComplete());
                // Scan 4 names no segment, and the test expects it to count into segment 1,
                // raising that segment from 2 to 3 scans.
                file.Scan(4, 0.5, "100", "1").Write();
                da.RefreshDataFile(out isNew);
                Assert.True(isNew);
                int scans;
                da.GetTimeSegmentDetails(1, out scans);
                Assert.Equal(3, scans);
            }
        }

        [Fact]
        public void OpeningReportsItsProgress()
        {
            using (DataFile file = TwoSegments())
            {
                DataAccess dataAccess = new DataAccess();
                List<ProgressEventArgs> events = new List<ProgressEventArgs>();
                dataAccess.ProgressEvent += (sender, e) => events.Add(e);
                ((IDataAccess)dataAccess).OpenDataFile(file.Write(), false);
                // The open raises five events, and their stages and percentages 0, 40, 80, 81 and
                // 100 are pinned exactly. Adding or reordering stages in the open breaks this
                // test.
                Assert.Equal(new[] { ProgressStage.Beginning, ProgressStage.CallingFunction, ProgressStage.CallingFunction, ProgressStage.Interim, ProgressStage.Done },
                    events.Select(e => e.ProgressStage));
                Assert.Equal(new[] { 0, 40, 80, 81, 100 }, events.Select(e => e.PercentComplete));
            }
        }

        [Fact]
        public void OpeningAMissingFolderThrowsAndLeavesTheFileClosed()
        {
            IDataAccess da = new DataAccess();
            // Any IOException subtype satisfies the check. Afterwards the instance is still
            // closed, and reads throw InvalidOperationException just as before any open.
            Assert.ThrowsAny<IOException>(() => da.OpenDataFile(Path.Combine(Path.GetTempPath(), "missing.d")));
            Assert.False(da.IsFileOpen());
            Assert.Throws<InvalidOperationException>(() => da.GetTimeSegmentRanges());
        }

        [Fact]
        public void DefaultStorageMeansTheStorageTypeToUse()
        {
            // Scan 1 is stored as profile and scan 2 as peak, so asking for peak storage leaves
            // only scan 2's time 0.2 in the TIC.
            using (DataFile file = new DataFile().Scan(1, 0.1, "100", "10", new { storage = "Profile" }).Scan(2, 0.2, "100", "20", new { storage = "Peak" }))
            {
                DataAccess dataAccess = file.Open();
                IDataAccess da = dataAccess;
                da.DesiredMSStorageTypeToUse = DesiredMSStorageType.Peak;
                Assert.Equal(DesiredMSStorageType.Peak, da.DesiredMSStorageTypeToUse);
                IChromatogram tic = ((IReadChromatogram)dataAccess).ReadChromatogram(new PSetExtractChrom())[0];
                Assert.Equal(new[] { 0.2 }, DataFile.X(tic));
            }
        }

        [Fact]
        public void ATripleQuadFileHasAnAcquisitionMethodReader()
        {
            // The instrument type passed to the fixture makes this a triple quad file, for which a
            // method reader is returned, bound to the same folder.
            using (DataFile file = new DataFile("TandemQuadrupole").Scan(1, 0.1, "100", "10"))
            {
                Assert.Equal(file.Name, file.Open().GetQqqAcqMethodReader().DataFileName);
            }
        }
    }
}

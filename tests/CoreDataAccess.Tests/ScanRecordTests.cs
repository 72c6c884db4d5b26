/*
 * Tests the scan records of a file with one MS scan and two product-ion scans, of which only scan
 * 2 names a parent. Records can be listed by scan type, and data-dependent scans are those with a
 * parent scan. The scan rejection flag table survives a close and reopen only after it has been
 * persisted.
 */
using System.Data;
using System.Linq;
using Agilent.MassSpectrometry.DataAnalysis;
using Xunit;

namespace CoreDataAccess.Tests
{
    public class ScanRecordTests
    {
        /// <summary>
        /// Scan 2 is a product-ion scan of 150 with parent scan 1. Scan 3 is a product-ion scan of
        /// 100 with no parent, so it is not data dependent.
        /// </summary>
        private static DataFile WithDataDependentScan()
        {
            return new DataFile()
                .Scan(1, 0.1, "100 150", "10 20")
                .Scan(2, 0.2, "60 90", "6 9", new { level = 2, type = "ProductIon", precursor = 150, parent = 1, ce = 20 })
                .Scan(3, 0.3, "60 90", "6 9", new { level = 2, type = "ProductIon", precursor = 100, ce = 20 });
        }

        [Fact]
        public void ReadsTheScanRecordsOfAScanType()
        {
            using (DataFile file = WithDataDependentScan())
            {
                IDataAccess da = file.Open();
                Assert.Equal(new[] { 1, 2, 3 }, da.GetScanRecordsInfo(MSScanType.All).Select(r => r.ScanID));
                // The first product-ion record is scan 2, and its precursor 150 appears as the
                // start of its first m/z-of-interest range.
                MSOverallScanRecordInfo msms = da.GetScanRecordsInfo(MSScanType.ProductIon).First();
                Assert.Equal(2, msms.ScanID);
                Assert.Equal(MSLevel.MSMS, msms.MSLevel);
                Assert.Equal(20, msms.CollisionEnergy);
                Assert.Equal(150, msms.MzOfInterestRanges[0].Start);
            }
        }

        [Fact]
        public void DataDependentScansAreTheMSMSScansThatHaveAParent()
        {
            using (DataFile file = WithDataDependentScan())
            {
                IDataAccess da = file.Open();
                Assert.True(da.IsDataDependentScanInfoPresent());
                MSOverallScanRecordInfo record = da.GetDataDependentScanInfo().Single();
                Assert.Equal(new[] { 2, 1 }, new[] { record.ScanID, record.ParentScanID });
            }
            // A file with only an MS1 scan reports no data-dependent info and an empty list.
            using (DataFile file = new DataFile().Scan(1, 0.1, "100", "10"))
            {
                IDataAccess da = file.Open();
                Assert.False(da.IsDataDependentScanInfoPresent());
                Assert.Empty(da.GetDataDependentScanInfo());
            }
        }

        [Fact]
        public void TheFileKeepsThePersistedScanRejectionFlags()
        {
            using (DataFile file = WithDataDependentScan())
            {
                IDataAccess da = file.Open();
                DataTable flags = da.ScanRejectionFlagValueTable;
                // The row marks scan 2 with flag value 1, and it reaches the file only through
                // PersistScanRejectionFlagValueTable.
                flags.Rows.Add(2, 1);
                da.ScanRejectionFlagValueTable = flags;
                da.PersistScanRejectionFlagValueTable();
                da.CloseDataFile();
                da.OpenDataFile(file.Name);
                DataRow row = da.ScanRejectionFlagValueTable.Rows.Cast<DataRow>().Single();
                Assert.Equal(new object[] { 2, 1 }, row.ItemArray);

                // Clearing without persisting changes only the open instance, so the reopened file
                // still holds the row. Clearing and then persisting empties the table on disk.
                da.ClearScanRejectionFlagValueTable();
                da.CloseDataFile();
                da.OpenDataFile(file.Name);
                Assert.Single(da.ScanRejectionFlagValueTable.Rows);
                da.ClearScanRejectionFlagValueTable();
                da.PersistScanRejectionFlagValueTable();
                da.CloseDataFile();
                da.OpenDataFile(file.Name);
                Assert.Empty(da.ScanRejectionFlagValueTable.Rows);
            }
        }
    }
}

using System;
using Agilent.MassSpectrometry.DataAnalysis;
using Xunit;

namespace CoreDataAccess.Tests
{
    public class OpenFileTests
    {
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

        [Fact]
        public void ReadingBeforeOpeningIsRefused()
        {
            IReadChromatogram dataAccess = new DataAccess();
            InvalidOperationException e = Assert.Throws<InvalidOperationException>(() => dataAccess.ReadChromatogram(new PSetExtractChrom()));
            Assert.Equal("OpenDataFile must be called first.", e.Message);
        }
    }
}

/*
 * Checks that a user TOF calibration replaces the file's own calibration for spectra of one ion
 * polarity and stays after closing and reopening the file. Each test builds a data file with a
 * positive and a negative calibration row and one scan per polarity. It then saves, clears or
 * refuses a user calibration and reads the coefficient A back from the TOF spectrum's calibration.
 */
using System;
using System.Linq;
using Agilent.MassSpectrometry;
using Agilent.MassSpectrometry.DataAnalysis;
using Xunit;

namespace CoreDataAccess.Tests
{
    public class UserCalibrationTests
    {
        /// <summary>
        /// Scan 1 sets no polarity, yet the tests read it as the positive spectrum; the file
        /// calibrations give A = 1.25 for positive and 1.5 for negative.
        /// </summary>
        private static DataFile BothPolarities()
        {
            return new DataFile()
                .Add("Calibration", new { polarity = "Positive", a = 1.25, t0 = 0.5 })
                .Add("Calibration", new { polarity = "Negative", a = 1.5, t0 = 0.25 })
                .Scan(1, 0.1, "100 150", "10 20")
                .Scan(2, 0.2, "100 150", "30 40", new { polarity = "Negative" });
        }

        private static ISpectrum Tof(DataAccess dataAccess, IonPolarity polarity)
        {
            PSetExtractSpectrum pset = new PSetExtractSpectrum { SpectrumType = SpecType.TOFMS, IonPolarityFilter = polarity };
            // Single throws unless the polarity filter matches exactly one spectrum.
            return ((IReadSpectra)dataAccess).ReadSpectrum(pset).Single();
        }

        private static double CalibrationA(DataAccess dataAccess, IonPolarity polarity)
        {
            // Assumes the spectrum is a TofSpectrum whose calibration is a PSetTofCalibration.
            return ((PSetTofCalibration)((TofSpectrum)Tof(dataAccess, polarity)).Calibration).InnerCalibration.A;
        }

        private static PSetTofCalibration Calibration(IonPolarity polarity)
        {
            // A = 2.0 differs from both file values, so a read of 2.0 can only come from the user
            // calibration.
            return new PSetTofCalibration(new WtcCalibration(2.0, 0.1)) { IonPolarity = polarity };
        }

        [Fact]
        public void TheSavedCalibrationStaysAndTofSpectraCarryIt()
        {
            using (DataFile file = BothPolarities())
            {
                DataAccess dataAccess = file.Open();
                IUserCalibration calibration = dataAccess;
                Assert.False(calibration.IsUserCalibrationPresent());
                calibration.SaveUserCalibration(Calibration(IonPolarity.Positive));
                ((IDataAccess)dataAccess).CloseDataFile();
                ((IDataAccess)dataAccess).OpenDataFile(file.Name);
                // A true result after the reopen shows the calibration was stored in the file.
                Assert.True(calibration.IsUserCalibrationPresent());
                Assert.Equal(2.0, CalibrationA(dataAccess, IonPolarity.Positive));
                // Saving for positive leaves the negative file calibration at 1.5.
                Assert.Equal(1.5, CalibrationA(dataAccess, IonPolarity.Negative));

                calibration.ClearUserCalibration();
                Assert.False(calibration.IsUserCalibrationPresent());
                // Clearing brings positive back to the file's 1.25.
                Assert.Equal(1.25, CalibrationA(dataAccess, IonPolarity.Positive));
            }
        }

        [Fact]
        public void ACalibrationSavedForSpectraGoesToTheirPolarity()
        {
            using (DataFile file = BothPolarities())
            {
                DataAccess dataAccess = file.Open();
                ((IUserCalibration)dataAccess).SaveUserCalibration(new[] { Tof(dataAccess, IonPolarity.Negative) }, Calibration(IonPolarity.Positive));
                // The spectra's polarity wins over the calibration's own Positive setting, so
                // negative gets 2.0.
                Assert.Equal(2.0, CalibrationA(dataAccess, IonPolarity.Negative));
                Assert.Equal(1.25, CalibrationA(dataAccess, IonPolarity.Positive));
            }
        }

        [Fact]
        public void ANullCalibrationOrSpectrumIsRefused()
        {
            using (DataFile file = BothPolarities())
            {
                IUserCalibration calibration = file.Open();
                Assert.Throws<ArgumentNullException>(() => calibration.SaveUserCalibration(null));
                Assert.Throws<ArgumentNullException>(() => calibration.SaveUserCalibration(new ISpectrum[] { null }, Calibration(IonPolarity.Positive)));
                // Neither refused call stored anything.
                Assert.False(calibration.IsUserCalibrationPresent());
            }
        }
    }
}

/*
 * Declares the contracts through which a caller works with a mass-spectrometry data file. They
 * cover opening, refreshing and closing the file; reading its time segments, scan records, device
 * delays and rejection flags; and extracting chromatograms, spectra, sample information,
 * instrument actuals and user calibrations. IDataAccess also hands out the underlying
 * IBDADataAccess. IBDAConversion translates between the caller's parameter-set and result types
 * (IPSet*, IChromatogram, ISpectrum) and the base layer's filter and data types. Long reads can be
 * interrupted through the cancel indicator that IInterruptAlgorithm exposes.
 */
using System.Data;
using System.Collections.Generic;

namespace Agilent.MassSpectrometry.DataAnalysis
{
    /// <summary>
    /// Opening a data file and reading its overview, time segments, scan records and device delays.
    /// </summary>
    public interface IDataAccess
    {
        bool IsFileOpen();
        bool IsAcquisitionStatusComplete();
        bool OpenDataFile(string fileName);
        bool OpenDataFile(string fileName, bool bOptimizeFileHandling);
        void CloseDataFile();
        /// <summary>
        /// Gives two separate outcomes: the bool result of the refresh itself, and, through the out
        /// argument, whether new data is present.
        /// </summary>
        bool RefreshDataFile(out bool isNewDataPresent);
        RangeCollection GetTimeSegmentRanges();
        /// <summary>
        /// Takes the same IPSetUnits type that DataUnit returns.
        /// </summary>
        void SetUnitValue(IPSetUnits psetUnits);
        IBDAFileInformation FileInformation { get; }
        DoubleParameterLimit MassRangesOverallLimit { get; }
        string DataFileName { get; }
        IPSetUnits DataUnit { get; }
        IAcqMetaData AcquisitionMetaData { get; }
        IBdaMsScanRecordCollection GetDataDependentScanInfo();
        /// <summary>
        /// Pairs with GetDataDependentScanInfo, so a caller can test for the collection before
        /// fetching it.
        /// </summary>
        bool IsDataDependentScanInfoPresent();
        void UpdateDelayInformation(IPSetDeviceDelayInfo psetDeviceDelay);
        /// <summary>
        /// Returns a bool alongside the delay as an out value, in the shape of the .NET try
        /// pattern.
        /// </summary>
        bool GetMsDeviceDelayTime(out double dDelay);
        IBdaMsScanRecordCollection GetScanRecordsInfo(MSScanType scanType);
        /// <summary>
        /// Settable, so a caller can swap in a whole table; the argument-less clear and persist
        /// methods below work on whatever table the implementation holds.
        /// </summary>
        DataTable ScanRejectionFlagValueTable { get; set; }
        void ClearScanRejectionFlagValueTable();
        void PersistScanRejectionFlagValueTable();
        /// <summary>
        /// The dictionary is keyed by double, so a lookup finds an entry only with the exact stored
        /// key value, with no tolerance.
        /// </summary>
        Dictionary<double, string> GetElementNameCollection(int timesegmentID);
        /// <summary>
        /// Returns the segment's range and, through the out argument, its scan count.
        /// </summary>
        IRange GetTimeSegmentDetails(int timesegmentID, out int numOfScans);
        string SchemaDefaultDirectory { get; set; }
        DesiredMSStorageType DesiredMSStorageTypeToUse { get; set; }
        IBDADataAccess BaseDataAccess { get; }
    }

    /// <summary>
    /// Reading chromatograms.
    /// </summary>
    public interface IReadChromatogram
    {
        /// <summary>
        /// Both overloads return an array, so one parameter set may yield several chromatograms;
        /// this one also takes an exclusion parameter set.
        /// </summary>
        IChromatogram[] ReadChromatogram(IPSetExtractChrom extractParamSet, IPSetExcludeMass excludeParamSet);
        IChromatogram[] ReadChromatogram(IPSetExtractChrom extractParamSet);
    }

    /// <summary>
    /// Reading spectra.
    /// </summary>
    public interface IReadSpectra
    {
        ISpectrum[] ReadSpectrum(IPSetPeakSpectrumExtraction psetApse, IPSetExtractSpectrum psetSpectrum,
            IChromatogram sourceChromatogram, ISpectrum[] backgroundSpectrum, long peakIndex);
        ISpectrum[] ReadSpectrum(IPSetExtractSpectrum psetSpectrum);
        /// <summary>
        /// Overloads without a DesiredMSStorageType argument leave the storage mode to the
        /// implementation; IDataAccess.DesiredMSStorageTypeToUse is a settable value of that type.
        /// </summary>
        ISpectrum[] ReadSpectrum(SpecType specType, int[] scanIDArray);
        ISpectrum[] ReadSpectrum(IPSetExtractSpectrum psetSpectrum, ISpectrum[] backgroundSpecArrayToSubtract);
        /// <summary>
        /// Addresses one scan by row index rather than by scan IDs, and returns a single spectrum
        /// instead of an array.
        /// </summary>
        ISpectrum ReadSpectrum(int rowIndex, bool bMassUnits);
        ISpectrum[] ReadSpectrum(SpecType specType, int[] scanIDArray, DesiredMSStorageType desiredStorageMode);
        ISpectrum ReadSpectrum(int rowIndex, bool bMassUnits, DesiredMSStorageType desiredStorageMode);
        ISpectrum[] ReadSpectrum(IPSetExtractSpectrum psetSpectrum, IPSetPeakSpectrumExtraction apseParameters, IPSetPeakID peakIDParam);
        ISpectrum[] ReadSpectrum(IPSetExtractSpectrum psetSpectrum, IPSetPeakSpectrumExtraction apseParameters,
            IPSetPeakID peakIDParam, IPSetRangeCollection startEndTimeRanges);
    }

    /// <summary>
    /// Reading sample information.
    /// </summary>
    public interface ISample
    {
        DataSet GetSampleData(string internalNamePrefix);
        DataSet GetSampleData(SampleCategory category);
        string GetSampleValue(string internalName);
    }

    /// <summary>
    /// Reading instrument actuals.
    /// </summary>
    public interface IActuals
    {
        bool IsActualsPresent();
        string[] GetActualNames();
        /// <summary>
        /// Hands back the named actual as an x array and a y array through out arguments.
        /// </summary>
        void GetActualValue(string actualDisplayName, out double[] xArray, out double[] yArray);
        DataSet GetActuals(double inputValue);
    }

    /// <summary>
    /// Saving and clearing a user mass calibration.
    /// </summary>
    public interface IUserCalibration
    {
        bool IsUserCalibrationPresent();
        void ClearUserCalibration();
        void SaveUserCalibration(ISpectrum[] specArray, IPSetTofCalibration psetTofCalib);
        void SaveUserCalibration(IPSetTofCalibration psetTofCalib);
    }

    /// <summary>
    /// Conversion between the caller's objects and those of the base data access.
    /// </summary>
    public interface IBDAConversion
    {
        IChromatogram FromBdaChromData(IBDAChromData chromData);
        ISpectrum FromBdaSpecData(IBDASpecData iSpecData);
        IBDAPeakSpecFilter ToBdaPeakSpecFilter(IPSetPeakSpectrumExtraction psetApse, SpecType specType, MSLevel msLevel);
        IBDAChromFilter ToBdaChromFilter(IPSetExtractChrom psetChrom);
        IBDAPeakSpectrumParameters ToBdaPeakSpectrumParameters(IPSetPeakSpectrumExtraction psetApse, IPSetExtractSpectrum psetSpectrum,
            IChromatogram sourceChromatogram, ISpectrum[] backgroundSpectrum, int peakIndex);
        IBDAPeakSpectrumParameters ToBdaPeakSpectrumParameters(IBDAPeakSpecFilter peakSpecFilter, IBDASpecFilter specFilter,
            IBDAChromData chromData, ILwChromPeakList chromPeakList, int peakIndex);
        IBDASpecFilter ToBdaSpecFilter(IPSetExtractSpectrum psetSpectrum);
    }

    /// <summary>
    /// Interrupting a running algorithm.
    /// </summary>
    public interface IInterruptAlgorithm
    {
        CancelIndicator CancelIndicator { get; set; }
    }
}

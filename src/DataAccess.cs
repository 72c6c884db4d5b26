/*
 * Wraps a lower-level data access object so callers can open one acquisition data file and read
 * chromatograms, spectra, sample data, actuals, scan records and calibration state from it.
 * OpenDataFile must succeed first: it opens the underlying file, builds acquisition metadata,
 * loads the device table with two added user-delay columns, and passes metadata and table to the
 * unit converter manager and the chromatogram and spectrum helpers before it marks the file open.
 * Read calls take one shared lock and check the open flag, then delegate to the lower object or a
 * helper, which share the same unit converter manager. Close, CloseDataFile and Cleanup clear the
 * open flag and release file state. Progress is reported through an event whose handler list is
 * updated without the lock.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace Agilent.MassSpectrometry.DataAnalysis
{
    public sealed class DataAccess : DisposableBase, IDataAccess, IReadChromatogram, IReadSpectra,
        ISample, IActuals,
        IUserCalibration, IBDAConversion, IInterruptAlgorithm
    {        
        #region "Constructor"
        /// <summary>
        /// Creates the inner access object, the unit converter manager and the cancel indicator. It
        /// then builds the event sink and both helpers on that same inner object, and gives both
        /// helpers the same converter manager, so unit and delay settings made through this class
        /// apply to chromatogram and spectrum reads alike. No file is opened here.
        /// </summary>
        public DataAccess()
        {
            m_BaseDataAccess = new BDADataAccess();
            m_UnitConverterMgr = new UnitConverterMgr();
            m_CancelIndicator = new CancelIndicator();
            m_BDAEventSink = new BDAEventSink(this, m_BaseDataAccess as IBDAEvents);
            m_ChromatogramInfo = new ChromatogramInfo(this, m_BaseDataAccess, m_UnitConverterMgr);
            m_SpectrumInfo = new SpectrumInfo(m_BaseDataAccess, m_UnitConverterMgr);
        }
        #endregion "Constructor"

        #region "Destructor"
        /// <summary>
        /// Runs under the lock so it cannot overlap a read or an open. Close must come before the
        /// helper fields are set to null, because Close only closes helpers that are still
        /// referenced. Setting them to null first would skip their Close calls. Any exception is
        /// traced and rethrown unchanged.
        /// </summary>
        protected override void Cleanup()
        {
            try
            {
                lock (_lock)
                {
                    Close();
                    
                    m_ChromatogramInfo = null;
                    m_SpectrumInfo = null;
                    m_UnitConverterMgr = null;
                    if (m_BDAEventSink != null)
                    {
                        // Progress tracking is stopped before the sink reference is dropped;
                        // afterwards the sink can no longer be reached through BDAEventSink.
                        m_BDAEventSink.StopTrackingProgress();
                        m_BDAEventSink = null;
                    }
                    m_BaseDataAccess = null;
                    base.Cleanup();
                }
            }
            catch (Exception ex)
            {
                BUF.DumpTrace(ex);
                throw;
            }
        }
        #endregion "Destructor"

        #region "private and internal member functions"
        /// <summary>
        /// Does not take the lock itself; every caller shown already holds it. The open flag is
        /// cleared first, so from this point every call that checks ValidateFileOpen throws, even
        /// if a later step fails. Each null check lets Close run safely before any open, after a
        /// failed open, or during Cleanup.
        /// </summary>
        private void Close()
        {
            m_bFileOpen = false;
            m_AcqMetaData = null;
            m_DevicesTable = null;

            if (m_ChromatogramInfo != null)
            {
                m_ChromatogramInfo.Close();
            }
            if (m_SpectrumInfo != null)
            {
                m_SpectrumInfo.Close();
            }
            if (m_UnitConverterMgr != null)
            {
                m_UnitConverterMgr.Close();
            }
            if (m_BaseDataAccess != null)
            {
                m_BaseDataAccess.CloseDataFile();
            }
        }

        /// <summary>
        /// Throws InvalidOperationException while the open flag is false: before any successful
        /// OpenDataFile, after Close or CloseDataFile, or after an open that failed.
        /// </summary>
        internal void ValidateFileOpen()
        {
            if (!m_bFileOpen)
            {
                throw new InvalidOperationException(Resources.Open_Data_File_Not_Called);
            }
        }

        /// <summary>
        /// Packs stage, message and percentage into one event argument object and raises
        /// ProgressEvent with this instance as sender. In OpenDataFile the percentage runs 0, then
        /// 81, then 100.
        /// </summary>
        internal void NotifyFunctionProgress(ProgressStage stage, 
            string message, int intPctComplete)
        {
            ProgressEventArgs evt = new ProgressEventArgs(stage, message, intPctComplete);
            EventHelper.FireEventSynchronously(m_ProgressEvent, this, evt);
        }

        #endregion "private and internal member functions"

        #region "IDataAccess interface"
        bool IDataAccess.IsFileOpen()
        {
            return m_bFileOpen;
        }

        bool IDataAccess.IsAcquisitionStatusComplete()
        {
            return m_BaseDataAccess.IsAcquisitionStatusComplete();
        }

        /// <summary>
        /// Defaults bOptimizeFileHandling to true and delegates to the two-argument overload, so
        /// both overloads share one locked code path.
        /// </summary>
        bool IDataAccess.OpenDataFile(string fileName)
        {
            return ((IDataAccess)this).OpenDataFile(fileName, true);
        }

        /// <summary>
        /// The whole open runs under the lock, so no read can see a half-built device table or
        /// metadata object.
        /// </summary>
        bool IDataAccess.OpenDataFile(string fileName, bool bOptimizeFileHandling)
        {
            lock (_lock)
            {
                int intPctComplete = 0;
                try
                {
                    // Sets up progress tracking with the bounds 1 and 81 while intPctComplete is
                    // still 0. After the inner open returns, the percentage is fixed at 81, and
                    // the finally block later reports 100.
                    m_BDAEventSink.InitializeTrackingProgress(1, 81, ref intPctComplete);
                    NotifyFunctionProgress(ProgressStage.Beginning, Resources.Starting, intPctComplete);
                    // Clearing the flag before the inner open means any failure below leaves the
                    // instance reported as closed.
                    m_bFileOpen = false;
                    // The inner result is returned unchanged at the end, but the open flag is set
                    // to true whenever no exception occurs, whether ret is true or false.
                    bool ret = m_BaseDataAccess.OpenDataFile(fileName, bOptimizeFileHandling);
                    intPctComplete = 81;
                    NotifyFunctionProgress(ProgressStage.Interim, Resources.Opening_File_And_Reading_Data, intPctComplete);
                    IBDAAcquisitionData acqData = m_BaseDataAccess.AcquisitionMetaData;
                    // A new metadata object is made on each open; RefreshDataFile later updates
                    // this same instance instead of replacing it.
                    m_AcqMetaData = new AcquisitionMetaData();
                    if (acqData != null)
                    {
                        m_AcqMetaData.SetData(acqData.RetentionTimeArray, acqData.BPMassArray, acqData.PointCount);
                    }
                    else
                    {
                        // With no acquisition data, the metadata gets a two-point series: x values
                        // 0.0 and 1.0, and y values 0.0 and 0.0 from the default contents of a new
                        // double array.
                        double[] xArray = new double[] {0.0, 1.0};
                        double[] yArray = new double[xArray.Length];
                        m_AcqMetaData.SetData(xArray, yArray, xArray.Length);
                    }
                    // Set meta-data related information and info needed for the unit conversion
                    BDADataAccess bda = m_BaseDataAccess as BDADataAccess;
                    m_DevicesTable = bda.GetDeviceTable();
                    // Each existing device row reads UserDelay as 0.0 and UserDelayUsed as false
                    // until UpdateDelayInformation writes values for that device.
                    DataColumn dataColUserDelay = new DataColumn("UserDelay", typeof(double));
                    dataColUserDelay.DefaultValue = 0.0;
                    m_DevicesTable.Columns.Add(dataColUserDelay);
                    DataColumn dataColUserDelayUsed = new DataColumn("UserDelayUsed", typeof(bool));
                    dataColUserDelayUsed.DefaultValue = false;
                    m_DevicesTable.Columns.Add(dataColUserDelayUsed);

                    // The helpers and the converter manager get the new metadata and device table
                    // before the open flag is set, so no read passes ValidateFileOpen while they
                    // still hold the previous file's data.
                    m_ChromatogramInfo.AcquisitionMetaData = m_AcqMetaData;
                    m_UnitConverterMgr.SetAcquisitionMetaDataDeviceTable(m_AcqMetaData, m_DevicesTable);
                    m_SpectrumInfo.AcquisitionMetaData = m_AcqMetaData;
                    m_bFileOpen = true;
                    return ret;
                }
                catch (System.Exception ex)
                {
                    // The check compares the exact full type name. Only a plain
                    // OperationCanceledException keeps the file open; any other exception type,
                    // including subclasses of it, closes the file before being rethrown.
                    System.Type t = ex.GetType();
                    // Do not close the file, we could be aborting from a previous action 
                    // being canceled.
                    //
                    if (t.FullName != "System.OperationCanceledException")
                    {
                        Close();
                    }
                    throw;
                }
                finally
                {
                    // The finally block runs on success and on failure, so listeners always get a
                    // Done stage at 100 percent, even when the exception is rethrown.
                    intPctComplete = 100;
                    NotifyFunctionProgress(ProgressStage.Done, Resources.Done_Opening_File, intPctComplete);
                }
            }
        }

        /// <summary>
        /// Close under the lock, so it cannot run while a read is in progress. Calling it again
        /// when already closed repeats the close calls on each part that is still referenced.
        /// </summary>
        void IDataAccess.CloseDataFile()
        {
            lock (_lock)
            {
                Close();
            }
        }

        /// <summary>
        /// Needs an open file. New data is written into the existing metadata object, so callers
        /// that kept the reference from AcquisitionMetaData now hold the refreshed series. If the
        /// inner object reports no acquisition data, the earlier series stays as it was.
        /// </summary>
        bool IDataAccess.RefreshDataFile(out bool isNewDataPresent)
        {
            bool ret;
            lock (_lock)
            {
                try
                {
                    ValidateFileOpen();
                    ret = m_BaseDataAccess.RefreshDataFile(out isNewDataPresent);
                    IBDAAcquisitionData acqData = m_BaseDataAccess.AcquisitionMetaData;
                    if (acqData != null)
                    {
                        m_AcqMetaData.SetData(acqData.RetentionTimeArray, acqData.BPMassArray, acqData.PointCount);
                    }
                }
                catch
                {
                    throw;
                }
            }
            return ret;
        }

        #region "TimeSegments"
        /// <summary>
        /// The inner ranges are turned into a collection and then marked by the converter manager
        /// as minute values of the StartEnd kind before they are returned.
        /// </summary>
        RangeCollection IDataAccess.GetTimeSegmentRanges()
        {
            RangeCollection ret;
            lock (_lock)
            {
                try
                {
                    ValidateFileOpen();
                    IRange[] rangeArray = m_BaseDataAccess.GetTimeSegmentRanges();
                    ret = BaseConverter.ConvertArrayToRangeCollectionNoClone(rangeArray);
                    m_UnitConverterMgr.SetUnitsPrecisionAndType(
                        ref ret, DataUnit.Minute, DataValueType.StartEnd);
                }
                catch
                {
                    throw;
                }
            }
            return ret;
        }
        #endregion "TimeSegments"

        /// <summary>
        /// Has no open check, so units can be set before a file is opened. They go to the converter
        /// manager shared by both helpers.
        /// </summary>
        void IDataAccess.SetUnitValue(IPSetUnits psetUnits)
        {
            lock (_lock)
            {
                m_UnitConverterMgr.SetUnitValue(psetUnits);
            }
        }

        #region "Public Properties"
        IBDAFileInformation IDataAccess.FileInformation
        {
            get
            {
                IBDAFileInformation fileInfo;
                lock (_lock)
                {
                    ValidateFileOpen();
                    fileInfo = m_BaseDataAccess.FileInformation;
                }
                return fileInfo;
            }
        }

        /// <summary>
        /// Copies only the start and end of the inner range into a new limit object.
        /// </summary>
        DoubleParameterLimit IDataAccess.MassRangesOverallLimit
        {
            get
            {
                DoubleParameterLimit limits;
                lock (_lock)
                {
                    ValidateFileOpen();
                    IRange r = m_BaseDataAccess.MassRangesOverallLimit;
                    limits = new DoubleParameterLimit(r.Start, r.End);
                }
                return limits;
            }
        }

        /// <summary>
        /// Reads the inner object directly, with no lock and no open check.
        /// </summary>
        string IDataAccess.DataFileName
        {
            get
            {
                return m_BaseDataAccess.DataFileName;
            }
        }

        IPSetUnits IDataAccess.DataUnit
        {
            get
            {
                return m_UnitConverterMgr.PSetDataUnits.Clone();
            }
        }

        /// <summary>
        /// Returns the shared metadata instance itself, the same one that RefreshDataFile later
        /// updates.
        /// </summary>
        IAcqMetaData IDataAccess.AcquisitionMetaData
        {
            get
            {
                IAcqMetaData ret;
                lock (_lock)
                {
                    ValidateFileOpen();
                    ret = m_AcqMetaData;
                }
                return ret;
            }
        }

        IBdaMsScanRecordCollection IDataAccess.GetDataDependentScanInfo()
        {
            IBdaMsScanRecordCollection ret;
            lock (_lock)
            {
                ValidateFileOpen();
                ret = m_BaseDataAccess.GetDataDependentScanInfo();
            }
            return ret;
        }

        bool IDataAccess.IsDataDependentScanInfoPresent()
        {
            bool ret;
            lock (_lock)
            {
                ValidateFileOpen();
                ret = m_BaseDataAccess.IsDataDependentScanInfoPresent();
            }
            return ret;
        }
            
        /// <summary>
        /// The open check runs before the try, so with no file the device table is never touched.
        /// Null entries in the set are skipped. For each other entry, the first matching device row
        /// gets its user delay and used flag. An MS device also pushes its delay to the converter
        /// manager, and every non-null entry sets DelayInitialized.
        /// </summary>
        void IDataAccess.UpdateDelayInformation(IPSetDeviceDelayInfo psetDeviceDelay)
        {
            lock (_lock)
            {
                System.Diagnostics.Trace.WriteLineIf(CGC.TS.TraceVerbose, Tm.Start);
                ValidateFileOpen();
                try
                {
                    // Step through the device collection, updating the UserDelay, and 
                    // UserDelayUsed columns in the device table.
                    foreach (DeviceDelayInfoParameter deviceDelayParam in psetDeviceDelay)
                    {
                        IDeviceDelayInfo ddi = deviceDelayParam.Value;
                        if (ddi != null)
                        {
                            DeviceType dType = ddi.DeviceType;
                            int nDevType = (int)dType;
                            long nOrdinalNumber = ddi.OrdinalNumber;
                            double userDelay = ddi.Delay;
                            bool userDelayUsed = ddi.Used;
                            // Builds a DataTable filter expression; for device type value 3 and
                            // ordinal number 1 it yields "(Type = 3 AND OrdinalNumber = 1)".
                            StringBuilder deviceSearch = new StringBuilder();
                            deviceSearch.Append("(");
                            deviceSearch.Append("Type");
                            deviceSearch.Append(" = ");
                            deviceSearch.Append(nDevType);
                            deviceSearch.Append(" AND ");
                            deviceSearch.Append("OrdinalNumber");
                            deviceSearch.Append(" = ");
                            deviceSearch.Append(nOrdinalNumber);
                            deviceSearch.Append(")");
                            DataRow[] devArray = m_DevicesTable.Select(deviceSearch.ToString());
                            // An unmatched device is only traced; it still passes the MS flag
                            // check and the DelayInitialized update below.
                            if (devArray.Length <= 0)
                            {
                                Trace.WriteLineIf(CGC.TS.TraceVerbose, 
                                    "Device not found for device type = " + dType +
                                    " and ordinal number = " + nOrdinalNumber); 
                            }
                            else
                            {
                                // If several rows match, only the first row returned by Select is
                                // updated.
                                DataRow dr = devArray[0];
                                dr["UserDelay"] = userDelay;
                                dr["UserDelayUsed"] = userDelayUsed;
                            }
                            bool isMSDevice;
                            bool isAD7Device;
                            BaseUtilities.GetDeviceTypeFlags(dType, out isMSDevice, out isAD7Device);
                            if (isMSDevice)
                            {
                                // Runs whether or not a device row was found, so the converter
                                // receives the MS delay even for a device missing from the table.
                                m_UnitConverterMgr.SetMSDeviceDelayInfo(userDelay, userDelayUsed);
                            }

                            // If any of the publicly exposed delays have been updated, flag that we've been 
                            // initialized.
                            m_UnitConverterMgr.DelayInitialized = true;
                        }
                    }
                }
                catch
                {
                    throw;
                }
                finally
                {
                    Trace.WriteLineIf(CGC.TS.TraceVerbose, Tm.Finish);
                }
            }            
        }

        /// <summary>
        /// Both the returned flag and dDelay come from the converter manager, which
        /// UpdateDelayInformation fills for MS devices.
        /// </summary>
        bool IDataAccess.GetMsDeviceDelayTime(out double dDelay)
        {
            bool bUserDelay;
            lock (_lock)
            {
                ValidateFileOpen();
                bUserDelay = m_UnitConverterMgr.GetMSDeviceDelayInfo(out dDelay);
            }
            return bUserDelay;
        }
        #endregion "Public Properties"

        #region "Data Dependent ScanRecords"
        IBdaMsScanRecordCollection IDataAccess.GetScanRecordsInfo(MSScanType scanType)
        {
            IBdaMsScanRecordCollection ret;
            lock (_lock)
            {
                try
                {
                    ValidateFileOpen();
                    ret = m_BaseDataAccess.GetScanRecordsInfo(scanType);
                }
                catch
                {
                    throw;
                }
            }
            return ret;
        }

        /// <summary>
        /// Both getter and setter pass straight through to the inner object under the lock.
        /// Clearing and persisting the table are separate calls below.
        /// </summary>
        DataTable IDataAccess.ScanRejectionFlagValueTable
        {
            get
            {
                DataTable ret;
                lock (_lock)
                {
                    ValidateFileOpen();
                    ret = m_BaseDataAccess.ScanRejectionFlagValueTable;
                }
                return ret;
            }
            set
            {
                lock (_lock)
                {
                    ValidateFileOpen();
                    m_BaseDataAccess.ScanRejectionFlagValueTable = value;
                }
            }
        }

        void IDataAccess.ClearScanRejectionFlagValueTable()
        {
            lock (_lock)
            {
                ValidateFileOpen();
                m_BaseDataAccess.ClearScanRejectionFlagValueTable();
            }
        }
        
        void IDataAccess.PersistScanRejectionFlagValueTable()
        {
            lock (_lock)
            {
                ValidateFileOpen();
                m_BaseDataAccess.PersistScanRejectionFlagValueTable();
            }
        }
        #endregion "Data Dependent ScanRecords"

        #region "Data Dependent Precursor List (Elements)"

        Dictionary<double, string> IDataAccess.GetElementNameCollection(int timesegmentID)
        {
            Dictionary<double, string> ret;
            lock (_lock)
            {
                ValidateFileOpen();
                ret = m_BaseDataAccess.GetElementNameCollection(timesegmentID);
            }
            return ret;
        }

        /// <summary>
        /// The inner range is changed in place through ref and marked as minute StartEnd values,
        /// matching GetTimeSegmentRanges; numOfScans comes straight from the inner call.
        /// </summary>
        IRange IDataAccess.GetTimeSegmentDetails(int timesegmentID, out int numOfScans)
        {
            IRange ret;
            lock (_lock)
            {
                ValidateFileOpen();
                IRange bdaRange = m_BaseDataAccess.GetTimeSegmentDetails(timesegmentID, out numOfScans);
                m_UnitConverterMgr.SetUnitsPrecisionAndType(
                    ref bdaRange, DataUnit.Minute, DataValueType.StartEnd);
                ret = bdaRange;
            }
            return ret;
        }

        /// <summary>
        /// Declared public rather than as an explicit interface member, so it can be called on the
        /// class itself. It still needs an open file.
        /// </summary>
        public int[] GetTimeSegmentsIDArray()
        {
            int[] arrTimeSegmentID;
            lock (_lock)
            {
                ValidateFileOpen();
                arrTimeSegmentID = m_BaseDataAccess.GetTimeSegmentsIDArray();
            }
            return arrTimeSegmentID;
        }

        #endregion "Data Dependent Precursor List (Elements)"

        /// <summary>
        /// Neither accessor locks or checks for an open file, so the directory can be set before
        /// OpenDataFile.
        /// </summary>
        string IDataAccess.SchemaDefaultDirectory
        {
            get
            {
                return m_BaseDataAccess.SchemaDefaultDirectory;
            }

            set
            {
                m_BaseDataAccess.SchemaDefaultDirectory = value;
            }
        }

        /// <summary>
        /// Only the setter takes the lock; neither accessor needs an open file.
        /// </summary>
        DesiredMSStorageType IDataAccess.DesiredMSStorageTypeToUse
        {
            get
            {
                return m_BaseDataAccess.DesiredMSStorageTypeToUse;
            }

            set
            {
                lock (_lock)
                {
                    m_BaseDataAccess.DesiredMSStorageTypeToUse = value;
                }
            }
        }

        /// <summary>
        /// Hands out the inner object; calls made through it skip both the lock and the open check
        /// of this class.
        /// </summary>
        IBDADataAccess IDataAccess.BaseDataAccess
        {
            get
            {
                return m_BaseDataAccess;
            }
        }
        #endregion "IDataAccess interface"

        #region "IReadChromatogram interface"
        IChromatogram[] IReadChromatogram.ReadChromatogram(IPSetExtractChrom extractParamSet, IPSetExcludeMass excludeParamSet)
        {
            IChromatogram[] results;
            lock (_lock)
            {
                ValidateFileOpen();
                results = m_ChromatogramInfo.ReadChromatogram(extractParamSet, excludeParamSet);
            }
            return results;
        }

        /// <summary>
        /// Same as the two-argument overload, with null passed for the excluded-mass set.
        /// </summary>
        IChromatogram[] IReadChromatogram.ReadChromatogram(IPSetExtractChrom extractParamSet)
        {
            IChromatogram[] results;
            lock (_lock)
            {
                ValidateFileOpen();
                results = m_ChromatogramInfo.ReadChromatogram(extractParamSet, null);
            }
            return results;
        }

        #endregion "IReadChromatogram interface"

        #region "IReadSpectra interface"
        /// <summary>
        /// Converts the parameter sets to inner peak-spectrum parameters through this class's own
        /// IBDAConversion implementation, reads through the inner object, then converts the results
        /// with mass sorting turned off. peakIndex is cast from long to int for the conversion.
        /// </summary>
        ISpectrum[] IReadSpectra.ReadSpectrum(
            IPSetPeakSpectrumExtraction psetApse,
            IPSetExtractSpectrum psetSpectrum,
            IChromatogram sourceChromatogram,
            ISpectrum[] backgroundSpectrum,
            long peakIndex)
        {
            ISpectrum[] specArr = null;
            lock (_lock)
            {
                ValidateFileOpen();
                IBDAPeakSpectrumParameters bdaPeakSpecFilter = ((IBDAConversion)this).ToBdaPeakSpectrumParameters(
                    psetApse, psetSpectrum, sourceChromatogram, backgroundSpectrum, (int)peakIndex);
                IBDASpecData[] specData =
                    ((IBDAReadSpectra) m_BaseDataAccess).ReadSpectrum(bdaPeakSpecFilter);
                specArr = m_SpectrumInfo.ConvertFromBdaSpecDataArray(specData, false);
            }
            return specArr;
        }

        ISpectrum[] IReadSpectra.ReadSpectrum(IPSetExtractSpectrum psetSpectrum)
        {
            ISpectrum[] specArr;
            lock (_lock)
            {
                ValidateFileOpen();
                specArr = m_SpectrumInfo.ReadSpectrum(psetSpectrum);
            }
            return specArr;
        }

        /// <summary>
        /// Uses DesiredMSStorageType.Default; the overload taking desiredStorageMode lets callers
        /// choose.
        /// </summary>
        ISpectrum[] IReadSpectra.ReadSpectrum(SpecType specType, int[] scanIDArray)
        {
            ISpectrum[] specArr;
            lock (_lock)
            {
                ValidateFileOpen();
                specArr = m_SpectrumInfo.ReadSpectrum(specType, scanIDArray, DesiredMSStorageType.Default);
            }
            return specArr;
        }

        ISpectrum[] IReadSpectra.ReadSpectrum(
            IPSetExtractSpectrum psetSpectrum, ISpectrum[] backgroundSpecArrayToSubtract)
        {
            ISpectrum[] specArr;
            lock (_lock)
            {
                ValidateFileOpen();
                specArr = m_SpectrumInfo.ReadSpectrum(psetSpectrum, backgroundSpecArrayToSubtract);
            }
            return specArr;
        }

        /// <summary>
        /// rowIndex and bMassUnits go unchanged to the spectrum helper with the default storage
        /// type.
        /// </summary>
        ISpectrum IReadSpectra.ReadSpectrum(int rowIndex, bool bMassUnits)
        {
            ISpectrum spec;
            lock (_lock)
            {
                ValidateFileOpen();
                spec = m_SpectrumInfo.ReadSpectrum(rowIndex, bMassUnits, DesiredMSStorageType.Default);
            }
            return spec;
        }

        ISpectrum[] IReadSpectra.ReadSpectrum(SpecType specType, int[] scanIDArray, DesiredMSStorageType desiredStorageMode)
        {
            ISpectrum[] specArr;
            lock (_lock)
            {
                ValidateFileOpen();
                specArr = m_SpectrumInfo.ReadSpectrum(specType, scanIDArray, desiredStorageMode);
            }
            return specArr;
        }

        ISpectrum IReadSpectra.ReadSpectrum(int rowIndex, bool bMassUnits, DesiredMSStorageType desiredStorageMode)
        {
            ISpectrum spec;
            lock (_lock)
            {
                ValidateFileOpen();
                spec = m_SpectrumInfo.ReadSpectrum(rowIndex, bMassUnits, desiredStorageMode);
            }
            return spec;
        }

        ISpectrum[] IReadSpectra.ReadSpectrum(
            IPSetExtractSpectrum psetSpectrum,
            IPSetPeakSpectrumExtraction apseParameters,
            IPSetPeakID peakIDParam)
        {
            ISpectrum[] specArr;
            lock (_lock)
            {
                ValidateFileOpen();
                specArr = m_SpectrumInfo.ReadSpectrum(psetSpectrum, apseParameters, peakIDParam);
            }
            return specArr;
        }

        ISpectrum[] IReadSpectra.ReadSpectrum(
            IPSetExtractSpectrum psetSpectrum,
            IPSetPeakSpectrumExtraction apseParameters,
            IPSetPeakID peakIDParam,
            IPSetRangeCollection startEndTimeRanges)
        {
            ISpectrum[] specArr;
            lock (_lock)
            {
                ValidateFileOpen();
                specArr = m_SpectrumInfo.ReadSpectrum(psetSpectrum, apseParameters, peakIDParam, startEndTimeRanges);
            }
            return specArr;
        }
        #endregion "IReadSpectra interface"

        #region "IBDAConversion interface"
        /// <summary>
        /// The conversion members take no lock and make no open check; they only delegate to the
        /// helpers.
        /// </summary>
        IChromatogram IBDAConversion.FromBdaChromData(IBDAChromData chromData)
        {
            return m_ChromatogramInfo.ConvertFromBdaChromData(chromData);
        }

        /// <summary>
        /// Converts without sorting by mass, as in the peak-spectrum ReadSpectrum overload.
        /// </summary>
        ISpectrum IBDAConversion.FromBdaSpecData(IBDASpecData iSpecData)
        {
            bool bSortByMass = false;
            return m_SpectrumInfo.ConvertFromBdaSpecData(iSpecData, bSortByMass);
        }

        IBDAPeakSpecFilter IBDAConversion.ToBdaPeakSpecFilter(
            IPSetPeakSpectrumExtraction psetApse, SpecType specType,
            MSLevel msLevel)
        {
            return m_SpectrumInfo.ConvertToBdaPeakSpecFilter(psetApse, specType, msLevel);
        }

        IBDAChromFilter IBDAConversion.ToBdaChromFilter(IPSetExtractChrom psetChrom)
        {
            return m_ChromatogramInfo.ConvertToBdaChromFilter(psetChrom);
        }

        IBDAPeakSpectrumParameters IBDAConversion.ToBdaPeakSpectrumParameters(
            IPSetPeakSpectrumExtraction psetApse,
            IPSetExtractSpectrum psetSpectrum,
            IChromatogram sourceChromatogram, ISpectrum[] backgroundSpectrum,
            int peakIndex)
        {
            return m_SpectrumInfo.ConvertToBdaPeakSpectrumParameters(
                psetApse, psetSpectrum, sourceChromatogram, backgroundSpectrum, peakIndex);
        }

        IBDAPeakSpectrumParameters IBDAConversion.ToBdaPeakSpectrumParameters(
            IBDAPeakSpecFilter peakSpecFilter,
            IBDASpecFilter specFilter, IBDAChromData chromData,
            ILwChromPeakList chromPeakList, int peakIndex)
        {
            return m_SpectrumInfo.ConvertToBdaPeakSpectrumParameters(
                peakSpecFilter, specFilter, chromData, chromPeakList, peakIndex);
        }

        IBDASpecFilter IBDAConversion.ToBdaSpecFilter(IPSetExtractSpectrum psetSpectrum)
        {
            return m_SpectrumInfo.ConvertToBdaSpecFilter(psetSpectrum);
        }

        #endregion "IBDAConversion interface"

        #region "ISample interface"

        DataSet ISample.GetSampleData(string internalNamePrefix)
        {
            DataSet ret;
            lock (_lock)
            {
                ValidateFileOpen();
                ret = ((IBDASample)m_BaseDataAccess).GetSampleData(internalNamePrefix);
            }
            return ret;
        }

        DataSet ISample.GetSampleData(SampleCategory category)
        {
            DataSet ret;
            lock (_lock)
            {
                ValidateFileOpen();
                ret = ((IBDASample)m_BaseDataAccess).GetSampleData(category);
            }
            return ret;
        }

        string ISample.GetSampleValue(string internalName)
        {
            System.String ret;
            lock (_lock)
            {
                ValidateFileOpen();
                ret = ((IBDASample)m_BaseDataAccess).GetSampleValue(internalName);
            }
            return ret;
        }

        /// <summary>
        /// Static: reads sample data straight from the named file, with no instance, lock or open
        /// check.
        /// </summary>
        public static DataSet GetSampleData(string strFileName, SampleCategory category)
        {
            return BDADataAccess.GetSampleData(strFileName, category);
        }

        public static void GetSampleData(
            string strFileName, SampleCategory category,
            out string[] internalNameArray, out string[] displayNameArray,
            out string[] displayValueArray)
        {
            BDADataAccess.GetSampleData(strFileName, category, out internalNameArray,
                                        out displayNameArray, out displayValueArray);
        }
        #endregion "ISample interface"

        #region "IActuals interface"
        bool IActuals.IsActualsPresent()
        {
            bool bPresent;
            lock (_lock)
            {
                ValidateFileOpen();
                bPresent = ((IBDAActuals)m_BaseDataAccess).IsActualsPresent();
            }
            return bPresent;
        }

        string[] IActuals.GetActualNames()
        {
            string[] ret;
            lock (_lock)
            {
                ValidateFileOpen();
                ret = ((IBDAActuals)m_BaseDataAccess).GetActualNames();
            }
            return ret;
        }

        void IActuals.GetActualValue(string actualDisplayName, out double[] xArray, out double[] yArray)
        {
            lock (_lock)
            {
                ValidateFileOpen();
                ((IBDAActuals)m_BaseDataAccess).GetActualValue(actualDisplayName, out xArray, out yArray);
            }
        }

        /// <summary>
        /// The input value goes through the converter manager's chromatogram unit and delay
        /// conversion before the inner query, so callers pass it in their own units and delay
        /// setting.
        /// </summary>
        DataSet IActuals.GetActuals(double inputValue)
        {
            DataSet ret;
            lock (_lock)
            {
                ValidateFileOpen();
                double internalInputValue = m_UnitConverterMgr.ConvertToInternalChromUnitsAndDelay(true, string.Empty, inputValue);
                ret = ((IBDAActuals)m_BaseDataAccess).GetActuals(internalInputValue);
            }
            return ret;
        }
        #endregion "IActuals interface"

        #region "IUserCalibration interface"
        bool IUserCalibration.IsUserCalibrationPresent()
        {
            bool bUserCal;
            lock (_lock)
            {
                ValidateFileOpen();
                bUserCal = ((IBDAUserCalibration) m_BaseDataAccess).IsUserCalibrationPresent();
            }
            return bUserCal;
        }

        void IUserCalibration.ClearUserCalibration()
        {
            lock (_lock)
            {
                ValidateFileOpen();
                ((IBDAUserCalibration)m_BaseDataAccess).ClearUserCalibration();
            }
        }

        void IUserCalibration.SaveUserCalibration(ISpectrum[] specArray, IPSetTofCalibration psetTofCalib)
        {
            lock (_lock)
            {
                ValidateFileOpen();
                m_SpectrumInfo.SaveUserCalibration(specArray, psetTofCalib);
            }
        }

        /// <summary>
        /// Same as the overload with spectra, passing null for the spectrum array.
        /// </summary>
        void IUserCalibration.SaveUserCalibration(IPSetTofCalibration psetTofCalib)
        {
            lock (_lock)
            {
                ValidateFileOpen();
                m_SpectrumInfo.SaveUserCalibration(null, psetTofCalib);
            }
        }
        #endregion "IUserCalibration interface"

        #region IInterruptAlgorithm Interface
        /// <summary>
        /// The getter returns the field without locking. The setter stores the indicator and also
        /// passes it to the inner object through its event interface, so both refer to the same
        /// indicator.
        /// </summary>
        public CancelIndicator CancelIndicator
        {
            get
            {
                return m_CancelIndicator;
            }
            set
            {
                lock (_lock)
                {
                    m_CancelIndicator = value;
                    IBDAEvents bdaEvents = m_BaseDataAccess as IBDAEvents;
                    bdaEvents.CancelIndicator = value;
                }
            }
        }
        #endregion IInterruptAlgorithm Interface

        #region new event registration.

        /// <summary>
        /// Backing delegate for ProgressEvent; add and remove change it with compare-and-swap, and
        /// NotifyFunctionProgress raises it.
        /// </summary>
        private ProgressEventHandler m_ProgressEvent;
        /// <summary>
        /// Lock-free add: combine the handler with the list last seen, then swap the result in only
        /// if the field still holds that list. If another thread changed the field first,
        /// CompareExchange returns the newer list and the loop retries with it, so concurrent adds
        /// and removes never lose a handler.
        /// </summary>
        public event ProgressEventHandler ProgressEvent
        {
            add
            {
                ProgressEventHandler oldHandler = m_ProgressEvent;
                ProgressEventHandler assumedHandler;
                do
                {
                    assumedHandler = oldHandler;
                    ProgressEventHandler newHandler =
                        (ProgressEventHandler)Delegate.Combine(assumedHandler, value);
                    oldHandler = Interlocked.CompareExchange(ref m_ProgressEvent,
                        newHandler, assumedHandler);
                }
                while (!ReferenceEquals(oldHandler, assumedHandler));
            }
            // Same retry loop as add, using Delegate.Remove; removing a handler that was never
            // added leaves the list as it is.
            remove
            {
                ProgressEventHandler oldHandler = m_ProgressEvent;
                ProgressEventHandler assumedHandler;
                do
                {
                    assumedHandler = oldHandler;
                    ProgressEventHandler newHandler =
                               (ProgressEventHandler)Delegate.Remove(assumedHandler, value);
                    oldHandler = Interlocked.CompareExchange(ref m_ProgressEvent,
                                       newHandler, assumedHandler);
                }
                while (!ReferenceEquals(oldHandler, assumedHandler));
            }
        }
        #endregion

        #region "Variables"
        /// <summary>
        /// Per-instance lock that serializes open, close, cleanup and the reads that check for an
        /// open file.
        /// </summary>
        private object _lock = new object();
        private IBDADataAccess m_BaseDataAccess;
        private UnitConverterMgr m_UnitConverterMgr;
        private ChromatogramInfo m_ChromatogramInfo;
        private SpectrumInfo m_SpectrumInfo;
        private IAcqMetaData m_AcqMetaData;
        /// <summary>
        /// Set to true only at the end of a successful OpenDataFile; cleared by Close and at the
        /// start of each open.
        /// </summary>
        private bool m_bFileOpen;
        /// <summary>
        /// Device table from the inner object with the added UserDelay and UserDelayUsed columns;
        /// null while no file is open.
        /// </summary>
        private System.Data.DataTable m_DevicesTable;
        private CancelIndicator m_CancelIndicator;
        private BDAEventSink m_BDAEventSink;
        #endregion "Variables"
        /// <summary>
        /// Exposes the event sink to other code in the assembly; it becomes null after Cleanup.
        /// </summary>
        internal BDAEventSink BDAEventSink
        {
            get
            {
                return m_BDAEventSink;
            }
        }

        /// <summary>
        /// Returns the inner object's reader with no lock and no open check.
        /// </summary>
        public QqqAcqMethodReader GetQqqAcqMethodReader()
        {
            return m_BaseDataAccess.QqqAcqMethodReader;
        }

        /// <summary>
        /// Static pass-through to the inner type's method for the given file name; needs no
        /// instance or open file.
        /// </summary>
        public static Int64 GetMsScanDirSize(string filename)
        {
            return BDADataAccess.GetMsScanDirSize(filename);
        }
    }
}

/*
 * Reads spectra through a data access object and turns each raw spectrum record into an ISpectrum.
 * Each result carries its description, data units, processing history and device-delay adjustment,
 * and background can optionally be subtracted. Each public ReadSpectrum overload validates the
 * request and builds a spectrum filter. It then sets per-call fields (MS or UV mode, current delay
 * and whether it applies, peak path and peak number), reads the records, and converts them through
 * GetFinalSpectrumObject, CreateSpectrumObject and FillSpectrumDescription. Those conversion steps
 * read the per-call fields rather than parameters, so the fields must be set before each
 * conversion. The list of UV devices is read once from the file's device table and cached until
 * Close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Data;
using System.Diagnostics;

namespace Agilent.MassSpectrometry.DataAnalysis
{
    /// <summary>
    /// Buffers information for Spectrum maintained by BaseDataAccess
    /// </summary>
    internal partial class SpectrumInfo : DisposableBase
    {
        #region "Constructor and Destructor"
        /// <summary>
        /// Constructor
        /// </summary>
        public SpectrumInfo(IBDADataAccess baseDataAccess, UnitConverterMgr unitConverterMgrRef)
        {
            // The error texts are loaded from resources once per instance into readonly fields;
            // Validate(IPSetExtractSpectrum) uses ERR_PSET_SPEC_NV as the argument of its
            // formatted message.
            ERR_SPEC_NS = Resources.This_Spectrum_Type_Is_Not_Supported;
            ERR_PSET_SPEC_NV = Resources.PSetExtractSpectrum_Object_Not_Valid;
            ERR_BACKGND_NV = Resources.Designated_Background_Spectrum_Cannot_Be_Null;
            ERR_PEAK_NULL_NV = Resources.Peak_Object_Cannot_Be_Null;
            ERR_BACKGND_ONLY_MS = Resources.Background_Spectrum_Cannot_Be_MSMS;

            // Both references are only stored here and only set to null in Cleanup; this class
            // never disposes them, so their lifetime belongs to the caller.
            m_BaseDataAccessRef = baseDataAccess;
            m_UnitConverterMgrRef = unitConverterMgrRef;
            // The math object is created once per instance and used only by CallSubtract to
            // subtract a background spectrum from a spectrum.
            m_ObjMath2D = new ObjMath2D();
        }

        /// <summary>
        /// Dispose unmanaged resources 
        /// </summary>
        protected override void Cleanup()
        {
            // Close runs first so that per-read state and the cached UV device lists are cleared
            // before the shared references are dropped; base.Cleanup comes last so the base class
            // sees this instance already emptied.
            Close();
            m_BaseDataAccessRef = null;
            m_UnitConverterMgrRef = null;
            m_ObjMath2D = null;
            base.Cleanup();
        }
        /// <summary>
        /// Closes the instance
        /// </summary>
        public void Close()
        {
            // Resets every per-read field to its declared default (MS mode, no peak path, zero
            // delay) and drops the acquisition metadata, so AcquisitionMetaData must be set again
            // before new spectra get metadata attached.
            m_AcqMetaDataRef = null;
            m_APSEPath = false;
            m_PeakNumber = 0;
            m_bMSSpectrum = true;
            m_CurrentDelay = 0;
            m_bDelayUsed = false;
            // Clearing and nulling the cached device lists makes the next UV read without an
            // explicit device query the file's device table again.
            if (m_DeviceNameList != null)
            {
                m_DeviceNameList.Clear();
                m_DeviceNameList = null;
            }
            if (m_OrdinalNumberList != null)
            {
                m_OrdinalNumberList.Clear();
                m_OrdinalNumberList = null;
            }
        }
        #endregion

        #region "ReadSpectrum"
        /// <summary>
        /// Extract and retrieve spectrum thru BaseDataAccess 
        /// </summary>
        public ISpectrum[] ReadSpectrum(IPSetExtractSpectrum psetSpectrum)
        {
            // Reads spectra for one filter. For UV it runs one read per device and joins the
            // results; for MS it runs a single read. Both paths use ConvertFromBdaSpecDataArray,
            // which keeps zero-point spectra and applies the delay found by GetDelay.
            Trace.WriteLineIf(CGC.TS.TraceVerbose, Tm.Start);
            IBDASpecData[] specDataArray = null;
            ISpectrum[] spectrumObjects = null;
            try
            {
                // For UV, m_bMSSpectrum is set to false first because GetDelay and the later delay
                // adjustment depend on it.
                if (psetSpectrum.SpectrumType == SpecType.UV)
                {
                    m_bMSSpectrum = false;
                    List<string> deviceNameList = null;
                    List<long> ordinalNumberList = null;

                    // A single device is used only when both a name and an ordinal above zero are
                    // given. With an empty name and ordinal 3, or a name with ordinal 0, every
                    // UV-capable device in the file is read instead.
                    if (string.IsNullOrEmpty(psetSpectrum.UVDeviceName) == false && psetSpectrum.OrdinalNumber > 0)
                    {
                        deviceNameList = new List<string>();
                        deviceNameList.Add(psetSpectrum.UVDeviceName);

                        ordinalNumberList = new List<long>();
                        ordinalNumberList.Add(psetSpectrum.OrdinalNumber);
                    }
                    else
                    {
                        // The returned lists are the cached field lists themselves. If the file
                        // has no UV-capable device, the loop below never runs and an empty array
                        // is returned.
                        GetAllDeviceInfoForUVSpectra(ref deviceNameList, ref ordinalNumberList);

                    }

                    // Save the original psetSpectrum DeviceName and OrdinalNumber; they are changed inside the loop.
                    string origDeviceName = psetSpectrum.UVDeviceName;
                    // The loop writes each device into the caller's request object, so the
                    // originals are kept here and restored in the finally block even when a read
                    // throws.
                    long origOrdinalNumber = psetSpectrum.OrdinalNumber;

                    try
                    {
                        List<ISpectrum> uvSpecTotal = new List<ISpectrum>();
                        ISpectrum[] uvSpectrumArray = null;
                        for (int i = 0; i < deviceNameList.Count; ++i)
                        {
                            // GetSpecFilter reads these two properties, so setting them first
                            // makes each pass build a filter for exactly one device.
                            psetSpectrum.UVDeviceName = deviceNameList[i];
                            psetSpectrum.OrdinalNumber = ordinalNumberList[i];

                            IBDASpecFilter specFilterClone = GetSpecFilter(psetSpectrum);
                            m_bDelayUsed = false;
                            // The delay key is the device name followed by the ordinal, for
                            // example "Det" and 2 give "Det2". GetDelay stores the delay and
                            // whether it applies in fields that GetFinalSpectrumObject reads
                            // during conversion.
                            string deviceKey = specFilterClone.DeviceName + specFilterClone.OrdinalNumber.ToString();
                            m_CurrentDelay = m_UnitConverterMgrRef.GetDelay(m_bMSSpectrum, deviceKey, out m_bDelayUsed);

                            // The peak state is reset on every pass. A ChromPeakIndex of zero or
                            // more marks a peak-based request, and CreateSpectrumObject copies
                            // m_PeakNumber into PeakId only when m_APSEPath is true.
                            m_APSEPath = false;
                            m_PeakNumber = -1;
                            if (specFilterClone.ChromPeakIndex >= 0)
                            {
                                m_APSEPath = true;
                                m_PeakNumber = specFilterClone.ChromPeakIndex;
                            }

                            // The data access object must also implement IBDAReadSpectra;
                            // otherwise the cast throws InvalidCastException.
                            specDataArray = ((IBDAReadSpectra)m_BaseDataAccessRef).ReadSpectrum(specFilterClone);
                            // Passing false keeps spectra with zero data points, so every device
                            // contributes one entry per record it returns.
                            uvSpectrumArray = ConvertFromBdaSpecDataArray(specDataArray, false); // Don't skip empty spectra - Instead we will suppress the warnings issued when plotting empty UV spectra
                            uvSpecTotal.AddRange(uvSpectrumArray);
                            specDataArray = null;
                        }
                        // The spectra of all devices are copied in device order, so the results of
                        // the first device come before those of the second.
                        spectrumObjects = new ISpectrum[uvSpecTotal.Count];
                        uvSpecTotal.CopyTo(spectrumObjects);
                    }
                    catch
                    {
                        throw;
                    }
                    finally
                    {
                        // return psetSpectrum DeviceName and OrdinalNumber to their original values
                        psetSpectrum.UVDeviceName = origDeviceName;
                        psetSpectrum.OrdinalNumber = origOrdinalNumber;
                    }

                }
                else
                {
                    // Mass spectra
                    m_bMSSpectrum = true;
                    // MS spectra take a single filter and a null delay key, because MS delay
                    // lookup is not per device in this class.
                    IBDASpecFilter bdaSpecFilter = GetSpecFilter(psetSpectrum);

                    m_bDelayUsed = false;
                    m_CurrentDelay = m_UnitConverterMgrRef.GetDelay(m_bMSSpectrum, null, out m_bDelayUsed);

                    m_APSEPath = false;
                    m_PeakNumber = -1;
                    if (bdaSpecFilter.ChromPeakIndex >= 0)
                    {
                        m_APSEPath = true;
                        m_PeakNumber = bdaSpecFilter.ChromPeakIndex;
                    }

                    // A single read returns every spectrum that matches the filter; the conversion
                    // below uses the delay fields set just above.
                    specDataArray = ((IBDAReadSpectra)m_BaseDataAccessRef).ReadSpectrum(bdaSpecFilter);
                    spectrumObjects = ConvertFromBdaSpecDataArray(specDataArray, false);
                }

                return spectrumObjects;
            }
            catch (Exception exc)
            {
                // The exception is logged with its stack, and the bare throw rethrows it with its
                // original stack trace preserved.
                BUF.DumpTraceWithStack(exc);
                throw;
            }
            finally
            {
                specDataArray = null;

                Trace.WriteLineIf(CGC.TS.TraceVerbose, Tm.Finish);
            }

        }

        /// <summary>
        /// Reads peak-based spectra with peak spectrum extraction parameters. The peak spectrum
        /// filter built from apseParameters is passed to every read, and results go through
        /// GetFinalSpectrumObjects, which keeps empty spectra but drops null records.
        /// </summary>
        public ISpectrum[] ReadSpectrum(IPSetExtractSpectrum psetSpectrum,
            IPSetPeakSpectrumExtraction apseParameters,
            IPSetPeakID peakIDParam)
        {
            Trace.WriteLineIf(CGC.TS.TraceVerbose, Tm.Start);
            ISpectrum[] outArray = null;
            try
            {
                // Validation runs before any field is changed, so an invalid request leaves the
                // instance state as it was.
                Validate(psetSpectrum);

                // This path always marks spectra with the peak ID from peakIDParam, whatever
                // ChromPeakIndex the filter holds.
                m_APSEPath = true;
                m_PeakNumber = peakIDParam.PeakID;

                IBDAPeakSpecFilter bdaPeakSpecFilter = null;
                IBDAPeak bdaPeak = null;
                // The peak filter is built once and reused for every device read in the UV loop.
                BaseConverter.ConvertAPSEParametersNoClone(apseParameters, null, out bdaPeakSpecFilter, out bdaPeak);


                if (psetSpectrum.SpectrumType == SpecType.UV)
                {
                    m_bMSSpectrum = false;
                    List<string> deviceNameList = null;
                    List<long> ordinalNumberList = null;

                    // The same device rule as the first overload applies: a non-empty name
                    // together with an ordinal above zero selects one device; otherwise all cached
                    // UV devices are used.
                    if (string.IsNullOrEmpty(psetSpectrum.UVDeviceName) == false && psetSpectrum.OrdinalNumber > 0)
                    {
                        deviceNameList = new List<string>();
                        deviceNameList.Add(psetSpectrum.UVDeviceName);

                        ordinalNumberList = new List<long>();
                        ordinalNumberList.Add(psetSpectrum.OrdinalNumber);
                    }
                    else
                    {
                        GetAllDeviceInfoForUVSpectra(ref deviceNameList, ref ordinalNumberList);

                    }


                    // Save the original psetSpectrum DeviceName and OrdinalNumber; they are changed inside the loop.
                    string origDeviceName = psetSpectrum.UVDeviceName;
                    long origOrdinalNumber = psetSpectrum.OrdinalNumber;
                    try
                    {
                        List<ISpectrum> uvSpecTotal = new List<ISpectrum>();
                        ISpectrum[] onlyUvSpectra = null;
                        for (int i = 0; i < deviceNameList.Count; ++i)
                        {

                            psetSpectrum.UVDeviceName = deviceNameList[i];
                            psetSpectrum.OrdinalNumber = ordinalNumberList[i];

                            // Validate and create BDA structure (with units and precision of standard technical units).
                            IBDASpecFilter specFilterClone = BaseConverter.ConvertPSetSpectrumNoClone(psetSpectrum);

                            m_bDelayUsed = false;
                            string deviceKey = specFilterClone.DeviceName + specFilterClone.OrdinalNumber.ToString();
                            // The delay key is built from the filter's own device name and
                            // ordinal, and the fields set here are used when this device's spectra
                            // are converted.
                            m_CurrentDelay = m_UnitConverterMgrRef.GetDelay(m_bMSSpectrum, deviceKey, out m_bDelayUsed);

                            // Call stored data access to fill in data structure.
                            IBDASpecData[] specDataArray = ((IBDAReadSpectra)m_BaseDataAccessRef).ReadSpectrum(specFilterClone, bdaPeakSpecFilter);

                            // GetFinalSpectrumObjects drops null records but keeps zero-point
                            // spectra because skipEmptySpectra is false.
                            onlyUvSpectra = GetFinalSpectrumObjects(specDataArray, false); // Don't skip empty spectra since we are suppressing the warnings issued when plotting empty UV spectra
                            uvSpecTotal.AddRange(onlyUvSpectra);
                        }
                        outArray = new ISpectrum[uvSpecTotal.Count];
                        uvSpecTotal.CopyTo(outArray);

                    }
                    catch
                    {
                        throw;
                    }
                    finally
                    {
                        // return psetSpectrum DeviceName and OrdinalNumber to their original values
                        psetSpectrum.UVDeviceName = origDeviceName;
                        psetSpectrum.OrdinalNumber = origOrdinalNumber;
                    }

                }
                else
                {
                    // Mass spectra
                    m_bMSSpectrum = true;

                    // Validate and create BDA structure (with units and precision of standard technical units).
                    m_bDelayUsed = false;
                    m_CurrentDelay = m_UnitConverterMgrRef.GetDelay(m_bMSSpectrum, null, out m_bDelayUsed);

                    IBDASpecFilter specFilterClone = BaseConverter.ConvertPSetSpectrumNoClone(psetSpectrum);

                    // Call stored data access to fill in data structure.
                    IBDASpecData[] specDataArray = ((IBDAReadSpectra)m_BaseDataAccessRef).ReadSpectrum(specFilterClone, bdaPeakSpecFilter);
                    // MS spectra come from one read; the delay was looked up before the filter was
                    // built, and both are done before conversion.
                    outArray = GetFinalSpectrumObjects(specDataArray, false);

                }

                return outArray;
            }
            catch (Exception exc)
            {
                BUF.DumpTraceWithStack(exc);
                throw;
            }
            finally
            {
                Trace.WriteLineIf(CGC.TS.TraceVerbose, Tm.Finish);
            }
        }
        /// <summary>
        /// Reads exactly one spectrum from up to two time ranges, as used for background. Unlike
        /// the other overloads, the delay key is built from device name and ordinal for MS as well
        /// as UV.
        /// </summary>
        public ISpectrum[] ReadSpectrum(IPSetExtractSpectrum psetSpectrum,
            IPSetPeakSpectrumExtraction apseParameters,
            IPSetPeakID peakIDParam,
            IPSetRangeCollection startEndTimeRanges)
        {
            Trace.WriteLineIf(CGC.TS.TraceVerbose, Tm.Start);

            try
            {
                Validate(psetSpectrum);

                m_APSEPath = true;
                m_PeakNumber = peakIDParam.PeakID;

                // The filter is built from psetClone rather than from the caller's object.
                IPSetExtractSpectrum psetClone = psetSpectrum.Clone();

                m_bMSSpectrum = true;
                if (psetSpectrum.SpectrumType == SpecType.UV)
                {
                    m_bMSSpectrum = false;
                }
                // Validate and create BDA structure (with units and precision of standard technical units).
                IBDASpecFilter specFilterClone = BaseConverter.ConvertPSetSpectrumNoClone(psetClone);
                // Both delay fields are set in this one call, so any value left from an earlier
                // read is replaced before conversion.
                m_CurrentDelay = m_UnitConverterMgrRef.GetDelay(m_bMSSpectrum, specFilterClone.DeviceName + specFilterClone.OrdinalNumber.ToString(), out m_bDelayUsed);

                IRange firstRange = null;
                IRange secondRange = null;
                // One range fills only the first slot and two fill both. Any other count, for
                // example zero or three ranges, leaves both slots null.
                if (startEndTimeRanges.Ranges.Count == 1)
                {
                    firstRange = startEndTimeRanges.Ranges[0];
                }
                else if (startEndTimeRanges.Ranges.Count == 2)
                {
                    firstRange = startEndTimeRanges.Ranges[0];
                    secondRange = startEndTimeRanges.Ranges[1];
                }

                // Call stored data access to fill in data structure.
                IBDASpecData[] specDataArray = ((IBDAReadSpectra)m_BaseDataAccessRef).ReadSpectrum(specFilterClone, firstRange, secondRange);

                // The read must return exactly one spectrum; any other count, including zero,
                // raises ArgumentException.
                if (specDataArray.Length != 1)
                {
                    throw new ArgumentException(Resources.Background_Spectra_For_Spectrum_Filter);
                }

                bool skipEmptySpectra = true;  // We should never get an empty spectrum here so it doesn't matter what we set this value to.
                ISpectrum[] outputSpectra = GetFinalSpectrumObjects(specDataArray, skipEmptySpectra);

                return outputSpectra;
            }
            catch (Exception exc)
            {
                BUF.DumpTraceWithStack(exc);
                throw;
            }
            finally
            {
                Trace.WriteLineIf(CGC.TS.TraceVerbose, Tm.Finish);
            }
        }
        /// <summary>
        /// Reads MS spectra by scan ID. A request object is built from the arguments so that the
        /// same validation and filter conversion as the other paths apply.
        /// </summary>
        public ISpectrum[] ReadSpectrum(SpecType specType, int[] scanIDArray, DesiredMSStorageType desiredStorageMode)
        {
            Trace.WriteLineIf(CGC.TS.TraceVerbose, Tm.Start);
            IBDASpecData[] specDataArray = null;
            try
            {
                // UV is rejected before anything else, so this overload only produces MS or TOF MS
                // spectra.
                if (SpecType.UV == specType)
                {
                    throw new NotSupportedException(Resources.UV_Spectrum);
                }

                // Create pset spectrum object for validation.
                IPSetExtractSpectrum psetSpectrum = new PSetExtractSpectrum();
                psetSpectrum.DesiredMSStorage = desiredStorageMode;
                psetSpectrum.SpectrumType = specType;
                // ExtractByCycle is false so that the IDs are taken as scan IDs.
                psetSpectrum.ExtractByCycle = false;
                List<int> scanIds = new List<int>();
                // List.AddRange throws ArgumentNullException when scanIDArray is null, before
                // validation runs.
                scanIds.AddRange(scanIDArray);
                psetSpectrum.ScanIds = scanIds;
                Validate(psetSpectrum);

                m_bMSSpectrum = true;
                if (specType == SpecType.UV)
                {
                    m_bMSSpectrum = false;
                }

                // Create BDA spectrum filter and fill with appropriate information.
                // Validate and create BDA structure (with units and precision of standard technical units).
                IBDASpecFilter specFilter = BaseConverter.ConvertPSetSpectrumNoClone(psetSpectrum);

                // Call stored data access to fill in data structure.
                specDataArray = ((IBDAReadSpectra)m_BaseDataAccessRef).ReadSpectrum(specFilter);
                // The delay is looked up after the read but before conversion, which is the step
                // that uses it.
                m_CurrentDelay = m_UnitConverterMgrRef.GetDelay(m_bMSSpectrum, null, out m_bDelayUsed);

                // Zero-point spectra are kept, and each spectrum gets the MS delay adjustment when
                // GetDelay reports one.
                ISpectrum[] outputSpectra = ConvertFromBdaSpecDataArray(specDataArray, false);

                return outputSpectra;
            }
            catch (Exception exc)
            {
                BUF.DumpTraceWithStack(exc);
                throw;
            }
            finally
            {
                specDataArray = null;

                Trace.WriteLineIf(CGC.TS.TraceVerbose, Tm.Finish);
            }
        }

        /// <summary>
        /// Reads MS spectra and, when background spectra are given, subtracts a compatible one from
        /// each MS1 spectrum. MS/MS spectra pass through unchanged because their background source
        /// is set to None below.
        /// </summary>
        public ISpectrum[] ReadSpectrum(IPSetExtractSpectrum psetSpectrum, ISpectrum[] backgroundSpecArrayToSubtract)
        {
            Trace.WriteLineIf(CGC.TS.TraceVerbose, Tm.Start);
            try
            {
                // MS mode is set before the UV check because SubtractBackground and the delay
                // lookup both read m_bMSSpectrum.
                m_bMSSpectrum = true;
                if (SpecType.UV == psetSpectrum.SpectrumType)
                {
                    throw new NotSupportedException(Resources.UV_Spectrum);
                }

                Validate(psetSpectrum);

                // The filter is converted directly from the request, without the
                // lightweight-request shortcut that GetSpecFilter takes.
                IBDASpecFilter specFilter = ConvertToBdaSpecFilter(psetSpectrum);
                IBDASpecData[] specDataArray = ((IBDAReadSpectra)m_BaseDataAccessRef).ReadSpectrum(specFilter);

                m_bDelayUsed = false;
                m_CurrentDelay = m_UnitConverterMgrRef.GetDelay(m_bMSSpectrum, null, out m_bDelayUsed);

                ISpectrum[] spectrumArray = new ISpectrum[specDataArray.Length];
                if ((specDataArray != null) && (specDataArray.Length > 0))
                {
                    for (int i = 0; i < specDataArray.Length; i++)
                    {
                        // Every record is converted, including zero-point ones, with the delay
                        // adjustment from the fields set above.
                        spectrumArray[i] = ConvertFromBdaSpecData(specDataArray[i]);
                    }

                    // Subtraction runs only with at least one background spectrum. A null or empty
                    // background array returns the converted spectra unchanged.
                    if ((backgroundSpecArrayToSubtract != null) && (backgroundSpecArrayToSubtract.Length > 0))
                    {

                        // A fresh parameter set chooses designated spectra for MS1 and none for
                        // MS/MS. The peaks passed to SubtractBackground can therefore be null,
                        // since it computes peak-relative ranges only for the other source types.
                        IPSetPeakSpectrumExtraction apseParameters = new PSetPeakSpectrumExtraction();

                        apseParameters.MsBackgroundSource = BackgroundSourceType.DesignatedSpectra;
                        apseParameters.MsMsBackgroundSource = BackgroundSourceType.None;

                        spectrumArray = SubtractBackground(apseParameters, null, null, null, spectrumArray, backgroundSpecArrayToSubtract);
                    }
                }
                return spectrumArray;
            }
            catch (Exception exc)
            {
                BUF.DumpTraceWithStack(exc);
                throw;
            }
            finally
            {
                Trace.WriteLineIf(CGC.TS.TraceVerbose, Tm.Finish);
            }
        }

        /// <summary>
        /// Reads the single spectrum stored at a row index. It always runs in MS mode with the MS
        /// delay, and it converts the record with the delay adjustment applied.
        /// </summary>
        public ISpectrum ReadSpectrum(int rowIndex, bool bMassUnits, DesiredMSStorageType desiredStorageMode)
        {
            Trace.WriteLineIf(CGC.TS.TraceVerbose, Tm.Start);
            try
            {
                m_bMSSpectrum = true;
                m_CurrentDelay = m_UnitConverterMgrRef.GetDelay(m_bMSSpectrum, null, out m_bDelayUsed);

                IBDASpecData specData = ((IBDAReadSpectra)m_BaseDataAccessRef).ReadSpectrum(rowIndex, bMassUnits, desiredStorageMode);
                ISpectrum spectrumObject = ConvertFromBdaSpecData(specData);

                return spectrumObject;
            }
            catch (Exception exc)
            {
                BUF.DumpTraceWithStack(exc);
                throw;
            }
            finally
            {
                Trace.WriteLineIf(CGC.TS.TraceVerbose, Tm.Finish);
            }
        }
        #endregion

        #region "Convert Data Objects"
        /// <summary>
        /// Converts an array of records. A null array gives null, not an empty array. Zero-point
        /// records are dropped only when skipEmptySpectra is true; for example, three records with
        /// the middle one empty give two spectra with true and three with false.
        /// </summary>
        internal ISpectrum[] ConvertFromBdaSpecDataArray(IBDASpecData[] specDataArray, bool skipEmptySpectra)
        {
            if (specDataArray == null)
                return null;

            List<ISpectrum> tempArray = new List<ISpectrum>();
            for (int i = 0; i < specDataArray.Length; i++)
            {
                // Both branches run the same conversion; the flag only decides whether zero-point
                // records are dropped.
                if (specDataArray[i].TotalDataPoints != 0)
                {
                    tempArray.Add(ConvertFromBdaSpecData(specDataArray[i]));
                }
                else
                {
                    // Skip this spectrum.  Spectra w/ zero data points are not supported by Chromatogram Explorer
                    if (skipEmptySpectra == false)
                    {
                        tempArray.Add(ConvertFromBdaSpecData(specDataArray[i]));
                    }
                }
            }
            return tempArray.ToArray();
        }
        /// <summary>
        /// This shortcut keeps the delay adjustment on, so m_bDelayUsed as set by the last GetDelay
        /// call decides whether spectra are shifted.
        /// </summary>
        internal ISpectrum ConvertFromBdaSpecData(IBDASpecData iSpecData)
        {
            return ConvertFromBdaSpecData(iSpecData, true);
        }

        /// <summary>
        /// Converts one record. Passing false for the adjustment clears m_bDelayUsed, and the field
        /// stays false for later conversions until GetDelay sets it again.
        /// </summary>
        public ISpectrum ConvertFromBdaSpecData(IBDASpecData iSpecData, bool withDelayAdjustment)
        {
            if (iSpecData == null)
                return null;

            if (withDelayAdjustment == false)
            {
                m_bDelayUsed = false;
            }

            IBDASpecData bdaSpecClone = (iSpecData as BDASpecData);

            // The measured mass range of the record is changed in place, and only when the record
            // has x values.
            if (iSpecData.XArray.Length > 0)
            {
                // The first and last x values are taken as the minimum and maximum, which holds
                // only for ascending x arrays.
                double minX = iSpecData.XArray[0];
                double maxX = iSpecData.XArray[iSpecData.XArray.Length - 1];

                MinMaxRange measuredMassRange = iSpecData.MeasuredMassRange as MinMaxRange;

                // When the reported range starts at or above the first x value, Min is reset from
                // that value. For example, a range of 100 to 500 with x from 100 to 480 gets Min
                // reset from 100, while Max stays at 500 because 500 is above 480.
                if (measuredMassRange.Min >= minX)
                {
                    measuredMassRange.Min = minX - double.Epsilon;
                }

                if (measuredMassRange.Max <= maxX)
                {
                    measuredMassRange.Max = maxX + double.Epsilon;
                }
            }

            // This false is passed as the skipEmptySpectra argument of GetFinalSpectrumObject, so
            // zero-point records still produce a spectrum here.
            bool isMSSpec = false;

            ISpectrum spectrum = GetFinalSpectrumObject(iSpecData, isMSSpec);

            // When the record's filter lists background scan ranges, the subtraction already
            // happened during the read, and only an info-only "Subtract" history entry is added.
            IRange[] backgroundRangeArray = bdaSpecClone.SpecFilter.BackgroundScanRanges;

            if ((backgroundRangeArray != null) && (backgroundRangeArray.Length > 0))
            {
                IAlgorithmInfo algorithmInfo = new AlgorithmInfo("Subtract", "InfoOnly", "1.0.0.0", CGC.AUTHOR_NAME, new List<IParameterSet>());
                UpdateProcessingHistoryInfoOnly(spectrum, algorithmInfo);
            }

            return spectrum;
        }

        /// <summary>
        /// Copies peak extraction settings into a peak spectrum filter. A null parameter set gives
        /// null, which callers must accept.
        /// </summary>
        internal IBDAPeakSpecFilter ConvertToBdaPeakSpecFilter(IPSetPeakSpectrumExtraction psetApse, SpecType specType, MSLevel msLevel)
        {
            IBDAPeakSpecFilter bdaPeakSpecFilter = null;

            if (psetApse != null)
            {
                bdaPeakSpecFilter = new BDAPeakSpecFilter();
                bdaPeakSpecFilter.PeakHeightThreshold = psetApse.PeakHeightThreshold;
                bdaPeakSpecFilter.TofSaturationMzRanges = BaseConverter.ConvertRangeCollectionToArrayNoClone(psetApse.TofSaturationMzRanges);
                bdaPeakSpecFilter.TofSaturationThreshold = psetApse.TofSaturationThreshold;
                bdaPeakSpecFilter.UseApexScan = psetApse.UseApexScan;
                bdaPeakSpecFilter.UseTofSaturationFilter = psetApse.UseTofSaturationFilter;
                bdaPeakSpecFilter.AvoidReturningEmtpySpectrum = psetApse.NeverReturnEmptySpectrum;

                // One enum sets two flags. UseForSpectrum uses the given m/z ranges, and
                // UseFromSourceChromatogram takes them from the chromatogram. Any other option,
                // such as UseForPeak, leaves both flags false.
                bdaPeakSpecFilter.UseTofSaturationMzRange = psetApse.TofSaturationMzRangeOption == MzOperatingRange.UseForSpectrum;
                bdaPeakSpecFilter.GetSaturationMzRangesFromChromatogram = psetApse.TofSaturationMzRangeOption == MzOperatingRange.UseFromSourceChromatogram;

                // The background source depends on type and level. UV takes the UV source; MS or
                // TOF MS at MS1 takes the MS source; MS or TOF MS at any other level takes the
                // MS/MS source. Other spectrum types keep the filter's default.
                if (specType == SpecType.UV)
                {
                    bdaPeakSpecFilter.BackgroundSource = psetApse.UVBackgroundSource;
                }
                else if (specType == SpecType.MS || specType == SpecType.TOFMS)
                {
                    if (msLevel == MSLevel.MS1)
                    {
                        bdaPeakSpecFilter.BackgroundSource = psetApse.MsBackgroundSource;
                    }
                    else
                    {
                        bdaPeakSpecFilter.BackgroundSource = psetApse.MsMsBackgroundSource;
                    }
                }

                // The background time range is copied only for the two sources that need a fixed
                // time window.
                if (bdaPeakSpecFilter.BackgroundSource == ApseBackgroundSource.DesignatedSpectra
                    || bdaPeakSpecFilter.BackgroundSource == ApseBackgroundSource.PeakStartEnd)
                {
                    bdaPeakSpecFilter.BackgroundRtRange = psetApse.DesignatedMinMaxTimeRange;
                }
            }

            return bdaPeakSpecFilter;
        }
        /// <summary>
        /// Builds peak spectrum parameters from a lightweight peak list and raw chromatogram data.
        /// It requires non-null inputs, at least one peak, a valid index and at least two
        /// chromatogram points.
        /// </summary>
        internal IBDAPeakSpectrumParameters ConvertToBdaPeakSpectrumParameters
            (IBDAPeakSpecFilter peakSpecFilter, IBDASpecFilter specFilter,
            IBDAChromData chromData, ILwChromPeakList chromPeakList, int peakIndex)
        {
            if (peakSpecFilter == null || specFilter == null)
            {
                throw new ArgumentNullException("Required parameter is null");
            }
            if (chromData == null || chromPeakList == null)
            {
                throw new ArgumentNullException("Required parameter is null");
            }

            if (chromPeakList.Count <= 0)
            {
                throw new ArgumentException("Peak list with at least one peak is required");
            }

            if (peakIndex < 0 || peakIndex >= chromPeakList.Count)
            { throw new ArgumentException("Invalid value for peak index"); }

            if (chromData.YArray.Length < 2)
            {
                throw new ArgumentException("Chromatogram is not IFXArrayStore with points");
            }
            IBDAPeakSpectrumParameters bdaPeakSpecParams = new BDAPeakSpectrumParameters();

            // Neighbouring peaks are set only where they exist. For example, index 0 of three
            // peaks has no previous peak, and index 2 has no next peak.
            bdaPeakSpecParams.ChromPeak = chromPeakList[peakIndex];

            if (peakIndex < (chromPeakList.Count - 1))
            {
                bdaPeakSpecParams.NextChromPeak = chromPeakList[peakIndex + 1];
            }

            bdaPeakSpecParams.PeakIndex = peakIndex;

            bdaPeakSpecParams.PeakSpecFilter = peakSpecFilter;

            // When saturation ranges come from the chromatogram and it reports measured mass
            // ranges, the override is written onto the result of Clone() rather than onto
            // peakSpecFilter.
            if (peakSpecFilter.UseTofSaturationFilter && peakSpecFilter.GetSaturationMzRangesFromChromatogram)
            {
                IRange[] measuredMassRange = chromData.MeasuredMassRange;
                if ((measuredMassRange != null) && (measuredMassRange.Length > 0))
                {
                    bdaPeakSpecParams.PeakSpecFilter = peakSpecFilter.Clone();
                    bdaPeakSpecParams.PeakSpecFilter.TofSaturationMzRanges = measuredMassRange;
                    bdaPeakSpecParams.PeakSpecFilter.UseTofSaturationMzRange = true;
                }
            }

            if (peakIndex >= 1)
            {
                bdaPeakSpecParams.PrevChromPeak = chromPeakList[peakIndex - 1];
            }

            // The raw chromatogram arrays are passed as they are; unlike the other overload, no
            // unit conversion is done here.
            bdaPeakSpecParams.SetChromXYData(chromData.XArray, chromData.YArray);

            bdaPeakSpecParams.SpecFilter = specFilter;

            return bdaPeakSpecParams;
        }

        /// <summary>
        /// Builds peak spectrum parameters from a full chromatogram. The peaks, background range
        /// and x data are converted to default chromatogram units with zero delay so that they
        /// share one time scale, and a lightweight copy is made of each peak.
        /// </summary>
        internal IBDAPeakSpectrumParameters ConvertToBdaPeakSpectrumParameters
            (IPSetPeakSpectrumExtraction psetApse, IPSetExtractSpectrum psetSpectrum,
            IChromatogram sourceChromatogram, ISpectrum[] backgroundSpectrum, int peakIndex)
        {
            if (psetApse == null || psetSpectrum == null || sourceChromatogram == null)
            {
                throw new ArgumentNullException("Required parameter is null");
            }

            IPeakList sourcePeakList = sourceChromatogram.PeakList;

            if (sourcePeakList == null || sourcePeakList.Count <= 0)
            {
                throw new ArgumentException("Peak list with at least one peak is required");
            }

            if (peakIndex < 0 || peakIndex >= sourcePeakList.Count)
            { throw new ArgumentException("Invalid value for peak index"); }

            IFXStore xyStore = sourceChromatogram.XYStore;
            // The store must be an array store holding at least two points; any other store type
            // is rejected before its arrays are read.
            if (!(xyStore is IFXArrayStore) || (xyStore.Limits.Count < 2))
            {
                throw new ArgumentException("Chromatogram is not IFXArrayStore with points");
            }
            IFXArrayStore chromXYStore = xyStore as IFXArrayStore;

            double[] xData = chromXYStore.GetXArray();
            float[] yData = chromXYStore.GetYArray();

            IRange designatedMinMaxTimeRange = null;

            bool errorForSaturation = false;
            // Background ranges are resolved only for MS chromatograms. For any other
            // chromatogram, designatedMinMaxTimeRange stays null.
            IMSChromatogram sourceMSChrom = sourceChromatogram as IMSChromatogram;
            if (sourceMSChrom != null)
            {
                // check for MS/ MS throsholding mode
                if (sourceMSChrom.Description.MSDetails.MSStage == 1)
                {
                    // errorForSaturation is false only when MSStage is 1; the checks below then
                    // use the MS background source, and otherwise the MS/MS source.
                    errorForSaturation = false;
                }
                else
                {
                    errorForSaturation = true;
                }

                if ((!errorForSaturation && psetApse.MsBackgroundSource == Agilent.MassSpectrometry.DataAnalysis.BackgroundSourceType.DesignatedScanRange) ||
                    errorForSaturation && (psetApse.MsMsBackgroundSource == Agilent.MassSpectrometry.DataAnalysis.BackgroundSourceType.DesignatedScanRange))
                {
                    // A designated scan range takes its time window straight from the parameters.
                    designatedMinMaxTimeRange = psetApse.DesignatedMinMaxTimeRange;
                }
                else if ((!errorForSaturation && psetApse.MsBackgroundSource == Agilent.MassSpectrometry.DataAnalysis.BackgroundSourceType.DesignatedSpectra) ||
                        errorForSaturation && (psetApse.MsMsBackgroundSource == Agilent.MassSpectrometry.DataAnalysis.BackgroundSourceType.DesignatedSpectra))
                {
                    // Designated spectra take the window from the first background spectrum, so
                    // backgroundSpectrum must be non-null and non-empty here. The window is also
                    // written back into psetApse, where ConvertToBdaPeakSpecFilter picks it up.
                    designatedMinMaxTimeRange = backgroundSpectrum[0].Description.OverallAcqTimeRange.Clone();
                    psetApse.DesignatedMinMaxTimeRange = designatedMinMaxTimeRange;
                }
            }

            // The previous and next peaks are looked up the same way as in the other overload,
            // with null at either end of the list.
            IChromPeak chromPeak = (sourcePeakList[peakIndex] as IChromPeak);
            IChromPeak prevChromPeak = null;
            if (peakIndex >= 1)
            {
                prevChromPeak = (sourcePeakList[peakIndex - 1] as IChromPeak);
            }

            IChromPeak nextChromPeak = null;
            if (peakIndex < (sourcePeakList.Count - 1))
            {
                nextChromPeak = (sourcePeakList[peakIndex + 1] as IChromPeak);
            }

            // Convert Source chromatogram data to default chromatogram units (used as a common processing unit for peaks and background ranges)
            bool isMSSpec = false;
            string deviceKey = null;

            // MS and TOF MS use a null delay key; any other type is keyed by UV device name and
            // ordinal.
            if ((psetSpectrum.SpectrumType == Agilent.MassSpectrometry.SpecType.TOFMS) || (psetSpectrum.SpectrumType == SpecType.MS))
            {
                deviceKey = null;
                m_bMSSpectrum = true;
                isMSSpec = true;
            }
            else
            {
                deviceKey = psetSpectrum.UVDeviceName + psetSpectrum.OrdinalNumber.ToString();
                m_bMSSpectrum = false;
                isMSSpec = false;
            }

            m_bDelayUsed = false;
            // This call also sets m_bMSSpectrum and the delay fields that later conversions read.
            m_CurrentDelay = m_UnitConverterMgrRef.GetDelay(m_bMSSpectrum, deviceKey, out m_bDelayUsed);

            DataUnit xDataUnit = chromXYStore.DataUnits.XUnit;

            // Each value is converted with zero delay, so the results are in default units without
            // any device shift applied.
            chromPeak = m_UnitConverterMgrRef.ConvertToDefChromUnitsZeroDelay(isMSSpec, deviceKey, chromPeak);
            prevChromPeak = m_UnitConverterMgrRef.ConvertToDefChromUnitsZeroDelay(isMSSpec, deviceKey, prevChromPeak);
            nextChromPeak = m_UnitConverterMgrRef.ConvertToDefChromUnitsZeroDelay(isMSSpec, deviceKey, nextChromPeak);
            designatedMinMaxTimeRange = m_UnitConverterMgrRef.ConvertToDefChromUnitsZeroDelay(isMSSpec, deviceKey, designatedMinMaxTimeRange);
            xData = m_UnitConverterMgrRef.ConvertToDefChromUnitsZeroDelay(isMSSpec, deviceKey, xDataUnit, xData);

            IBDAPeakSpectrumParameters bdaPeakSpecParams = new BDAPeakSpectrumParameters();

            // The peak filter uses the spectrum type and MS level of the request to pick its
            // background source.
            bdaPeakSpecParams.PeakSpecFilter = ConvertToBdaPeakSpecFilter(psetApse, psetSpectrum.SpectrumType, psetSpectrum.MSLevelFilter);

            // Only UseFromSourceChromatogram changes the filter here, using the chromatogram's
            // signal ranges. With no signal ranges the filter is left covering the full mass
            // range.
            if (psetApse.UseTofSaturationFilter)
            {
                switch (psetApse.TofSaturationMzRangeOption)
                {
                    case MzOperatingRange.UseFromSourceChromatogram:
                        ISpectralChromDescription specChromDesc = sourceChromatogram.Description as ISpectralChromDescription;
                        if (specChromDesc != null)
                        {
                            IRange[] massRangeArray = BaseConverter.ConvertRangeCollectionToArrayNoClone(specChromDesc.SignalRanges);

                            // If we have no scan range, leave the BDA as is, to represent the full mass range.
                            // Applies to EIC and BPC.
                            if (massRangeArray != null && massRangeArray.Length > 0)
                            {
                                bdaPeakSpecParams.PeakSpecFilter.TofSaturationMzRanges = (massRangeArray);
                                bdaPeakSpecParams.PeakSpecFilter.UseTofSaturationMzRange = true;
                            }
                        }
                        break;
                    case MzOperatingRange.UseForSpectrum:
                        // Do nothing.  Mz TofSaturationMzRange's input (from the source PSet) will be used for this situation.
                        break;
                    case MzOperatingRange.UseForPeak:
                        // Not supported, do nothing.
                        break;
                }
            }

            // The spectrum filter is built from the original request, not from the converted peak
            // values.
            bdaPeakSpecParams.SpecFilter = ConvertToBdaSpecFilter(psetSpectrum);
            bdaPeakSpecParams.SetChromXYData(xData, yData);
            // Only concrete ChromPeak instances can make a lightweight peak, so any other
            // IChromPeak implementation leaves that slot unset.
            if (prevChromPeak != null && prevChromPeak is ChromPeak)
            {
                bdaPeakSpecParams.PrevChromPeak = (prevChromPeak as ChromPeak).MakeLwPeak();
            }
            if (chromPeak != null && chromPeak is ChromPeak)
            {
                bdaPeakSpecParams.ChromPeak = (chromPeak as ChromPeak).MakeLwPeak();
            }
            if (nextChromPeak != null && nextChromPeak is ChromPeak)
            {
                bdaPeakSpecParams.NextChromPeak = (nextChromPeak as ChromPeak).MakeLwPeak();
            }
            bdaPeakSpecParams.PeakIndex = peakIndex;

            return bdaPeakSpecParams;
        }

        /// <summary>
        /// Converts a request into a spectrum filter. The scan range is converted to default
        /// chromatogram units with zero delay, so any delay shift is left to later steps. A null
        /// request gives null.
        /// </summary>
        internal IBDASpecFilter ConvertToBdaSpecFilter(IPSetExtractSpectrum psetSpectrum)
        {
            if (psetSpectrum == null)
                return null;

            RangeCollection bdaScanRange = psetSpectrum.ScanRange;

            // An empty scan range is treated as no range, so the filter's ScanRange stays unset
            // below.
            if ((bdaScanRange != null) && (bdaScanRange.IsEmpty()))
            {
                bdaScanRange = null;
            }

            bool isMSSpec = false;
            // The key is built for every spectrum type, but it matters only for the UV delay
            // lookup.
            string deviceKey = psetSpectrum.UVDeviceName + psetSpectrum.OrdinalNumber.ToString();

            if ((psetSpectrum.SpectrumType == Agilent.MassSpectrometry.SpecType.TOFMS) || (psetSpectrum.SpectrumType == SpecType.MS))
            {
                isMSSpec = true;
            }
            else
            {
                isMSSpec = false;
            }

            bdaScanRange = m_UnitConverterMgrRef.ConvertToDefChromUnitsZeroDelay(isMSSpec, deviceKey, bdaScanRange);

            IBDASpecFilter bdaSpecFilter = null;

            // ICP requests get an ICP filter that also carries the y data value type.
            if (psetSpectrum is IPSetExtractSpectrumIcp)
            {
                bdaSpecFilter = new BDASpecFilterIcp();
                (bdaSpecFilter as IBDASpecFilterIcp).YDataValueType = (psetSpectrum as IPSetExtractSpectrumIcp).YDataValueType;
            }
            else
            {
                bdaSpecFilter = new BDASpecFilter();
            }

            // Voltage values...
            bdaSpecFilter.FragmentorVoltage = psetSpectrum.FragmentorVoltage;
            bdaSpecFilter.CollisionEnergy = psetSpectrum.CollisionEnergy;

            // Compensation and dispersion fields are copied only when the request is a
            // ParameterSet that holds the key. Otherwise they are set to an empty MinMaxRange.
            ParameterSet paramSet = psetSpectrum as ParameterSet;

            if (paramSet != null)
            {
                // Convert ui back-end values to xsd value defaults...
                if (paramSet.GetParameter(PSetExtractSpectrum.KeyCompensationField) != null)
                {
                    bdaSpecFilter.CompensationField = psetSpectrum.CompensationField;
                }
                else
                {
                    bdaSpecFilter.CompensationField = new MinMaxRange();
                }

                if (paramSet.GetParameter(PSetExtractSpectrum.KeyDispersionField) != null)
                {
                    bdaSpecFilter.DispersionField = psetSpectrum.DispersionField;
                }
                else
                {
                    bdaSpecFilter.DispersionField = new MinMaxRange();
                }
            }
            else
            {
                // Convert ui back-end values to xsd value defaults...
                bdaSpecFilter.CompensationField = new MinMaxRange();
                bdaSpecFilter.DispersionField = new MinMaxRange();
            }


            bdaSpecFilter.IonizationMode = psetSpectrum.IonizationMode;
            bdaSpecFilter.IonPolarityFilter = psetSpectrum.IonPolarityFilter;
            bdaSpecFilter.MassRange = psetSpectrum.MassRange;
            bdaSpecFilter.MassUnits = psetSpectrum.MassUnits;
            bdaSpecFilter.MSLevelFilter = psetSpectrum.MSLevelFilter;
            bdaSpecFilter.MSScanTypeFilter = psetSpectrum.MSScanTypeFilter;
            bdaSpecFilter.DesiredMSStorageType = psetSpectrum.DesiredMSStorage;
            // The m/z of interest and scan range are set only when present, so the filter keeps
            // its defaults otherwise.
            if (psetSpectrum.MzOfInterestFilter != null)
                bdaSpecFilter.MzOfInterestFilter = BaseConverter.ConvertRangeCollectionToArrayNoClone(psetSpectrum.MzOfInterestFilter);

            if (bdaScanRange != null)
                bdaSpecFilter.ScanRange = BaseConverter.ConvertRangeCollectionToArrayNoClone(bdaScanRange);

            bdaSpecFilter.SpectrumType = psetSpectrum.SpectrumType;
            bdaSpecFilter.ExtractByCycle = psetSpectrum.ExtractByCycle;
            // ScanIds must not be null, or ToArray throws NullReferenceException.
            bdaSpecFilter.ScanIds = psetSpectrum.ScanIds.ToArray();

            BDASpecFilter bdaSpecFilterClone = bdaSpecFilter as BDASpecFilter;
            bdaSpecFilterClone.ScanMethodNumber = psetSpectrum.ScanMethodNumber;

            // Extended properities (UV Support)
            bdaSpecFilter.AverageSpectrum = psetSpectrum.AverageSpectrum;
            // Device name and ordinal are copied for all spectrum types, not only UV.
            bdaSpecFilter.DeviceName = psetSpectrum.UVDeviceName;
            bdaSpecFilter.OrdinalNumber = psetSpectrum.OrdinalNumber;

            return bdaSpecFilter;

        }

        #endregion

        #region "Helper functions"
        /// <summary>
        /// Records an info-only processing history entry on the spectrum.
        /// </summary>
        private void UpdateProcessingHistoryInfoOnly(ISpectrum spectrum, IAlgorithmInfo algorithmInfo)
        {
            // Throws when the spectrum, its description or the algorithm info is null. The entry
            // is marked InfoOnly after it is created, so it records the step without describing
            // processing applied to this spectrum.
            if (spectrum == null || spectrum.Description == null || algorithmInfo == null)
            {
                throw new ArgumentNullException(@"Input parameter null reference.");
            }

            IDescription description = spectrum.Description;
            
            List<IFXData> dataObjects = new List<IFXData>();
            dataObjects.Add(spectrum);

            XYProcessingHistory.CreateAndFillProcessingHistory(algorithmInfo, description, dataObjects, spectrum); 

            spectrum.XYProcessingHistory.InfoOnly = true;
        }

        /// <summary>
        /// Fills the cached device lists on first use from the scan-record device table, keeping
        /// only device types that store UV spectra. Later calls return the same list objects, so a
        /// caller that changes them changes the cache.
        /// </summary>
        private void GetAllDeviceInfoForUVSpectra(ref List<string> deviceNameList, ref List<long> ordinalNumberList)
        {
            deviceNameList = null;
            ordinalNumberList = null;

            if (m_DeviceNameList == null)
            {
                try
                {
                    m_DeviceNameList = new List<string>();
                    m_OrdinalNumberList = new List<long>();

                    IBDAFileInformation bdaFileInformation = m_BaseDataAccessRef.FileInformation;
                    DataTable deviceInformationTable = bdaFileInformation.GetDeviceTable(StoredDataType.ScanRecord);

                    DataRowCollection deviceDataRows = deviceInformationTable.Rows;

                    int deviceCounter = deviceDataRows.Count;
                    DataRow deviceDataRow;
                    DeviceType deviceType;
                    string deviceName;
                    int ordinalNumber;

                    for (int i = 0; i < deviceCounter; ++i)
                    {
                        deviceDataRow = deviceDataRows[i];

                        // The column values are cast directly, so a missing column or an
                        // unexpected type throws. The ordinal is read as int and stored widened to
                        // long.
                        deviceType = (DeviceType)deviceDataRow["Type"];

                        if (BaseUtilities.DoesDeviceStoreUVSpectra(deviceType))
                        {
                            deviceName = (string)deviceDataRow["Name"];
                            ordinalNumber = (int)deviceDataRow["OrdinalNumber"];

                            m_DeviceNameList.Add(deviceName);
                            m_OrdinalNumberList.Add(ordinalNumber);
                        }
                    }
                }
                catch
                {
                    // On any failure both caches are reset to null before rethrowing, so the next
                    // call reads the table again instead of using a partial list.
                    m_DeviceNameList = null;
                    m_OrdinalNumberList = null;

                    throw;

                }
            }
            deviceNameList = m_DeviceNameList;
            ordinalNumberList = m_OrdinalNumberList;

        }

        /// <summary>
        /// With an empty device name this returns the cached list of all UV devices, filled on
        /// first use. With a name, it returns new single-entry lists holding the request's name and
        /// ordinal.
        /// </summary>
        private void GetAllDeviceInfoForUVSpectra(IPSetExtractSpectrum psetSpectrum, ref List<string> deviceNameList, ref List<long> ordinalNumberList)
        {
            deviceNameList = new List<string>();
            ordinalNumberList = new List<long>();

            // If the UVDeviceName is empty we will get the device
            // information for all devices that have stored UV spectra.

            if (string.IsNullOrEmpty(psetSpectrum.UVDeviceName))
            {
                if (m_DeviceNameList == null)
                {
                    try
                    {
                        m_DeviceNameList = new List<string>();
                        m_OrdinalNumberList = new List<long>();

                        IBDAFileInformation bdaFileInformation = m_BaseDataAccessRef.FileInformation;
                        DataTable deviceInformationTable = bdaFileInformation.GetDeviceTable(StoredDataType.ScanRecord);

                        DataRowCollection deviceDataRows = deviceInformationTable.Rows;

                        int deviceCounter = deviceDataRows.Count;
                        DataRow deviceDataRow;
                        DeviceType deviceType;
                        string deviceName;
                        int ordinalNumber;

                        for (int i = 0; i < deviceCounter; ++i)
                        {
                            deviceDataRow = deviceDataRows[i];

                            deviceType = (DeviceType)deviceDataRow["Type"];

                            if (BaseUtilities.DoesDeviceStoreUVSpectra(deviceType))
                            {
                                deviceName = (string)deviceDataRow["Name"];
                                ordinalNumber = (int)deviceDataRow["OrdinalNumber"];

                                m_DeviceNameList.Add(deviceName);
                                m_OrdinalNumberList.Add(ordinalNumber);
                            }
                        }
                    }
                    catch
                    {
                        m_DeviceNameList = null;
                        m_OrdinalNumberList = null;

                        throw;

                    }
                }
                deviceNameList = m_DeviceNameList;
                ordinalNumberList = m_OrdinalNumberList;

            }
            else
            {
                // A name with ordinal 0 is accepted here as it is, unlike the ReadSpectrum
                // overloads, which also require an ordinal above zero.
                deviceNameList.Add(psetSpectrum.UVDeviceName);
                ordinalNumberList.Add(psetSpectrum.OrdinalNumber);
            }

        }
        /// <summary>
        /// Converts every record and drops those that come back null: null records, and empty ones
        /// when skipEmptySpectra is true. A null array throws NullReferenceException when the loop
        /// reads its length.
        /// </summary>
        private ISpectrum[] GetFinalSpectrumObjects(IBDASpecData[] bdaSpecArray, bool skipEmptySpectra)
        {
            Trace.WriteLineIf(CGC.TS.TraceVerbose, Tm.Start);

            List<ISpectrum> spectrumObjects = new List<ISpectrum>();
            try
            {
                for (int i = 0; i < bdaSpecArray.Length; i++)
                {
                    ISpectrum specObject = GetFinalSpectrumObject(bdaSpecArray[i], skipEmptySpectra);
                    if (specObject != null)
                    {
                        spectrumObjects.Add(specObject);
                    }
                }
            }
            catch (Exception exc)
            {
                BUF.DumpTrace(exc);
                throw;
            }
            finally
            {
                Trace.WriteLineIf(CGC.TS.TraceVerbose, Tm.Finish);
            }

            return spectrumObjects.ToArray();
        }

        /// <summary>
        /// Builds the final spectrum in a fixed order: object and data, then description and
        /// history, then conversion to application units, and last the delay shift when
        /// m_bDelayUsed is set.
        /// </summary>
        private ISpectrum GetFinalSpectrumObject(IBDASpecData specData, bool skipEmptySpectra)
        {
            if (specData == null || (skipEmptySpectra && specData.TotalDataPoints == 0))
            {
                return null;
            }

            // A record counts as ICP data when it carries x-specific data; this choice decides
            // both the spectrum class and the array layout.
            bool isICPDataFile = (specData as BDASpecData).XSpecificData != null;
            int totalDataPoints;
            ISpectrum spectrum = CreateSpectrumObject(isICPDataFile, specData, out totalDataPoints);
            FillSpectrumDescription(specData, ref spectrum);

            //convert out of standard units if necessary
            m_UnitConverterMgrRef.ConvertExtractedObjectToAppUnits((IConvertibleValueContainer)spectrum);

            //Perform device delay adjustment
            if (m_bDelayUsed)
            {
                // The delay shift uses the record's device type and ordinal with m_CurrentDelay,
                // as set by the last GetDelay call on this instance.
                PSetDeviceDelayInfo deviceDelayInfo = new PSetDeviceDelayInfo(specData.DeviceType, specData.OrdinalNumber, m_CurrentDelay);
                ((FXDataBase)spectrum).AdjustToDelay(deviceDelayInfo);
            }
            return spectrum;
        }

        /// <summary>
        /// Creates the spectrum class for the record type and fills its data store, limits,
        /// metadata, peak ID and units. MS and UV details are then added by the two fill methods.
        /// totalDataPoints is the length of the y array.
        /// </summary>
        private ISpectrum CreateSpectrumObject(bool isICPDataFile, IBDASpecData specData, out int totalDataPoints)
        {
            Trace.WriteLineIf(CGC.TS.TraceVerbose, Tm.Start);

            ISpectrum spec = null;
            totalDataPoints = 0;
            try
            {
                BDASpecData specDataClass = specData as BDASpecData;
                SpecType specType = specDataClass.SpectrumTypeInfo;

                bool isUVSpectrum = false;

                switch (specType)
                {
                    case Agilent.MassSpectrometry.SpecType.TOFMS:
                        TofSpectrum tofSpec = new TofSpectrum();
                        // A TOF spectrum gets a calibration only when the record has one, and the
                        // ion polarity is taken from the scan record.
                        if (specDataClass.Calibration != null)
                        {
                            PSetTofCalibration tofCalibration = new PSetTofCalibration(specDataClass.Calibration);
                            tofCalibration.IonPolarity = specDataClass.MSOverallScanRecordInformation.IonPolarity;
                            tofSpec.Calibration = tofCalibration;
                        }
                        spec = tofSpec;
                        break;


                    case SpecType.MS:
                        if (isICPDataFile == false)
                        {
                            spec = new MassSpectrum();
                        }
                        else
                        {
                            spec = new IcpMassSpectrum();
                        }
                        break;


                    case SpecType.UV:
                        spec = new UVSpectrum();
                        isUVSpectrum = true;
                        break;
                    default:
                        // Any type other than TOF MS, MS or UV throws NotSupportedException.
                        throw new NotSupportedException();
                }

                MinMaxRange measuredMassRange = new MinMaxRange();
                IRange measuredMassRangeInfo = specDataClass.MeasuredMassRangeInfo;
                // The measured mass range stays default unless the record reports a non-empty
                // range.
                if (measuredMassRangeInfo != null && !measuredMassRangeInfo.IsEmpty())
                {
                    measuredMassRange.Min = measuredMassRangeInfo.Start;
                    measuredMassRange.Max = measuredMassRangeInfo.End;
                }

                // ODS - Augment the work of the ODS adapter, update the spectrum information.
                IFXArrayStore lwStore = spec.XYStore as IFXArrayStore;

                double[] xArray = null;
                // UV spectra use the non-expanded x array; FillUVSpectrumObjectInfo later marks
                // the store as expanded.
                if (isUVSpectrum == false)
                {
                    xArray = specData.XArray;
                }
                else
                {
                    // Create spectrum x array without adjustment for expanded format.
                    xArray = specDataClass.XArrayNotExpanded;
                }
                float[] yArray = specData.YArray;
                // A null y array leaves the point count at zero, which sets the limits to zero
                // points below.
                if (yArray != null)
                    totalDataPoints = yArray.Length;    // Should never be null but just to prevent possible errors.

                XSpecificData xSpecData = null;

                // These empty arrays are the defaults passed on when an ICP record has no
                // x-specific data.
                float[] accumTimeArray = new float[0];
                float[] sdArray = new float[0];
                IonDetectorMode[] detectorModeArray = new IonDetectorMode[0];

                // ICP data requires accumulation-time and detector-mode arrays and throws when
                // either is missing; the standard deviation array is optional and stays empty when
                // absent.
                if (isICPDataFile)
                {
                    xSpecData = specDataClass.XSpecificData;

                    if (xSpecData != null)
                    {
                        accumTimeArray = xSpecData.AccumulationTimeArrayInfo;
                        if (accumTimeArray == null)
                        {
                            throw new ArgumentNullException(Resources.Accumulation_Time_Array);
                        }

                        detectorModeArray = xSpecData.DetectorModeArrayInfo;
                        if (detectorModeArray == null)
                        {
                            throw new ArgumentNullException(Resources.Detector_Mode_Array);
                        }

                        float[] sdArrayTemp = xSpecData.StandardDeviationArray;
                        if (sdArrayTemp != null)
                        {
                            sdArray = sdArrayTemp;
                        }
                    }
                    DataObjectsUtility.FillRawDataInfo(isICPDataFile, ref lwStore, xArray, yArray, accumTimeArray, sdArray, detectorModeArray);
                }
                else
                {
                    XSamplingType xSamplingType = specDataClass.FileXSamplingType;
                    DataObjectsUtility.FillRawDataInfo(isUVSpectrum, xSamplingType, ref lwStore, xArray, yArray, measuredMassRange, totalDataPoints);
                }
                // Capacity and count are both set to the y length, so the limits cover exactly the
                // stored points.
                IXYLimits limits = spec.Limits;
                limits.Capacity = totalDataPoints;
                limits.Count = totalDataPoints;

                // Overall acquisition meta data - All Device types
                FXDataBase fxSpec = spec as FXDataBase;
                // Metadata comes from the AcquisitionMetaData property, which is null after Close
                // until it is set again.
                fxSpec.AcquisitionMetaData = m_AcqMetaDataRef;

                // Peak number
                if (m_APSEPath)
                {
                    // The peak number is stored as long and cast to int for PeakId.
                    spec.PeakId = (int)m_PeakNumber;
                }

                // data units..
                DataUnit xDataUnits = DataUnit.Unspecified;
                DataValueType xDataValueType = DataValueType.Unspecified;
                DataUnit yDataUnits = DataUnit.Unspecified;
                DataValueType yDataValueType = DataValueType.Unspecified;

                specDataClass.GetXAxisInfo(ref xDataUnits, ref xDataValueType);
                specDataClass.GetYAxisInfo(ref yDataUnits, ref yDataValueType);
                IDataUnits specDataUnits = new DataUnits();
                specDataUnits.XUnit = xDataUnits;
                specDataUnits.XValueType = xDataValueType;
                specDataUnits.YUnit = yDataUnits;
                specDataUnits.YValueType = yDataValueType;
                spec.DataUnits = specDataUnits;

                // Mass Spectrum specific details (load from BDA Spectrum data class)..
                FillMSSpectrumObjectInfo(specDataClass, isICPDataFile, xDataValueType, xSpecData, xArray, yArray, accumTimeArray, detectorModeArray, ref spec);

                // UV Spectrum specific details (load from BDA Spectrum data class)..
                FillUVSpectrumObjectInfo(specDataClass, ref spec);

            }
            catch (Exception exc)
            {
                BUF.DumpTrace(exc);
                throw;
            }
            finally
            {
                Trace.WriteLineIf(CGC.TS.TraceVerbose, Tm.Finish);
            }

            return spec;
        }

        /// <summary>
        /// UV spectra are drawn as profiles in expanded sampling and keep negative y values.
        /// </summary>
        private void FillUVSpectrumObjectInfo(BDASpecData specDataClass, ref ISpectrum specObject)
        {
            IUVSpectrum uvSpecObject = specObject as IUVSpectrum;
            if (uvSpecObject == null)
                return;

            // Spectra are stored in expanded format.  Eventually perhaps we could store them in non-expanded form
            // for better file size.  This can be done by setting xSamplingType back to Arbitrary and we will handle the adjustments in the UI code;
            specObject.DefaultDrawingMode = DrawingMode.Profile;
            specObject.XYStore.XSamplingType = XSamplingType.Expanded;
            specObject.DefaultSuppressNegativeYValues = false;
        }

        /// <summary>
        /// Adds MS-only details: threshold, sampling period, drawing mode, sampling type, x
        /// uncertainty and selected ions. For ICP data it also builds one peak per named nominal
        /// mass. TOF MS forces delta m/z handling.
        /// </summary>
        private void FillMSSpectrumObjectInfo(BDASpecData specDataClass, bool isICPDataFile, DataValueType dtUnitsXValueType,
            XSpecificData xSpecData, double[] xArray, float[] yArray, float[] accumTimeArray,
            IonDetectorMode[] detectorModeArray, ref ISpectrum specObject)
        {
            IMassSpectrum massSpecObject = specObject as IMassSpectrum;
            if (massSpecObject == null)
                return;
            bool forceDeltaMZ = false;
            SpecType sType = specDataClass.SpectrumTypeInfo;
            if (sType == Agilent.MassSpectrometry.SpecType.TOFMS)
                forceDeltaMZ = true;

            MSOverallScanRecordInfo msOverallScanRecInfo = specDataClass.MSOverallScanRecordInformation;
            if (msOverallScanRecInfo != null)
            {
                massSpecObject.Threshold = msOverallScanRecInfo.Threshold;
                specObject.SamplingPeriod = msOverallScanRecInfo.SamplingPeriod;
            }

            // Storage mode, drawing mode and sampling type are set only when the record has a
            // spectrum format. ICP spectra draw as bars; others draw by storage mode.
            bool isNullMSSpecFormat = specDataClass.IsNullMSSpectrumFormat;
            MSStorageMode msStorageMode = MSStorageMode.Unspecified;
            if (isNullMSSpecFormat == false)
            {
                msStorageMode = specDataClass.StorageMode;

                // ODS - Temporary code due to CE MassHunter supporting all profile unless specified diffrently.
                if (isICPDataFile)
                    specObject.DefaultDrawingMode = DrawingMode.Bar;
                else
                    specObject.DefaultDrawingMode = GetSpectrumDrawingMode(msStorageMode);

                if (msOverallScanRecInfo != null)
                {
                    specObject.XYStore.XSamplingType = BaseDataObjectsUtility.GetSpectrumXSamplingType(msStorageMode, specDataClass.MSSpectrumFormatXSamplingType, dtUnitsXValueType, msOverallScanRecInfo, forceDeltaMZ, isICPDataFile);
                }
            }

            double sigmaX = 0.0;
            UncertaintyType uncertaintyType = UncertaintyType.None;

            //**************Uncertainty**************
            if (isNullMSSpecFormat == false && msOverallScanRecInfo != null)
            {
                // TOF profile spectra get no x uncertainty. Every other spectrum with a format and
                // scan record has its uncertainty computed from storage mode and calibration.
                if (forceDeltaMZ && msStorageMode == MSStorageMode.ProfileSpectrum)
                {
                    sigmaX = 0.0;
                    uncertaintyType = UncertaintyType.None;
                }
                else
                {
                    BaseDataObjectsUtility.GetSpectrumXUncertainty(msStorageMode, msOverallScanRecInfo, specDataClass.Calibration,
                                                                   dtUnitsXValueType, forceDeltaMZ, ref sigmaX, ref uncertaintyType);
                }
            }
            // Without a spectrum format or scan record the uncertainty stays 0 with type None.
            specObject.XYStore.XUncertainty = sigmaX;
            specObject.XYStore.UncertaintyType = uncertaintyType;

            //**************Uncertainty**************

            massSpecObject.SelectionIons = specDataClass.SelectedIonsInfo;

            // MS spectra suppress negative y values by default, unlike UV spectra.
            specObject.DefaultSuppressNegativeYValues = true;

            // ICP spectra always get a peak list, which stays empty when there is no x-specific
            // data.
            if (isICPDataFile)
            {
                //***************Adding Peaks******************
                IPeakList iPeaks = new MsPeakList<IcpMsPeak>();

                if (xSpecData != null)
                {
                    bool[] rejectionFlagArray = xSpecData.RejectionFlagArrayInfo;
                    if (rejectionFlagArray == null)
                    {
                        throw new ArgumentNullException(Resources.Rejection_Flag_Array);
                    }
                    int xArrayCount = xArray.Length;
                    int accumTimeArrayCount = accumTimeArray.Length;
                    int detectorModeArrayCount = detectorModeArray.Length;
                    int rejectionFlagArrayCount = rejectionFlagArray.Length;
                    // The x, accumulation-time, detector-mode and rejection-flag arrays must all
                    // have the same length, because one index reads across all of them.
                    if ((xArrayCount != accumTimeArrayCount) ||
                        (xArrayCount != detectorModeArrayCount) ||
                        (xArrayCount != rejectionFlagArrayCount))
                    {
                        throw new InvalidDataException(Resources.Arrays_Are_Not_Of_Equal_Size);
                    }

                    int indexOfNominalMass = 0;
                    double nominalMass = 0;
                    Dictionary<double, string> nominalMassNameDictionary = xSpecData.NameArrayInfo;
                    // Each named nominal mass must match an x value exactly. For example, x values
                    // [24.0, 27.0, 63.0] and a name for 27.0 give index 1, so the peak takes its
                    // height, time, mode and flag from index 1. A mass not present in x throws
                    // InvalidDataException.
                    foreach (KeyValuePair<double, string> kvp in nominalMassNameDictionary)
                    {
                        nominalMass = kvp.Key;

                        IIcpMsPeak peak = new IcpMsPeak();
                        peak.Label = peak.TargetCpdIonSpecies = kvp.Value;
                        peak.CenterX = nominalMass;

                        indexOfNominalMass = Array.IndexOf(xArray, nominalMass);
                        if (indexOfNominalMass < 0)
                        {
                            String signalName = Resources.Nominal_Mass_Not_Found_In_xArray;
                            throw new InvalidDataException(String.Format(CultureInfo.CurrentUICulture, signalName, nominalMass));
                        }

                        peak.AccumulationTime = accumTimeArray[indexOfNominalMass];
                        peak.IonDetectorMode = detectorModeArray[indexOfNominalMass];
                        peak.Height = yArray[indexOfNominalMass];
                        peak.MaxY = yArray[indexOfNominalMass];
                        peak.RejectionFlag = rejectionFlagArray[indexOfNominalMass];

                        iPeaks.Add(peak);
                    }
                }
                specObject.PeakList = iPeaks;
            }
        }

        /// <summary>
        /// Builds the spectrum description and attaches a processing history entry recording the
        /// request filter. The description class follows the spectrum type: mass, UV, or generic.
        /// </summary>
        private void FillSpectrumDescription(IBDASpecData iSpecData, ref ISpectrum iSpectrum)
        {
            Trace.WriteLineIf(CGC.TS.TraceVerbose, Tm.Start);

            try
            {
                BDASpecData specDataClass = iSpecData as BDASpecData;
                IBDASpecFilter specFilter = iSpecData.SpecFilter;

                MSOverallScanRecordInfo msOverallScanRecInfo = specDataClass.MSOverallScanRecordInformation;
                IRange overallAcqTimeRange = specDataClass.OverallAcqTimeRangeInfo;
                bool isNullMSSpecFormat = specDataClass.IsNullMSSpectrumFormat;

                int numScanForExtractSpectrum = specDataClass.FilteredScanCountInfo;

                MSStorageMode msStorageMode = MSStorageMode.Unspecified;
                if (isNullMSSpecFormat == false)
                {
                    msStorageMode = specDataClass.StorageMode;
                }

                SpecType specType = specDataClass.SpectrumTypeInfo;

                ISpecDescription pSpecDescription = null;

                if (specType == SpecType.TOFMS || specType == SpecType.MS)
                {
                    pSpecDescription = new MassSpecDescription();
                }
                else if (specType == SpecType.UV)
                {
                    pSpecDescription = new UVSpecDescription();
                }
                else
                {
                    pSpecDescription = new SpecDescription();
                }

                // data source..
                pSpecDescription.DataSource = new AcqDataSource();

                // spec type..
                pSpecDescription.SpecType = specType;

                // spec sub type
                pSpecDescription.SpecSubType = specFilter.SpectrumSubType;

                // Acquired time..
                if ((pSpecDescription.OverallAcqTimeRange != null) && (overallAcqTimeRange != null))
                {
                    IRange tempClone = overallAcqTimeRange;
                    m_UnitConverterMgrRef.SetUnitsPrecisionAndType(ref tempClone, DataUnit.Minutes, DataValueType.DomainCoordinate);
                    pSpecDescription.OverallAcqTimeRange = tempClone;
                }

                // Display info for Acq time.
                int displayPrecision = 0;
                DisplayPrecisionType displayPrecisionType;
                m_UnitConverterMgrRef.GetUnitsPrecisionAndType(DataUnit.Minutes, DataValueType.DomainCoordinate, out displayPrecision, out displayPrecisionType);
                // Array of acquired time (in minutes).
                BDARangeCollection acqTimeRangeArray = specDataClass.AcquiredTimeRangesInfo;
                if ((pSpecDescription.AcqTimeRanges != null) && (acqTimeRangeArray != null))
                {
                    RangeCollection aqTimeRangeColl = BaseConverter.ConvertBaseRangeCollectionWithClone(acqTimeRangeArray, DataUnit.Minutes, DataValueType.DomainCoordinate, displayPrecision, displayPrecisionType);
                    pSpecDescription.AcqTimeRanges = aqTimeRangeColl;
                }

                // Load background time ranges...
                IRange[] bdaBkgTimeRanges = specFilter.BackgroundScanRanges;

                // Background time ranges from the filter are cloned and tagged as minutes, so the
                // filter's own ranges are not relabelled.
                if ((bdaBkgTimeRanges != null) && (bdaBkgTimeRanges.Length > 0))
                {
                    RangeCollection backgroundTimeRanges = new RangeCollection();
                    backgroundTimeRanges.DataUnit = DataUnit.Minutes;
                    backgroundTimeRanges.DataValueType = DataValueType.DomainCoordinate;

                    foreach (IRange timeRange in bdaBkgTimeRanges)
                    {
                        IRange timeRangeClone = timeRange.Clone();
                        timeRangeClone.DataUnit = DataUnit.Minutes;
                        timeRangeClone.DataValueType = DataValueType.DomainCoordinate;

                        backgroundTimeRanges.Add(timeRangeClone);
                    }

                    pSpecDescription.BackgroundTimeRanges = backgroundTimeRanges;
                }

                // raw file information..
                pSpecDescription.DataSource.SourcePath = m_BaseDataAccessRef.DataFileName;
                pSpecDescription.DataSource.DataSourceType = DataSourceType.SpectrumFile;
                IAcqDataSource dataSource = null;

                if (pSpecDescription.DataSource.DataSourceType == DataSourceType.SpectrumFile)
                {
                    dataSource = pSpecDescription.DataSource as IAcqDataSource;

                    dataSource.DeviceId = specDataClass.DeviceIDInfo;
                    dataSource.DeviceType = iSpecData.DeviceType;
                    dataSource.DeviceName = iSpecData.DeviceName;
                    dataSource.DeviceNumber = iSpecData.OrdinalNumber;

                }

                IMassSpecDescription msSpecDescrip = pSpecDescription as IMassSpecDescription;

                //*******************************For Mass Spec specific**********************************
                if (msSpecDescrip != null)
                {
                    // The method number is kept only when the file has more than one scan method.
                    // For example, methods [3] give 0, while methods [1, 2] keep the record's
                    // number.
                    if (specDataClass.MSOverallScanRecordInformation != null)
                    {
                        int methodNum = specDataClass.MSOverallScanRecordInformation.MethodNumber;
                        IBDAMSScanFileInformation msFileInfo = m_BaseDataAccessRef.FileInformation.MSScanFileInformation;
                        if (msFileInfo != null)
                        {
                            int[] arrayMethods = msFileInfo.ScanMethodNumbers;
                            if (arrayMethods.Length <= 1)
                            {
                                methodNum = 0;
                            }
                        }
                        pSpecDescription.ScanMethodNumber = methodNum;
                    }

                    IMSDetails msSpecDescripDetail = msSpecDescrip.MSDetails;

                    if (msOverallScanRecInfo != null)
                    {
                        DataObjectsUtility.SetMSDetails(m_UnitConverterMgrRef,
                                                        msOverallScanRecInfo, msStorageMode,
                                                        ref msSpecDescripDetail);
                    }

                    msSpecDescripDetail.AbundanceLimit = iSpecData.AbundanceLimit;

                    msSpecDescripDetail.NumScanForExtractSpectrum = numScanForExtractSpectrum;
                    // When no scans went into the spectrum, MS stage, scan type, polarity and m/z
                    // of interest are taken from the filter, so an empty spectrum still describes
                    // what was asked for.
                    if (numScanForExtractSpectrum == 0)
                    {
                        if (specFilter != null)
                        {
                            msSpecDescripDetail.MSStage = (int)specFilter.MSLevelFilter;
                            msSpecDescripDetail.MSScanType = specFilter.MSScanTypeFilter;
                            msSpecDescripDetail.IonPolarity = specFilter.IonPolarityFilter;

                            msSpecDescripDetail.MZOfInterest = BaseConverter.ClonedMzRangeCollection(specFilter.MzOfInterestFilter);
                        }
                    }
                }

                {
                    // The filter is wrapped as a lightweight request and recorded as the
                    // parameters of a "ReadSpectrum" step in the "SpectrumExtraction" namespace.
                    IPSetExtractSpectrum originalPsetToRecord = new PSetExtractSpectrumLw(specFilter);

                    string algorithmName = "ReadSpectrum";
                    string algorithmNamespace = "SpectrumExtraction";

                    IAlgorithmInfo algorithmInfo = DataObjectsUtility.CreateAlgorithmInfo(algorithmName, algorithmNamespace, originalPsetToRecord);

                    XYProcessingHistory.CreateAndFillProcessingHistory(algorithmInfo, pSpecDescription, iSpectrum);
                }
            }
            catch (Exception exc)
            {
                BUF.DumpTrace(exc);
                throw;
            }
            finally
            {
                Trace.WriteLineIf(CGC.TS.TraceVerbose, Tm.Finish);
            }
        }

        #endregion

        #region "SubtractBackground"

        /// <summary>
        /// Subtracts background from each spectrum. It first resolves time ranges per MS level
        /// (slot 0 for MS1 or UV, slot 1 for MS/MS), then either reads a background spectrum over
        /// those ranges or picks a compatible designated one. Spectra without background pass
        /// through unchanged.
        /// </summary>
        private ISpectrum[] SubtractBackground(
            IPSetPeakSpectrumExtraction apseParameters, IChromPeak peak, IChromPeak previousPeak, IChromPeak nextPeak,
            ISpectrum[] spectrumObjects, ISpectrum[] designatedBackgndObjects)
        {
            Trace.WriteLineIf(CGC.TS.TraceVerbose, Tm.Start);
            ISpectrum[] outObjects = null;
            try
            {
                // Slots are indexed by MS stage minus one, so only stages 1 and 2 fit; UV always
                // uses slot 0.
                IRange[] startRange = new IRange[2];        // max two possibilities - MS, MSMS
                IRange[] endRange = new IRange[2];          // max two possibilities - MS, MSMS

                IRange rangeStart = null;
                IRange rangeEnd = null;

                IMassSpectrum[] backgroundSpectrum = null;

                if (m_bMSSpectrum == true)
                {
                    // Create list of Designated Background Spectra being passed in.  
                    if (apseParameters.MsBackgroundSource == BackgroundSourceType.DesignatedSpectra ||
                        apseParameters.MsMsBackgroundSource == BackgroundSourceType.DesignatedSpectra)
                    {
                        // Designated background spectra are collected once for both MS levels, so
                        // designatedBackgndObjects must be non-null when either source is
                        // DesignatedSpectra.
                        backgroundSpectrum = new MassSpectrum[designatedBackgndObjects.Length];
                        for (int i = 0; i < designatedBackgndObjects.Length; ++i)
                            backgroundSpectrum[i] = designatedBackgndObjects[i] as IMassSpectrum;
                    }

                    // Because this flag is set false here, both designated-range branches below
                    // shift the range with DelayCalculator.Adjust.
                    bool isDelayResolveUsingUVSignalDeviceName = false;

                    m_CurrentDelay = 0;  // Default.
                    m_bDelayUsed = false;
                    string deviceKey = string.Empty;    // Always empty for ms.

                    m_CurrentDelay = m_UnitConverterMgrRef.GetDelay(m_bMSSpectrum, deviceKey, out m_bDelayUsed);

                    if (apseParameters.MsBackgroundSource == BackgroundSourceType.DesignatedScanRange)
                    {
                        // The designated window is cloned before the delay shift, so the shift is
                        // applied to the clone rather than to the parameter's range.
                        IRange startRangeDesignatedTime = apseParameters.DesignatedMinMaxTimeRange.Clone();

                        if (isDelayResolveUsingUVSignalDeviceName == true)
                        {
                            m_UnitConverterMgrRef.ConvertToDefChromUnits(m_CurrentDelay, ref startRangeDesignatedTime);
                        }
                        else
                        {
                            DelayCalculator.Adjust(m_CurrentDelay, 0.0, startRangeDesignatedTime);
                        }
                        startRange[0] = startRangeDesignatedTime;
                        endRange[0] = null;
                    }
                    else if (apseParameters.MsBackgroundSource == BackgroundSourceType.SameAsPeakSourceTimeRange ||
                        apseParameters.MsBackgroundSource == BackgroundSourceType.PeakStartWithApexWidth ||
                        apseParameters.MsBackgroundSource == BackgroundSourceType.ApexWithPeakEndWidth)
                    {
                        // Peak-relative sources compute start and end windows from the peak and
                        // its neighbours.
                        CalculateRangesForBackground(apseParameters.MsBackgroundSource, peak, previousPeak, nextPeak, out rangeStart, out rangeEnd);
                        startRange[0] = rangeStart;
                        endRange[0] = rangeEnd;
                    }


                    if (apseParameters.MsMsBackgroundSource == BackgroundSourceType.DesignatedScanRange)
                    {
                        IRange startRangeDesignatedTime = apseParameters.DesignatedMinMaxTimeRange.Clone();
                        if (isDelayResolveUsingUVSignalDeviceName == true)
                        {
                            m_UnitConverterMgrRef.ConvertToDefChromUnits(m_CurrentDelay, ref startRangeDesignatedTime);
                        }
                        else
                        {
                            DelayCalculator.Adjust(m_CurrentDelay, 0.0, startRangeDesignatedTime);
                        }
                        startRange[1] = startRangeDesignatedTime;
                        endRange[1] = null;
                    }
                    else if (apseParameters.MsMsBackgroundSource == BackgroundSourceType.SameAsPeakSourceTimeRange ||
                        apseParameters.MsMsBackgroundSource == BackgroundSourceType.PeakStartWithApexWidth ||
                        apseParameters.MsMsBackgroundSource == BackgroundSourceType.ApexWithPeakEndWidth)
                    {

                        // When both levels use the same source, the MS windows are reused instead
                        // of computed a second time.
                        if (apseParameters.MsMsBackgroundSource == apseParameters.MsBackgroundSource)
                        {
                            rangeStart = startRange[0];
                            rangeEnd = endRange[0];
                        }
                        else
                        {
                            CalculateRangesForBackground(apseParameters.MsMsBackgroundSource, peak, previousPeak, nextPeak, out rangeStart, out rangeEnd);
                        }
                        startRange[1] = rangeStart;
                        endRange[1] = rangeEnd;

                    }
                }
                else
                {
                    // UV uses only slot 0, and only when a UV background source is set.
                    if (apseParameters.UVBackgroundSource != BackgroundSourceType.None)
                    {
                        CalculateRangesForBackground(apseParameters.UVBackgroundSource, peak, previousPeak, nextPeak, out rangeStart, out rangeEnd);
                        startRange[0] = rangeStart;
                        endRange[0] = rangeEnd;
                    }
                }

                outObjects = new ISpectrum[spectrumObjects.Length];

                ISpectrum backgroundObject = null;
                for (int specCounter = 0; specCounter < spectrumObjects.Length; specCounter++)
                {
                    IMassSpecDescription msSpecDescription = null;
                    IMSDetails msSpecDetails = null;
                    int msLevel = 0;
                    int limitsIndex = 0;

                    BackgroundSourceType backgroundType = BackgroundSourceType.None;

                    if (m_bMSSpectrum == true)
                    {
                        // The MS level of each spectrum picks its source: stage 2 uses the MS/MS
                        // source, and any other stage uses the MS source.
                        msSpecDescription = spectrumObjects[specCounter].Description as IMassSpecDescription;
                        msSpecDetails = msSpecDescription.MSDetails;

                        msLevel = msSpecDetails.MSStage;
                        limitsIndex = msLevel - 1;
                        backgroundType = apseParameters.MsBackgroundSource;
                        if (msLevel == 2)
                            backgroundType = apseParameters.MsMsBackgroundSource;
                    }
                    else
                    {
                        limitsIndex = 0;
                        backgroundType = apseParameters.UVBackgroundSource;
                    }

                    // Each output starts as the input spectrum and is replaced only when a
                    // background is found and subtracted.
                    outObjects[specCounter] = spectrumObjects[specCounter];

                    backgroundObject = null;
                    // Spectra with no background source, or with zero points, are never
                    // subtracted.
                    if (backgroundType != BackgroundSourceType.None && spectrumObjects[specCounter].Limits.Count != 0)
                    {
                        if (backgroundType != BackgroundSourceType.DesignatedSpectra)
                        {
                            // Perform the read of the spectrum here.
                            IPSetExtractSpectrum psetSpec = BaseConverter.CreateSpectrumRequest(spectrumObjects[specCounter]);

                            ConvertUnitsAndAdjustDelay(ref psetSpec);

                            IBDASpecFilter bdaSpecFilter = BaseConverter.ConvertPSetSpectrumNoClone(psetSpec);
                            // Call stored data access to fill in data structure.
                            IBDASpecData[] backgroundSpecDataArray = ((IBDAReadSpectra)m_BaseDataAccessRef).ReadSpectrum(bdaSpecFilter, startRange[limitsIndex], endRange[limitsIndex]);

                            // Exactly one background spectrum must come back; any other count
                            // raises ArgumentException.
                            if (backgroundSpecDataArray.Length != 1)
                            {
                                throw new ArgumentException(Resources.Background_Spectra_For_Spectrum_Filter);
                            }

                            bool skipEmptySpectra = true;  // We should never get an empty spectrum here so it doesn't matter what we set this value to.
                            ISpectrum[] backgroundSpectraArray = GetFinalSpectrumObjects(backgroundSpecDataArray, skipEmptySpectra);

                            if ((backgroundSpectraArray != null) && (backgroundSpectraArray.Length > 0))
                            {
                                backgroundObject = backgroundSpectraArray[0];
                            }
                        }
                        else
                        {
                            // Designated spectra apply only to MS. A UV spectrum or a non-mass
                            // spectrum here throws NotSupportedException.
                            if (m_bMSSpectrum == false)
                            {
                                throw new NotSupportedException(Resources.Designated_Background_Spectra_Subtraction_Not_Supported_For_UV);
                            }

                            IMassSpectrum massSpectrum = spectrumObjects[specCounter] as IMassSpectrum;
                            if (massSpectrum != null)
                            {
                                // The compatible designated spectrum is chosen by the mass
                                // spectrum itself. When none matches, a user error naming the
                                // spectrum title is raised.
                                backgroundObject = massSpectrum.CompatibleSpectrum(backgroundSpectrum);
                                if (backgroundObject == null)
                                {
                                    BUF.ThrowUserMessageError(BaseDataAccessMessages.No_Compatible_Designated_Background_Spectrum_Found, massSpectrum.Title);
                                }

                                IMassSpecDescription backSpecDescription = backgroundObject.Description as IMassSpecDescription;

                                MSScanType backScanType = backSpecDescription.MSDetails.MSScanType;
                                // A compatible background of an MS/MS scan type is discarded, so
                                // that spectrum is returned without subtraction.
                                if (BaseUtilities.IsScanTypeMSMS(backScanType))
                                {
                                    backgroundObject = null;
                                }
                            }
                            else
                            {
                                throw new NotSupportedException(Resources.Non_MS_Type_Spectra_Subtraction_Not_Supported);
                            }
                        }
                    }

                    if (backgroundObject != null)
                        outObjects[specCounter] = CallSubtract(spectrumObjects[specCounter], backgroundObject);

                }
            }
            catch (Exception exc)
            {
                BUF.DumpTrace(exc);
                throw;
            }
            finally
            {
                Trace.WriteLineIf(CGC.TS.TraceVerbose, Tm.Finish);
            }
            return outObjects;
        }

        /// <summary>
        /// Returns the spectrum unchanged unless both objects are non-null and have points. The
        /// check argument of Subtract is true for MS and false for UV.
        /// </summary>
        private ISpectrum CallSubtract(ISpectrum specObject, ISpectrum backgroundObject)
        {
            Trace.WriteLineIf(CGC.TS.TraceVerbose, Tm.Start);
            ISpectrum returnObject = null;

            try
            {
                returnObject = specObject; // Defualt back to spec objec if either of below are false.

                if ((specObject != null) && (backgroundObject != null) && (specObject.Limits.Count != 0) && (backgroundObject.Limits.Count != 0))
                {
                    bool check = true;
                    if (!m_bMSSpectrum)
                    {
                        check = false;
                    }

                    returnObject = m_ObjMath2D.Subtract(specObject, backgroundObject, check) as ISpectrum;
                }
            }
            finally
            {
                Trace.WriteLineIf(CGC.TS.TraceVerbose, Tm.Finish);
            }
            return returnObject;
        }

        /// <summary>
        /// Computes the background windows before and after a peak. A value of -1 marks a baseline
        /// attribute the peak does not have. SameAsPeakSourceTimeRange fills both windows,
        /// PeakStartWithApexWidth only the start, and ApexWithPeakEndWidth only the end. Results
        /// are tagged as minutes.
        /// </summary>
        private void CalculateRangesForBackground(BackgroundSourceType backgroundType, IChromPeak peak, IChromPeak previousPeak, IChromPeak nextPeak,
                                                  out IRange startRange, out IRange endRange)
        {
            startRange = null;
            endRange = null;
            double startX = 0;
            double endX = 0;
            double startXWithWidth = 0;
            double endXWithWidth = 0;
            double baselineStart = -1;
            double baselineEnd = -1;
            double baselineWidthStart = -1;
            double baselineWidthEnd = -1;
            double largerPeakWidth = 0;

            IResultAttributes resultAttributes = peak as IResultAttributes;

            if (resultAttributes.HasValue(ResultAttribute.Width))
            {
                largerPeakWidth = peak.Width;
            }

            if (resultAttributes.HasValue(ResultAttribute.BaseLineStart))
            {
                baselineStart = (double)resultAttributes.Value(ResultAttribute.BaseLineStart);
            }

            if (resultAttributes.HasValue(ResultAttribute.BaseLineWidthStart))
            {
                baselineWidthStart = (double)resultAttributes.Value(ResultAttribute.BaseLineWidthStart);
            }

            if (resultAttributes.HasValue(ResultAttribute.BaseLineEnd))
            {
                baselineEnd = (double)resultAttributes.Value(ResultAttribute.BaseLineEnd);
            }

            if (resultAttributes.HasValue(ResultAttribute.BaseLineWidthEnd))
            {
                baselineWidthEnd = (double)resultAttributes.Value(ResultAttribute.BaseLineWidthEnd);
            }

            if (backgroundType == BackgroundSourceType.PeakStartWithApexWidth ||
                backgroundType == BackgroundSourceType.SameAsPeakSourceTimeRange)
            {
                // Without both baseline start values the peak's StartX is used for both ends of
                // the start window.
                if (baselineStart < 0 || baselineWidthStart < 0)
                {
                    startX = peak.StartX;
                    startXWithWidth = startX;
                }
                else if (baselineStart >= 0 && baselineWidthStart >= 0)
                {
                    startX = baselineStart;
                    startXWithWidth = baselineWidthStart;
                }

                // Example: StartX 5.0 with no baseline, width 0.4 and a previous peak ending at
                // 4.8 give min 4.6. Max(4.6, 4.8) is 4.8, so the window is 4.8 to 5.0.
                if (largerPeakWidth > 0)
                {
                    // take care of negative value here
                    double min = startX - largerPeakWidth;
                    // The earliest start is clamped at 0 so the window never reaches before time
                    // zero.
                    if (min < 0)
                        min = 0.0;

                    // Without a previous peak this stays at min, so Math.Max below returns min.
                    double potentialPreviousPeakBaselineWidthEnd = min;

                    // should be -1 since the peak is in the middle
                    if (previousPeak != null)
                    {
                        resultAttributes = previousPeak as IResultAttributes;
                        double previousBaselineWidthEnd = -1;

                        if (resultAttributes.HasValue(ResultAttribute.BaseLineWidthEnd))
                        {
                            previousBaselineWidthEnd = (double)resultAttributes.Value(ResultAttribute.BaseLineWidthEnd);
                        }

                        if (previousBaselineWidthEnd < 0)
                        {
                            potentialPreviousPeakBaselineWidthEnd = previousPeak.EndX;
                        }
                        else if (previousBaselineWidthEnd >= 0)
                        {
                            potentialPreviousPeakBaselineWidthEnd = previousBaselineWidthEnd;
                        }
                    }

                    // backgroundStart = max { PeakStart - Width OR PreviousPeakEnd }
                    // base line start x should be: start x - peak width. 
                    //need another checking which is Previous Peak, if previous peak exists
                    double newStart = Math.Max(min, potentialPreviousPeakBaselineWidthEnd);

                    startRange = new MinMaxRange(newStart, startXWithWidth);
                }
                else
                {
                    startRange = new MinMaxRange(startX, startXWithWidth);
                }

            }

            if (backgroundType == BackgroundSourceType.SameAsPeakSourceTimeRange ||
                backgroundType == BackgroundSourceType.ApexWithPeakEndWidth)
            {
                // Without both baseline end values the peak's EndX is used for both ends of the
                // end window.
                if (baselineEnd < 0 || baselineWidthEnd < 0)
                {
                    endX = peak.EndX;
                    endXWithWidth = endX;
                }
                else if (baselineEnd >= 0 && baselineWidthEnd >= 0)
                {
                    endX = baselineEnd;
                    endXWithWidth = baselineWidthEnd;
                }

                // Example: EndX 6.0, width 0.4 and a next peak starting at 6.2 give 6.4 as the
                // widest end. Min(6.4, 6.2) is 6.2, so the window is 6.0 to 6.2.
                if (largerPeakWidth > 0)
                {
                    double potentialBaselineWidthEnd = endXWithWidth + largerPeakWidth;


                    // need to determine the minimum of the one above since this end might extend over
                    // the next peak start

                    //PeakEnd + Width OR NextPeakStart
                    double potentialNextPeakBaselineWidthStart = potentialBaselineWidthEnd;

                    // The next peak's baseline start is used when present, otherwise its StartX,
                    // so the window stops where that peak begins.
                    if (nextPeak != null)
                    {
                        resultAttributes = nextPeak as IResultAttributes;
                        double nextBaselineStart = -1;

                        if (resultAttributes.HasValue(ResultAttribute.BaseLineStart))
                        {
                            nextBaselineStart = (double)resultAttributes.Value(ResultAttribute.BaseLineStart);
                        }

                        if (nextBaselineStart < 0)
                        {
                            potentialNextPeakBaselineWidthStart = nextPeak.StartX;
                        }
                        else if (nextBaselineStart >= 0)
                        {
                            potentialNextPeakBaselineWidthStart = nextBaselineStart;
                        }
                    }

                    // backgroundEnd = min { PeakEnd + Width OR NextPeakStart}
                    double newEnd = Math.Min(potentialBaselineWidthEnd, potentialNextPeakBaselineWidthStart);

                    endRange = new MinMaxRange(endX, newEnd);

                }
                else
                {
                    endRange = new MinMaxRange(endX, endXWithWidth);
                }

            }

            // Units are set only on windows that were computed; the other window stays null and is
            // passed on as null.
            if (startRange != null)
            {
                m_UnitConverterMgrRef.SetUnitsPrecisionAndType(ref startRange, DataUnit.Minutes, DataValueType.DomainCoordinate);
            }

            if (endRange != null)
            {
                m_UnitConverterMgrRef.SetUnitsPrecisionAndType(ref endRange, DataUnit.Minutes, DataValueType.DomainCoordinate);
            }
        }

        #endregion

        #region "Validate, ConvertUnitsAndAdjustDelay"
        /// <summary>
        /// Validates the request and returns a filter. A lightweight request returns Clone() of its
        /// stored filter; any other request is converted.
        /// </summary>
        internal IBDASpecFilter GetSpecFilter(IPSetExtractSpectrum psetSpectrum)
        {
            try
            {
                Validate(psetSpectrum);

                if (psetSpectrum is PSetExtractSpectrumLw)
                {
                    IBDASpecFilter tempSpecFilter = ((PSetExtractSpectrumLw)psetSpectrum).BDASpecFilter;
                    return tempSpecFilter.Clone();
                }
                else
                {
                    // Validate and create BDA structure (with units and precision of standard technical units).
                    return ConvertToBdaSpecFilter(psetSpectrum);
                }
            }
            catch (Exception exc)
            {
                BUF.DumpTraceWithStack(exc);
                throw;
            }
        }

        /// <summary>
        /// Converts a request's scan range to default chromatogram units and applies the device
        /// delay. The ConvertedToStdUnits flag makes a PSetExtractSpectrum convert only once; other
        /// request implementations are converted on every call.
        /// </summary>
        private void ConvertUnitsAndAdjustDelay(ref IPSetExtractSpectrum psetSpectrumClone)
        {
            PSetExtractSpectrum tempPSetSpectrum = psetSpectrumClone as PSetExtractSpectrum;

            if ((tempPSetSpectrum != null) && (tempPSetSpectrum.ConvertedToStdUnits == true))
            {
                return;
            }

            string deviceKey = string.Empty;

            // MS keeps the empty key; UV uses device name plus ordinal.
            if (m_bMSSpectrum == false)
            {
                deviceKey = psetSpectrumClone.UVDeviceName + psetSpectrumClone.OrdinalNumber.ToString();
            }

            m_CurrentDelay = 0;
            m_bDelayUsed = false;
            // This call overwrites both delay fields, which later conversions on this instance
            // also read.
            m_CurrentDelay = m_UnitConverterMgrRef.GetDelay(m_bMSSpectrum, deviceKey, out m_bDelayUsed);

            RangeCollection scanRangeClone = psetSpectrumClone.ScanRange;
            m_UnitConverterMgrRef.ConvertToDefChromUnits(m_CurrentDelay, ref scanRangeClone);
            if (m_bDelayUsed)
            {
                // After the unit conversion, the scan range is shifted only when GetDelay reported
                // a delay for this key.
                DelayCalculator.Adjust(m_CurrentDelay, 0.0, DataUnit.Minutes, scanRangeClone);
            }
            psetSpectrumClone.ScanRange = scanRangeClone;

            if (tempPSetSpectrum != null)
            {
                tempPSetSpectrum.ConvertedToStdUnits = true;
            }
        }

        /// <summary>
        /// Returns the delay for the current spectrum mode without changing any field. For UV the
        /// key is the name plus ordinal, for example "Det" and 2 give "Det2". A delay not found
        /// gives 0.0.
        /// </summary>
        internal double GetCurrentChromXDelay(string deviceName, long ordinalNumber)
        {
            string deviceKey = string.Empty;

            if (m_bMSSpectrum == false)
            {
                deviceKey = deviceName + ordinalNumber;
            }

            bool bDelayFound = false;
            double delayValue = m_UnitConverterMgrRef.GetDelay(m_bMSSpectrum, deviceKey, out bDelayFound);

            if (!bDelayFound)
                delayValue = 0.0;

            return delayValue;
        }

        /// <summary>
        /// Brings a peak into standard minutes and applies the device delay, updating the delay
        /// fields as it does. A null peak returns at once. The unit conversion is skipped when the
        /// peak is already in minutes.
        /// </summary>
        internal void ConvertToInternalChromUnitsAndDelay(ref IChromPeak peak, DataUnit dataUnit, string deviceName, long ordinalNumber)
        {
            if (peak == null) 
                return;

            string deviceKey = string.Empty;

            if (m_bMSSpectrum == false)
            {
                deviceKey = deviceName + ordinalNumber;
            }

            m_CurrentDelay = 0;
            m_bDelayUsed = false;
            m_CurrentDelay = m_UnitConverterMgrRef.GetDelay(m_bMSSpectrum, deviceKey, out m_bDelayUsed);
 
            // Convert the peak if requested units (dataUnit) aren't the standard minutes units (not converted) either way.
            if (dataUnit != DataUnit.Minutes)
            {
                m_UnitConverterMgrRef.ConvertToDefChromUnits(m_CurrentDelay, ref peak);
            }
            if (m_bDelayUsed)
            {
                peak.AdjustPeakDelay(m_CurrentDelay, 0.0);
            }
        }

        /// <summary>
        /// Only profile storage draws as a profile; every other storage mode, including
        /// Unspecified, draws as bars.
        /// </summary>
        private DrawingMode GetSpectrumDrawingMode(MSStorageMode msStorageMode)
        {
            DrawingMode drawingMode = DrawingMode.Profile;
            if (msStorageMode == MSStorageMode.ProfileSpectrum)
            {
                drawingMode = DrawingMode.Profile;
            }
            else
            {
                drawingMode = DrawingMode.Bar;
            }

            return drawingMode;
        }

        /// <summary>
        /// Checks a filter: it must be non-null, have a specific scan type and an assigned
        /// polarity, and be MS, TOF MS or UV.
        /// </summary>
        private void Validate(IBDASpecFilter specFilter)
        {
            if (specFilter == null)
            {
                throw new ArgumentNullException(Resources.PSetExtractSpectrum_Object);
            }

            if (specFilter.MSScanTypeFilter == MSScanType.Any)
            {
                throw new InvalidDataException(BUF.FormatMessageString("ScanType_Unspecified", null));
            }

            if (IonPolarity.Unassigned == specFilter.IonPolarityFilter)
            {
                throw new InvalidDataException(BUF.FormatMessageString("Ionpolarity_Unassigned", null));
            }

            if (SpecType.MS != specFilter.SpectrumType &&
                SpecType.TOFMS != specFilter.SpectrumType &&
                SpecType.UV != specFilter.SpectrumType)
            {
                throw new ArgumentException(Resources.Spec_Type_Cannot_Be_Unspecified);
            }
        }

        /// <summary>
        /// Checks a request in the order null, the request's own Validate, scan type, polarity and
        /// spectrum type; the first check that fails decides the exception thrown.
        /// </summary>
        private void Validate(IPSetExtractSpectrum psetSpectrum)
        {
            if (psetSpectrum == null)
            {
                throw new ArgumentNullException(Resources.PSetExtractSpectrum_Object);
            }

            if (psetSpectrum.Validate() == false)
            {
                throw new ArgumentException(string.Format(CultureInfo.CurrentUICulture, Resources.PSetExtractSpectrum, ERR_PSET_SPEC_NV));
            }
            if (psetSpectrum.MSScanTypeFilter == MSScanType.Any)
            {
                throw new InvalidDataException(BUF.FormatMessageString("ScanType_Unspecified", null));
            }

            if (IonPolarity.Unassigned == psetSpectrum.IonPolarityFilter)
            {
                throw new InvalidDataException(BUF.FormatMessageString("Ionpolarity_Unassigned", null));
            }

            if (SpecType.MS != psetSpectrum.SpectrumType &&
                SpecType.TOFMS != psetSpectrum.SpectrumType &&
                SpecType.UV != psetSpectrum.SpectrumType)
            {
                throw new ArgumentException(Resources.Spec_Type_Cannot_Be_Unspecified);
            }
        }

        /// <summary>
        /// Requires parameters and a source chromatogram. Background spectra are required only when
        /// either MS level uses designated spectra; then every element must be non-null, while an
        /// empty array passes.
        /// </summary>
        private void Validate(IPSetPeakSpectrumExtraction apseParameters, IChromatogram sourceChromatogram, ISpectrum[] backgroundSpectrumArr)
        {
            if (apseParameters == null)
            {
                throw new ArgumentNullException(Resources.APSE_Parameters);
            }

            if (sourceChromatogram == null)
            {
                throw new ArgumentNullException(Resources.Source_Chromatogram);
            }

            if (apseParameters.MsBackgroundSource == BackgroundSourceType.DesignatedSpectra ||
                apseParameters.MsMsBackgroundSource == BackgroundSourceType.DesignatedSpectra)
            {
                if (backgroundSpectrumArr == null)
                {
                    throw new ArgumentNullException(ERR_BACKGND_NV);
                }

                for (int i = 0; i < backgroundSpectrumArr.Length; i++)
                {
                    if (backgroundSpectrumArr[i] == null)
                    {
                        throw new ArgumentNullException(ERR_BACKGND_NV);
                    }
                }
            }
        }
        #endregion

        #region "User Calibration"
        /// <summary>
        /// Saves a TOF user calibration. With spectra, one filter per spectrum is built in standard
        /// units with its scan method number and saved with the calibration. Without spectra, the
        /// calibration is saved for the calibration's ion polarity.
        /// </summary>
        internal void SaveUserCalibration(ISpectrum[] specArray, IPSetTofCalibration psetTofCalib)
        {
            IBDASpecFilter[] bdaSpecFilterArray = null;

            if (psetTofCalib == null)
            {
                throw new ArgumentNullException(Resources.PSetTofCalibration);
            }

            PSetTofCalibration inTofCalib = psetTofCalib as PSetTofCalibration;
            Agilent.MassSpectrometry.WtcCalibration calibration = inTofCalib.InnerCalibration;

            if (specArray != null)
            {
                int numSpec = specArray.Length;
                IBDASpecFilter bdaSpecFilterToSave = null;

                // Convert spectra array to bda spec filter.
                bdaSpecFilterArray = new IBDASpecFilter[numSpec];
                BDASpecFilter bdaSpecFilterSave = null;
                for (int i = 0; i < numSpec; i++)
                {
                    ISpectrum specObj = specArray[i];
                    if (specObj == null)
                    {
                        throw new ArgumentNullException(Resources.Spectrum_Objects_Cannot_Be_Null);
                    }

                    IPSetExtractSpectrum psetSpecClone = BaseConverter.CreateSpectrumRequest(specObj);
                    // Each request is converted to standard units with the delay applied before
                    // its filter is built, like the reads in SubtractBackground.
                    ConvertUnitsAndAdjustDelay(ref psetSpecClone);

                    bdaSpecFilterToSave = BaseConverter.ConvertPSetSpectrumNoClone(psetSpecClone);
                    bdaSpecFilterSave = bdaSpecFilterToSave as BDASpecFilter;
                    bdaSpecFilterSave.ScanMethodNumber = specObj.Description.ScanMethodNumber;
                    bdaSpecFilterArray[i] = bdaSpecFilterToSave;
                }
                ((IBDAUserCalibration)m_BaseDataAccessRef).SaveUserCalibration(calibration, bdaSpecFilterArray);
            }
            else
            {
                ((IBDAUserCalibration)m_BaseDataAccessRef).SaveUserCalibration(calibration, psetTofCalib.IonPolarity);

            }
        }
        #endregion

        #region "Fields"
        /// <summary>
        /// Data access object supplied by the constructor; it is cast to the reading,
        /// file-information and calibration interfaces where each is needed.
        /// </summary>
        private IBDADataAccess m_BaseDataAccessRef;
        private readonly string ERR_SPEC_NS;
        private readonly string ERR_PSET_SPEC_NV;
        private readonly string ERR_BACKGND_NV;
        private readonly string ERR_PEAK_NULL_NV;
        private readonly string ERR_BACKGND_ONLY_MS;

        private UnitConverterMgr m_UnitConverterMgrRef;
        private IAcqMetaData m_AcqMetaDataRef;
        private IObjectMath2D m_ObjMath2D;
        /// <summary>
        /// Set per read to mark peak-based spectra; CreateSpectrumObject copies m_PeakNumber into
        /// PeakId only when this is true.
        /// </summary>
        private bool m_APSEPath = false;
        private long m_PeakNumber = 0;
        /// <summary>
        /// True for MS or TOF MS and false for UV; it selects the delay key, subtraction sources
        /// and the subtract check.
        /// </summary>
        private bool m_bMSSpectrum = true;  // !UV so must be MS.

        /// <summary>
        /// Delay and whether it applies, as returned by the last GetDelay call; every conversion
        /// reads both.
        /// </summary>
        private double m_CurrentDelay = 0;
        private bool m_bDelayUsed = false;
        /// <summary>
        /// Cached UV device names and ordinals at matching indexes, filled together and cleared
        /// together.
        /// </summary>
        private List<string> m_DeviceNameList = null;
        private List<long> m_OrdinalNumberList = null;
        public DataUnit currentUnit;
        #endregion
        #region "Properties"
        /// <summary>
        /// Metadata attached to every spectrum created after it is set; Close clears it.
        /// </summary>
        public IAcqMetaData AcquisitionMetaData
        {
            get { return m_AcqMetaDataRef; }
            set { m_AcqMetaDataRef = value; }
        }
        #endregion
    }
}

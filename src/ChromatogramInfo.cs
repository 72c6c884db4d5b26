/*
 * Turns chromatogram extraction requests into finished chromatogram objects. ReadChromatogram
 * validates the request and moves it into native units with the device delay taken out
 * (ConvertToStdUnitsAndZeroDelay). That step caches the delay in m_CurrentDelay and m_bDelayUsed.
 * It then reads raw traces through the base data access and passes each one to
 * CreateFillChromatogramObject. That method picks the chromatogram and description classes, fills
 * the data arrays, axis units, description, spectral and MS details and processing history,
 * converts to application units and applies the cached delay. Time segment ranges are read once
 * and cached; Close clears that cache, the delay and the acquisition metadata.
 */
using System;
using System.Collections.Generic;

namespace Agilent.MassSpectrometry.DataAnalysis
{
    /// <summary>
    /// Chromatogram Information class.
    /// </summary>
    class ChromatogramInfo : DisposableBase
    {
        // Member variables.
        private DataAccess m_ParentRef;
        /// <summary>
        /// Source of the data file name and the time segment ranges, and the object that
        /// ReadChromatogram casts to IBDAReadChromatogram to fetch raw traces.
        /// </summary>
        private IBDADataAccess m_BaseDataAccessRef;
        /// <summary>
        /// Shared unit manager: it supplies the delay, the precision settings and conversion to and
        /// from application units. Its ion abundance unit is changed for a while during ICP
        /// processing.
        /// </summary>
        private UnitConverterMgr m_UnitConverterMgrRef;
        /// <summary>
        /// Attached to every chromatogram built afterwards. It stays null until the property is
        /// set, and Close clears it.
        /// </summary>
        private IAcqMetaData m_AcqMetaDataRef;
        /// <summary>
        /// Lazily built cache of time segment ranges for MS spectral chromatograms. Each
        /// chromatogram receives a clone, so changes to one result do not reach the cache.
        /// </summary>
        private RangeCollection m_TimeSegColl;
        /// <summary>
        /// Delay cached by the last ConvertToStdUnitsAndZeroDelay call that did not return early.
        /// CreateFillChromatogramObject applies it to each chromatogram built afterwards.
        /// </summary>
        private double m_CurrentDelay;
        /// <summary>
        /// Set by the unit manager's GetDelay out parameter. An input that is already a
        /// PSetExtractChromLw skips that call, so the previous value stays in force.
        /// </summary>
        private bool m_bDelayUsed;       // indicates whether the delay parameter should be used
        /// <summary>
        /// Progress tracking sink, taken from the parent once at construction.
        /// </summary>
        private BDAEventSink m_BDAEventSinkRef;

        #region constructors and IDisposable implementation
        /// <summary>
        /// Initializes a new instance of the <see cref="ChromatogramInfo"/> class.
        /// </summary>
        /// <param name="parent">The parent.</param>
        /// <param name="baseDataAccess">The base data access.</param>
        public ChromatogramInfo(DataAccess parent, IBDADataAccess baseDataAccess,
                                UnitConverterMgr unitConverterMgrRef)
        {
            // The parent must not be null, because its event sink is read on the next line.
            m_ParentRef = parent;
            m_BDAEventSinkRef = m_ParentRef.BDAEventSink;
            m_BaseDataAccessRef = baseDataAccess;
            m_UnitConverterMgrRef = unitConverterMgrRef;
        }

        #region Utility Function for Dispose Pattern

        /// <summary>
        /// Clears cached state through Close and drops the references before the base cleanup runs.
        /// Any exception is traced and rethrown.
        /// </summary>
        protected override void Cleanup()
        {
            try
            {
                // Free managed resources
                Close();
                m_ParentRef = null;
                m_BaseDataAccessRef = null;
                m_UnitConverterMgrRef = null;

                base.Cleanup();
            }
            catch (Exception exp)
            {
                BUF.DumpTrace(exp);
                throw;
            }
        }
        #endregion

        /// <summary>
        /// Closes this
        /// </summary>
        public void Close()
        {
            // Resetting the time segment cache forces the next MS spectral chromatogram to read
            // the ranges from the file again. Zeroing the delay flag stops any further delay shift
            // until a new conversion sets it.
            m_AcqMetaDataRef = null;
            m_TimeSegColl = null;
            m_CurrentDelay = 0.0;
            m_bDelayUsed = false;
        }
        #endregion

        #region chromatogram creation and initial data retrieval

        /// <summary>
        /// Builds one chromatogram from raw trace data. The parameter set must be a
        /// PSetExtractChromLw and the data a BDAChromData: the as-casts give null otherwise, and
        /// the first member access throws. The steps run in order: object creation, units, arrays,
        /// description, spectral details, history, unit conversion, then delay shift.
        /// </summary>
        private IChromatogram CreateFillChromatogramObject(IPSetExtractChrom paramSet,
            IBDAChromData chromData, IPSetExcludeMass excludeParamSet)
        {
            // Paired with the Finish trace in the finally block, so every call logs both ends.
            System.Diagnostics.Trace.WriteLineIf(CGC.TS.TraceVerbose, Tm.Start);

            // Stays null until CreateChromObject returns. On failure the partly built object is
            // discarded rather than returned.
            IChromatogram cgram = null;
            bool isICPDataFile = false;

            //get the precision and units info before making changes in this function
            IPSetUnits psetUnits = m_UnitConverterMgrRef.PSetDataUnits;
            // Saved because ICP data in non-count units switches the shared abundance unit to
            // Percent. The finally block puts this value back.
            DataUnit origIonAbundanceUnits = psetUnits.IonAbundanceUnitType;

            DataUnit xDataUnit = DataUnit.Unknown;
            DataValueType xValueType = DataValueType.Unknown;
            DataUnit yDataUnit = DataUnit.Unknown;
            DataValueType yValueType = DataValueType.Unknown;
            string yDataTypeName = null;
            bool bYIsCounts = false;
            // Zero placeholder; the real type is read from the filter below.
            ChromType chromType = 0;
            IBDAChromFilter bdaChromFilter;
            ChromSubType chromSubType;

            try
            {
                // The filter inside the lightweight wrapper carries the requested type, subtype
                // and whether Y is in counts.
                bdaChromFilter = (paramSet as PSetExtractChromLw).BDAChromFilter;
                bYIsCounts = bdaChromFilter.YValueInCounts;
                chromType = bdaChromFilter.ChromatogramType;
                chromSubType = bdaChromFilter.ChromatogramSubType;
                BDAChromData inChromData = chromData as BDAChromData;

                MSOverallScanRecordInfo overallScanRecInfo = inChromData.MSOverallScanRecordInformation;

                isICPDataFile = inChromData.IsICPData;
                bool suppressNegativeYValue = false;

                // Percent stays in effect only for the length of this call. It affects the unit
                // conversion further down, and the finally block restores it even when an
                // exception is thrown.
                if (isICPDataFile && (bYIsCounts == false))
                {
                    psetUnits.IonAbundanceUnitType = DataUnit.Percent;
                }

                IChromDescription iChromDesc = null;
                // Also returns the matching description class and whether negative Y values are
                // hidden by default.
                cgram = CreateChromObject(isICPDataFile, chromType,
                                out iChromDesc, out suppressNegativeYValue);

                // The same object seen as FXDataBase gives access to the sub label and the
                // metadata.
                FXDataBase cgramFxBase = cgram as FXDataBase;
                // determine and set x axis info
                IDataUnits iDataUnits = new DataUnits();
                // Defaults that apply unless the data reports both a unit and a value type.
                iDataUnits.XUnit = DataUnit.Seconds;
                iDataUnits.XValueType = DataValueType.DoublePrecision;

                inChromData.GetXAxisInfo(ref xDataUnit, ref xValueType);

                // Both must be known: a data set that reports Minutes with an Unknown value type
                // keeps Seconds and DoublePrecision.
                if ((xDataUnit != DataUnit.Unknown) && (xValueType != DataValueType.Unknown))
                {
                    iDataUnits.XUnit = xDataUnit;
                    iDataUnits.XValueType = xValueType;
                }

                // determine and set y axis info
                inChromData.GetYAxisInfo(ref yDataUnit, ref yValueType, ref yDataTypeName);

                // The Y unit and value type are taken as reported, even when they are Unknown.
                iDataUnits.YUnit = yDataUnit;
                iDataUnits.YValueType = yValueType;
                ((IXYData)cgram).DataUnits = iDataUnits;
                // The Y data type name reported by the data becomes the sub-label of the Y values.
                cgramFxBase.SubYValueLabel = yDataTypeName;

                // The store that FillRawDataInfo writes the arrays into.
                IFXArrayStore iXYArrays = cgram.XYStore as IFXArrayStore;
                double[] xArray = chromData.XArray;
                float[] yArray = chromData.YArray;

                //RMZ only fields
                float[] accPropertyArray = new float[0];
                // The arrays start empty so FillRawDataInfo never receives null ones for non-ICP
                // data. The used-property array stays empty even for ICP data.
                float[] usedPropertyArray = new float[0];
                // Empty by default; it is replaced only for ICP data that carries x-specific
                // information.
                IonDetectorMode[] detectorModeArray = new IonDetectorMode[0];

                // get the RMZ data
                if (isICPDataFile &&
                    inChromData.XSpecificData != null)
                {
                    // ICP data with x-specific information must supply both the accumulation time
                    // and the detector mode arrays. A missing one raises ArgumentNullException.
                    XSpecificData xSpecificData = inChromData.XSpecificData;

                    accPropertyArray = xSpecificData.AccumulationTimeArrayInfo;
                    if (accPropertyArray == null)
                        throw new System.ArgumentNullException(Resources.Accumulation_Time_Array);

                    detectorModeArray = xSpecificData.DetectorModeArrayInfo;
                    if (detectorModeArray == null)
                        throw new System.ArgumentNullException(Resources.Detector_Mode_Array);
                }

                //sets x and y and if isICPDataFile: accProp, usedProp and detectorMode values
                DataObjectsUtility.FillRawDataInfo(isICPDataFile,
                    ref iXYArrays, xArray, yArray,
                    accPropertyArray, usedPropertyArray, detectorModeArray);

                // May be null if AcquisitionMetaData was never set.
                cgramFxBase.AcquisitionMetaData = m_AcqMetaDataRef;

                // A null X array counts as zero points; that sets zero limits and switches on the
                // filter fallback in the MS details.
                int totalDataPoints = 0;
                if (xArray != null)
                    totalDataPoints = xArray.Length;

                // Spectrum-based types store centroided time points; every other type is marked as
                // continuous time.
                bool isSpecChromType = BaseUtilities.IsSpectrumBasedChromType(chromData.ChromatogramType);
                if (isSpecChromType)
                {
                    cgram.XYStore.XSamplingType = XSamplingType.CentroidedPointListTime;
                }
                else
                {
                    cgram.XYStore.XSamplingType = XSamplingType.ContinuousTime;
                }

                // Capacity and count are both set to the full point count, so the limits cover all
                // the data.
                cgram.Limits.Capacity = totalDataPoints;
                cgram.Limits.Count = totalDataPoints;

                // set the default drawing mode:  the x and y values should be internally saved.
                ((IXYData)cgram).DefaultDrawingMode = DrawingMode.Auto;

                // set the default suppress negative Y values
                ((IXYData)cgram).DefaultSuppressNegativeYValues
                                = suppressNegativeYValue;

                //finish filling the chrom description
                FillChromatogramDescription(chromData, ref iChromDesc);

                // set the chromatogram sub-type
                iChromDesc.ChromSubType = chromSubType;

                // for spectrum chrom types
                FillSpectralChromInformation(paramSet,
                                             chromData,
                                             totalDataPoints,
                                             overallScanRecInfo,
                                             ref cgram,
                                             ref iChromDesc);

                // The name is built without a space, so a TrueTIC request gives "Extract
                // TrueTICChromatogram".
                IAlgorithmInfo algoInfo = DataObjectsUtility.CreateAlgorithmInfo(
                        "ExtractChrom",
                        "Extract " + chromType.ToString() + "Chromatogram",
                        paramSet, excludeParamSet);

                // Records the extraction as the first processing step of this chromatogram.
                XYProcessingHistory.CreateAndFillProcessingHistory(algoInfo,
                                                        iChromDesc, cgram);

                // check for smoothing
                if (inChromData != null &&
                    inChromData.ChromFilter != null)
                {
                    // Smoothing done during extraction is logged as an info-only history step
                    // rather than applied again.
                    BDAChromFilter bdaChromFilterInternal = inChromData.ChromFilter as BDAChromFilter;
                    if (bdaChromFilterInternal != null
                        && bdaChromFilterInternal.Smoothed)
                    {
                        IAlgorithmInfo smoothAlgorithmInfo =
                            new AlgorithmInfo("Smooth", "InfoOnly", "1.0.0.0",
                            CGC.AUTHOR_NAME, new List<IParameterSet>());

                        UpdateProcessingHistoryInfoOnly(cgram, smoothAlgorithmInfo);
                    }
                }

                //convert out of standard units if necessary
                m_UnitConverterMgrRef.ConvertExtractedObjectToAppUnits(cgram);

                //Perform device delay adjustment for non-MS chromatogram types
                if (m_bDelayUsed)
                {
                    // Uses the delay cached by the last conversion that did not return early,
                    // together with this data's device type and ordinal. A chromatogram built from
                    // a lightweight request can therefore get a delay chosen for an earlier
                    // request.
                    PSetDeviceDelayInfo deviceDelayInfo =
                                new PSetDeviceDelayInfo(
                                        chromData.DeviceType,
                                        chromData.OrdinalNumber,
                                        m_CurrentDelay);

                    ((Chromatogram)cgram).AdjustToDelay(deviceDelayInfo);
                }

                return cgram;
            }
            catch (Exception exp)
            {
                // Trace and rethrow. The caller gets the exception, not a null chromatogram.
                BUF.DumpTrace(exp);
                cgram = null;
                throw;
            }
            finally
            {
                System.Diagnostics.Trace.WriteLineIf(CGC.TS.TraceVerbose, Tm.Finish);
                // The same flag that guarded the switch to Percent guards the restore. When Y was
                // already in counts this just rewrites the original unit.
                if (isICPDataFile)
                {
                    psetUnits.IonAbundanceUnitType = origIonAbundanceUnits;
                }
            }
        }


        //create the appropriate IChromatogram interface based on the ChromatogramType
        private IChromatogram CreateChromObject(bool isICPDataFile,
            ChromType chromType, out IChromDescription chromDesc,
            out bool suppressNegativeYValues)
        {
            // ICP data always becomes an IcpMsChromatogram with an MS description, whatever the
            // requested type, and keeps negative values suppressed.
            IChromatogram chromatogramObj = null;
            chromDesc = null;
            // True by default, so MS chromatograms hide negative Y values; only the non-MS
            // branches turn it off.
            suppressNegativeYValues = true;

            if (isICPDataFile)
            {
                chromatogramObj = new IcpMsChromatogram();
                chromDesc = new MSChromDescription();
                return chromatogramObj;
            }

            bool isMSChrom = false;
            bool isNonMSChrom1d = false;
            bool isNonMSChrom2d = false;

            // Classifies the type as MS, one-dimensional non-MS or two-dimensional non-MS. For a
            // type in none of these groups no object is created and the check below throws.
            BaseUtilities.GetChromTypeFlags(chromType, ref isMSChrom,
                                ref isNonMSChrom1d, ref isNonMSChrom2d);

            if (isMSChrom == true)
            {
                chromatogramObj = new MSChromatogram();
                chromDesc = new MSChromDescription();
            }
            else if (isNonMSChrom1d == true)
            {
                // A plain chromatogram with a plain description; negative values are shown.
                chromatogramObj = new Chromatogram();
                chromDesc = new ChromDescription();
                suppressNegativeYValues = false;
            }
            else if (isNonMSChrom2d == true)
            {
                // A spectral chromatogram with a spectral description; negative values are shown.
                chromatogramObj = new SpectralChromatogram();
                chromDesc = new SpectralChromDescription();
                suppressNegativeYValues = false;
            }

            // Reached when no classification flag was set, so the requested type has no matching
            // class.
            if (chromatogramObj == null ||
                chromDesc == null)
            {
                throw new System.ArgumentNullException(Resources.Chrom_Desc);
            }

            return chromatogramObj;
        }

        #region FillChromatogramDescription

        // Fill the Chromatogram Description information.
        private void FillChromatogramDescription(
            IBDAChromData chromData,
            ref IChromDescription chromDesc)
        {
            // Fills the general fields that every chromatogram class shares. The data must be a
            // BDAChromData, or reading the device ID below throws on the null cast.
            System.Diagnostics.Trace.WriteLineIf(CGC.TS.TraceVerbose, Tm.Start);
            try
            {
                // The concrete type is needed for the device ID, which the interface does not
                // expose.
                BDAChromData internalBdaChromData = chromData as BDAChromData;

                // Chromatogram Type
                chromDesc.ChromType = chromData.ChromatogramType;

                // Acq Data Source 
                chromDesc.DataSource = new AcqDataSource();
                // The source path is the open data file, so every chromatogram from this reader
                // shares it.
                chromDesc.DataSource.SourcePath = m_BaseDataAccessRef.DataFileName;
                // The device ID, type, name and ordinal below identify which instrument channel
                // produced the trace.
                chromDesc.DataSource.DataSourceType = DataSourceType.MassSpecDevice;

                if (chromDesc.DataSource.DataSourceType == DataSourceType.MassSpecDevice)
                {
                    // The source is reached through IAcqDataSource to set the device fields.
                    IAcqDataSource acqDataSource = chromDesc.DataSource as IAcqDataSource;
                    acqDataSource.DeviceId = internalBdaChromData.DeviceIDInfo;
                    acqDataSource.DeviceType = chromData.DeviceType;
                    acqDataSource.DeviceName = chromData.DeviceName;
                    acqDataSource.DeviceNumber = chromData.OrdinalNumber;
                }

                // MS signal description
                chromDesc.SignalName = chromData.SignalName;

                // The signal name and description are copied as the data reports them.
                chromDesc.SignalDescription = chromData.SignalDescription;

                // Copied from the data so the description reports whether the values were
                // cycle-summed.
                chromDesc.IsCycleSummed = chromData.IsCycleSummed;
            }
            catch (Exception exp)
            {
                // Trace and rethrow, so the build in CreateFillChromatogramObject stops.
                BUF.DumpTrace(exp);
                throw;
            }
            finally
            {
                System.Diagnostics.Trace.WriteLineIf(CGC.TS.TraceVerbose, Tm.Finish);
            }

        }

        #endregion

        //fill additional info for SpectralChromatogram type
        private void FillSpectralChromInformation(IPSetExtractChrom paramSet,
                            IBDAChromData chromData,
                            int totalDataPoints,
                            MSOverallScanRecordInfo overallScanRecInfo,
                            ref IChromatogram chromObjectRef,
                            ref IChromDescription desc)
        {
            // Non-spectral chromatograms need no extra fields, so they leave at once.
            ISpectralChromatogram specChrom = chromObjectRef as ISpectralChromatogram;
            if (specChrom == null)
                return;

            // Only MS chromatograms carry time segments; other spectral types go straight to the
            // description step.
            IMSChromatogram msChrom = chromObjectRef as IMSChromatogram;
            if (msChrom != null)
            {
                // Fill the TimeSegments collection if not created
                if (m_TimeSegColl == null)
                {
                    // Read from the file only on first use. The cache then lives until Close.
                    IRange[] refTimeSegmentRangeInfo = m_BaseDataAccessRef.GetTimeSegmentRanges();

                    // The ranges are placed in a collection without copying them first.
                    m_TimeSegColl = BaseConverter.ConvertArrayToRangeCollectionNoClone(
                                                                refTimeSegmentRangeInfo);

                    // Segment times are held in seconds with double precision, matching the
                    // default X axis.
                    m_UnitConverterMgrRef.SetUnitsPrecisionAndType(ref m_TimeSegColl,
                                                         DataUnit.Seconds,
                                                         DataValueType.DoublePrecision);
                }

                // Each chromatogram gets its own copy, so editing one cannot change the cache or
                // other results.
                msChrom.TimeSegments = m_TimeSegColl.Clone();
            }

            // Fills the spectral description fields for both MS and other spectral chromatograms.
            FillSpectralChromDescription(paramSet,
                                         chromData,
                                         totalDataPoints,
                                         overallScanRecInfo,
                                         ref desc);
        }

        //fill additional info for SpectralChromatogramDescription type
        private void FillSpectralChromDescription(IPSetExtractChrom paramSet,
            IBDAChromData chromData,
            int totalDataPoints,
            MSOverallScanRecordInfo overallScanRecInfo,
            ref IChromDescription descRef)
        {
            // Copies the request's filter settings into the spectral description and, for MS
            // descriptions, into the MS details. It throws InvalidOperationException when the
            // description is not spectral.
            System.Diagnostics.Trace.WriteLineIf(CGC.TS.TraceVerbose, Tm.Start);

            try
            {
                ChromType chromType = ChromType.Null;
                bool extractOneChromPerSegment = false;
                IonPolarity ionPolarityFilter = IonPolarity.AgnosticPolarity;
                MSLevel msStageFilter = MSLevel.MS;
                MSScanType scanTypeFilter = MSScanType.All;
                RangeCollection mzOfInterest = null;
                IRange referenceWavelength = null;
                IRange scanSegmentInterest = null;
                IRange timeScanRange = null;
                bool bUseReference = false;
                IRange signalWavelength = null;

                // The parameter set must be the lightweight wrapper; the filter is read from it
                // directly.
                IBDAChromFilter internalChromFilter
                    = (paramSet as PSetExtractChromLw).BDAChromFilter;

                chromType = internalChromFilter.ChromatogramType;
                extractOneChromPerSegment =
                    internalChromFilter.ExtractOneChromatogramPerScanSegment;
                ionPolarityFilter = internalChromFilter.IonPolarityFilter;
                msStageFilter = internalChromFilter.MSLevelFilter;
                scanTypeFilter = internalChromFilter.MSScanTypeFilter;
                // Built as a new collection in m/z, so the description does not share ranges with
                // the filter.
                mzOfInterest = MzRangeCollection(internalChromFilter.MzOfInterestFilter);
                // Clones keep later edits to the description from reaching the filter that built
                // it.
                referenceWavelength = internalChromFilter.ReferenceWavelength.Clone();
                scanSegmentInterest = internalChromFilter.ScanSegmentNumber.Clone();
                timeScanRange = internalChromFilter.ScanRange.Clone();
                signalWavelength = internalChromFilter.SignalWavelength.Clone();
                bUseReference = internalChromFilter.UseReference;

                // Get the description
                ISpectralChromDescription chromDesc =
                    descRef as ISpectralChromDescription;

                // Only spectral descriptions can hold signal and reference ranges.
                if (chromDesc == null)
                {
                    throw new System.InvalidOperationException(
                        Resources.Fill_Spectral_Chrom_Description);
                }

                BDAChromData internalBdaChromData = chromData as BDAChromData;

                // Wavelength traces describe their signal by the requested wavelength; all other
                // types use the measured mass range.
                if (chromData.ChromatogramType == ChromType.Wavelength)
                {
                    RangeCollection internalRanges =  new RangeCollection();
                    // The collection takes the signal range's own unit, value type and precision,
                    // so the single range added below matches it.
                    internalRanges.InitializeUnitsAndPrecision(
                                        signalWavelength.DataUnit,
                                        signalWavelength.DataValueType,
                                        signalWavelength.PrecisionType,
                                        signalWavelength.PrecisionDigits);

                    internalRanges.Add(signalWavelength);

                    // The signal collection holds only the requested wavelength range.
                    chromDesc.SignalRanges = internalRanges;

                    // With a reference, the requested reference range is used. Without one, only
                    // the existing range's unit and value type are aligned to the signal
                    // collection.
                    if (bUseReference)
                    {
                        chromDesc.ReferenceRange = referenceWavelength;
                    }
                    else
                    {
                        chromDesc.ReferenceRange.DataUnit = internalRanges.DataUnit;
                        chromDesc.ReferenceRange.DataValueType = internalRanges.DataValueType;
                    }
                }
                else
                {
                    // The measured mass ranges are cloned into m/z, single precision, using the
                    // precision digits and type the unit manager holds for that unit.
                    BDARangeCollection mzRangeCollection = internalBdaChromData.MeasuredMassRangeInfo;
                    DataUnit massUnit = DataUnit.MZ;
                    DataValueType massDataType = DataValueType.SinglePrecision;

                    int massDigits;
                    DisplayPrecisionType massPrecisionType;

                    m_UnitConverterMgrRef.GetUnitsPrecisionAndType(massUnit, massDataType, out massDigits, out massPrecisionType);

                    RangeCollection localRangeCollection = BaseConverter.ConvertBaseRangeCollectionWithClone(
                                                        mzRangeCollection,
                                                        massUnit,
                                                        massDataType,
                                                        massDigits,
                                                        massPrecisionType);
                    chromDesc.SignalRanges = localRangeCollection;

                    // The reference range is not used for mass data. It only gets the mass unit
                    // and precision, so it matches the signal ranges.
                    IRange refRange = chromDesc.ReferenceRange;
                    refRange.DataUnit = massUnit;
                    refRange.DataValueType = massDataType;
                    refRange.PrecisionDigits = massDigits;
                    refRange.PrecisionType = massPrecisionType;
                }

                // This is an exact type test, so only MSChromDescription itself gets the MS
                // fields; a subclass would not.
                if (chromDesc.GetType() == typeof(MSChromDescription))
                {
                    IMSChromDescription msChromDesc = chromDesc as IMSChromDescription;
                    if (msChromDesc == null)
                    {
                        throw new System.InvalidOperationException(
                            Resources.Fill_Spectral_Chrom_Description_MSDetails);
                    }

                    // Copies whether m/z regions were excluded from this trace.
                    msChromDesc.MzRegionsWereExcluded =
                        chromData.MzRegionsWereExcluded;

                    // Fill the MS Details
                    IMSDetails msDetails = msChromDesc.MSDetails;
                    // Fills the MS details from the overall scan record of this trace, including
                    // its storage mode.
                    DataObjectsUtility.SetMSDetails(m_UnitConverterMgrRef, overallScanRecInfo,
                        overallScanRecInfo.MSStorageModeInfo, ref msDetails);

                    //Set the limits
                    if (extractOneChromPerSegment == true)
                    {
                        // Per-segment extraction: an XIC by scan segment keeps the requested
                        // segment. A BPC by time segment records its method number and time
                        // segment ID. Any other type records the method number. Each number is
                        // wrapped as a zero-width range; for example, method number 3 gives
                        // CenterWidthRange(3, 0.0), which covers exactly 3.
                        if (chromType == ChromType.XicScanSegment)
                        {
                            msChromDesc.ScanSegmentNumber = scanSegmentInterest;
                        }
                        else if (chromType == ChromType.BpcTimeSegment)
                        {
                            msChromDesc.ScanSegmentNumber =
                                new CenterWidthRange(overallScanRecInfo.MethodNumber,
                                                     0.0);
                            msChromDesc.TimeSegmentNumber =
                                new CenterWidthRange(overallScanRecInfo.TimeSegmentID,
                                                     0.0);
                        }
                        else
                        {
                            msChromDesc.ScanSegmentNumber =
                                new CenterWidthRange(overallScanRecInfo.MethodNumber,
                                                     0.0);
                        }
                    }
                    else
                    {
                        // Without per-segment extraction the requested segment range is recorded
                        // as given.
                        msChromDesc.ScanSegmentNumber =
                            scanSegmentInterest;
                    }

                    // Records the requested scan (time) range in the MS description.
                    msChromDesc.ScanRange = timeScanRange;
                    // With no data points, the MS stage, scan type, polarity and m/z of interest
                    // are overwritten with the request's filter values.
                    if (totalDataPoints == 0)
                    {
                        msDetails.MSStage = (int)msStageFilter;
                        msDetails.MSScanType = scanTypeFilter;
                        msDetails.IonPolarity = ionPolarityFilter;
                        msDetails.MZOfInterest = mzOfInterest;
                    }
                }
            }
            catch (Exception exp)
            {
                // Trace and rethrow, so the build in CreateFillChromatogramObject stops.
                BUF.DumpTrace(exp);
                throw;
            }
            finally
            {
                System.Diagnostics.Trace.WriteLineIf(CGC.TS.TraceVerbose, Tm.Finish);
            }
        }

        /// <summary>
        /// Mzs the range collection.
        /// </summary>
        /// <param name="mzRangeArray">The mz range array.</param>
        /// <returns></returns> 
        private RangeCollection MzRangeCollection(IRange[] mzRangeArray)
        {
            //create the MzOfInterest RangeCollection info
            RangeCollection mzRangeColl = new RangeCollection();
            // The collection is fixed to m/z and single precision. Each range is cloned and forced
            // to the same unit, so the input array is left unchanged. A null array gives an empty
            // collection.
            mzRangeColl.DataValueType = DataValueType.SinglePrecision;
            mzRangeColl.DataUnit = DataUnit.MZ;

            if (mzRangeArray != null)
            {
                foreach (IRange range in mzRangeArray)
                {
                    // The clone lets the unit and type be changed without touching the caller's
                    // range.
                    IRange tmpRange = range.Clone();

                    tmpRange.DataValueType = DataValueType.SinglePrecision;
                    tmpRange.DataUnit = DataUnit.MZ;
                    mzRangeColl.Add(tmpRange);
                }
            }

            // The collection is never null, even for an empty or null input.
            return mzRangeColl;
        }

        //we need to convert to standard units before sending down to BDA
        private IPSetExtractChrom ConvertToStdUnitsAndZeroDelay(
            IPSetExtractChrom extractParamSet)
        {
            // A null request passes through as null, and the delay state is left as it was.
            if (extractParamSet == null)
                return null;

            // The lightweight wrapper is taken as already native with zero delay. It is returned
            // without a copy and without touching the cached delay.
            if (extractParamSet is PSetExtractChromLw)
                return extractParamSet;

            // The request is used as is until a conversion requires a copy.
            IPSetExtractChrom psetChrom = extractParamSet;

            // get and cache the delay info
            bool bIsMsChrom = false;
            // MS types look up the delay with an empty name. Other types use the device name
            // followed by the ordinal, so device "X" with ordinal 2 is looked up as "X2".
            string deviceName = string.Empty;

            if (BaseUtilities.IsMSChromType(extractParamSet.ChromatogramType))
            {
                bIsMsChrom = true;
            }
            else
            {
                deviceName = extractParamSet.DeviceName
                             + extractParamSet.OrdinalNumber;
            }

            // Both fields are reset, then overwritten by GetDelay. The result is read later by
            // CreateFillChromatogramObject.
            m_CurrentDelay = 0.0;
            m_bDelayUsed = false;
            m_CurrentDelay = m_UnitConverterMgrRef.GetDelay(bIsMsChrom, deviceName,
                                                        out m_bDelayUsed);

            // Only the scan range is converted; no other field of the request changes.
            IRange bdaScanRange = psetChrom.ScanRange;

            // if we're adjusting for a delay
            // do the conversions
            DataUnit scanRangeDataUnit = bdaScanRange.DataUnit;

            // A copy is made only when a nonzero delay applies or the scan range is not in
            // minutes. A range already in minutes with no delay returns the caller's own object
            // untouched. A range in seconds is always copied and converted.
            if (((m_bDelayUsed == true) && (m_CurrentDelay != 0.0)) ||
                (scanRangeDataUnit != DataUnit.Minutes))
            {
                //do the clone only if we have to adjust
                psetChrom = psetChrom.Clone();

                // Convert to default units
                bdaScanRange = bdaScanRange.Clone();

                // Convert from the Application Data Units
                // into the "NATIVE DATA" units used internally by BDA.
                // If no delay adjustment is desired, set the delay to 0.0.
                m_UnitConverterMgrRef.ConvertToDefChromUnits(m_CurrentDelay, ref bdaScanRange);

                // Adjust the delay
                if (m_bDelayUsed == true)
                {
                    // Shifts the converted range from the current delay to zero, so the reader
                    // sees times without the delay.
                    DelayCalculator.Adjust(m_CurrentDelay, 0.0, DataUnit.Seconds,
                        bdaScanRange);
                }

                // Only the copy gets the new range; the caller's parameter set keeps its original
                // one.
                psetChrom.ScanRange = bdaScanRange;
            }

            return psetChrom;
        }

        /// <summary> 
        /// Add the algorithm info to a chrom that had not been otherwise processed.
        /// </summary>
        /// <param name="cgram">The chromatogram</param>
        /// <param name="algorithmInfo">a smoothing algorithm</param>
        private void UpdateProcessingHistoryInfoOnly(IChromatogram cgram, IAlgorithmInfo algorithmInfo)
        {
            // Every input and the chromatogram's description must be present, or
            // ArgumentNullException is thrown before any history is written.
            if (cgram == null ||
                cgram.Description == null ||
                algorithmInfo == null)
            {
                throw new System.ArgumentNullException("Input parameter null reference.");
            }

            IDescription inDescription = cgram.Description;
            // The chromatogram is listed as its own single input for the history entry.
            List<IFXData> inFXDataList = new List<IFXData>();
            inFXDataList.Add(cgram);

            // no apply info
            XYProcessingHistory.CreateAndFillProcessingHistory(algorithmInfo,
                                                    inDescription, inFXDataList, cgram);

            // set the info only flag so that it isn't applied again
            cgram.XYProcessingHistory.InfoOnly = true;

        }

        /// <summary>
        /// Reads the chromatogram.
        /// </summary>
        /// <param name="extractParamSet">The extract param set.</param>
        /// <param name="excludeParamSet">The exclude param set.</param>
        /// <returns></returns>
        public IChromatogram[] ReadChromatogram(IPSetExtractChrom extractParamSet,
            IPSetExcludeMass excludeParamSet)
        {
            // Reads chromatograms for one request and builds them all. Progress runs from 0
            // through 1 and about 89 to 98, then ends at 100. The finally block always sends the
            // End stage, even on cancel or error.
            System.Diagnostics.Trace.WriteLineIf(CGC.TS.TraceVerbose, Tm.Start);

            // Returned empty when the call is cancelled before reading or the reader returns null.
            IChromatogram[] chromatogramArray = new IChromatogram[0];

            // Passed by reference to the event sink for progress tracking.
            int progressPercentage = 0;

            try
            {
                // Registers tracking over the 1 to 90 range with the event sink.
                m_BDAEventSinkRef.InitializeTrackingProgress(1, 90, ref progressPercentage);

                // An early cancel returns the empty array; the finally block still reports
                // completion.
                if (m_ParentRef.CancelIndicator.Cancel == true)
                {
                    return chromatogramArray;
                }
                progressPercentage = 0;
                m_ParentRef.NotifyFunctionProgress(ProgressStage.Start, Resources.Starting, progressPercentage);
                // Validation runs before any conversion, so an invalid request changes no cached
                // delay.
                CUF.Validate(extractParamSet);

                // Besides converting units, this sets the cached delay that each built
                // chromatogram is shifted by.
                IPSetExtractChrom extractApp = ConvertToStdUnitsAndZeroDelay(extractParamSet);

                // The reader works with a filter converted from the native-unit request.
                IBDAChromFilter bdaChromFilter = BaseConverter.ConvertPSetChromatogram(extractApp);

                IRange[] bdaExcludeMassRanges = null;
                // Mass exclusions are passed on only when the exclude set exists and its flag is
                // on.
                if ((excludeParamSet != null) && (excludeParamSet.ExcludeMasses == true))
                {
                    bdaExcludeMassRanges = BaseConverter.ConvertRangeCollectionToArrayNoClone(
                                                        excludeParamSet.ExcludeMassRanges);
                }

                progressPercentage = 1;
                m_ParentRef.NotifyFunctionProgress(ProgressStage.Begin, Resources.Reading_Chromatogram_Information,
                                            progressPercentage);
                // The base access must also implement IBDAReadChromatogram, or the cast throws.
                IBDAChromData[] bdaChromatograms = ((IBDAReadChromatogram)m_BaseDataAccessRef).GetChromatogram
                                              (bdaChromFilter, bdaExcludeMassRanges);

                if (bdaChromatograms != null)
                {
                    // 89 is just below the first loop value of 90, so the first chromatogram
                    // always sends a notice.
                    progressPercentage = 89;

                    // Convert the bda return information into the chromatograms
                    // Loop through the chromatograms, and convert each one from BDA.
                    int numChroms = bdaChromatograms.Length;
                    // One slot for each trace the reader returned.
                    chromatogramArray = new IChromatogram[numChroms];

                    // Reused for each trace in the loop below.
                    IChromatogram cgram = null;
                    BDAChromData bdaChromData = null;

                    for (int i = 0; i < numChroms; i++)
                    {
                        // Spreads the loop over 90 to 100 and rounds. With four traces, i = 0 to 3
                        // gives 90, 92.5, 95 and 97.5, which round to 90, 93, 95 and 98.
                        double calculatedPercentage = 90.0 + ((double)(i)
                                                / numChroms * 10.0);

                        int newProgressPercentage = (int)(calculatedPercentage + 0.5);

                        // A notice is sent only when the rounded value rises, so large batches do
                        // not send one per trace.
                        if (newProgressPercentage > progressPercentage)
                        {
                            progressPercentage = newProgressPercentage;
                            m_ParentRef.NotifyFunctionProgress(ProgressStage.Begin,
                                            Resources.Adding_Description_Information,
                                            progressPercentage);
                        }

                        //prepare the data
                        bdaChromData = bdaChromatograms[i] as BDAChromData;

                        // to avoid unnecessary cloning we always create
                        // the wrapper with the corrected bdaChromIfc
                        IPSetExtractChrom extractParamSetApp = new PSetExtractChromLw(bdaChromFilter);

                        // now convert the chromatogram from the internal object to App
                        cgram = CreateFillChromatogramObject(extractParamSetApp,
                                                            bdaChromData, excludeParamSet);
                        // Slots are filled in reader order.
                        chromatogramArray[i] = cgram;

                        // Cancellation is checked only after each trace and only for batches of
                        // more than 10. Slots left after a break stay null.
                        if ((m_ParentRef.CancelIndicator.Cancel == true) && (numChroms > 10))
                        {
                            break;
                        }
                    }
                }

                return chromatogramArray;
            }
            catch (Exception exp)
            {
                // Trace with the stack and rethrow; no partial array is returned.
                chromatogramArray = null;
                BUF.DumpTraceWithStack(exp);
                throw;
            }
            finally
            {
                // Sent on normal return, on cancel and on exception alike.
                progressPercentage = 100;
                m_ParentRef.NotifyFunctionProgress(ProgressStage.End, Resources.Done_Preparing_Chromatograms,
                                            progressPercentage);
                System.Diagnostics.Trace.WriteLineIf(CGC.TS.TraceVerbose, Tm.Finish);
            }
        }

        /// <summary>
        /// Converts to BDA chrom filter.
        /// </summary>
        /// <param name="psetChrom">The pset chrom.</param>
        /// <returns></returns>
        public IBDAChromFilter ConvertToBdaChromFilter(IPSetExtractChrom psetChrom)
        {
            // A lightweight wrapper hands back its own filter, so the caller shares that object.
            // The cached delay is not updated on this path.
            if (psetChrom is PSetExtractChromLw)
            {
                // same units as native and delay of 0.0

                // no cloning required
                return (psetChrom as PSetExtractChromLw).BDAChromFilter;
            }

            //we need to convert to standard units before sending down to BDA
            //This includes force zero delay adjustment
            IPSetExtractChrom extractApp = ConvertToStdUnitsAndZeroDelay(psetChrom);

            // Other requests are converted first, which also replaces the cached delay used by
            // later builds.
            return BaseConverter.ConvertPSetChromatogram(extractApp);
        }

        /// <summary>
        /// Converts from BDA chrom data.
        /// </summary>
        /// <param name="chromData">The chrom data.</param>
        /// <returns></returns>
        public IChromatogram ConvertFromBdaChromData(IBDAChromData chromData)
        {
            // Data converted here carries no exclusion settings into its history.
            IPSetExcludeMass excludeParamSet = null;

            // The filter stored with the data is cloned, so the TrueTIC change below does not
            // reach the data's own filter.
            IBDAChromFilter bdaChromFilter = (chromData as BDAChromData).ChromFilter.Clone();
            IPSetExtractChrom extractParamSetApp = new PSetExtractChromLw(bdaChromFilter);

            // For TrueTIC, the include ranges are replaced by the mass ranges the instrument
            // actually measured.
            if (chromData.ChromatogramType == ChromType.TrueTIC)
            {
                // stick the correct measured mass ranges in.
                // just overwrite whatever might be there.
                bdaChromFilter.IncludeMassRanges = chromData.MeasuredMassRange;
            }

            // The delay applied is whatever the last request conversion cached, not one derived
            // from this data.
            IChromatogram cgram = CreateFillChromatogramObject(extractParamSetApp,
                                                                chromData, excludeParamSet);

            return cgram;
        }

        #endregion

        #region public properties

        /// <summary>
        /// Gets or sets the acquisition meta data.
        /// </summary>
        /// <value>The acquisition meta data.</value>
        public IAcqMetaData AcquisitionMetaData
        {
            get
            {
                return m_AcqMetaDataRef;
            }
            set
            {
                // Every chromatogram built after this is set gets the value; ones built earlier
                // keep what they had.
                m_AcqMetaDataRef = value;
            }
        }

        #endregion
    }
}

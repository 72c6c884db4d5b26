/*
 * Converts parameter sets, range collections and peaks between the core data-access types and the
 * BDA filter types, in both directions. Each range converter accepts null and returns an empty
 * collection or an empty array, never null. The NoClone variants put the same range objects into
 * the result, so later edits show up on both sides, while the WithClone variants store copies. A
 * lightweight (Lw) parameter set already wraps a BDA filter, so the filter converters hand that
 * filter back rather than building a new one. The Create…Request methods copy a request and then
 * overwrite its fields from a chromatogram or spectrum description.
 */
using System;

namespace Agilent.MassSpectrometry.DataAnalysis
{
	/// <summary>
	/// This is utility class for converting to/from base<->core data acccess Objects.
	/// </summary>
	static internal class BaseConverter
	{
        /// <summary>
        /// Above this many m/z-of-interest ranges, the Create…Request methods replace the
        /// collection with the result of
        /// FilterPropagator.ChangeRangeCollectionToSingleRangeCollection. For example, 101 ranges
        /// are replaced, while exactly 100 are kept as they are.
        /// </summary>
        private const int FILTER_RANGECOLLECTION_LIMIT = 100;

        #region Range, array converters
        /// <summary>
        /// The result holds the very same IRange objects as the BDA collection, so changing a range
        /// through either collection changes it in both.
        /// </summary>
        static internal RangeCollection ConvertBaseRangeCollectionNoClone(BDARangeCollection rangeArray)
        {
            RangeCollection collection = new RangeCollection();
            // A null input gives an empty RangeCollection rather than null, so callers can use
            // Count without a null check.
            if (rangeArray != null)
            {
                int count = rangeArray.Count;
                for (int i = 0; i < count; ++i)
                    collection.Add(rangeArray[i]);
            }
            return collection;
        }
        /// <summary>
        /// Each range is cloned before it is added, so the returned collection shares no range
        /// objects with the input.
        /// </summary>
        static internal RangeCollection ConvertBaseRangeCollectionWithClone(BDARangeCollection rangeArray)
        {
            RangeCollection collection = new RangeCollection(); 
            if (rangeArray != null)
            {
                int count = rangeArray.Count;
                for (int i = 0; i < count; ++i)
                {
                    IRange range = rangeArray[i];
                    collection.Add(range.Clone());
                }
            }
            return collection;
        }

        /// <summary>
        /// Sets unit, value type and precision on the new collection and on every range, so the
        /// ranges and their container agree.
        /// </summary>
        static internal RangeCollection ConvertBaseRangeCollectionWithClone(BDARangeCollection rangeArray, DataUnit unit, DataValueType dvType, int digits, DisplayPrecisionType displayPrecisionType)
        {
            RangeCollection collection = new RangeCollection();
            collection.DataUnit = unit;
            collection.DataValueType = dvType;
            collection.PrecisionDigits = digits;
            collection.PrecisionType = displayPrecisionType;

            if (rangeArray != null)
            {
                int count = rangeArray.Count;
                for (int i = 0; i < count; ++i)
                {
                    IRange range = rangeArray[i];
                    // These assignments change the caller's source ranges themselves before the
                    // clone is taken, so the input collection also ends up carrying the new unit
                    // and precision.
                    range.DataUnit = unit;
                    range.DataValueType = dvType;
                    range.PrecisionDigits = digits;
                    range.PrecisionType = displayPrecisionType;
                    collection.Add(range.Clone());
                }
            }

            return collection;
        }
        /// <summary>
        /// Returns a zero-length array, never null, for a null or empty collection; otherwise the
        /// array holds the same range objects as the collection.
        /// </summary>
        static internal IRange[] ConvertRangeCollectionToArrayNoClone(RangeCollection collection)
        {
            IRange[] rangeArray = null;
            if (collection != null && !collection.IsEmpty())
            {
                int iCount = collection.Count;
                rangeArray = new IRange[iCount];
                for (int i = 0; i < iCount; ++i)
                    rangeArray[i] = collection[i];
                return rangeArray;
            }
            else
            {
                rangeArray = new IRange[0];
                return rangeArray;
            }
        }

        /// <summary>
        /// Every element is cloned, so the array must not contain null entries; a null array gives
        /// an empty collection.
        /// </summary>
        static internal RangeCollection ConvertArrayToRangeCollectionWithClone(IRange[] rangeArray)
        {
            RangeCollection collection = new RangeCollection();
            if (rangeArray != null)
            {
                int count = rangeArray.Length;
                for (int i = 0; i < count; ++i)
                    collection.Add(rangeArray[i].Clone());
            }
            return collection;
        }
        /// <summary>
        /// Shares the array's range objects with the new collection; a null array gives an empty
        /// collection.
        /// </summary>
        static internal RangeCollection ConvertArrayToRangeCollectionNoClone(IRange[] rangeArray)
        {
            RangeCollection collection = new RangeCollection();
            if (rangeArray != null)
            {
                int count = rangeArray.Length;
                for (int i = 0; i < count; ++i)
                    collection.Add(rangeArray[i]);
            }
            return collection;
        }

        static internal IRange[] ConvertRangeCollectionToArrayWithClone(RangeCollection collection)
        {
            // Starting with a zero-length array means a null or empty collection returns an empty
            // array instead of null.
            IRange[] rangeArray = new IRange[0];
            if (collection != null && !collection.IsEmpty())
            {
                int iCount = collection.Count;
                rangeArray = new IRange[iCount];
                for (int i = 0; i < iCount; ++i)
                    rangeArray[i] = collection[i].Clone();
            }
            return rangeArray;
        }

        // Internal function used only when a non-editable Base Range collection has been passed in -
        // which is always done in PSE and needs to be cloned to MzRange before creating the new PSet
        static internal RangeCollection ClonedMzRangeCollection(IRange[] mzRangeArray)
        {
            // The container is tagged as MzFragments in Mz units so that it matches the ranges
            // added below.
            RangeCollection newCollection = new RangeCollection();
            newCollection.DataValueType = DataValueType.MzFragments;
            newCollection.DataUnit = DataUnit.Mz;
            if (mzRangeArray != null)
            {
                foreach (IRange inRange in mzRangeArray)
                {
                    // The clone is retagged rather than the input range, so the caller's
                    // non-editable ranges are left untouched.
                    IRange newRange = inRange.Clone();
                    newRange.DataValueType = DataValueType.MzFragments;
                    newRange.DataUnit = DataUnit.Mz;
                    newCollection.Add(newRange);
                }
            }
            return newCollection;
        }
        #endregion
        #region convert to/from PSet,BDA Chromatogram filter & chromDesc data
        /// <summary>
        /// Builds a BDA chromatogram filter from a chromatogram parameter set, or returns null for
        /// a null set.
        /// </summary>
        static internal IBDAChromFilter ConvertPSetChromatogram(IPSetExtractChrom psetChrom)
        {
            if (psetChrom == null) { return null; }
            if (psetChrom is PSetExtractChromLw)
            {
                // The Lw set's own filter object is returned, not a copy, so changes to the result
                // also change that parameter set.
                return (psetChrom as PSetExtractChromLw).BDAChromFilter;
            }
            else
            {
                IBDAChromFilter bdaChromFilter = null;
                // The ICP check decides the filter type: an ICP set gets a BDAChromFilterIcp that
                // also carries its Y data value type, and any other set gets a plain
                // BDAChromFilter.
                if (psetChrom is IPSetExtractChromIcp)
                {
                    bdaChromFilter = new BDAChromFilterIcp();
                    (bdaChromFilter as IBDAChromFilterIcp).YDataValueType = (psetChrom as IPSetExtractChromIcp).YDataValueType;
                }
                else
                {
                    bdaChromFilter = new BDAChromFilter();
                }
                bdaChromFilter.ChromatogramType = psetChrom.ChromatogramType;
                bdaChromFilter.DeviceName = psetChrom.DeviceName;
                bdaChromFilter.Description = psetChrom.Description;
                // The min/max ranges are cloned so that the filter and the parameter set do not
                // share range objects.
                bdaChromFilter.FragmentorVoltage = psetChrom.FragmentorVoltage.Clone();
                bdaChromFilter.CollisionEnergy = psetChrom.CollisionEnergy.Clone();
                bdaChromFilter.CompensationField = psetChrom.CompensationField.Clone();
                bdaChromFilter.DispersionField = psetChrom.DispersionField.Clone();
                // When the set has no include-mass or m/z-of-interest collection, the filter keeps
                // whatever default value it was created with.
                if (psetChrom.IncludeMassRanges != null)
                    bdaChromFilter.IncludeMassRanges = ConvertRangeCollectionToArrayWithClone(psetChrom.IncludeMassRanges);
                bdaChromFilter.IonizationMode = psetChrom.IonizationMode;
                bdaChromFilter.IonPolarityFilter = psetChrom.IonPolarityFilter;
                bdaChromFilter.Integrate = psetChrom.Integrate;
                bdaChromFilter.MSLevelFilter = psetChrom.MSLevelFilter;
                bdaChromFilter.MSScanTypeFilter = psetChrom.MSScanTypeFilter;
                if (psetChrom.MzOfInterestFilter != null)
                    bdaChromFilter.MzOfInterestFilter = ConvertRangeCollectionToArrayWithClone(psetChrom.MzOfInterestFilter);
                bdaChromFilter.OrdinalNumber = psetChrom.OrdinalNumber;
                bdaChromFilter.ReferenceWavelength = psetChrom.ReferenceWavelength.Clone();
                bdaChromFilter.ScanRange = psetChrom.ScanRange.Clone();
                bdaChromFilter.SignalDescription = psetChrom.SignalDescription;
                bdaChromFilter.SignalName = psetChrom.SignalName;
                bdaChromFilter.SignalWavelength = psetChrom.SignalWavelength.Clone();
                bdaChromFilter.SingleChromatogramForAllMasses = psetChrom.SingleChromatogram;
                bdaChromFilter.UseReference = psetChrom.UseReference;
                bdaChromFilter.DoCycleSum = psetChrom.DoCycleSum;
                bdaChromFilter.ExtractOneChromatogramPerScanSegment = psetChrom.ExtractOneChromatogramPerScanSegment;
                bdaChromFilter.ScanSegmentNumber = psetChrom.ScanSegmentNumber;
                bdaChromFilter.YValueInCounts = psetChrom.YValueInCounts;
                bdaChromFilter.DesiredMSStorageType = psetChrom.DesiredMSStorage;
				bdaChromFilter.ChargeStateLimits = psetChrom.ChargeStateLimits;
                return bdaChromFilter;
            }
        }

        /// <summary>
        /// Copies the request into a new parameter set of the same kind and then overwrites its
        /// fields from the description. Returns null only when both inputs are null.
        /// </summary>
        static internal IPSetExtractChrom CreateChromatogramRequest(IPSetExtractChrom psetChrom, IChromDescription chromDesc)
        {
            if (psetChrom == null && chromDesc == null) return null;

            IPSetExtractChrom pset = null;
            IBDAChromFilter bdaChromFilter;
            if (psetChrom is IPSetExtractChromIcp)
            {
                pset = new PSetExtractChromIcp(psetChrom as PSetExtractChromIcp);
            }
            else if (psetChrom is PSetExtractChromLw)
            {
                bdaChromFilter = (psetChrom as PSetExtractChromLw).BDAChromFilter;
                // The new Lw set is built around the same filter object as the source, not a clone
                // of it.
                pset = new PSetExtractChromLw(bdaChromFilter);
            }
            else
            {
                pset = new PSetExtractChrom(psetChrom as PSetExtractChrom);
            }
            // Fields from the description take precedence over those copied from psetChrom.
            // MS-specific fields are set only when the description is an IMSChromDescription.
            if (chromDesc != null)
            {
                IMSChromDescription msChrom = chromDesc as IMSChromDescription;
                if (msChrom != null)
                {
                    pset.IncludeMassRanges = msChrom.SignalRanges.Clone();
                    pset.ScanRange = msChrom.ScanRange.Clone();
                    pset.ScanSegmentNumber = msChrom.ScanSegmentNumber.Clone();

                    IMSDetails msDetails = msChrom.MSDetails;
                    pset.IonPolarityFilter = msDetails.IonPolarity;
                    // A Mixed polarity is turned into Negative, so the request always filters on a
                    // single polarity.
                    if (IonPolarity.Mixed == pset.IonPolarityFilter)
                        pset.IonPolarityFilter = IonPolarity.Negative;

                    pset.MzOfInterestFilter = msDetails.MZOfInterest.Clone();
                    // With 150 m/z-of-interest ranges, 150 > 100, so the collection is replaced.
                    // With 100 ranges the clone is kept unchanged.
                    if (pset.MzOfInterestFilter.Count > FILTER_RANGECOLLECTION_LIMIT)
                    {
                        pset.MzOfInterestFilter = FilterPropagator.ChangeRangeCollectionToSingleRangeCollection(pset.MzOfInterestFilter);
                    }
                    pset.IonizationMode = msDetails.IonizationMode;

                    IMinMaxRange fragVoltRange = new MinMaxRange(); 
                    // A voltage of 0 or less leaves the range empty, so the request does not
                    // filter on it. A value of 120 gives the range 120 to 120.
                    if (msDetails.FragmentorVoltage > 0.0)
                    {
                        fragVoltRange.Min = msDetails.FragmentorVoltage;
                        fragVoltRange.Max = msDetails.FragmentorVoltage;
                    }
                    pset.FragmentorVoltage = fragVoltRange;

                    IMinMaxRange collisionRange = new MinMaxRange(); 
                    if (msDetails.CollisionEnergy > 0.0)
                    {
                        collisionRange.Min = msDetails.CollisionEnergy;
                        collisionRange.Max = msDetails.CollisionEnergy;
                    }
                    pset.CollisionEnergy = collisionRange;

                    IMinMaxRange compField = new MinMaxRange(); 
                    // NaN stands for "not set": the range stays empty, and any other value becomes
                    // a single-point range.
                    if (!float.IsNaN(msDetails.CompensationField))
                    {
                        compField.Min = (double)msDetails.CompensationField;
                        compField.Max = (double)msDetails.CompensationField;
                    }
                    pset.CompensationField = compField;

                    IMinMaxRange dispField = new MinMaxRange(); 
                    if (!float.IsNaN(msDetails.DispersionField))
                    {
                        dispField.Min = (double)msDetails.DispersionField;
                        dispField.Max = (double)msDetails.DispersionField;
                    }
                    pset.DispersionField = dispField;
                }
                // Runs for every description, including non-MS ones. The per-segment extraction
                // flag is always reset to false.
                pset.ChromatogramType = chromDesc.ChromType;
                pset.DoCycleSum = chromDesc.IsCycleSummed;
                pset.ExtractOneChromatogramPerScanSegment = false;
                pset.SignalDescription = chromDesc.SignalDescription;
                pset.SignalName = chromDesc.SignalName;
            }
            return pset;
        }
		#endregion
        #region convert to/from PSet,BDA Spectrum filter & chromDesc data
        /// <summary>
        /// Builds a BDA spectrum filter that keeps references to the set's own range objects
        /// instead of copying them.
        /// </summary>
        static internal IBDASpecFilter ConvertPSetSpectrumNoClone(IPSetExtractSpectrum psetSpec)
        {
            if (psetSpec == null) { return null; }
            if (psetSpec is PSetExtractSpectrumLw)
            {
                // The Lw set's filter is returned as it is, so changes to it also reach that
                // parameter set.
                return (psetSpec as PSetExtractSpectrumLw).BDASpecFilter;
            }
            else
            {
                IBDASpecFilter bdaSpecFilter = null;
                if (psetSpec is IPSetExtractSpectrumIcp)
                {
                    bdaSpecFilter = new BDASpecFilterIcp();
                    (bdaSpecFilter as IBDASpecFilterIcp).YDataValueType = (psetSpec as IPSetExtractSpectrumIcp).YDataValueType;
                }
                else
                {
                    bdaSpecFilter = new BDASpecFilter();
                }
                bdaSpecFilter.FragmentorVoltage = psetSpec.FragmentorVoltage;
                bdaSpecFilter.CollisionEnergy = psetSpec.CollisionEnergy;
                // When psetSpec is not a ParameterSet, the compensation and dispersion fields get
                // fresh empty ranges.
                ParameterSet parmSet = psetSpec as ParameterSet;

                if (parmSet != null)
                {
                    if (parmSet.GetParameter(PSetExtractSpectrum.KeyCompensationField) != null)  // we only changed the empty range default for supplied values
                        bdaSpecFilter.CompensationField = psetSpec.CompensationField;
                    else
                        bdaSpecFilter.CompensationField = new MinMaxRange(); 

                    if (parmSet.GetParameter(PSetExtractSpectrum.KeyDispersionField) != null)
                        bdaSpecFilter.DispersionField = psetSpec.DispersionField; 
                    else
                        bdaSpecFilter.DispersionField = new MinMaxRange(); 
                }
                else
                {
                    bdaSpecFilter.CompensationField = new MinMaxRange(); 
                    bdaSpecFilter.DispersionField = new MinMaxRange();
                }

                bdaSpecFilter.IonizationMode = psetSpec.IonizationMode;
                bdaSpecFilter.IonPolarityFilter = psetSpec.IonPolarityFilter;
                bdaSpecFilter.MassRange = psetSpec.MassRange;
                bdaSpecFilter.MassUnits = psetSpec.MassUnits;
                bdaSpecFilter.MSLevelFilter = psetSpec.MSLevelFilter;
                bdaSpecFilter.MSScanTypeFilter = psetSpec.MSScanTypeFilter;
                bdaSpecFilter.DesiredMSStorageType = psetSpec.DesiredMSStorage;
                if (psetSpec.MzOfInterestFilter != null)
                {
                    // The NoClone array holds the set's range objects, so the filter and the set
                    // share them.
                    bdaSpecFilter.MzOfInterestFilter = ConvertRangeCollectionToArrayNoClone(psetSpec.MzOfInterestFilter);
                }
                if (psetSpec.ScanRange != null)
                {
                    bdaSpecFilter.ScanRange = ConvertRangeCollectionToArrayNoClone(psetSpec.ScanRange);
                }
                bdaSpecFilter.SpectrumType = psetSpec.SpectrumType;
                bdaSpecFilter.ExtractByCycle = psetSpec.ExtractByCycle;
                bdaSpecFilter.ScanIds = psetSpec.ScanIds.ToArray();
                (bdaSpecFilter as BDASpecFilter).ScanMethodNumber = psetSpec.ScanMethodNumber;
                bdaSpecFilter.AverageSpectrum = psetSpec.AverageSpectrum;
                bdaSpecFilter.DeviceName = psetSpec.UVDeviceName;
                bdaSpecFilter.OrdinalNumber = psetSpec.OrdinalNumber;

                return bdaSpecFilter;
            }
        }

        /// <summary>
        /// Like ConvertPSetSpectrumNoClone, but every range is copied. Even an Lw set gets a cloned
        /// filter, so the result can be changed without affecting the source.
        /// </summary>
        static internal IBDASpecFilter ConvertPSetSpectrumWithClone(IPSetExtractSpectrum psetSpec)
        {
            if (psetSpec == null) { return null; }
            if (psetSpec is PSetExtractSpectrumLw)
            {
                return (psetSpec as PSetExtractSpectrumLw).BDASpecFilter.Clone();
            }
            else
            {
                IBDASpecFilter bdaSpecFilter = null;
                if (psetSpec is IPSetExtractSpectrumIcp)
                {
                    bdaSpecFilter = new BDASpecFilterIcp();
                    (bdaSpecFilter as IBDASpecFilterIcp).YDataValueType = (psetSpec as IPSetExtractSpectrumIcp).YDataValueType;
                }
                else
                {
                    bdaSpecFilter = new BDASpecFilter();
                }
                // Null source ranges are skipped, so the filter keeps its default value for that
                // field.
                if (psetSpec.FragmentorVoltage != null)
                    bdaSpecFilter.FragmentorVoltage = psetSpec.FragmentorVoltage.Clone();
                if (psetSpec.CollisionEnergy != null)
                    bdaSpecFilter.CollisionEnergy = psetSpec.CollisionEnergy.Clone();
                if (psetSpec.CompensationField != null)
                    bdaSpecFilter.CompensationField = psetSpec.CompensationField.Clone();
                if (psetSpec.DispersionField != null)
                    bdaSpecFilter.DispersionField = psetSpec.DispersionField.Clone();
                bdaSpecFilter.IonizationMode = psetSpec.IonizationMode;
                bdaSpecFilter.IonPolarityFilter = psetSpec.IonPolarityFilter;
                if (psetSpec.MassRange != null)
                    bdaSpecFilter.MassRange = psetSpec.MassRange.Clone();
                bdaSpecFilter.MassUnits = psetSpec.MassUnits;
                bdaSpecFilter.MSLevelFilter = psetSpec.MSLevelFilter;
                bdaSpecFilter.MSScanTypeFilter = psetSpec.MSScanTypeFilter;
                bdaSpecFilter.DesiredMSStorageType = psetSpec.DesiredMSStorage;
                if (psetSpec.MzOfInterestFilter != null)
                {
                    bdaSpecFilter.MzOfInterestFilter = ConvertRangeCollectionToArrayWithClone(psetSpec.MzOfInterestFilter);
                }
                if (psetSpec.ScanRange != null)
                {
                    bdaSpecFilter.ScanRange = ConvertRangeCollectionToArrayWithClone(psetSpec.ScanRange);
                }
                bdaSpecFilter.SpectrumType = psetSpec.SpectrumType;
                bdaSpecFilter.ExtractByCycle = psetSpec.ExtractByCycle;
                bdaSpecFilter.ScanIds = psetSpec.ScanIds.ToArray();
                (bdaSpecFilter as BDASpecFilter).ScanMethodNumber = psetSpec.ScanMethodNumber;
                bdaSpecFilter.AverageSpectrum = psetSpec.AverageSpectrum;
                bdaSpecFilter.DeviceName = psetSpec.UVDeviceName;
                bdaSpecFilter.OrdinalNumber = psetSpec.OrdinalNumber;

                return bdaSpecFilter;
            }
        }

        /// <summary>
        /// Starts from a copy of psetSpec, or from a new default PSetExtractSpectrum when psetSpec
        /// is null, and then overwrites its fields from specDesc. Returns null only when both
        /// inputs are null.
        /// </summary>
        static public IPSetExtractSpectrum CreateSpectrumRequest(IPSetExtractSpectrum psetSpec, ISpectrum sourceSpectra, ISpecDescription specDesc)
        {
            if (psetSpec == null && specDesc == null) return null;

			IPSetExtractSpectrum pset = null;
			if (psetSpec == null)
			{
				pset = new PSetExtractSpectrum();
			}
            else if (psetSpec is IPSetExtractSpectrumIcp)
            {
                pset = new PSetExtractSpectrumIcp(psetSpec as PSetExtractSpectrumIcp);
            }
            else if (psetSpec is PSetExtractSpectrumLw)
            {
                pset = new PSetExtractSpectrumLw((psetSpec as PSetExtractSpectrumLw).BDASpecFilter);
            }
            else
            {
                pset = new PSetExtractSpectrum(psetSpec as PSetExtractSpectrum);
            }
            if (specDesc != null)
            {
                pset.SpectrumType = specDesc.SpecType;
                // For wavelength-major and intensity-major spectra whose source X values are
                // neither MZ nor MzFragments, MassUnits is set to false. For all other spectrum
                // types the copied value is kept.
                if (sourceSpectra != null && (pset.SpectrumType == SpecType.WavelengthMajorSpectrum || pset.SpectrumType == SpecType.IntensityMajorSpectrum))
                {
                    if (sourceSpectra.DataUnits.XValueType != DataValueType.MZ &&
                        sourceSpectra.DataUnits.XValueType != DataValueType.MzFragments)
                    {
                        pset.MassUnits = false;
                    }
                }
                // Extraction by cycle is always turned off once a description is supplied.
                pset.ExtractByCycle = false;
                IMassSpecDescription msSpecDesc = specDesc as IMassSpecDescription;
                if (msSpecDesc != null)
                {
                    // The description's acquisition-time ranges become the scan range, and its
                    // scan IDs are appended to those already copied from psetSpec.
                    pset.ScanRange = msSpecDesc.AcqTimeRanges.Clone();
                    pset.ScanMethodNumber = msSpecDesc.ScanMethodNumber;
                    pset.ScanIds.AddRange(msSpecDesc.ScanIDs);
                    IMSDetails msDetails = msSpecDesc.MSDetails;
                    if (msDetails.MSScanType == MSScanType.NotSpecified)
                        msDetails.MSScanType = MSScanType.Any;
                    if (IonPolarity.Mixed == msDetails.IonPolarity)
                        msDetails.IonPolarity = IonPolarity.Negative;
                    MSStorageMode msStorageMode = msDetails.MSStorageMode;
                    // Only ProfileSpectrum storage narrows the request to Profile; every other
                    // storage mode asks for ProfileOrPeak.
                    pset.DesiredMSStorage = DesiredMSStorageType.ProfileOrPeak;
                    if (msStorageMode == MSStorageMode.ProfileSpectrum)
                        pset.DesiredMSStorage = DesiredMSStorageType.Profile;

                    // The following conversions are necessary because IMSDetails is used to set all MS filter flags,
                    // some of which are not settable in IPSetExtractSpectrum. 
                    pset.MSScanTypeFilter = msDetails.MSScanType;
                    // NotSpecified is widened to Any, so the MS-level choice below always starts
                    // from a concrete scan type.
                    if (pset.MSScanTypeFilter == MSScanType.NotSpecified)
                        pset.MSScanTypeFilter = MSScanType.Any;
                    bool isMS = BaseUtilities.IsScanTypeMS(pset.MSScanTypeFilter);
                    bool isMSMS = BaseUtilities.IsScanTypeMSMS(pset.MSScanTypeFilter);
                    // When the scan type counts as both MS and MS/MS, the level becomes
                    // NotSpecified. When it counts as only one, the level becomes MS or MSMS. When
                    // it counts as neither, the level copied from psetSpec is kept.
                    if (isMS && isMSMS != false)	// case of MSMS present cannot exist in Any nor All, but could exist in some future alternative
                        pset.MSLevelFilter = MSLevel.NotSpecified;
                    else if (isMS)
                        pset.MSLevelFilter = MSLevel.MS;
                    else if (isMSMS)
                        pset.MSLevelFilter = MSLevel.MSMS;

                    pset.MzOfInterestFilter = msDetails.MZOfInterest.Clone();
                    // Uses the same limit as the chromatogram path: more than 100 ranges are
                    // replaced, while 100 or fewer are kept.
                    if (pset.MzOfInterestFilter.Count > FILTER_RANGECOLLECTION_LIMIT)
                    {
                        pset.MzOfInterestFilter = FilterPropagator.ChangeRangeCollectionToSingleRangeCollection(pset.MzOfInterestFilter);
                    }

                    pset.IonPolarityFilter = msDetails.IonPolarity;
                    if (IonPolarity.Mixed == pset.IonPolarityFilter)
                        pset.IonPolarityFilter = IonPolarity.Negative;

                    pset.IonizationMode = msDetails.IonizationMode;
                    IMinMaxRange fragVoltRange = new MinMaxRange();
                    // A voltage of 0 or less leaves the range empty, so the request does not
                    // filter on it. A value of 120 gives the range 120 to 120.
                    if (msDetails.FragmentorVoltage > 0.0)
                    {
                        fragVoltRange.Min = msDetails.FragmentorVoltage;
                        fragVoltRange.Max = msDetails.FragmentorVoltage;
                    }
                    pset.FragmentorVoltage = fragVoltRange;

					// There are three cases. With no source set, the range comes from msDetails.
					// When the source had a non-empty range, it is replaced from msDetails. When
					// the source range was empty, the copy is emptied as well.
					if (psetSpec == null)
					{
						IMinMaxRange collisionRange = new MinMaxRange();
						// Here the test is >= 0.0, so an energy of 0 gives the range 0 to 0. The
						// chromatogram path uses > 0.0, which would leave that range empty.
						if (msDetails.CollisionEnergy >= 0.0)
						{
							collisionRange.Min = msDetails.CollisionEnergy;
							collisionRange.Max = msDetails.CollisionEnergy;
						}
						pset.CollisionEnergy = collisionRange;
					}
					else if (!psetSpec.CollisionEnergy.IsEmpty())
                    {
                        IMinMaxRange collisionRange = new MinMaxRange();
                        if (msDetails.CollisionEnergy >= 0.0)
                        {
                            collisionRange.Min = msDetails.CollisionEnergy;
                            collisionRange.Max = msDetails.CollisionEnergy;
                        }
                        pset.CollisionEnergy = collisionRange;
                    }
                    else
                    {
                        pset.CollisionEnergy.SetEmpty();			// typically specifically typed to set narrower range
                    }

                    // NaN leaves the range empty; any other value becomes a single-point range.
                    IMinMaxRange compField = new MinMaxRange();
                    if (!float.IsNaN(msDetails.CompensationField))
                    {
                        compField.Min = (double)msDetails.CompensationField;
                        compField.Max = (double)msDetails.CompensationField;
                    }
                    pset.CompensationField = compField;

                    IMinMaxRange dispField = new MinMaxRange();
                    if (!float.IsNaN(msDetails.DispersionField))
                    {
                        dispField.Min = (double)msDetails.DispersionField;
                        dispField.Max = (double)msDetails.DispersionField;
                    }
                    pset.DispersionField = dispField;
                }
            }

            return pset;
        }

        /// <summary>
        /// Returns null for a null spectrum and throws ArgumentNullException when the spectrum has
        /// no description. Otherwise it builds the request from the description alone, with no base
        /// parameter set.
        /// </summary>
        static public IPSetExtractSpectrum CreateSpectrumRequest(ISpectrum sourceSpectra)
        {
            IPSetExtractSpectrum pset = null;
            if (sourceSpectra != null)
            {
                ISpecDescription specDesc = sourceSpectra.Description;
                if (specDesc == null)
                    throw new ArgumentNullException();
                pset = CreateSpectrumRequest(null, sourceSpectra, specDesc);
            }
            return pset;
        }

		#endregion
		#region convert to/from PSetPeakSpecExtract,BDA PeakSpecFilter data
        /// <summary>
        /// Returns null for a null peak. CenterY is taken from MaxY, and each optional attribute is
        /// copied only when the peak reports a value for it, so missing ones keep the BDAPeak
        /// defaults.
        /// </summary>
        static internal IBDAPeak ConvertPeak(IPeak peak)
        {
            IBDAPeak bdaPeak = null;
            if (peak != null)
            {
                bdaPeak = new BDAPeak();
                bdaPeak.CenterX = peak.CenterX;
                bdaPeak.CenterY = peak.MaxY;
                bdaPeak.Height = peak.Height;
                IResultAttributes iPeakResultAttribs = peak as IResultAttributes;
                // The attribute values come back as object and are unboxed here to double, or to
                // int for ChargeState.
                if (iPeakResultAttribs.HasValue(ResultAttribute.EndBaselineY))
                    bdaPeak.EndBaselineY = (double)iPeakResultAttribs.Value(ResultAttribute.EndBaselineY);
                if (iPeakResultAttribs.HasValue(ResultAttribute.StartBaselineY))
                    bdaPeak.StartBaselineY = (double)iPeakResultAttribs.Value(ResultAttribute.StartBaselineY);
                if (iPeakResultAttribs.HasValue(ResultAttribute.BasePeakMass))
                    bdaPeak.BasePeakMass = (double)iPeakResultAttribs.Value(ResultAttribute.BasePeakMass);
                if (iPeakResultAttribs.HasValue(ResultAttribute.ChargeState))
                    bdaPeak.ChargeState = (int)iPeakResultAttribs.Value(ResultAttribute.ChargeState);
            }
            return bdaPeak;
        }

		/// <summary>
		/// Returns null for null parameters. Otherwise it copies the thresholds and flags into a
		/// new BDAPeakSpecFilter.
		/// </summary>
		static internal IBDAPeakSpecFilter ConvertPsetPeakSpectrumExtraction(IPSetPeakSpectrumExtraction apseParameters)
		{
            IBDAPeakSpecFilter iBDAPeakSpecFilter = null;
			if (apseParameters != null)
			{
                iBDAPeakSpecFilter = new BDAPeakSpecFilter();
                iBDAPeakSpecFilter.PeakHeightThreshold = apseParameters.PeakHeightThreshold;
                // The saturation m/z ranges are passed without cloning, so the filter shares them
                // with the parameter set.
                iBDAPeakSpecFilter.TofSaturationMzRanges = ConvertRangeCollectionToArrayNoClone(apseParameters.TofSaturationMzRanges);
                iBDAPeakSpecFilter.TofSaturationThreshold = apseParameters.TofSaturationThreshold;
                iBDAPeakSpecFilter.UseApexScan = apseParameters.UseApexScan;
                iBDAPeakSpecFilter.UseTofSaturationFilter = apseParameters.UseTofSaturationFilter;
                iBDAPeakSpecFilter.UseTofSaturationMzRange = apseParameters.UseTofSaturationMzRange;
                // The range option becomes a flag that is true only for AtDetectedPeakApex.
                iBDAPeakSpecFilter.GetSaturationMzRangesFromChromatogram = (apseParameters.TofSaturationMzRangeOption == MzOperatingRange.AtDetectedPeakApex);
                iBDAPeakSpecFilter.AvoidReturningEmtpySpectrum = apseParameters.NeverReturnEmptySpectrum;
            }
            return iBDAPeakSpecFilter;
        }

        /// <summary>
        /// Produces the filter through ConvertPsetPeakSpectrumExtraction and converts the peak the
        /// same way ConvertPeak does, except that ChargeState is not copied. bdaPeak is null when
        /// peak is null.
        /// </summary>
        static internal void ConvertAPSEParametersNoClone(IPSetPeakSpectrumExtraction apseParameters, IChromPeak peak, out IBDAPeakSpecFilter peakSpecFilter, out IBDAPeak bdaPeak)
        {
            peakSpecFilter = ConvertPsetPeakSpectrumExtraction(apseParameters);
            bdaPeak = null;
            if (peak != null)
            {
                bdaPeak = new BDAPeak();
                bdaPeak.CenterX = peak.CenterX;
                bdaPeak.CenterY = peak.MaxY;
                bdaPeak.Height = peak.Height;
                IResultAttributes iPeakResultAttribs = peak as IResultAttributes;
                if (iPeakResultAttribs.HasValue(ResultAttribute.EndBaselineY))
                    bdaPeak.EndBaselineY = (double)iPeakResultAttribs.Value(ResultAttribute.EndBaselineY);
                if (iPeakResultAttribs.HasValue(ResultAttribute.StartBaselineY))
                    bdaPeak.StartBaselineY = (double)iPeakResultAttribs.Value(ResultAttribute.StartBaselineY);
                if (iPeakResultAttribs.HasValue(ResultAttribute.BasePeakMass))
                    bdaPeak.BasePeakMass = (double)iPeakResultAttribs.Value(ResultAttribute.BasePeakMass);
            }
        }
		#endregion
    }
}

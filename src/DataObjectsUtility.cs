/*
 * Fills data-analysis result objects from raw data: it copies x/y arrays and a measured range into
 * an FX array store, copies per-scan MS record fields into an IMSDetails, and collects parameter
 * sets into an AlgorithmInfo. The store and details objects are supplied by the caller and filled
 * in place; null ones throw ArgumentNullException. Input arrays are cloned before they are stored,
 * so later changes to the caller's arrays do not reach the store.
 */
using System;
using System.Collections.Generic;

namespace Agilent.MassSpectrometry.DataAnalysis
{
    static internal class DataObjectsUtility
    {
        /// <summary>
        /// The point count comes from the x array. ICP files also pass accumulation time, standard
        /// deviation and detector mode arrays to the ICP store.
        /// </summary>
        public static void FillRawDataInfo(bool isICPDataFile, ref IFXArrayStore fxArrayStore,
            Double[] xArrayInput, float[] yArrayInput, float[] accumTimeArray, float[] stdDevArray, IonDetectorMode[] detectorModeArray)
        {
            int totalDataPoints = (xArrayInput != null) ? xArrayInput.Length : 0;

            // With zero points nothing happens, and no exception is raised even if the store is
            // null.
            if (totalDataPoints > 0)
            {
                // The arrays are cloned so the store does not share them with the caller.
                double[] xArray = (double[])xArrayInput.Clone();
                float[] yArray = (float[])yArrayInput.Clone();
                // The range runs from the first to the last x value: for x = {100.0, 100.5, 101.0}
                // it is 100 to 101.
                IRange rg = new MinMaxRange(xArray[0], xArray[totalDataPoints - 1]);

                if (fxArrayStore != null)
                {
                    if (!isICPDataFile)
                    {
                        fxArrayStore.SetData(xArray, yArray, totalDataPoints, rg);
                    }
                    else
                    {
                        // For ICP files the store is used through IIcpFxArrayStore, which also
                        // takes the per-point extra arrays.
                        IIcpFxArrayStore fxArrayIcpStore = fxArrayStore as IIcpFxArrayStore;
                        fxArrayIcpStore.SetData(xArray, yArray, accumTimeArray, stdDevArray, detectorModeArray, totalDataPoints, rg);
                    }
                }
                else
                {
                    throw new ArgumentNullException(Resources.FxData_Cannot_Be_Null);
                }
            }
        }

        /// <summary>
        /// The point count is taken from totalDataPoints rather than from the array length.
        /// measuredRange is the caller's own object and may be widened here.
        /// </summary>
        public static void FillRawDataInfo(bool isUVSpectrum, XSamplingType xSamplingType, ref IFXArrayStore fxArrayStore,
            double[] xArrayInput, float[] yArrayInput, IMinMaxRange measuredRange, int totalDataPoints)
        {
            if (totalDataPoints > 0)
            {
                double[] xArray = (double[])xArrayInput.Clone();
                float[] yArray = (float[])yArrayInput.Clone();

                if (fxArrayStore != null)
                {
                    if (!isUVSpectrum)
                    {
                        // For CIdex:-ve ions, specrtum will store at XArray between whole number example 99.99.. to ~101.00000002
                        // but measured range was 100 to 101
                        if (xArray[0] < measuredRange.Min)
                            measuredRange.Min = xArray[0] - Double.Epsilon;
                        // If the last x value is 101.0000002 and Max is 101, Max is raised so that
                        // the stored range covers every x value; the same applies to Min at the
                        // low end.
                        if (xArray[xArray.Length - 1] > measuredRange.Max)
                            measuredRange.Max = xArray[xArray.Length - 1] + Double.Epsilon;                        

                        fxArrayStore.SetData(xArray, yArray, totalDataPoints, measuredRange);
                    }
                    else
                    {
                        if (xSamplingType == XSamplingType.Uniform)
                        {
                            // Uniform sampling passes only the first two x values, not the full x
                            // array, so it needs at least two points.
                            fxArrayStore.SetData(xArray[0], xArray[1], yArray, measuredRange);
                        }
                        else   // XSamplingType.NonUniform )
                        {
                            // Non-uniform data widens the measured range in the same way as the
                            // non-UV path before the full x array is stored.
                            if (xArray[0] < measuredRange.Min)
                                measuredRange.Min = xArray[0] - Double.Epsilon;
                            if (xArray[xArray.Length - 1] > measuredRange.Max)
                                measuredRange.Max = xArray[xArray.Length - 1] + Double.Epsilon;
                            fxArrayStore.SetData(xArray, yArray, totalDataPoints, measuredRange);
                        }
                    }
                }
                else 
                {
                    throw new ArgumentNullException(Resources.FxData_Cannot_Be_Null);
                }
            }
        }

        /// <summary>
        /// Throws before any copying if msDetails is null. The other arguments are used without
        /// null checks.
        /// </summary>
        public static void SetMSDetails(UnitConverterMgr unitConverterMgrRef, MSOverallScanRecordInfo overallScanRecInfo, MSStorageMode msStorageMode, ref IMSDetails msDetails)
        {
            if (msDetails == null) 
            {
                throw new ArgumentNullException(Resources.MSDetails_Should_Not_Be_Null); 
            }

            msDetails.ScanID = overallScanRecInfo.ScanID;
            msDetails.ParentScanID = overallScanRecInfo.ParentScanID;
            msDetails.CollisionEnergy = overallScanRecInfo.CollisionEnergy;
            msDetails.FragmentorVoltage = overallScanRecInfo.FragmentorVoltage;
            msDetails.CompensationField = overallScanRecInfo.CompensationField;
            msDetails.DispersionField = overallScanRecInfo.DispersionField;
            msDetails.AbundanceLimit = overallScanRecInfo.AbundanceLimit;
            msDetails.IonizationMode = overallScanRecInfo.IonizationMode;
            msDetails.IonPolarity = overallScanRecInfo.IonPolarity;
            msDetails.MSScanType = overallScanRecInfo.MSScanType;
            
            // overallScanRecInfo.MzOfInterestRanges must return data in Mz, hence passing unit as Mz and value type of MzFragments

            msDetails.MZOfInterest = BaseConverter.ConvertBaseRangeCollectionWithClone(overallScanRecInfo.MzOfInterestRanges);
            // The cloned collection has just been stored in msDetails. The converter then applies
            // Mz units and the MzFragments value type to it.
            RangeCollection mzOfInterestRange = msDetails.MZOfInterest;
            unitConverterMgrRef.SetUnitsPrecisionAndType(ref mzOfInterestRange, DataUnit.Mz, DataValueType.MzFragments);

            // The numeric value of the record's MS level is used directly as the stage number.
            msDetails.MSStage = (int) overallScanRecInfo.MSLevel;  //MSLevel is same as MSStage.
            msDetails.MSStorageMode = msStorageMode;
            msDetails.ChargeState = overallScanRecInfo.ChargeState;
            msDetails.FragmentationMode = overallScanRecInfo.FragmentationMode;
            msDetails.CollisionEnergyIsDynamic = overallScanRecInfo.IsCollisionEnergyDynamic;
            msDetails.FragmentorIsDynamic = overallScanRecInfo.IsFragmentorDynamic;

            msDetails.IsCollisionEnergyFromAcqMethod = overallScanRecInfo.IsCEAssignedFromAcqMethod;
            msDetails.IsFragmentorVoltageFromAcqMethod = overallScanRecInfo.IsFVAssignedFromAcqMethod;

            bool isIonPolarityFilteredOn, isIonizationModeFilteredOn, isFragmentorFilteredOn, isCollisionEnergyFilteredOn;

            // Only the first four filtered-on flags are used; the last two outputs are discarded.
            overallScanRecInfo.GetFilteredOnDetails(out isIonPolarityFilteredOn, out isIonizationModeFilteredOn, out isFragmentorFilteredOn, out isCollisionEnergyFilteredOn, out _, out _);

            msDetails.FilteredOnIonPolarity = isIonPolarityFilteredOn;
            msDetails.FilteredOnIonizationMode = isIonizationModeFilteredOn;
            msDetails.FilteredOnFragmentor = isFragmentorFilteredOn;
            msDetails.FilteredOnCollisionEnergy = isCollisionEnergyFilteredOn;
            msDetails.IsPrimary = overallScanRecInfo.IsPrimaryMrm;
        }

        /// <summary>
        /// Collects the non-null parameters and builds an AlgorithmInfo from them, using the
        /// version and author constants from CGC.
        /// </summary>
        public static IAlgorithmInfo CreateAlgorithmInfo(string name, string variationName, params object[] parameterList)
        {
            List<IParameterSet> listRequestBases = new List<IParameterSet>();
            object oRequestBase = null;
            for (int i = 0; i < parameterList.Length; i++)
            {
                oRequestBase = parameterList[i];
                // Null arguments are skipped. A non-null argument that is not an IParameterSet
                // becomes a null entry in the list through the as cast.
                if (oRequestBase != null)
                {
                    listRequestBases.Add(oRequestBase as IParameterSet);
                }
            }

            IAlgorithmInfo algorithmInfo = new AlgorithmInfo(name, variationName, CGC.ALGORITHM_VERSION, CGC.AUTHOR_NAME, listRequestBases);

            return algorithmInfo;
        }
    }
}

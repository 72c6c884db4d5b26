using System;
using System.Text;
using System.Diagnostics;     // TraceSwitch
using System.IO;              // File, Directory
using System.Data;
using System.Globalization;

namespace Agilent.MassSpectrometry.DataAnalysis
{
    /// <summary>
    /// This class hosts constant used in the algorithm implementation of this
    /// data access assembly.
    /// </summary>
    internal static class CGC
    {
        public const string AUTHOR_NAME = "Agilent Technologies, Inc.";

        /// <summary>
        /// Algorithm version.
        /// </summary>
        public const string ALGORITHM_VERSION = "1.0";
        
        // Index for x-values.
        internal const int XPointIndex = 0;
        // Index for y-values.
        internal const int YPointIndex = 1;
        // Default x-axis display data unit type for chromatogram data.
        // Internal typically.
        internal const DataUnit DEFAULT_CHROM_X_DATAUNIT = DataUnit.Minutes;
        // Default x-axis display value type for chromatogram data.
        // Internal typically.
        internal const DataValueType DEFAULT_CHROM_X_DATAVALUETYPE = DataValueType.RetentionTime;
        // Default y-axis display data unit type for chromatogram data.
        // Internal typically.
        internal const DataUnit DEFAULT_CHROM_Y_DATAUNIT = DataUnit.Counts;
        // Default y-axis display value type for chromatogram data.
        // Internal typically.
        internal const DataValueType DEFAULT_CHROM_Y_DATAVALUETYPE = DataValueType.IonAbundance;
        // Default x-axis display data unit type for spectra data.
        // Internal typically.
        internal const DataUnit DEFAULT_SPEC_X_DATAUNIT = DataUnit.Thomsons;
        // Default x-axis display value type for spectra data.
        // Internal typically.
        internal const DataValueType DEFAULT_SPEC_X_DATAVALUETYPE = DataValueType.MassToCharge;

        // W R I T E    L O G    S T R I N G S
        #region STRINGS for writing to log files
        // Log file string denoting Start of operation.
        /// <summary>
        /// String literal.
        /// </summary>
        public const string STR_START = "Starting";
        /// <summary>
        /// String literal.
        /// </summary>
        public const string STR_DONE = "Done preparing chromatograms";
        /// <summary>
        /// String literal.
        /// </summary>
        public const string STR_OPENINGFILE = "Opening file and reading data";
        /// <summary>
        /// String literal.
        /// </summary>
        public const string STR_DONE_OPENINGFILE = "Done opening file";
        /// <summary>
        /// String literal.
        /// </summary>
        public const string STR_CHROMDATACREATIONSTART = "Reading chromatogram information";
	    /// <summary>
	    /// String literal.
	    /// </summary>
        public const string STR_FILLDESCRIPTIONSTART = "Adding description information";
        #endregion

        // T R A C E
        /// <summary>
        /// TraceSwitch instance that controls tracing and debugging.
        /// </summary>
        public static TraceSwitch TS = new TraceSwitch("CoreDataAccess", "Debugging");

    }

    /// <summary>
    /// This class hosts input parameter (for data access methods) validation methods.
    /// </summary>
    internal static class CUF
    {

        /// <summary>
        /// Validation of exclude mass parameter sets.
        /// </summary>
        /// <param name="excludeParamSet">Parameter set of exclude masses.</param>
        private static void Validate(IPSetExcludeMass excludeParamSet)
        {
            if (null != excludeParamSet)
            {
                if (!excludeParamSet.Validate())
                {
                    // A null exclude set is accepted as "nothing to exclude". Only a non-null set
                    // has to pass its own Validate.
                    throw new ArgumentException(Resources.ExcludeParamSet_Not_Valid);
                }
            }  // inner if
        }

        /// <summary>
        /// Validation of parameter set used for extracting chromatograms.
        /// </summary>
        /// <param name="extractParamSet">Parameter set used for extracting chromatograms.</param>
        public static void Validate(IPSetExtractChrom extractParamSet)
        {
            // The checks run in a fixed order: null, the set's own Validate, then scan type, then
            // polarity. The first failure decides the exception type.
            if (null == extractParamSet)
            {
                throw new ArgumentNullException(Resources.PSetExtractChrom_Object);
            } // if

            if (!extractParamSet.Validate())
            {
                throw new InvalidDataException(Resources.PSetExtractChrom_Object_Not_Valid);
            } // if

            // Unspecified scan types and unassigned polarities are rejected here even when the
            // set's own Validate accepts them.
            if (MSScanType.Unspecified == extractParamSet.MSScanTypeFilter)
            {
                throw new InvalidDataException(BUF.FormatMessageString("ScanType_Unspecified", null));
            } // if

            if (IonPolarity.Unassigned == extractParamSet.IonPolarityFilter)
            {
                throw new InvalidDataException(BUF.FormatMessageString("Ionpolarity_Unassigned", null));
            } // if

        }

    }

    /// <summary>
    /// Class hosting the ability to convert data extracted from data analysis sub-system
    /// to the desired units prior to returning data to the application.
    /// </summary>
    internal class UnitConverterMgr : DisposableBase
    {

        #region Constructor(s)
        /// <summary>
        /// Default Constructor.
        /// </summary>
        public UnitConverterMgr()
        {
            // The user units start as a fresh default set until SetUnitValue replaces them.
            m_PSetUnits = new PSetUnits();
            // This set is the fixed target (minutes) for every conversion to default chromatogram
            // units.
            m_DefaultChromPSetUnits = new PSetUnits();
            m_DefaultChromPSetUnits.ChromXValueUnitType = DataUnit.Minutes;
        }
        #endregion

        #region Methods (public API)

        /// <summary>
        /// Overrides DisposableBase.Cleanup. Releases all resources used by this instance.
        /// </summary>
        protected override void Cleanup()
        {
            try
            {
                // Close runs before base.Cleanup so references are dropped while this instance is
                // still usable. The exception is traced and rethrown, not swallowed.
                Close();          // Disassociate from other objects...

                m_PSetUnits = null;
               
                base.Cleanup();  // Always call base Cleanup method last!
            }
            catch (Exception exCleanup)
            {
                BUF.DumpTrace(exCleanup);
                throw;
            }
        }

        /// <summary>
        /// Closes this instance.
        /// </summary>
        public void Close()
        {
            // All delay state is reset, so GetDelay returns 0 until DelayInitialized is set again.
            // The user units in m_PSetUnits are kept.
            m_AcqMetaDataRef = null;
            m_UnitConverterDelayed = null;
            m_DeviceTableRef = null;
            m_IsDelayInitialized = false;
            m_MSDeviceDelay = 0;
            m_UseMSDeviceDelay = false;
        }

	    /// <summary>
	    /// Sets the units parameter set used for unit conversion.
	    /// </summary>
	    /// <param name="psetUnits">The units parameter set.</param>
        public void SetUnitValue(IPSetUnits psetUnits)
        {
            Trace.WriteLineIf(CGC.TS.TraceVerbose, Tm.Start);
            try
            {
                if (null == psetUnits)
                {
                    throw new ArgumentNullException(Resources.SetUnitValue, Resources.PSetUnit_Parameter_Cannot_Be_Null);
                }
                // A clone is stored so later changes the caller makes to its own set do not change
                // conversions here.
                m_PSetUnits = psetUnits.Clone();
            }
            catch (Exception exSetUnitValue)
            {
                BUF.DumpTrace(exSetUnitValue);
                throw;
            }
            finally
            {
                Trace.WriteLineIf(CGC.TS.TraceVerbose, Tm.Finish);
            }
        }


        /// <summary>
        /// Get PSetUnit value.
        /// </summary>
        public IPSetUnits PSetDataUnits
        {
            get
            {
                return m_PSetUnits;
            }
        }

        /// <summary>
        /// Retrieves the precision of the specified data value type and unit.
        /// </summary>
        /// <param name="unit">The DataUnit value.</param>
        /// <param name="dvType">The DataValueType enum value.</param>
        /// <param name="digits">The number of digits for which to calculated precision for.</param>
        /// <param name="displayPrecisionType">The precision type.</param>
        public void GetUnitsPrecisionAndType(DataUnit unit, DataValueType dvType, out int digits, out DisplayPrecisionType displayPrecisionType)
        {
            Trace.WriteLineIf(CGC.TS.TraceVerbose, Tm.Start);
            try
            {
                // When either the unit or the value type is Unknown, no lookup happens and the
                // result is Decimal with 0 digits.
                displayPrecisionType = DisplayPrecisionType.Decimal;
                digits = 0;
                if ((unit != DataUnit.Unknown) && (dvType != DataValueType.Unknown))
                {
                    IPrecisionInfo precision = PrecisionLibrary.GetPrecision(dvType, unit);
                    if (null != precision)
                    {
                        displayPrecisionType = precision.PrecisionType;
                        digits = precision.Digits;
                    }
                    else
                    {
                        // A known unit and type with no precision entry is an error, not a
                        // default.
                        throw new ArgumentNullException(Resources.Precision_Not_Found);
                    }
                }
            }
            catch (Exception exSetUnitsPrecisionAndType)
            {
                BUF.DumpTrace(exSetUnitsPrecisionAndType);
                throw;
            }
            finally
            {
                Trace.WriteLineIf(CGC.TS.TraceVerbose, Tm.Finish);
            }
        }

        /// <summary>
        /// Sets the display precision of the data, given the data type and unit of measure of the range.
        /// </summary>
        /// <param name="sRange">The range of values that make up the chromatogram.</param>
        /// <param name="unit">The DataUnit value.</param>
        /// <param name="dvType">The DataValueType enum value.</param>
        public void SetUnitsPrecisionAndType(ref RangeCollection sRange, DataUnit unit, DataValueType dvType)
        {
            Trace.WriteLineIf(CGC.TS.TraceVerbose, Tm.Start);
            try
            {
                int digits = 0;
                DisplayPrecisionType prectype;
                // The lookup runs before the range null check. A missing precision throws even
                // when sRange is null, while a null sRange with a valid precision is a no-op.
                IPrecisionInfo precision = PrecisionLibrary.GetPrecision(dvType, unit);
                if (null != precision)
                {
                    prectype = precision.PrecisionType;
                    digits = precision.Digits;
                }
                else
                {
                    throw new ArgumentNullException(Resources.Precision_Not_Found);
                }

                if (null != sRange)
                {
                    sRange.InitializeUnitsAndPrecision(unit, dvType, prectype, digits);
                }

            }
            catch (Exception exSetUnitsPrecisionAndType)
            {
                BUF.DumpTrace(exSetUnitsPrecisionAndType);
                throw;
            }
            finally
            {
                Trace.WriteLineIf(CGC.TS.TraceVerbose, Tm.Finish);
            }
        }

        /// <summary>
        /// Sets the display precision of the data, given the data type and unit of measure of the range.
        /// </summary>
        /// <param name="range">The range of values.</param>
        /// <param name="unit">The DataUnit value.</param>
        /// <param name="dvType">The DataValueType enum value.</param>
        public void SetUnitsPrecisionAndType(ref IRange range, DataUnit unit, DataValueType dvType)
        {
            Trace.WriteLineIf(CGC.TS.TraceVerbose, Tm.Start);
            try
            {
                int digits = 0;
                DisplayPrecisionType prectype;

                // Unlike the collection overload, a null range throws here instead of being
                // ignored.
                if (null != range)
                {
                    IPrecisionInfo precision = PrecisionLibrary.GetPrecision(dvType, unit);
                    if (null != precision)
                    {
                        prectype = precision.PrecisionType;
                        digits = precision.Digits;
                    }
                    else
                    {
                        throw new ArgumentNullException(Resources.Precision_Not_Found);
                    }

                    // The range is only changed after the precision lookup succeeds, so a failed
                    // lookup leaves it untouched.
                    range.DataUnit = unit;
                    range.DataValueType = dvType;
                    range.PrecisionDigits = digits;
                    range.PrecisionType = prectype;
                }
                else
                {
                    throw new InvalidOperationException(Resources.Range_Cannot_Be_Null);
                }

            }
            catch (Exception exSetUnitsPrecisionAndType)
            {
                BUF.DumpTrace(exSetUnitsPrecisionAndType);
                throw;
            }
            finally
            {
                Trace.WriteLineIf(CGC.TS.TraceVerbose, Tm.Finish);
            }
        }

        /// <summary>
        /// Converts an IConvertibleValueContainer object to application units.
        /// </summary>
        /// <param name="valueContainter">The value container.</param>
        /// <returns>Indication of success.</returns>
        public bool ConvertExtractedObjectToAppUnits(IConvertibleValueContainer valueContainter)
        {
            Trace.WriteLineIf(CGC.TS.TraceVerbose, Tm.Start);
            bool retValue = false;
            double oldDelay = 0;
            // Extracted objects are converted with zero delay. The converter's delay is zeroed for
            // the call and restored in finally, even if the conversion throws.
            if (null != m_UnitConverterDelayed)
            {
                oldDelay = m_UnitConverterDelayed.CurrentDelayTime; // hold on to the previous delay time
                m_UnitConverterDelayed.CurrentDelayTime = 0; // set the delay value to zero
            }

            try
            {
                // Both the user units and the acquisition meta data must be set before conversion.
                if (null == m_PSetUnits)
                {
                    throw new InvalidOperationException(Resources.PSetUnits_Expected_To_Be_Not_Null);
                }
                if (null == m_AcqMetaDataRef)
                {
                    throw new InvalidOperationException(Resources.AcqMetaData_Is_Null);
                }
                retValue = valueContainter.ConvertUnits(m_PSetUnits, m_AcqMetaDataRef);
            }
            catch (Exception exGetUnits)
            {
                BUF.DumpTrace(exGetUnits);
                throw;
            }
            finally
            {
                if (null != m_UnitConverterDelayed)
                {
                    m_UnitConverterDelayed.CurrentDelayTime = oldDelay; // restore delay
                }
                Trace.WriteLineIf(CGC.TS.TraceVerbose, Tm.Finish);
            }

            return retValue;
        }

        /// <summary>
        /// Allow ability given a range and a delay to convert units into chromatogram units held in PSetUnits.
        /// </summary>
        /// <param name="delay">The delay to be applied.</param>
        /// <param name="ranges">The range to convert.</param>
        public void ConvertToDefChromUnits(double delay, ref RangeCollection ranges)
        {
            // A null collection is silently ignored.
            if (null == ranges)
            {
                return; // early exit
            }

            if (null == m_AcqMetaDataRef)
            {
                throw new InvalidOperationException(Resources.AcqMetaData_Is_Null);
            }

            // An empty collection skips the unit checks and is still converted.
            if (!ranges.IsEmpty()) // check if we have any units in the parameter array
            {
                // Data already in minutes is left as is, and no delay is applied.
                if (ranges.DataUnit == DataUnit.Minutes)
                {
                    return; // early exit since units are the same as the current default
                }

                // units are not the same even though there is range data
                if (ranges.DataUnit != m_PSetUnits.ChromXValueUnitType)
                {
                    throw new ArgumentException(Resources.Data_Access_Units_And_Range_Units_Do_Not_Match);
                }
            }

            double oldDelay = 0;
            // The converter applies its CurrentDelayTime during conversion, so the requested delay
            // is set only for this call and the previous value is restored afterwards.
            if (null != m_UnitConverterDelayed)
            {
                oldDelay = m_UnitConverterDelayed.CurrentDelayTime; // hold on to the previous delay time
                m_UnitConverterDelayed.CurrentDelayTime = delay; // set the delay value to use
            }

            try
            {
                // Converting to the default set puts the values into minutes.
                ranges.ConvertUnits(m_DefaultChromPSetUnits, m_AcqMetaDataRef);
            }
            finally
            {
                if (null != m_UnitConverterDelayed)
                {
                    m_UnitConverterDelayed.CurrentDelayTime = oldDelay; // restore delay
                }
            }
        }

        /// <summary>
        /// Allow ability given a range and a delay to convert units into chromatogram units held in PSetUnits.
        /// </summary>
        /// <param name="delay">The delay to be applied.</param>
        /// <param name="range">The range to convert.</param>
        public void ConvertToDefChromUnits(double delay, ref IRange range)
        {
            if (null == range)
            {
                return; // early exit
            }

            if (null == m_AcqMetaDataRef)
            {
                throw new InvalidOperationException(Resources.AcqMetaData_Is_Null);
            }

            if (!range.IsEmpty()) // check if we have any units in the parameter array
            {
                if (range.DataUnit == DataUnit.Minutes)
                {
                    return; // early exit since an assignment is not needed
                }

                // units are not the same even though there is range data
                if (range.DataUnit != m_PSetUnits.ChromXValueUnitType)
                {
                    throw new ArgumentException(Resources.Data_Access_Units_And_Range_Units_Do_Not_Match);
                }
            }

            double oldDelay = 0;
            if (null != m_UnitConverterDelayed)
            {
                oldDelay = m_UnitConverterDelayed.CurrentDelayTime; // hold on to the previous delay time
                m_UnitConverterDelayed.CurrentDelayTime = delay; // set the delay value to use
            }

            try
            {
                // The conversion is always from the user's chromatogram x unit to minutes,
                // whatever the range says when it is empty.
                m_AcqMetaDataRef.Convert(m_PSetUnits.ChromXValueUnitType, DataUnit.Minutes, range);
            }
            finally
            {
                if (null != m_UnitConverterDelayed)
                {
                    m_UnitConverterDelayed.CurrentDelayTime = oldDelay; // restore delay
                }
            }
            // The range is relabelled only after Convert returns. If Convert throws, the range
            // keeps its old unit and value type.
            range.DataUnit = DataUnit.Minutes;
            range.DataValueType = DataValueType.RetentionTime;
        }

        /// <summary>
        /// Allow ability given an input value and a delay to convert units into chromatogram units held in PSetUnits.
        /// </summary>
        /// <param name="delay">The delay to be applied.</param>
        /// <param name="inputValue">The input value to convert.</param>
        public double ConvertToDefChromUnits(double delay, double inputValue)
        {
            double retValue = 0;
            if (null == m_AcqMetaDataRef)
            {
                throw new InvalidOperationException(Resources.AcqMetaData_Is_Null);
            }

            // The decision rests on the user's units, not on the value. When the user works in
            // minutes, the input is returned unchanged and no delay is applied.
            if (m_PSetUnits.ChromXValueUnitType == DataUnit.Minutes)
            {
                return inputValue; // early exit, no conversion needed
            }

            double oldDelay = 0;
            if (null != m_UnitConverterDelayed)
            {
                oldDelay = m_UnitConverterDelayed.CurrentDelayTime; // hold on to the previous delay time
                m_UnitConverterDelayed.CurrentDelayTime = delay; // set the delay value to use
            }

            try
            {
                retValue = m_AcqMetaDataRef.Convert(m_PSetUnits.ChromXValueUnitType, DataUnit.Minutes, inputValue);
            }
            finally
            {
                if (null != m_UnitConverterDelayed)
                {
                    m_UnitConverterDelayed.CurrentDelayTime = oldDelay; // restore delay
                }
            }

            return retValue;
        }

        /// <summary>
        /// Allow ability given a chrom peak and a delay to convert units into chromatogram units held in PSetUnits.
        /// </summary>
        /// <param name="delay">The delay to be applied.</param>
        /// <param name="peak">The chrom peak to convert.</param>
        public void ConvertToDefChromUnits(double delay, ref IChromPeak peak)
        {
            if (null == peak)
            {
                return; // early exit
            }
            
            if (null == m_AcqMetaDataRef)
            {
                throw new InvalidOperationException(Resources.AcqMetaData_Is_Null);
            }

            double oldDelay = 0;
            if (null != m_UnitConverterDelayed)
            {
                oldDelay = m_UnitConverterDelayed.CurrentDelayTime; // hold on to the previous delay time
                m_UnitConverterDelayed.CurrentDelayTime = delay; // set the delay value to use
            }

            try
            {      
                // The peak is converted in place through its convertible interface. No unit check
                // is made here, unlike the range overloads.
                IConvertibleValueContainer valueContainer = peak as IConvertibleValueContainer;
                valueContainer.ConvertUnits(m_DefaultChromPSetUnits, m_AcqMetaDataRef);
            }
            finally
            {
                if (null != m_UnitConverterDelayed)
                {
                    m_UnitConverterDelayed.CurrentDelayTime = oldDelay; // restore delay
                }
            }
        }

        /// <summary>
        /// Allow ability given a range to convert units into default chromatogram units held in PSetUnits.
        /// CASE: Zero delay is always applied in this overload. This resulting object is a copy.
        /// </summary>
        /// <param name="isMsDevice">Indicates whether this is an MS device or not.</param>
        /// <param name="nonMsDeviceName">The non MS device display name. This parameter ignored when MS device is specified.</param>
        /// <param name="ranges">The range to convert.</param>
        /// <returns>A new copy of the input values.</returns>
        public RangeCollection ConvertToDefChromUnitsZeroDelay(bool isMsDevice, string nonMsDeviceName, RangeCollection ranges)
        {
            if (null == ranges)
            {
                return null; // early exit
            }

            bool delayUsed;
            double delay = GetDelay(isMsDevice, nonMsDeviceName, out delayUsed);

            // A delay whose used flag is off counts as zero, so only an active delay can force a
            // copy.
            if (!delayUsed)
            {
                delay = 0.0; // do no apply any delay we were directed to ignore it
            }

            // With minutes and no delay, the caller gets the input instance itself, not a copy.
            // Modifying the result then modifies the input.
            if ((ranges.DataUnit == DataUnit.Minutes) && (0.0 == delay))
            {
                return ranges; // early exit. No conversion needed, no need to make a copy, no delay to apply
            }

            // From here on the input is never modified; only the clone is converted and adjusted.
            RangeCollection c = ranges.Clone();

            // conversion occurs even when no delay is to be used to be sure desired output units are enforced
            ConvertToDefChromUnits(delay, ref c);
            // The adjustment runs after conversion, so it works on values already in minutes,
            // matching the Minutes unit passed to it.
            if (0.0 != delay)
            {
                DelayCalculator.Adjust(delay, 0.0, DataUnit.Minutes, c);
            }
            return c;
        }


        /// <summary>
        /// Allow ability given a range to convert units into default chromatogram units held in PSetUnits.
        /// CASE: Zero delay is always applied in this overload. This resulting object is a copy.
        /// </summary>
        /// <param name="isMsDevice">Indicates whether this is an MS device or not.</param>
        /// <param name="nonMsDeviceName">The non MS device display name. This parameter ignored when MS device is specified.</param>
        /// <param name="range">The range to convert.</param>
        /// <returns>A new copy of the input value.</returns>
        public IRange ConvertToDefChromUnitsZeroDelay(bool isMsDevice, string nonMsDeviceName, IRange range)
        {
            if (null == range)
            {
                return null; // early exit
            }

            bool delayUsed;
            double delay = GetDelay(isMsDevice, nonMsDeviceName, out delayUsed);

            if (!delayUsed)
            {
                delay = 0.0; // do no apply any delay we were directed to ignore it
            }

            // Same rule as the collection overload: minutes with no delay returns the same
            // instance.
            if ((range.DataUnit == DataUnit.Minutes) && (0.0 == delay))
            {
                return range; // early exit. No conversion needed, no need to make a copy, no delay to apply
            }
            
            IRange r = range.Clone();

            // conversion occurs even when no delay is to be used to be sure desired output units are enforced
            ConvertToDefChromUnits(delay, ref r);
            if (0.0 != delay)
            {
                DelayCalculator.Adjust(delay, 0.0, DataUnit.Minutes, r);
            }
            return r;
        }

        /// <summary>
        /// Allow ability given a peak to convert units into default chromatogram units held in PSetUnits.
        /// CASE: Zero delay is always applied in this overload. This resulting object is a copy.
        /// </summary>
        /// <param name="isMsDevice">Indicates whether this is an MS device or not.</param>
        /// <param name="nonMsDeviceName">The non MS device display name. This parameter ignored when MS device is specified.</param>
        /// <param name="peak">The range to convert.</param>
        /// <returns>A new copy of the input values.</returns>
        public IChromPeak ConvertToDefChromUnitsZeroDelay(bool isMsDevice, string nonMsDeviceName, IChromPeak peak)
        {
            if (null == peak)
            {
                return null; // early exit
            }

            bool delayUsed;
            double delay = GetDelay(isMsDevice, nonMsDeviceName, out delayUsed);

            if (!delayUsed)
            {
                delay = 0.0; // do no apply any delay we were directed to ignore it
            }

            // Only the retention time units of the peak decide whether conversion is needed.
            DataUnit currentUnits = peak.UnitsAndPrecision(DataValueType.RetentionTime).DataUnit;

            if ((currentUnits == DataUnit.Minutes) && (0.0 == delay))
            {
                return peak; // early exit. No conversion needed, no need to make a copy, no delay to apply
            }
            
            IChromPeak pk = peak.Clone() as IChromPeak;
            // conversion occurs even when no delay is to be used to be sure desired output units are enforced
            ConvertToDefChromUnits(delay, ref pk);
            if (0.0 != delay)
            {
                // The peak applies its own delay adjustment after being converted to minutes.
                pk.AdjustPeakDelay(delay, 0.0);
            }
            return pk;
        }

        /// <summary>
        /// Allow ability given an array of one point of any type (e.g y, x data) to convert units into default chromatogram units held in PSetUnits.
        /// CASE: Zero delay is always applied in this overload. This resulting object is a copy.
        /// </summary>
        /// <param name="isMsDevice">Indicates whether this is an MS device or not.</param>
        /// <param name="nonMsDeviceName">The non MS device display name. This parameter ignored when MS device is specified.</param>
        /// <param name="currentUnits">The current units of the input values.</param>
        /// <param name="dArray">The range to convert.</param>
        /// <returns>A new copy of the input values.</returns>
        public double[] ConvertToDefChromUnitsZeroDelay(bool isMsDevice, string nonMsDeviceName, DataUnit currentUnits, double[] dArray)
        {
            if (null == dArray)
            {
                return null;
            }

            // An empty array is returned as the same instance before any delay lookup.
            if (0 == dArray.Length)
            {
                return dArray;
            }

            bool delayUsed;
            double delay = GetDelay(isMsDevice, nonMsDeviceName, out delayUsed);

            if (!delayUsed)
            {
                delay = 0.0; // do no apply any delay we were directed to ignore it
            }

            if ((DataUnit.Minutes == currentUnits) && (0.0 == delay))
            {
                return dArray; // early exit. No conversion needed, no need to make a copy, no delay to apply
            }

            // The input array is never changed; interpolation and delay adjustment act on this
            // copy.
            double[] d = dArray.Clone() as double[];
            double oldDelay = 0;
            if (null != m_UnitConverterDelayed)
            {
                oldDelay = m_UnitConverterDelayed.CurrentDelayTime; // hold on to the previous delay time
                m_UnitConverterDelayed.CurrentDelayTime = delay; // set the delay value to use
            }
            try
            {
                // The values are interpolated from currentUnits to minutes, with the converter's
                // delay temporarily set to the resolved delay.
                m_AcqMetaDataRef.Interpolate(currentUnits, DataUnit.Minutes, d);
            }
            finally
            {
                if (null != m_UnitConverterDelayed)
                {
                    m_UnitConverterDelayed.CurrentDelayTime = oldDelay;
                }
            }

            // conversion occurs even when no delay is to be used to be sure desired output units are enforced
            if (0.0 != delay)
            {
                DelayCalculator.Adjust(delay, 0.0, DataUnit.Minutes, d);
            }
            return d;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets acquistion meta data object.
        /// Implements CPAP of: AcquisitionMetaData
        /// </summary>
        public IAcqMetaData AcquisitionMetaData
        {
            get
            {
                return m_AcqMetaDataRef;
            }
            set
            {
                m_AcqMetaDataRef = value;
                // The as-cast yields null when the meta data has no delay support. Every save, set
                // and restore of CurrentDelayTime is then skipped.
                m_UnitConverterDelayed = m_AcqMetaDataRef as IUnitsConverterDelayed; // This can be null, by design, if the delay conversion is not supported.
            }
        }

        /// <summary>
        /// Gets or sets the delay initialized indicator.
        /// </summary>
        public bool DelayInitialized
        {
            get
            {
                return m_IsDelayInitialized;
            }
            set
            {
                // Until this is true, GetDelay always reports no delay, for MS and non-MS devices
                // alike.
                m_IsDelayInitialized = value;
            }
        }

        /// <summary>
        /// Allows the user of this object to set some internal state that might be needed
        /// to convert units that utilize the device delay and device delay used flag. This flag 
        /// indicates whether the device delay should be used (true) or ignored (false). 
        /// </summary>
        /// <param name="acqMetaData">The acquired instance scan meta data container object.</param>
        /// <param name="devicesTable">Reference to the devices table.</param>
        internal void SetAcquisitionMetaDataDeviceTable(IAcqMetaData acqMetaData, DataTable devicesTable)
        {
            m_AcqMetaDataRef = acqMetaData;
            // The device table is needed only for the delay lookup of non-MS devices.
            m_UnitConverterDelayed = m_AcqMetaDataRef as IUnitsConverterDelayed; // This can be null, by design, if the delay conversion is not supported.
            m_DeviceTableRef = devicesTable;
        }

        /// <summary>
        /// Allows the user of this object to set some internal state that might be needed
        /// to convert units that utilize the device delay and device delay used flag. This flag 
        /// indicates whether the device delay should be used (true) or ignored (false). These items are from the
        /// data analysis sub-system specific to MS run device delay value and delay used flag.
        /// </summary>
        /// <param name="delay">The delay.</param>
        /// <param name="bused">Flag indicating if the device delay should be used.</param>
        internal void SetMSDeviceDelayInfo(double delay, bool bused)
        {
            // This value and flag are used only for MS devices and only once delays are
            // initialized.
            m_MSDeviceDelay = delay;
            m_UseMSDeviceDelay = bused;
        }

        /// <summary>
        /// Return device delay and devie delay used flag.
        /// </summary>
        /// <param name="dDelay">The device delay value.</param>
        /// <returns>Flag indicating if the device delay should be used.</returns>
        internal bool GetMSDeviceDelayInfo(out double dDelay)
        {
            dDelay = m_MSDeviceDelay;
            return m_UseMSDeviceDelay;
        }


        /// <summary>
        /// Allows the user of this object to obtain a delay and delay used flag. This flag 
        /// indicates whether the delay should be used (true) or ignored (false).
        /// </summary>
        /// <param name="bMSDevice">Indicates if MS device.</param>
        /// <param name="deviceDisplayName">Non MS device display name.</param>
        /// <param name="delayUsed">Indicates whether the device delay should be used. If false set delay = 0.0 for proper use.</param>
        /// <returns>The delay.</returns>
        internal double GetDelay(bool bMSDevice, string deviceDisplayName, out bool delayUsed)
        {
            double retDelay = 0;
            delayUsed = false;
            // Before initialization there is no delay, and delayUsed stays false.
            if (!m_IsDelayInitialized)
            {
                return retDelay;
            }

            if (bMSDevice)
            {
                // For an MS device the stored delay is returned only when its used flag is on;
                // otherwise the result is 0 and false.
                if (m_UseMSDeviceDelay)
                {
                    retDelay = m_MSDeviceDelay;
                    delayUsed = m_UseMSDeviceDelay;
                }
            }
            else
            {
                // Non-MS devices are looked up by display name. This throws when the device table
                // is missing or the name is null or empty.
                GetDelayInformation(deviceDisplayName, out retDelay, out delayUsed);
                
                if (!delayUsed)
                {
                    retDelay = 0; // we want to be sure to return a zero value when not being used
                }
            }
            return retDelay;
        }

        /// <summary>
        /// Allows the user of this object to obtain a delay and delay used flag. This flag 
        /// indicates whether the delay should be used (true) or ignored (false).
        /// </summary>
        /// <param name="deviceDisplayName">Device display name.</param>
        /// <param name="delay">The delay.</param>
        /// <param name="bUsed">Indicates whether the delay should be used. If false set delay = 0.0 for proper use.</param>
        private void GetDelayInformation(string deviceDisplayName, out double delay, out bool bUsed)
        {
            delay = 0;
            bUsed = false;
            if (null == m_DeviceTableRef)
            {
                throw new ArgumentNullException(Resources.Device_Table_Ref);
            }

            if (String.IsNullOrEmpty(deviceDisplayName))
            {
                throw new ArgumentNullException(Resources.Device_Display_Name);
            }

            StringBuilder sbRows = new StringBuilder();
            sbRows.Append("DisplayName");
            sbRows.Append(" = '");
            // Single quotes are doubled so the name stays a single literal in the DataTable.Select
            // filter. Example: a'b becomes DisplayName = 'a''b'.
            sbRows.Append(deviceDisplayName.Replace("'", "''")); // value
            sbRows.Append("'");
            DataRow[] rows = m_DeviceTableRef.Select(sbRows.ToString());
            if (rows.Length > 0)
            {
                // When several rows share a display name, only the first one counts.
                DataRow row = rows[0]; // just grab the first row
                // Invariant culture keeps the table values from being read by the current
                // culture's number and boolean formats.
                delay = Convert.ToDouble(row["UserDelay"], CultureInfo.InvariantCulture);
                bUsed = Convert.ToBoolean(row["UserDelayUsed"], CultureInfo.InvariantCulture);
            }
            else
            {
                // An unknown device name is not an error; it means no delay.
                delay = 0;
                bUsed = false;
            }
        }
        #endregion

        /// <summary>
        /// Converts an input value to default chromatogram units and applies the device delay when it is used.
        /// </summary>
        /// <param name="bMSDevice">Indicates if MS device.</param>
        /// <param name="deviceDisplayName">Non MS device display name.</param>
        /// <param name="inputValue">The input value.</param>
        /// <returns>The converted value.</returns>
        public double ConvertToInternalChromUnitsAndDelay(bool bMSDevice, string deviceDisplayName, double inputValue)
        {
            double oldDelay = 0;
            if (null != m_UnitConverterDelayed)
            {
                oldDelay = m_UnitConverterDelayed.CurrentDelayTime; // hold on to the previous delay time
            }

            try
            {
                bool delayUsed;
                // This throws before the delay is changed if the non-MS lookup fails, so the
                // converter's delay is never left modified.
                double delay = GetDelay(bMSDevice, deviceDisplayName, out delayUsed);
                if (null != m_UnitConverterDelayed)
                {
                    // The inner conversion saves and restores this same value, so the finally
                    // below is what returns the converter to its prior delay.
                    m_UnitConverterDelayed.CurrentDelayTime = delay;
                }
                // This throws when no acquisition meta data is set. When the user's units are
                // minutes, the input comes back unconverted, but the delay adjustment below still
                // applies.
                double retValue = ConvertToDefChromUnits(delay, inputValue);
                // The adjustment runs only for a delay in use, so an unused delay leaves the
                // converted value as is.
                if (delayUsed)
                {
                    retValue = DelayCalculator.Adjust(delay, 0, DataUnit.Minutes, retValue);
                }
                return retValue;
            }
            finally
            {
                if (null != m_UnitConverterDelayed)
                {
                    m_UnitConverterDelayed.CurrentDelayTime = oldDelay; // restore delay
                }
            }
        }

        #region Data Members

        // User units
        private IPSetUnits m_PSetUnits = null;

        // Chromatogram units for the application
        private IPSetUnits m_DefaultChromPSetUnits = null;

        // Reference to acquistion meta data container for conversion
        private IAcqMetaData m_AcqMetaDataRef = null;
        // Reference to unit converter delayed interface 
        private IUnitsConverterDelayed m_UnitConverterDelayed = null;

        // The device table reference
        private DataTable m_DeviceTableRef = null;
        // Delay initialized flag
        private bool m_IsDelayInitialized = false;
        // The MS device delay subsystem assigned
        private double m_MSDeviceDelay = 0.0;
        // The MS device subsystem devvice used flag
        private bool m_UseMSDeviceDelay = false;

        #endregion
    }
}

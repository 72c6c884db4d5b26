// Stand-in for the maker's object-model assembly (not to be had): ranges, range collections, units,
// precision, delays and the acquisition meta data that converts time units.
using System;
using System.Collections.Generic;

namespace Agilent.MassSpectrometry.DataAnalysis
{
    public interface IUnitsAndPrecision
    {
        DataUnit DataUnit { get; set; }
        DataValueType DataValueType { get; set; }
        int PrecisionDigits { get; set; }
        DisplayPrecisionType PrecisionType { get; set; }
    }

    public class UnitsAndPrecision : IUnitsAndPrecision
    {
        public DataUnit DataUnit { get; set; }
        public DataValueType DataValueType { get; set; }
        public int PrecisionDigits { get; set; }
        public DisplayPrecisionType PrecisionType { get; set; }

        internal UnitsAndPrecision Copy() { return (UnitsAndPrecision)MemberwiseClone(); }

        public virtual void InitializeUnitsAndPrecision(DataUnit unit, DataValueType dvType, DisplayPrecisionType precisionType, int digits)
        {
            DataUnit = unit;
            DataValueType = dvType;
            PrecisionType = precisionType;
            PrecisionDigits = digits;
        }
    }

    public interface IRange : IUnitsAndPrecision
    {
        double Start { get; }
        double End { get; }
        bool IsEmpty();
        void SetEmpty();
        IRange Clone();
    }

    public interface IMinMaxRange : IRange
    {
        double Min { get; set; }
        double Max { get; set; }
    }

    /// <summary>A range from Min to Max; empty until both are set.</summary>
    public class MinMaxRange : UnitsAndPrecision, IMinMaxRange
    {
        public MinMaxRange() { SetEmpty(); }

        public MinMaxRange(double min, double max)
        {
            Min = min;
            Max = max;
        }

        public double Min { get; set; }
        public double Max { get; set; }
        public double Start { get { return Min; } }
        public double End { get { return Max; } }

        public bool IsEmpty() { return double.IsNaN(Min) || double.IsNaN(Max); }

        public void SetEmpty() { Min = Max = double.NaN; }

        /// <summary>True when the range is empty (no limit) or holds the value.</summary>
        public bool Contains(double value) { return IsEmpty() || (value >= Min && value <= Max); }

        public IRange Clone() { return (IRange)MemberwiseClone(); }

        public override string ToString() { return IsEmpty() ? "" : Min + "-" + Max; }
    }

    public class CenterWidthRange : MinMaxRange
    {
        public CenterWidthRange(double center, double width) : base(center - width / 2, center + width / 2) { }
    }

    public class RangeCollection : UnitsAndPrecision
    {
        private List<IRange> m_Ranges = new List<IRange>();

        public void Add(IRange range) { m_Ranges.Add(range); }
        public int Count { get { return m_Ranges.Count; } }
        public IRange this[int index] { get { return m_Ranges[index]; } }
        public bool IsEmpty() { return m_Ranges.Count == 0; }

        public RangeCollection Clone()
        {
            RangeCollection c = (RangeCollection)MemberwiseClone();
            c.m_Ranges = m_Ranges.ConvertAll(r => r.Clone());
            return c;
        }

        public override void InitializeUnitsAndPrecision(DataUnit unit, DataValueType dvType, DisplayPrecisionType precisionType, int digits)
        {
            base.InitializeUnitsAndPrecision(unit, dvType, precisionType, digits);
            foreach (IRange r in m_Ranges)
                ((UnitsAndPrecision)r).InitializeUnitsAndPrecision(unit, dvType, precisionType, digits);
        }

        /// <summary>Converts the time ranges to the chromatogram x unit of the parameter set.</summary>
        public bool ConvertUnits(IPSetUnits psetUnits, IAcqMetaData acqMetaData)
        {
            foreach (IRange r in m_Ranges)
            {
                acqMetaData.Convert(DataUnit, psetUnits.ChromXValueUnitType, r);
                r.DataUnit = psetUnits.ChromXValueUnitType;
            }
            DataUnit = psetUnits.ChromXValueUnitType;
            return true;
        }
    }

    public class DoubleParameterLimit
    {
        public DoubleParameterLimit(double min, double max)
        {
            Min = min;
            Max = max;
        }

        public double Min { get; private set; }
        public double Max { get; private set; }
    }

    public interface IDataUnits
    {
        DataUnit XUnit { get; set; }
        DataValueType XValueType { get; set; }
        DataUnit YUnit { get; set; }
        DataValueType YValueType { get; set; }
    }

    public class DataUnits : IDataUnits
    {
        public DataUnit XUnit { get; set; }
        public DataValueType XValueType { get; set; }
        public DataUnit YUnit { get; set; }
        public DataValueType YValueType { get; set; }
    }

    public interface IPrecisionInfo
    {
        DisplayPrecisionType PrecisionType { get; }
        int Digits { get; }
    }

    public static class PrecisionLibrary
    {
        private class PrecisionInfo : IPrecisionInfo
        {
            public DisplayPrecisionType PrecisionType { get; set; }
            public int Digits { get; set; }
        }

        /// <summary>Decimal digits by unit: finer for masses, none for counts.</summary>
        public static IPrecisionInfo GetPrecision(DataValueType dvType, DataUnit unit)
        {
            int digits;
            switch (unit)
            {
                case DataUnit.Counts: digits = 0; break;
                case DataUnit.Minutes: digits = 3; break;
                case DataUnit.MZ:
                case DataUnit.Thomsons: digits = 4; break;
                default: digits = 2; break;
            }
            if (dvType == DataValueType.DoublePrecision && digits < 4)
                digits = 4;
            return new PrecisionInfo { PrecisionType = DisplayPrecisionType.Decimal, Digits = digits };
        }
    }

    /// <summary>Moves time values acquired with one delay to another delay: v + (newDelay - delay).</summary>
    public static class DelayCalculator
    {
        public static double Adjust(double delay, double newDelay, DataUnit unit, double value)
        {
            return value + (newDelay - delay);
        }

        public static void Adjust(double delay, double newDelay, DataUnit unit, double[] values)
        {
            for (int i = 0; i < values.Length; i++)
                values[i] = Adjust(delay, newDelay, unit, values[i]);
        }

        public static void Adjust(double delay, double newDelay, IRange range)
        {
            IMinMaxRange r = range as IMinMaxRange;
            if (r != null && !r.IsEmpty())
            {
                r.Min += newDelay - delay;
                r.Max += newDelay - delay;
            }
        }

        public static void Adjust(double delay, double newDelay, DataUnit unit, IRange range)
        {
            Adjust(delay, newDelay, range);
        }

        public static void Adjust(double delay, double newDelay, DataUnit unit, RangeCollection ranges)
        {
            for (int i = 0; i < ranges.Count; i++)
                Adjust(delay, newDelay, ranges[i]);
        }
    }

    public interface IAcqMetaData
    {
        void SetData(double[] xArray, double[] yArray, int pointCount);
        void Interpolate(DataUnit fromUnit, DataUnit toUnit, double[] values);
        void Convert(DataUnit fromUnit, DataUnit toUnit, IRange range);
        double Convert(DataUnit fromUnit, DataUnit toUnit, double value);
    }

    public interface IUnitsConverterDelayed
    {
        double CurrentDelayTime { get; set; }
    }

    /// <summary>Holds the scan times (minutes) and base-peak m/z of a file, and converts time values between units.</summary>
    public class AcquisitionMetaData : IAcqMetaData, IUnitsConverterDelayed
    {
        private double[] m_ScanTimes = new double[0];
        private double[] m_BasePeakMz = new double[0];

        public double CurrentDelayTime { get; set; }

        public void SetData(double[] xArray, double[] yArray, int pointCount)
        {
            m_ScanTimes = new double[pointCount];
            m_BasePeakMz = new double[pointCount];
            Array.Copy(xArray, m_ScanTimes, pointCount);
            Array.Copy(yArray, m_BasePeakMz, pointCount);
        }

        private static double PerMinute(DataUnit unit)
        {
            switch (unit)
            {
                case DataUnit.Minutes: return 1.0;
                case DataUnit.Seconds: return 60.0;
                default: throw new NotSupportedException("Not a time unit: " + unit);
            }
        }

        public double Convert(DataUnit fromUnit, DataUnit toUnit, double value)
        {
            if (fromUnit == toUnit)
                return value;
            return value / PerMinute(fromUnit) * PerMinute(toUnit);
        }

        public void Convert(DataUnit fromUnit, DataUnit toUnit, IRange range)
        {
            IMinMaxRange r = range as IMinMaxRange;
            if (r != null && !r.IsEmpty())
            {
                r.Min = Convert(fromUnit, toUnit, r.Min);
                r.Max = Convert(fromUnit, toUnit, r.Max);
            }
        }

        public void Interpolate(DataUnit fromUnit, DataUnit toUnit, double[] values)
        {
            for (int i = 0; i < values.Length; i++)
                values[i] = Convert(fromUnit, toUnit, values[i]);
        }
    }
}

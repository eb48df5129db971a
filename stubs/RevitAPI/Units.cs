// Stand-in for Revit's units (stubs/RevitAPI: Revit is a host program that can't be had here). Internal units
// are Revit's: feet, square feet, cubic feet per second, feet per second, slope as rise over run. A model's
// display units are the metric defaults below (millimetres, square metres, litres per second, metres per second, %).
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public partial class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }
        public string TypeId { get; }
        public bool Empty() => TypeId.Length == 0;
        public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public override string ToString() => TypeId;
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
    }

    public static partial class SpecTypeId
    {
        public static ForgeTypeId Length => new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
        public static ForgeTypeId Area => new ForgeTypeId("autodesk.spec.aec:area-2.0.0");
        public static ForgeTypeId PipeSize => new ForgeTypeId("autodesk.spec.aec.piping:pipeSize-2.0.0");
        public static ForgeTypeId DuctSize => new ForgeTypeId("autodesk.spec.aec.hvac:ductSize-2.0.0");
        public static ForgeTypeId Flow => new ForgeTypeId("autodesk.spec.aec.piping:flow-2.0.0");
        public static ForgeTypeId AirFlow => new ForgeTypeId("autodesk.spec.aec.hvac:airFlow-2.0.0");
        public static ForgeTypeId PipingVelocity => new ForgeTypeId("autodesk.spec.aec.piping:velocity-2.0.0");
        public static ForgeTypeId HvacVelocity => new ForgeTypeId("autodesk.spec.aec.hvac:velocity-2.0.0");
        public static ForgeTypeId PipingSlope => new ForgeTypeId("autodesk.spec.aec.piping:slope-2.0.0");
        public static ForgeTypeId Slope => new ForgeTypeId("autodesk.spec.aec:slope-2.0.0");
    }

    public static partial class UnitTypeId
    {
        public static ForgeTypeId Feet => new ForgeTypeId("autodesk.unit.unit:feet-1.0.1");
        public static ForgeTypeId Meters => new ForgeTypeId("autodesk.unit.unit:meters-1.0.1");
        public static ForgeTypeId Millimeters => new ForgeTypeId("autodesk.unit.unit:millimeters-1.0.1");
        public static ForgeTypeId SquareMeters => new ForgeTypeId("autodesk.unit.unit:squareMeters-1.0.1");
        public static ForgeTypeId LitersPerSecond => new ForgeTypeId("autodesk.unit.unit:litersPerSecond-1.0.1");
        public static ForgeTypeId MetersPerSecond => new ForgeTypeId("autodesk.unit.unit:metersPerSecond-1.0.1");
        public static ForgeTypeId Percentage => new ForgeTypeId("autodesk.unit.unit:percentage-1.0.1");
    }

    public static partial class UnitUtils
    {
        // How many display units one internal unit is.
        internal static readonly Dictionary<string, double> Factors = new Dictionary<string, double>
        {
            [UnitTypeId.Feet.TypeId] = 1.0,
            [UnitTypeId.Meters.TypeId] = 0.3048,
            [UnitTypeId.Millimeters.TypeId] = 304.8,
            [UnitTypeId.SquareMeters.TypeId] = 0.09290304,
            [UnitTypeId.LitersPerSecond.TypeId] = 28.316846592,
            [UnitTypeId.MetersPerSecond.TypeId] = 0.3048,
            [UnitTypeId.Percentage.TypeId] = 100.0,
        };

        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId)
        {
            // Only the seven units in Factors convert in this stub, and any other unit, such as
            // inches, throws here. Revit converts every unit it defines.
            if (!Factors.TryGetValue(unitTypeId.TypeId, out double f)) throw new Exceptions.ArgumentException("Unknown unit " + unitTypeId.TypeId);
            return value * f;
        }

        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value / ConvertFromInternalUnits(1.0, unitTypeId);
    }

    public partial class FormatOptions
    {
        internal ForgeTypeId Unit;
        internal string Symbol;

        internal FormatOptions(ForgeTypeId unit, double accuracy, string symbol) { Unit = unit; Accuracy = accuracy; Symbol = symbol; }

        public double Accuracy { get; set; }
    }

    public partial class Units
    {
        readonly Dictionary<string, FormatOptions> _options = new Dictionary<string, FormatOptions>
        {
            [SpecTypeId.Length.TypeId] = new FormatOptions(UnitTypeId.Millimeters, 1, "mm"),
            [SpecTypeId.PipeSize.TypeId] = new FormatOptions(UnitTypeId.Millimeters, 1, "mm"),
            [SpecTypeId.DuctSize.TypeId] = new FormatOptions(UnitTypeId.Millimeters, 1, "mm"),
            [SpecTypeId.Area.TypeId] = new FormatOptions(UnitTypeId.SquareMeters, 0.01, "m²"),
            [SpecTypeId.Flow.TypeId] = new FormatOptions(UnitTypeId.LitersPerSecond, 0.01, "L/s"),
            [SpecTypeId.AirFlow.TypeId] = new FormatOptions(UnitTypeId.LitersPerSecond, 0.1, "L/s"),
            [SpecTypeId.PipingVelocity.TypeId] = new FormatOptions(UnitTypeId.MetersPerSecond, 0.01, "m/s"),
            [SpecTypeId.HvacVelocity.TypeId] = new FormatOptions(UnitTypeId.MetersPerSecond, 0.01, "m/s"),
            [SpecTypeId.PipingSlope.TypeId] = new FormatOptions(UnitTypeId.Percentage, 0.01, "%"),
            [SpecTypeId.Slope.TypeId] = new FormatOptions(UnitTypeId.Percentage, 0.01, "%"),
        };

        /// <summary>
        /// A spec outside the ten listed gives feet at an accuracy of 0.01 with no symbol in this
        /// stub. Revit returns the project's own format for that spec.
        /// </summary>
        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId) =>
            _options.TryGetValue(specTypeId.TypeId, out FormatOptions o) ? o : new FormatOptions(UnitTypeId.Feet, 0.01, "");
    }

    public static partial class UnitFormatUtils
    {
        public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing)
        {
            FormatOptions o = units.GetFormatOptions(specTypeId);
            double shown = UnitUtils.ConvertFromInternalUnits(value, o.Unit);
            int decimals = Math.Max(0, (int)Math.Round(-Math.Log10(o.Accuracy)));
            // The text always has a dot as its decimal point and no digit grouping, rounded to the
            // accuracy's power of ten (0.01 gives two decimals, 1 gives none). Revit follows the
            // decimal and grouping symbols set in Units.
            string text = Math.Round(shown, decimals).ToString("F" + decimals, CultureInfo.InvariantCulture);
            return forEditing || string.IsNullOrEmpty(o.Symbol) ? text : text + " " + o.Symbol;
        }
    }

    public static partial class NamingUtils
    {
        // Revit refuses names with these characters for views, filters, sheets and the like.
        public static bool IsValidName(string string_) =>
            !string.IsNullOrWhiteSpace(string_) && string_.IndexOfAny("\\:{}[]|;<>?`~".ToCharArray()) < 0;
    }
}

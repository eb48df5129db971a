// Part of the Revit stand-in (stubs/RevitAPI: Revit is a host program that can't be had here): view filters and
// their rules, fill and line patterns, unit parsing, legend views and what is drawn in them, for the Filter Manager.
using System.Globalization;

// FilterEngine imports these namespaces; it uses nothing in them.
namespace Autodesk.Revit.DB.Analysis { internal static class Imported { } }
namespace Autodesk.Revit.DB.Architecture { internal static class Imported { } }
namespace Autodesk.Revit.DB.Lighting { internal static class Imported { } }
namespace Autodesk.Revit.DB.Visual { internal static class Imported { } }

namespace Autodesk.Revit.DB
{
    // ---- view filters ------------------------------------------------------------

    // A rule filter: it catches the elements of its categories that its element filter passes (all of them
    // when it has no rules).
    public partial class ParameterFilterElement : FilterElement
    {
        internal List<ElementId> Categories => Get<List<ElementId>>("Categories") ?? new List<ElementId>();
        ElementFilter Filter => Get<ElementFilter>("Filter");

        public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories, ElementFilter elementFilter)
        {
            if (!NamingUtils.IsValidName(name) || document.Elements.OfType<ParameterFilterElement>().Any(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new Exceptions.ArgumentException("The filter name '" + name + "' is not valid or is already in use.");
            ParameterFilterElement filter = document.Add(new ParameterFilterElement());
            filter.Set("Name", name);
            filter.SetCategories(categories);
            filter.SetElementFilter(elementFilter);
            return filter;
        }

        // Every rule's parameter can be filtered on for all the categories, and the filter is made of rules only.
        public static bool ElementFilterIsAcceptableForParameterFilterElement(Document document, ISet<ElementId> categoryIds, ElementFilter elementFilter)
        {
            if (categoryIds.Count == 0 || !categoryIds.All(ParameterFilterUtilities.GetAllFilterableCategories().Contains)) return false;
            return Acceptable(elementFilter, new HashSet<ElementId>(ParameterFilterUtilities.GetFilterableParametersInCommon(document, categoryIds)));
        }

        static bool Acceptable(ElementFilter filter, HashSet<ElementId> parameters) => filter switch
        {
            ElementParameterFilter p => p.Rules.All(r => r is ParameterRule rule && parameters.Contains(rule.Parameter)),
            ElementLogicalFilter l => l.Filters.Count > 0 && l.Filters.All(f => Acceptable(f, parameters)),
            _ => false
        };

        public void ClearRules() => Set("Filter", null);

        public void SetCategories(ICollection<ElementId> categories)
        {
            if (Filter != null && !ElementFilterIsAcceptableForParameterFilterElement(Document, new HashSet<ElementId>(categories), Filter))
                throw new Exceptions.ArgumentException("The filter's rules do not fit these categories: clear the rules first.");
            if (!categories.All(ParameterFilterUtilities.GetAllFilterableCategories().Contains))
                throw new Exceptions.ArgumentException("A category cannot be used in a filter.");
            Set("Categories", categories.ToList());
        }

        public bool SetElementFilter(ElementFilter elementFilter)
        {
            if (!ElementFilterIsAcceptableForParameterFilterElement(Document, new HashSet<ElementId>(Categories), elementFilter))
                throw new Exceptions.ArgumentException("The element filter is not acceptable for the filter's categories.");
            Set("Filter", elementFilter);
            return true;
        }

        internal override bool Catches(Element e) => Categories.Contains(new ElementId(e.Bic)) && (Filter == null || Filter.Passes(e));
    }

    // A rule on one parameter's value; an element without the parameter fails it.
    internal sealed class ParameterRule : FilterRule
    {
        internal readonly ElementId Parameter;
        readonly Func<Parameter, bool> _test;

        internal ParameterRule(ElementId parameter, Func<Parameter, bool> test) { Parameter = parameter; _test = test; }

        internal override bool Passes(Element e)
        {
            ParamDef def = ParamDef.Of(e.Document, Parameter.Value);
            return def != null && e.Has(def) && _test(new Parameter(e, def));
        }
    }

    // Text rules ignore case, as Revit's two-argument rules do; number rules compare within epsilon.
    public static partial class ParameterFilterRuleFactory
    {
        static FilterRule Text(ElementId p, Func<string, bool> test) => new ParameterRule(p, x => x.StorageType == StorageType.String && test(x.AsString() ?? ""));

        static FilterRule Number(ElementId p, Func<double, bool> test) =>
            new ParameterRule(p, x => x.StorageType is StorageType.Double or StorageType.Integer && test(x.StorageType == StorageType.Double ? x.AsDouble() : x.AsInteger()));

        static FilterRule Id(ElementId p, Func<ElementId, bool> test) => new ParameterRule(p, x => x.StorageType == StorageType.ElementId && test(x.AsElementId()));

        const StringComparison Nocase = StringComparison.OrdinalIgnoreCase;

        public static FilterRule CreateContainsRule(ElementId parameter, string value) => Text(parameter, s => s.IndexOf(value, Nocase) >= 0);
        public static FilterRule CreateNotContainsRule(ElementId parameter, string value) => Text(parameter, s => s.IndexOf(value, Nocase) < 0);
        public static FilterRule CreateEqualsRule(ElementId parameter, string value) => Text(parameter, s => string.Equals(s, value, Nocase));
        public static FilterRule CreateNotEqualsRule(ElementId parameter, string value) => Text(parameter, s => !string.Equals(s, value, Nocase));
        public static FilterRule CreateBeginsWithRule(ElementId parameter, string value) => Text(parameter, s => s.StartsWith(value, Nocase));
        public static FilterRule CreateEndsWithRule(ElementId parameter, string value) => Text(parameter, s => s.EndsWith(value, Nocase));

        public static FilterRule CreateEqualsRule(ElementId parameter, double value, double epsilon) => Number(parameter, v => Math.Abs(v - value) <= epsilon);
        public static FilterRule CreateNotEqualsRule(ElementId parameter, double value, double epsilon) => Number(parameter, v => Math.Abs(v - value) > epsilon);
        public static FilterRule CreateGreaterRule(ElementId parameter, double value, double epsilon) => Number(parameter, v => v - value > epsilon);
        public static FilterRule CreateGreaterOrEqualRule(ElementId parameter, double value, double epsilon) => Number(parameter, v => v - value > -epsilon);
        public static FilterRule CreateLessRule(ElementId parameter, double value, double epsilon) => Number(parameter, v => value - v > epsilon);
        public static FilterRule CreateLessOrEqualRule(ElementId parameter, double value, double epsilon) => Number(parameter, v => value - v > -epsilon);

        public static FilterRule CreateEqualsRule(ElementId parameter, ElementId value) => Id(parameter, v => v == value);
        public static FilterRule CreateNotEqualsRule(ElementId parameter, ElementId value) => Id(parameter, v => v != value);
    }

    // Which parameters each category can be filtered on.
    public static partial class ParameterFilterUtilities
    {
        static readonly BuiltInParameter[] Common = { BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, BuiltInParameter.ALL_MODEL_MARK };
        static readonly BuiltInParameter[] Mep = Common.Concat(new[]
            { BuiltInParameter.RBS_SYSTEM_NAME_PARAM, BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM, BuiltInParameter.RBS_SYSTEM_ABBREVIATION_PARAM }).ToArray();
        static readonly BuiltInParameter[] Lagging = Mep.Append(BuiltInParameter.RBS_CALCULATED_SIZE).ToArray();
        static readonly BuiltInParameter[] PipePart = Lagging.Append(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM).ToArray();
        static readonly BuiltInParameter[] DuctPart = Lagging.Append(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM).ToArray();
        static readonly BuiltInParameter[] PipeRun = PipePart.Concat(new[]
            { BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, BuiltInParameter.RBS_PIPE_FLOW_PARAM, BuiltInParameter.RBS_PIPE_VELOCITY_PARAM }).ToArray();
        static readonly BuiltInParameter[] DuctRun = DuctPart.Concat(new[]
        {
            BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, BuiltInParameter.RBS_CURVE_WIDTH_PARAM, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM,
            BuiltInParameter.RBS_DUCT_FLOW_PARAM, BuiltInParameter.RBS_VELOCITY
        }).ToArray();

        static readonly Dictionary<BuiltInCategory, BuiltInParameter[]> Table = new Dictionary<BuiltInCategory, BuiltInParameter[]>
        {
            [BuiltInCategory.OST_PipeCurves] = PipeRun.Append(BuiltInParameter.RBS_PIPE_SLOPE).ToArray(),
            [BuiltInCategory.OST_PlaceHolderPipes] = PipeRun.Append(BuiltInParameter.RBS_PIPE_SLOPE).ToArray(),
            [BuiltInCategory.OST_FlexPipeCurves] = PipeRun,
            [BuiltInCategory.OST_PipeFitting] = PipePart,
            [BuiltInCategory.OST_PipeAccessory] = PipePart,
            [BuiltInCategory.OST_PipeInsulations] = Lagging,
            [BuiltInCategory.OST_DuctCurves] = DuctRun,
            [BuiltInCategory.OST_PlaceHolderDucts] = DuctRun,
            [BuiltInCategory.OST_FlexDuctCurves] = DuctRun,
            [BuiltInCategory.OST_DuctFitting] = DuctPart,
            [BuiltInCategory.OST_DuctAccessory] = DuctPart,
            [BuiltInCategory.OST_DuctInsulations] = Lagging,
            [BuiltInCategory.OST_DuctLinings] = Lagging,
            [BuiltInCategory.OST_DuctTerminal] = Mep,
            [BuiltInCategory.OST_MechanicalEquipment] = Mep,
            [BuiltInCategory.OST_PlumbingFixtures] = Mep,
            [BuiltInCategory.OST_PlumbingEquipment] = Mep,
            [BuiltInCategory.OST_Sprinklers] = Mep,
            [BuiltInCategory.OST_CableTray] = Common.Append(BuiltInParameter.RBS_CALCULATED_SIZE).ToArray(),
            [BuiltInCategory.OST_Conduit] = Common.Append(BuiltInParameter.RBS_CALCULATED_SIZE).ToArray(),
        };

        public static ICollection<ElementId> GetAllFilterableCategories() =>
            Enum.GetValues<BuiltInCategory>().Where(b => b != BuiltInCategory.INVALID && Category.Kind(b) == CategoryType.Model).Select(b => new ElementId(b)).ToList();

        /// <summary>
        /// The document argument is not read here: the parameters come from the fixed table below,
        /// and a category missing from the table gets only comments and mark. Revit instead works
        /// them out from the document, including project and shared parameters. As an example,
        /// pipes together with cable trays intersect to comments, mark and calculated size.
        /// </summary>
        public static ICollection<ElementId> GetFilterableParametersInCommon(Document document, ICollection<ElementId> categories)
        {
            IEnumerable<BuiltInParameter> common = null;
            foreach (ElementId c in categories)
            {
                BuiltInParameter[] these = Table.TryGetValue((BuiltInCategory)c.Value, out BuiltInParameter[] p) ? p : Common;
                common = common == null ? these : common.Intersect(these);
            }
            return (common ?? Enumerable.Empty<BuiltInParameter>()).Select(p => new ElementId(p)).ToList();
        }
    }

    public partial class View
    {
        // Filters and overrides are not kept by sheets, schedules, legends and the browsers.
        public bool AreGraphicsOverridesAllowed() => ViewType is not (ViewType.DrawingSheet or ViewType.Schedule or ViewType.Legend
            or ViewType.ProjectBrowser or ViewType.SystemBrowser or ViewType.Report or ViewType.Internal or ViewType.Undefined);

        public bool GetIsFilterEnabled(ElementId filterElementId)
        {
            Applied(filterElementId);
            return !FilterSource.FilterEnabled.TryGetValue(filterElementId, out bool on) || on;
        }

        public void SetIsFilterEnabled(ElementId filterElementId, bool enable)
        {
            Own(BuiltInParameter.VIS_GRAPHICS_FILTERS);
            Applied(filterElementId);
            Set("FilterEnabled", new Dictionary<ElementId, bool>(FilterEnabled) { [filterElementId] = enable });
        }

        // A copy of the view's settings under a new name, without the elements drawn in it.
        public ElementId Duplicate(ViewDuplicateOption duplicateOption)
        {
            // Only a plain duplicate is made here, and AsDependent or WithDetailing throws. Revit
            // accepts those options for any view that supports them, which it reports through
            // CanViewBeDuplicated.
            if (duplicateOption != ViewDuplicateOption.Duplicate)
                throw new Exceptions.InvalidOperationException("The stand-in copies a view only without its detailing (ViewDuplicateOption.Duplicate).");
            View copy = Document.Add((View)Activator.CreateInstance(GetType(), true));
            copy.Bic = Bic;
            foreach (KeyValuePair<string, object> kv in State.Where(kv => kv.Key != "UniqueId" && kv.Key != "Name")) copy.Set(kv.Key, kv.Value);
            int n = 1;
            while (Document.Elements.OfType<View>().Any(v => !v.IsTemplate && v.Name == Name + " Copy " + n)) n++;
            copy.Set("Name", Name + " Copy " + n);
            return copy.Id;
        }
    }

    public enum ViewDuplicateOption
    {
        Duplicate = 0,
        AsDependent = 1,
        WithDetailing = 2,
    }

    public partial class ElementType
    {
        // A new type of the same kind with the same values.
        public ElementType Duplicate(string name)
        {
            if (!NamingUtils.IsValidName(name) || Document.Elements.Any(e => e.GetType() == GetType() && e.Bic == Bic && e.Name == name))
                throw new Exceptions.ArgumentException("The type name '" + name + "' is not valid or is already in use.");
            ElementType copy = Document.Add((ElementType)Activator.CreateInstance(GetType(), true));
            copy.Bic = Bic;
            foreach (KeyValuePair<string, object> kv in State.Where(kv => kv.Key != "UniqueId")) copy.Set(kv.Key, kv.Value);
            copy.Set("Name", name);
            return copy;
        }
    }

    // ---- patterns ----------------------------------------------------------------

    public partial class FillPattern
    {
        internal FillPattern(bool solid) { IsSolidFill = solid; }
        public bool IsSolidFill { get; }
    }

    public partial class FillPatternElement : Element
    {
        public FillPattern GetFillPattern() => new FillPattern(Get<bool>("Solid"));
    }

    public partial class LinePatternElement : Element
    {
        // Revit's solid line pattern is no element of the model; it has this fixed id.
        public static ElementId GetSolidPatternId() => new ElementId(-3000010);
    }

    // ---- what is drawn in a view -------------------------------------------------

    public partial class TextNoteType : ElementType { }

    public partial class TextNote : Element
    {
        public string Text => Get<string>("Text") ?? "";

        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, ElementId typeId)
        {
            Drawable(document, viewId);
            if (!(document.GetElement(typeId) is TextNoteType)) throw new Exceptions.ArgumentException("The type is not a text note type.");
            TextNote note = document.Add(new TextNote { Bic = BuiltInCategory.OST_TextNotes });
            note.Set("OwnerViewId", viewId);
            note.Set("TypeId", typeId);
            note.Set("Point", position);
            note.Set("Text", text);
            return note;
        }

        internal static void Drawable(Document document, ElementId viewId)
        {
            if (!(document.GetElement(viewId) is View v) || v.IsTemplate || v is View3D || v.ViewType == ViewType.Schedule)
                throw new Exceptions.ArgumentException("The view cannot hold annotation.");
        }
    }

    public partial class FilledRegionType : ElementType
    {
        public ElementId ForegroundPatternId
        {
            get => Get<ElementId>("ForegroundPatternId") ?? ElementId.InvalidElementId;
            set => Set("ForegroundPatternId", value);
        }

        public Color ForegroundPatternColor
        {
            get => Get<Color>("ForegroundPatternColor") ?? Color.InvalidColorValue;
            set => Set("ForegroundPatternColor", value);
        }
    }

    public partial class FilledRegion : Element
    {
        public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries)
        {
            TextNote.Drawable(document, viewId);
            if (!(document.GetElement(typeId) is FilledRegionType)) throw new Exceptions.ArgumentException("The type is not a filled region type.");
            if (boundaries.Count == 0 || boundaries.Any(b => !b.IsClosed)) throw new Exceptions.ArgumentException("The boundaries must be closed loops.");
            FilledRegion region = document.Add(new FilledRegion { Bic = BuiltInCategory.OST_DetailComponents });
            region.Set("OwnerViewId", viewId);
            region.Set("TypeId", typeId);
            region.Set("Boundaries", boundaries.ToList());
            return region;
        }
    }

    // ---- units: reading a typed number, and formatting with other options --------

    public partial class FormatOptions
    {
        public FormatOptions(FormatOptions formatOptions) : this(formatOptions.Unit, formatOptions.Accuracy, formatOptions.Symbol)
        {
            UseDefault = formatOptions.UseDefault;
        }

        public bool UseDefault { get; set; }
        public ForgeTypeId GetUnitTypeId() => Unit;
        public ForgeTypeId GetSymbolTypeId() => new ForgeTypeId(string.IsNullOrEmpty(Symbol) ? "" : "autodesk.unit.symbol:" + Symbol + "-1.0.1");

        // Decimal units take a power of ten.
        public bool IsValidAccuracy(double accuracy) => accuracy > 0 && Math.Abs(Math.Log10(accuracy) - Math.Round(Math.Log10(accuracy))) < 1e-9;
    }

    public partial class Units
    {
        internal Units With(ForgeTypeId specTypeId, FormatOptions options)
        {
            _options[specTypeId.TypeId] = options;
            return this;
        }
    }

    public partial class FormatValueOptions
    {
        internal FormatOptions Options;
        public void SetFormatOptions(FormatOptions formatOptions) => Options = new FormatOptions(formatOptions);
    }

    public static partial class UnitFormatUtils
    {
        public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing, FormatValueOptions formatValueOptions)
        {
            FormatOptions o = formatValueOptions?.Options;
            if (o == null || o.UseDefault) return Format(units, specTypeId, value, forEditing);
            return Format(new Units().With(specTypeId, o), specTypeId, value, forEditing);
        }

        // A number in the project's unit for the spec, with or without that unit's symbol.
        public static bool TryParse(Units units, ForgeTypeId specTypeId, string stringToParse, out double value)
        {
            value = 0;
            FormatOptions o = units.GetFormatOptions(specTypeId);
            string text = (stringToParse ?? "").Trim();
            if (o.Symbol.Length > 0 && text.EndsWith(o.Symbol, StringComparison.OrdinalIgnoreCase)) text = text.Substring(0, text.Length - o.Symbol.Length);
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double shown)) return false;
            value = UnitUtils.ConvertToInternalUnits(shown, o.Unit);
            return true;
        }
    }

    public static partial class LabelUtils
    {
        static string Middle(ForgeTypeId id)
        {
            string s = id.TypeId.Substring(id.TypeId.IndexOf(':') + 1);
            int dash = s.LastIndexOf('-');
            return dash < 0 ? s : s.Substring(0, dash);
        }

        /// <summary>
        /// The label is cut from the type id here: it is the text between the colon and the last
        /// dash. Revit instead gives the displayed, localized symbol text.
        /// </summary>
        public static string GetLabelForSymbol(ForgeTypeId symbolTypeId) => Middle(symbolTypeId);

        // "autodesk.unit.unit:litersPerSecond-1.0.1" reads "Liters Per Second".
        public static string GetLabelForUnit(ForgeTypeId unitTypeId)
        {
            string s = Middle(unitTypeId);
            return string.Concat(s.Select((c, i) => i == 0 ? char.ToUpperInvariant(c).ToString() : char.IsUpper(c) ? " " + c : c.ToString()));
        }
    }
}

namespace Autodesk.Revit.StandIn
{
    using Autodesk.Revit.DB;

    public static partial class ModelBuilder
    {
        public static FillPatternElement FillPattern(Document doc, string name, bool solid)
        {
            FillPatternElement p = Add(doc, new FillPatternElement(), BuiltInCategory.INVALID, name);
            SetState(p, "Solid", solid);
            return p;
        }

        public static LinePatternElement LinePattern(Document doc, string name) => Add(doc, new LinePatternElement(), BuiltInCategory.INVALID, name);
    }
}

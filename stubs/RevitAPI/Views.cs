// Stand-in for Revit's views, sheets and graphic overrides (stubs/RevitAPI: Revit is a host program that can't
// be had here). A view keeps its filters, overrides and hidden categories in State; a view template's settings
// win over the view's own for what the template controls.
namespace Autodesk.Revit.DB
{
    public partial class Color
    {
        readonly bool _valid;
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; _valid = true; }
        Color() { }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public bool IsValid => _valid;
        public static Color InvalidColorValue => new Color();
    }

    public partial class OverrideGraphicSettings
    {
        public OverrideGraphicSettings() { }

        public bool Halftone { get; private set; }
        public Color ProjectionLineColor { get; private set; } = Color.InvalidColorValue;
        public int ProjectionLineWeight { get; private set; } = -1;
        public ElementId ProjectionLinePatternId { get; private set; } = ElementId.InvalidElementId;
        public Color SurfaceForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public Color CutForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public ElementId CutForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public Color CutLineColor { get; private set; } = Color.InvalidColorValue;
        public int Transparency { get; private set; }

        public OverrideGraphicSettings SetHalftone(bool halftone) { Halftone = halftone; return this; }
        public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color; return this; }
        /// <summary>
        /// Any weight is kept here. Revit throws for a weight that is neither a valid pen number
        /// nor the no-override value.
        /// </summary>
        public OverrideGraphicSettings SetProjectionLineWeight(int weight) { ProjectionLineWeight = weight; return this; }
        public OverrideGraphicSettings SetProjectionLinePatternId(ElementId linePatternId) { ProjectionLinePatternId = linePatternId; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { SurfaceForegroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId fillPatternId) { SurfaceForegroundPatternId = fillPatternId; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternColor(Color color) { CutForegroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternId(ElementId fillPatternId) { CutForegroundPatternId = fillPatternId; return this; }
        public OverrideGraphicSettings SetCutLineColor(Color color) { CutLineColor = color; return this; }

        public OverrideGraphicSettings SetSurfaceTransparency(int transparency)
        {
            if (transparency < 0 || transparency > 100) throw new Exceptions.ArgumentException("Transparency must be between 0 and 100.");
            Transparency = transparency;
            return this;
        }

        internal OverrideGraphicSettings Copy() => (OverrideGraphicSettings)MemberwiseClone();
    }

    public partial class View : Element
    {
        public override string Name
        {
            get => base.Name;
            set
            {
                if (!NamingUtils.IsValidName(value)) throw new Exceptions.ArgumentException("The view name is not valid.");
                if (Document.Elements.OfType<View>().Any(v => v != this && v.IsTemplate == IsTemplate && v.Name == value && SameNaming(v)))
                    throw new Exceptions.ArgumentException("The name '" + value + "' is already in use.");
                base.Name = value;
            }
        }

        // Sheets are named apart from the other views, and two sheets may share a name (not a number).
        bool SameNaming(View other) => !(other is ViewSheet) && !(this is ViewSheet);

        public ViewType ViewType => Get<ViewType>("ViewType");
        public bool IsTemplate => Get<bool>("IsTemplate");

        public ElementId ViewTemplateId
        {
            get => Get<ElementId>("TemplateId") ?? ElementId.InvalidElementId;
            set
            {
                // Only whether the element is a view template is checked here. Revit also throws
                // when the template is not one this view can take, such as one of another view
                // type, which IsValidViewTemplate tests.
                if (value != ElementId.InvalidElementId && !(Document.GetElement(value) is View t && t.IsTemplate))
                    throw new Exceptions.ArgumentException("The element is not a view template.");
                if (Template != null) KeepLook(Template);
                Set("TemplateId", value == ElementId.InvalidElementId ? null : value);
            }
        }

        View Template => Document?.GetElement(ViewTemplateId) as View;

        // The parameters a template can take over from the views that use it.
        internal static readonly BuiltInParameter[] TemplateParameters =
        {
            BuiltInParameter.VIEW_SCALE, BuiltInParameter.VIEW_DETAIL_LEVEL, BuiltInParameter.VIEW_DISCIPLINE,
            BuiltInParameter.VIS_GRAPHICS_FILTERS, BuiltInParameter.VIEW_PHASE_FILTER
        };

        internal HashSet<long> NonControlled => Get<HashSet<long>>("NonControlled") ?? new HashSet<long>();

        public ICollection<ElementId> GetNonControlledTemplateParameterIds() => NonControlled.Select(v => new ElementId(v)).ToList();

        // The view whose setting counts: the template when it controls the parameter, else this view.
        internal View Source(BuiltInParameter p)
        {
            View t = Template;
            return t != null && !t.NonControlled.Contains((long)p) ? t : this;
        }

        void Own(BuiltInParameter p)
        {
            if (Source(p) != this) throw new Exceptions.InvalidOperationException("The view template of this view controls " + ParamDef.Of(p)?.Name + ".");
        }

        internal override bool ControlsReadOnly(ParamDef def) =>
            Template is View t && t.GetTemplateParameterIds().Contains(def.Id) && !t.NonControlled.Contains(def.Id.Value);

        internal override IEnumerable<BuiltInParameter> BuiltIns() => new[]
        {
            BuiltInParameter.VIEW_NAME, BuiltInParameter.VIEW_DESCRIPTION, BuiltInParameter.VIEW_SCALE,
            BuiltInParameter.VIEW_DETAIL_LEVEL, BuiltInParameter.VIEW_DISCIPLINE, BuiltInParameter.VIEW_TEMPLATE
        };

        internal override bool Computed(BuiltInParameter bip, out object value)
        {
            value = null;
            switch (bip)
            {
                case BuiltInParameter.VIEW_NAME: value = Name; return true;
                case BuiltInParameter.VIEW_TEMPLATE: value = ViewTemplateId; return true;
            }
            return false;
        }

        internal override void ParameterChanged(ParamDef def)
        {
            switch (def.BuiltIn)
            {
                case BuiltInParameter.VIEW_SCALE: State["Scale"] = State[def.Key]; break;
                case BuiltInParameter.VIEW_DETAIL_LEVEL: State["DetailLevel"] = (ViewDetailLevel)(int)State[def.Key]; break;
                case BuiltInParameter.VIEW_DISCIPLINE: State["Discipline"] = (ViewDiscipline)(int)State[def.Key]; break;
            }
        }

        public int Scale
        {
            get => Source(BuiltInParameter.VIEW_SCALE).Get<int?>("Scale") ?? 100;
            set
            {
                Own(BuiltInParameter.VIEW_SCALE);
                // Only scales below 1 are refused here. Revit also throws for a scale above its
                // upper limit.
                if (value < 1) throw new Exceptions.ArgumentException("The scale must be positive.");
                Set("Scale", value);
                Set(ParamDef.Of(BuiltInParameter.VIEW_SCALE).Key, value);
            }
        }

        public ViewDetailLevel DetailLevel
        {
            get => Source(BuiltInParameter.VIEW_DETAIL_LEVEL).Get<ViewDetailLevel?>("DetailLevel") ?? ViewDetailLevel.Coarse;
            set
            {
                Own(BuiltInParameter.VIEW_DETAIL_LEVEL);
                Set("DetailLevel", value);
                Set(ParamDef.Of(BuiltInParameter.VIEW_DETAIL_LEVEL).Key, (int)value);
            }
        }

        public ViewDiscipline Discipline
        {
            get => Source(BuiltInParameter.VIEW_DISCIPLINE).Get<ViewDiscipline?>("Discipline") ?? ViewDiscipline.Coordination;
            set
            {
                Own(BuiltInParameter.VIEW_DISCIPLINE);
                Set("Discipline", value);
                Set(ParamDef.Of(BuiltInParameter.VIEW_DISCIPLINE).Key, (int)value);
            }
        }

        public XYZ RightDirection => Get<XYZ>("Right") ?? XYZ.BasisX;
        public XYZ UpDirection => Get<XYZ>("Up") ?? XYZ.BasisY;
        public XYZ ViewDirection => Get<XYZ>("ViewDir") ?? XYZ.BasisZ;

        public bool CropBoxActive
        {
            get => Get<bool>("CropActive");
            set => Set("CropActive", value);
        }

        // ---- filters --------------------------------------------------------

        View FilterSource => Source(BuiltInParameter.VIS_GRAPHICS_FILTERS);
        List<ElementId> FilterList => Get<List<ElementId>>("Filters") ?? new List<ElementId>();
        Dictionary<ElementId, OverrideGraphicSettings> FilterOverrides => Get<Dictionary<ElementId, OverrideGraphicSettings>>("FilterOverrides") ?? new Dictionary<ElementId, OverrideGraphicSettings>();
        Dictionary<ElementId, bool> FilterVisible => Get<Dictionary<ElementId, bool>>("FilterVisible") ?? new Dictionary<ElementId, bool>();
        Dictionary<ElementId, bool> FilterEnabled => Get<Dictionary<ElementId, bool>>("FilterEnabled") ?? new Dictionary<ElementId, bool>();

        public ICollection<ElementId> GetFilters() => FilterSource.FilterList.ToList();
        public IList<ElementId> GetOrderedFilters() => FilterSource.FilterList.ToList();

        void Applied(ElementId filterElementId)
        {
            if (!FilterSource.FilterList.Contains(filterElementId))
                throw new Exceptions.ArgumentException("The filter " + filterElementId + " is not applied to the view.");
        }

        public void AddFilter(ElementId filterElementId)
        {
            Own(BuiltInParameter.VIS_GRAPHICS_FILTERS);
            if (!(Document.GetElement(filterElementId) is FilterElement)) throw new Exceptions.ArgumentException("The element is not a filter.");
            if (FilterList.Contains(filterElementId)) throw new Exceptions.ArgumentException("The filter is already applied to the view.");
            Set("Filters", new List<ElementId>(FilterList) { filterElementId });
        }

        public void RemoveFilter(ElementId filterElementId)
        {
            Own(BuiltInParameter.VIS_GRAPHICS_FILTERS);
            Applied(filterElementId);
            Set("Filters", FilterList.Where(f => f != filterElementId).ToList());
            Set("FilterOverrides", FilterOverrides.Where(kv => kv.Key != filterElementId).ToDictionary(kv => kv.Key, kv => kv.Value));
            Set("FilterVisible", FilterVisible.Where(kv => kv.Key != filterElementId).ToDictionary(kv => kv.Key, kv => kv.Value));
            Set("FilterEnabled", FilterEnabled.Where(kv => kv.Key != filterElementId).ToDictionary(kv => kv.Key, kv => kv.Value));
        }

        public OverrideGraphicSettings GetFilterOverrides(ElementId filterElementId)
        {
            Applied(filterElementId);
            return FilterSource.FilterOverrides.TryGetValue(filterElementId, out OverrideGraphicSettings o) ? o.Copy() : new OverrideGraphicSettings();
        }

        public void SetFilterOverrides(ElementId filterElementId, OverrideGraphicSettings overrideGraphicSettings)
        {
            if (!FilterList.Contains(filterElementId)) AddFilter(filterElementId);
            Own(BuiltInParameter.VIS_GRAPHICS_FILTERS);
            Set("FilterOverrides", new Dictionary<ElementId, OverrideGraphicSettings>(FilterOverrides) { [filterElementId] = overrideGraphicSettings.Copy() });
        }

        public bool GetFilterVisibility(ElementId filterElementId)
        {
            Applied(filterElementId);
            return !FilterSource.FilterVisible.TryGetValue(filterElementId, out bool v) || v;
        }

        public void SetFilterVisibility(ElementId filterElementId, bool visibility)
        {
            if (!FilterList.Contains(filterElementId)) AddFilter(filterElementId);
            Own(BuiltInParameter.VIS_GRAPHICS_FILTERS);
            Set("FilterVisible", new Dictionary<ElementId, bool>(FilterVisible) { [filterElementId] = visibility });
        }

        // ---- what the view shows ----------------------------------------------

        internal HashSet<ElementId> HiddenElements => Get<HashSet<ElementId>>("HiddenElements") ?? new HashSet<ElementId>();
        HashSet<long> HiddenCategories => Get<HashSet<long>>("HiddenCategories") ?? new HashSet<long>();

        public bool CanCategoryBeHidden(ElementId elementId) =>
            Enum.IsDefined((BuiltInCategory)elementId.Value) && Category.Kind((BuiltInCategory)elementId.Value) != CategoryType.Internal;

        internal bool CategoryHidden(BuiltInCategory bic) => HiddenCategories.Contains((long)bic);

        /// <summary>
        /// Any id is stored here, even one that names no element. Revit throws for an element that
        /// is not in the document.
        /// </summary>
        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings)
        {
            Dictionary<ElementId, OverrideGraphicSettings> all = new Dictionary<ElementId, OverrideGraphicSettings>(
                Get<Dictionary<ElementId, OverrideGraphicSettings>>("ElementOverrides") ?? new Dictionary<ElementId, OverrideGraphicSettings>());
            all[elementId] = overrideGraphicSettings.Copy();
            Set("ElementOverrides", all);
        }

        public OverrideGraphicSettings GetElementOverrides(ElementId elementId) =>
            (Get<Dictionary<ElementId, OverrideGraphicSettings>>("ElementOverrides") ?? new Dictionary<ElementId, OverrideGraphicSettings>())
                .TryGetValue(elementId, out OverrideGraphicSettings o) ? o.Copy() : new OverrideGraphicSettings();

        // What a collector on this view returns: the model and this view's own annotation, less what is hidden.
        internal virtual bool Shows(Element e)
        {
            if (e is View || e is ElementType || e.Bic == BuiltInCategory.INVALID) return false;
            if (e.OwnerViewId != ElementId.InvalidElementId) return e.OwnerViewId == Id;
            if (this is ViewSheet || this is ViewDrafting || ViewType == ViewType.Legend) return false;
            if (Category.Kind(e.Bic) == CategoryType.Internal) return false;
            if (CategoryHidden(e.Bic) || HiddenElements.Contains(e.Id)) return false;
            if (e.DesignOption is DesignOption option && !option.IsPrimary) return false;
            View filters = FilterSource;
            foreach (ElementId f in filters.FilterList)
                if (filters.FilterVisible.TryGetValue(f, out bool visible) && !visible
                    && (!filters.FilterEnabled.TryGetValue(f, out bool on) || on)
                    && Document.GetElement(f) is FilterElement fe && fe.Catches(e))
                    return false;
            return true;
        }
    }

    public abstract partial class FilterElement : Element
    {
        internal abstract bool Catches(Element e);
    }

    public partial class ViewPlan : View
    {
        public Level GenLevel => Document.GetElement(Get<ElementId>("GenLevel") ?? ElementId.InvalidElementId) as Level;
    }

    public partial class ViewSection : View { }

    public partial class ViewDrafting : View { }

    public partial class TableView : View { }

    public partial class ViewSchedule : TableView { }

    public partial class View3D : View
    {
        public bool IsPerspective => Get<bool>("Perspective");
    }

    public partial class ViewSheet : View
    {
        public string SheetNumber
        {
            get => Get<string>(ParamDef.Of(BuiltInParameter.SHEET_NUMBER).Key) ?? "";
            set
            {
                if (Document.Elements.OfType<ViewSheet>().Any(s => s != this && s.SheetNumber == value))
                    throw new Exceptions.ArgumentException("Sheet number '" + value + "' is already in use.");
                Set(ParamDef.Of(BuiltInParameter.SHEET_NUMBER).Key, value);
            }
        }

        public BoundingBoxUV Outline => Get<BoundingBoxUV>("Outline") ?? new BoundingBoxUV(0, 0, 841 / 304.8, 594 / 304.8);

        public ISet<ElementId> GetAllPlacedViews() =>
            new HashSet<ElementId>(Document.Elements.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.ViewId));

        internal override IEnumerable<BuiltInParameter> BuiltIns() => base.BuiltIns().Concat(new[] { BuiltInParameter.SHEET_NUMBER, BuiltInParameter.SHEET_NAME });
    }

    public partial class ViewFamilyType : ElementType
    {
        public ViewFamily ViewFamily => Get<ViewFamily>("ViewFamily");
    }

    public partial class Viewport : Element
    {
        public ElementId SheetId => OwnerViewId;
        public ElementId ViewId => Get<ElementId>("ViewId");

        public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId)
        {
            if (!(document.GetElement(viewSheetId) is ViewSheet) || !(document.GetElement(viewId) is View view)) return false;
            if (view is ViewSheet || view.IsTemplate || view is ViewSchedule) return false;
            return view.ViewType == ViewType.Legend || !document.Elements.OfType<Viewport>().Any(v => v.ViewId == viewId);
        }

        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
        {
            if (!CanAddViewToSheet(document, viewSheetId, viewId))
                throw new Exceptions.ArgumentException("The view cannot be added to the sheet.");
            Viewport vp = document.Add(new Viewport { Bic = BuiltInCategory.OST_Viewports });
            vp.Set("OwnerViewId", viewSheetId);
            vp.Set("ViewId", viewId);
            vp.Set("Center", point);
            return vp;
        }
    }
}

// Part of the Revit stand-in (stubs/RevitAPI: Revit is a host program that can't be had here): view templates made
// from views, category visibility and overrides, sheets with title blocks, viewport boxes, the Project Browser's
// organization, worksets, and the image export, a host part that is not rebuilt: it writes a blank PNG of the size asked.
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;

namespace Autodesk.Revit.DB
{
    public partial class View
    {
        // What belongs to this view alone and does not go into a template made from it.
        static readonly string[] NotCopied = { "UniqueId", "Name", "TemplateId", "GenLevel", "HiddenElements", "ElementOverrides", "CropBox" };

        // A template of this view's kind with its filters, overrides, visibility and settings (those its own
        // template controls come from that template), named after the view.
        public View CreateViewTemplate()
        {
            if (IsTemplate || !AreGraphicsOverridesAllowed()) throw new Exceptions.InvalidOperationException("A view template cannot be made from this view.");
            View t = Document.Add((View)Activator.CreateInstance(GetType(), true));
            t.Bic = Bic;
            foreach (KeyValuePair<string, object> kv in State.Where(kv => !NotCopied.Contains(kv.Key))) t.Set(kv.Key, kv.Value);
            foreach (string k in new[] { "Filters", "FilterOverrides", "FilterVisible", "FilterEnabled" })
                t.Set(k, FilterSource.State.TryGetValue(k, out object v) ? v : null);
            t.Set("IsTemplate", true);
            t.Scale = Scale;
            t.DetailLevel = DetailLevel;
            t.Discipline = Discipline;
            string name = Name;
            for (int n = 2; Document.Elements.OfType<View>().Any(v => v.IsTemplate && v != t && v.Name == name); n++) name = Name + " " + n;
            t.Set("Name", name);
            return t;
        }

        // The State keys behind each setting a template controls, beside the parameter's own.
        static readonly Dictionary<BuiltInParameter, string[]> Looks = new Dictionary<BuiltInParameter, string[]>
        {
            [BuiltInParameter.VIEW_SCALE] = new[] { "Scale" },
            [BuiltInParameter.VIEW_DETAIL_LEVEL] = new[] { "DetailLevel" },
            [BuiltInParameter.VIEW_DISCIPLINE] = new[] { "Discipline" },
            [BuiltInParameter.VIS_GRAPHICS_FILTERS] = new[] { "Filters", "FilterOverrides", "FilterVisible", "FilterEnabled" }
        };

        // A view taken from its template keeps the look the template gave it.
        void KeepLook(View template)
        {
            foreach (ElementId id in template.GetTemplateParameterIds().Where(id => !template.NonControlled.Contains(id.Value)))
            {
                ParamDef def = ParamDef.Of(Document, id.Value);
                foreach (string k in Looks.TryGetValue(def.BuiltIn, out string[] keys) ? keys.Append(def.Key) : new[] { def.Key })
                    Set(k, template.State.TryGetValue(k, out object v) ? v : null);
            }
        }

        public bool IsValidViewTemplate(ElementId templateId) =>
            !IsTemplate && Document.GetElement(templateId) is View t && t.IsTemplate && t.ViewType == ViewType;

        // The built-in ones, and the project parameters bound to views.
        public IList<ElementId> GetTemplateParameterIds() =>
            TemplateParameters.Select(p => new ElementId(p))
                .Concat(Document.ProjectParameters().Where(d => Document.IsBound(d, this)).Select(d => d.Id)).ToList();

        public void SetNonControlledTemplateParameterIds(ICollection<ElementId> newSet)
        {
            if (!IsTemplate) throw new Exceptions.InvalidOperationException("The view is not a view template.");
            IList<ElementId> all = GetTemplateParameterIds();
            if (newSet.Any(id => !all.Contains(id))) throw new Exceptions.ArgumentException("A parameter is not one this view template can control.");
            Set("NonControlled", new HashSet<long>(newSet.Select(id => id.Value)));
        }

        public void SetCategoryHidden(ElementId categoryId, bool hide)
        {
            if (!CanCategoryBeHidden(categoryId)) throw new Exceptions.ArgumentException("The category cannot be hidden in this view.");
            if (hide == HiddenCategories.Contains(categoryId.Value)) return;
            HashSet<long> hidden = new HashSet<long>(HiddenCategories);
            if (hide) hidden.Add(categoryId.Value); else hidden.Remove(categoryId.Value);
            Set("HiddenCategories", hidden);
        }

        Dictionary<long, OverrideGraphicSettings> CategoryOverrides =>
            Get<Dictionary<long, OverrideGraphicSettings>>("CategoryOverrides") ?? new Dictionary<long, OverrideGraphicSettings>();

        public bool IsCategoryOverridable(ElementId elementId) => AreGraphicsOverridesAllowed() && CanCategoryBeHidden(elementId);

        public OverrideGraphicSettings GetCategoryOverrides(ElementId categoryId) =>
            CategoryOverrides.TryGetValue(categoryId.Value, out OverrideGraphicSettings o) ? o.Copy() : new OverrideGraphicSettings();

        public void SetCategoryOverrides(ElementId categoryId, OverrideGraphicSettings overrideGraphicSettings)
        {
            if (!IsCategoryOverridable(categoryId)) throw new Exceptions.ArgumentException("The category cannot be overridden in this view.");
            Set("CategoryOverrides", new Dictionary<long, OverrideGraphicSettings>(CategoryOverrides) { [categoryId.Value] = overrideGraphicSettings.Copy() });
        }

        public bool CanBePrinted => !IsTemplate && ViewType is not (ViewType.ProjectBrowser or ViewType.SystemBrowser or ViewType.Internal or ViewType.Undefined);

        // Width and height on a sheet: the crop region, else what the view shows, at the view's scale.
        internal virtual UV SheetSize()
        {
            BoundingBoxXYZ crop = CropBoxActive ? CropBox : null;
            List<BoundingBoxXYZ> boxes = crop != null ? new List<BoundingBoxXYZ> { crop }
                : Document.Elements.Where(Shows).Select(e => e.get_BoundingBox(this)).Where(b => b != null).ToList();
            if (boxes.Count == 0) return new UV(0, 0);
            return new UV((boxes.Max(b => b.Max.X) - boxes.Min(b => b.Min.X)) / Scale, (boxes.Max(b => b.Max.Y) - boxes.Min(b => b.Min.Y)) / Scale);
        }
    }

    // A picture saved in the project (Project Browser > Renderings); its size on a sheet is the picture's.
    public partial class ImageView : ViewDrafting
    {
        internal override UV SheetSize() => Get<UV>("Size") ?? new UV(0, 0);
    }

    public partial class ViewSheet
    {
        public bool IsPlaceholder => Get<bool>("Placeholder");

        // A sheet numbered and named as Revit numbers a new one; with a title block type, its title block placed at
        // the origin and the sheet's outline its size.
        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            FamilySymbol type = document.GetElement(titleBlockTypeId) as FamilySymbol;
            if (titleBlockTypeId != ElementId.InvalidElementId && (type == null || type.Bic != BuiltInCategory.OST_TitleBlocks))
                throw new Exceptions.ArgumentException("The type is not a title block type.");
            ViewSheet sheet = document.Add(new ViewSheet { Bic = BuiltInCategory.OST_Views });
            sheet.Set("ViewType", ViewType.DrawingSheet);
            sheet.Set("Name", "Unnamed");
            int n = 1;
            while (document.Elements.OfType<ViewSheet>().Any(s => s.SheetNumber == n.ToString())) n++;
            sheet.SheetNumber = n.ToString();
            if (type == null) return sheet;
            UV size = type.Get<UV>("SheetSize") ?? new UV(841 / 304.8, 594 / 304.8);
            FamilyInstance block = document.Add(new FamilyInstance { Bic = BuiltInCategory.OST_TitleBlocks });
            block.Set("Name", type.Name);
            block.Set("TypeId", type.Id);
            block.Set("OwnerViewId", sheet.Id);
            block.Set("Box", new BoundingBoxXYZ { Min = XYZ.Zero, Max = new XYZ(size.U, size.V, 0) });
            sheet.Set("Outline", new BoundingBoxUV(0, 0, size.U, size.V));
            return sheet;
        }
    }

    public partial class Viewport
    {
        public XYZ GetBoxCenter() => Get<XYZ>("Center");
        public void SetBoxCenter(XYZ newCenterPoint) => Set("Center", newCenterPoint);

        public Outline GetBoxOutline()
        {
            UV size = (Document.GetElement(ViewId) as View)?.SheetSize() ?? new UV(0, 0);
            XYZ half = new XYZ(size.U / 2, size.V / 2, 0);
            return new Outline(GetBoxCenter() - half, GetBoxCenter() + half);
        }
    }

    // ---- Project Browser ---------------------------------------------------------

    // The folders the browser sorts views into, by the values of its grouping parameters in order.
    public partial class BrowserOrganization : Element
    {
        internal List<ElementId> Grouping => Get<List<ElementId>>("Grouping") ?? new List<ElementId>();

        public static BrowserOrganization GetCurrentBrowserOrganizationForViews(Document document) =>
            document.GetElement(document.Get<ElementId>("ViewsOrganization")) as BrowserOrganization;

        // One folder a level: each one's path runs from the top grouping parameter down to its own.
        public IList<FolderItemInfo> GetFolderItems(ElementId elementId)
        {
            if (!(Document.GetElement(elementId) is View)) throw new Exceptions.ArgumentException("The element is not a view.");
            return Grouping.Select((_, i) => new FolderItemInfo(Grouping.Take(i + 1).ToList())).ToList();
        }
    }

    public partial class FolderItemInfo
    {
        readonly List<ElementId> _path;
        internal FolderItemInfo(List<ElementId> path) { _path = path; }
        public IList<ElementId> GetGroupingParameterIdPath() => _path.ToList();
    }

    public static partial class LabelUtils
    {
        public static string GetLabelFor(BuiltInParameter builtInParam) =>
            ParamDef.Of(builtInParam)?.Name ?? throw new Exceptions.ArgumentException("The parameter has no label.");
    }

    // ---- worksets ----------------------------------------------------------------

    public partial class Workset
    {
        public static Workset Create(Document document, string name)
        {
            if (!document.IsWorkshared) throw new Exceptions.InvalidOperationException("The document is not workshared.");
            if (!NamingUtils.IsValidName(name) || !WorksetTable.IsWorksetNameUnique(document, name))
                throw new Exceptions.ArgumentException("The workset name '" + name + "' is not valid or is already in use.");
            return Add(document, name);
        }

        internal static Workset Add(Document doc, string name)
        {
            List<Workset> all = All(doc);
            Workset w = new Workset { Id = new WorksetId(all.Count == 0 ? 0 : all.Max(x => x.Id.IntegerValue) + 1), Name = name };
            doc.Set("Worksets", new List<Workset>(all) { w });
            return w;
        }
    }

    public static partial class WorksetTable
    {
        public static bool IsWorksetNameUnique(Document aDoc, string name) => !Workset.All(aDoc).Any(w => w.Name == name);
    }

    public static partial class WorksharingUtils
    {
        // Checks the elements out to this user; those another user owns stay out of the answer.
        public static ICollection<ElementId> CheckoutElements(Document document, ICollection<ElementId> elementsToCheckout)
        {
            if (!document.IsWorkshared) throw new Exceptions.ArgumentException("The document is not workshared.");
            if (document.Open.Count > 0) throw new Exceptions.InvalidOperationException("Elements cannot be checked out inside a transaction.");
            return elementsToCheckout.Where(id => GetCheckoutStatus(document, id) != CheckoutStatus.OwnedByOtherUser).ToList();
        }
    }

    // ---- image export ------------------------------------------------------------

    public partial class ImageExportOptions
    {
        public ExportRange ExportRange { get; set; } = ExportRange.VisibleRegionOfCurrentView;
        public ZoomFitType ZoomType { get; set; } = ZoomFitType.FitToPage;
        public FitDirectionType FitDirection { get; set; } = FitDirectionType.Horizontal;
        public int PixelSize { get; set; } = 512;
        public ImageResolution ImageResolution { get; set; } = ImageResolution.DPI_72;
        public ImageFileType HLRandWFViewsFileType { get; set; } = ImageFileType.PNG;
        public ImageFileType ShadowViewsFileType { get; set; } = ImageFileType.PNG;
        public string ViewName { get; set; } = "";
        public string FilePath { get; set; } = "";

        // The picture of the view in pixels: PixelSize along the fit direction, the other side by the view's proportions.
        internal (int Width, int Height) Pixels(View view)
        {
            UV size = view.SheetSize();
            double ratio = size.U > 0 && size.V > 0 ? size.V / size.U : 1;
            return FitDirection == FitDirectionType.Horizontal
                ? (PixelSize, Math.Max(1, (int)Math.Round(PixelSize * ratio)))
                : (Math.Max(1, (int)Math.Round(PixelSize / ratio)), PixelSize);
        }

        internal int Dpi => ImageResolution switch { ImageResolution.DPI_150 => 150, ImageResolution.DPI_300 => 300, ImageResolution.DPI_600 => 600, _ => 72 };
    }

    public partial class Document
    {
        internal ElementId ActiveViewId;

        // The views open in tabs, whichever UIDocument looks at them.
        internal readonly List<ElementId> OpenViews = new List<ElementId>();

        public View ActiveView => GetElement(ActiveViewId) as View;

        View Exported(ImageExportOptions options)
        {
            if (options.ExportRange == ExportRange.SetOfViews) throw new Exceptions.ArgumentException("Only the current view or its visible region can be exported here.");
            return ActiveView ?? throw new Exceptions.InvalidOperationException("There is no active view.");
        }

        // An image view of the active view, under Renderings, sized on a sheet by its pixels and resolution.
        public ElementId SaveToProjectAsImage(ImageExportOptions options)
        {
            View view = Exported(options);
            if (!NamingUtils.IsValidName(options.ViewName)
                || Elements.OfType<View>().Any(v => !v.IsTemplate && !(v is ViewSheet) && v.Name == options.ViewName))
                throw new Exceptions.ArgumentException("The view name '" + options.ViewName + "' is not valid or is already in use.");
            (int w, int h) = options.Pixels(view);
            ImageView image = Add(new ImageView { Bic = BuiltInCategory.OST_Views });
            image.Set("ViewType", ViewType.Rendering);
            image.Set("Name", options.ViewName);
            image.Set("Size", new UV(w / (double)options.Dpi / 12, h / (double)options.Dpi / 12));
            return image.Id;
        }

        // "<FilePath>.png": a blank picture of the size the active view exports at (no renderer here).
        public void ExportImage(ImageExportOptions options)
        {
            View view = Exported(options);
            if (options.HLRandWFViewsFileType != ImageFileType.PNG) throw new Exceptions.InvalidOperationException("The stand-in exports PNG files only.");
            string dir = Path.GetDirectoryName(Path.GetFullPath(options.FilePath ?? ""));
            if (string.IsNullOrEmpty(options.FilePath) || !Directory.Exists(dir)) throw new Exceptions.ArgumentException("The file path is not valid.");
            (int w, int h) = options.Pixels(view);
            MemoryStream pixels = new MemoryStream();
            using (ZLibStream z = new ZLibStream(pixels, CompressionLevel.Fastest, true))
            {
                byte[] row = new byte[1 + 3 * w];
                Array.Fill(row, (byte)255);
                row[0] = 0;
                for (int y = 0; y < h; y++) z.Write(row);
            }
            byte[] header = new byte[13];
            BinaryPrimitives.WriteInt32BigEndian(header, w);
            BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), h);
            header[8] = 8; header[9] = 2;                      // 8 bits, RGB
            using FileStream f = File.Create(options.FilePath + ".png");
            f.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            Chunk(f, "IHDR", header);
            Chunk(f, "IDAT", pixels.ToArray());
            Chunk(f, "IEND", new byte[0]);
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            byte[] body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            uint crc = 0xFFFFFFFF;
            foreach (byte b in body)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            byte[] number = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
            s.Write(number);
            s.Write(body);
            BinaryPrimitives.WriteUInt32BigEndian(number, ~crc);
            s.Write(number);
        }
    }
}

namespace Autodesk.Revit.StandIn
{
    using Autodesk.Revit.DB;

    public static partial class ModelBuilder
    {
        // A view template of a kind, with nothing in it yet.
        public static View Template(Document doc, string name, ViewType type)
        {
            View t = View(doc, new View(), type, name);
            SetState(t, "IsTemplate", true);
            return t;
        }

        // A title block type of a sheet size.
        public static FamilySymbol TitleBlock(Document doc, string family, string name, double width, double height)
        {
            FamilySymbol s = Symbol(doc, BuiltInCategory.OST_TitleBlocks, family, name);
            SetState(s, "SheetSize", new UV(width, height));
            return s;
        }

        // A project parameter bound to the categories' instances.
        public static ParameterElement ProjectParameter(Document doc, string name, StorageType storage, params BuiltInCategory[] categories)
        {
            ParameterElement pe = Add(doc, new ParameterElement(), BuiltInCategory.INVALID, name);
            pe.Def = new ParamDef { Id = pe.Id, Name = name, Storage = storage, Spec = new ForgeTypeId(""), Categories = new HashSet<BuiltInCategory>(categories) };
            Load(doc, () => doc.Bind(pe.Def));
            return pe;
        }

        // The Project Browser's organization for views, grouping by these parameters.
        public static BrowserOrganization BrowserOrganization(Document doc, string name, params ElementId[] groupBy)
        {
            BrowserOrganization org = Add(doc, new BrowserOrganization(), BuiltInCategory.INVALID, name);
            SetState(org, "Grouping", groupBy.ToList());
            Load(doc, () => doc.Set("ViewsOrganization", org.Id));
            return org;
        }

        // Makes the document workshared with a user workset holding these elements.
        public static Workset Workset(Document doc, string name, params Element[] elements)
        {
            doc.IsWorkshared = true;
            Workset w = Load(doc, () => DB.Workset.Add(doc, name));
            foreach (Element e in elements) SetValue(e, BuiltInParameter.ELEM_PARTITION_PARAM, w.Id.IntegerValue);
            return w;
        }
    }
}

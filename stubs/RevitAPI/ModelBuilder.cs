// Part of the Revit stand-in (stubs/RevitAPI), not of Revit's API: a plain way for tests and the example host
// to build a model in memory, as opening a .rvt file would. Everything it makes is an ordinary stand-in element.
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace Autodesk.Revit.StandIn
{
    public static partial class ModelBuilder
    {
        /// <summary>
        /// Revit gives no public constructor for Document and makes new ones through the
        /// application, for example with NewProjectDocument; here a document is constructed
        /// directly around its own new Application, with the title and path set as plain values.
        /// </summary>
        public static Document NewDocument(string title = "Project1", string pathName = "") =>
            new Document(new Application()) { Title = title, PathName = pathName };

        // Revit with this document open and active, as the add-in's commands find it.
        public static UIApplication Open(Document doc, View active = null)
        {
            UIApplication app = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) };
            if (active != null) app.ActiveUIDocument.RequestViewChange(active);
            return app;
        }

        // What the user does in Revit and Revit tells the add-in of: a save, a save as, a sync with central, an idle
        // moment, and closing a view's tab, which makes the last tab still open the active one.
        public static void Save(Document doc) => UIControlledApplication.Current?.ControlledApplication.Saving(doc);

        public static void SaveAs(Document doc) => UIControlledApplication.Current?.ControlledApplication.SavingAs(doc);

        public static void Sync(Document doc) => UIControlledApplication.Current?.ControlledApplication.Synchronizing(doc);

        public static void Idle() => UIControlledApplication.Current?.Idle();

        public static void CloseTab(UIDocument ui, View view)
        {
            ui.Document.OpenViews.Remove(view.Id);
            View next = ui.Document.OpenViews.Select(ui.Document.GetElement).OfType<View>().LastOrDefault();
            if (next != null) ui.RequestViewChange(next);
        }

        // Runs changes outside a transaction, as loading a file does.
        public static T Load<T>(Document doc, Func<T> make)
        {
            doc.Loading++;
            try { return make(); }
            finally { doc.Loading--; }
        }

        public static void Load(Document doc, Action change) => Load(doc, () => { change(); return true; });

        public static void SetValue(Element e, BuiltInParameter bip, object value) => Load(e.Document, () => e.Set(ParamDef.Of(bip).Key, value));

        public static void SetState(Element e, string key, object value) => Load(e.Document, () => e.Set(key, value));

        public static T Add<T>(Document doc, T element, BuiltInCategory category, string name = null) where T : Element =>
            Load(doc, () =>
            {
                element.Bic = category;
                doc.Add(element);
                if (name != null) element.State["Name"] = name;
                return element;
            });

        public static Level Level(Document doc, string name, double elevation)
        {
            Level level = Add(doc, new Level(), BuiltInCategory.OST_Levels, name);
            SetState(level, "Elevation", elevation);
            return level;
        }

        public static ElementType Type(Document doc, BuiltInCategory category, string family, string name)
        {
            ElementType t = Add(doc, new ElementType(), category, name);
            SetState(t, "FamilyName", family);
            return t;
        }

        public static MEPSystemType SystemType(Document doc, string name, MEPSystemClassification classification,
                                               string abbreviation = "", Color lineColor = null)
        {
            bool air = classification is MEPSystemClassification.SupplyAir or MEPSystemClassification.ReturnAir
                or MEPSystemClassification.ExhaustAir or MEPSystemClassification.OtherAir;
            MEPSystemType t = air ? Add(doc, new MechanicalSystemType(), BuiltInCategory.OST_DuctSystem, name)
                                  : Add(doc, new PipingSystemType(), BuiltInCategory.OST_PipingSystem, name);
            SetState(t, "Classification", classification);
            SetState(t, "Abbreviation", abbreviation);
            if (lineColor != null) SetState(t, "LineColor", lineColor);
            return t;
        }

        static T Curve<T>(Document doc, T curve, BuiltInCategory category, XYZ start, XYZ end, Level level,
                          MEPSystemType systemType, BuiltInParameter systemParameter) where T : MEPCurve
        {
            Add(doc, curve, category);
            Load(doc, () =>
            {
                curve.State["Curve"] = Line.CreateBound(start, end);
                if (level != null) curve.State[ParamDef.Of(BuiltInParameter.RBS_START_LEVEL_PARAM).Key] = level.Id;
                if (systemType != null && systemParameter != BuiltInParameter.INVALID) curve.State[ParamDef.Of(systemParameter).Key] = systemType.Id;
            });
            return curve;
        }

        public static Pipe Pipe(Document doc, XYZ start, XYZ end, double diameter, MEPSystemType systemType = null, Level level = null)
        {
            Pipe p = Curve(doc, new Pipe(), BuiltInCategory.OST_PipeCurves, start, end, level, systemType, BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM);
            SetValue(p, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, diameter);
            return p;
        }

        public static FlexPipe FlexPipe(Document doc, XYZ start, XYZ end, double diameter, MEPSystemType systemType = null, Level level = null)
        {
            FlexPipe p = Curve(doc, new FlexPipe(), BuiltInCategory.OST_FlexPipeCurves, start, end, level, systemType, BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM);
            SetValue(p, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, diameter);
            return p;
        }

        public static Duct RoundDuct(Document doc, XYZ start, XYZ end, double diameter, MEPSystemType systemType = null, Level level = null)
        {
            Duct d = Curve(doc, new Duct(), BuiltInCategory.OST_DuctCurves, start, end, level, systemType, BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM);
            SetValue(d, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, diameter);
            return d;
        }

        public static Duct Duct(Document doc, XYZ start, XYZ end, double width, double height, MEPSystemType systemType = null, Level level = null)
        {
            Duct d = Curve(doc, new Duct(), BuiltInCategory.OST_DuctCurves, start, end, level, systemType, BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM);
            SetValue(d, BuiltInParameter.RBS_CURVE_WIDTH_PARAM, width);
            SetValue(d, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, height);
            return d;
        }

        public static FlexDuct FlexDuct(Document doc, XYZ start, XYZ end, double diameter, MEPSystemType systemType = null, Level level = null)
        {
            FlexDuct d = Curve(doc, new FlexDuct(), BuiltInCategory.OST_FlexDuctCurves, start, end, level, systemType, BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM);
            SetValue(d, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, diameter);
            return d;
        }

        public static CableTray CableTray(Document doc, XYZ start, XYZ end, double width, double height, Level level = null)
        {
            CableTray t = Curve(doc, new CableTray(), BuiltInCategory.OST_CableTray, start, end, level, null, BuiltInParameter.INVALID);
            SetValue(t, BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM, width);
            SetValue(t, BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM, height);
            return t;
        }

        public static Conduit Conduit(Document doc, XYZ start, XYZ end, double diameter, Level level = null)
        {
            Conduit c = Curve(doc, new Conduit(), BuiltInCategory.OST_Conduit, start, end, level, null, BuiltInParameter.INVALID);
            SetValue(c, BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM, diameter);
            return c;
        }

        // Insulation or lining of a run; the type is an ElementType of the insulation's category.
        public static InsulationLiningBase Insulate(MEPCurve host, ElementType type, double thickness)
        {
            Document doc = host.Document;
            InsulationLiningBase ins = type.Bic == BuiltInCategory.OST_DuctLinings ? new DuctLining()
                : host is Duct || host is FlexDuct ? new DuctInsulation() : new PipeInsulation();
            Add(doc, ins, type.Bic, type.Name);
            Load(doc, () =>
            {
                ins.State["HostId"] = host.Id;
                ins.State["TypeId"] = type.Id;
                ins.State["Thickness"] = thickness;
            });
            return ins;
        }

        public static FamilySymbol Symbol(Document doc, BuiltInCategory category, string family, string name)
        {
            // A family is in no category of its own (collectors by category skip it), only its symbols and instances are.
            Family fam = doc.Elements.OfType<Family>().FirstOrDefault(f => f.Name == family && f.Get<BuiltInCategory>("FamilyCategory") == category)
                         ?? Add(doc, new Family(), BuiltInCategory.INVALID, family);
            SetState(fam, "FamilyCategory", category);
            FamilySymbol s = Add(doc, new FamilySymbol(), category, name);
            SetState(s, "FamilyName", family);
            SetState(s, "Family", fam.Id);
            return s;
        }

        public static FamilyInstance Instance(Document doc, FamilySymbol symbol, XYZ point, Level level = null)
        {
            FamilyInstance fi = Add(doc, new FamilyInstance(), symbol.Bic, symbol.Name);
            Load(doc, () =>
            {
                fi.State["TypeId"] = symbol.Id;
                fi.State["Point"] = point;
                if (level != null) fi.State["LevelId"] = level.Id;
            });
            return fi;
        }

        // Gives a family instance a round connector at offset from its point, facing direction.
        public static Connector AddConnector(FamilyInstance instance, XYZ offset, XYZ direction, Domain domain, double radius,
                                             MEPSystemClassification system = MEPSystemClassification.UndefinedSystemClassification)
        {
            List<ConnectorDef> defs = new List<ConnectorDef>(instance.Get<List<ConnectorDef>>("Connectors") ?? new List<ConnectorDef>())
            {
                new ConnectorDef { Offset = offset, Direction = direction, Domain = domain, Radius = radius, System = system }
            };
            SetState(instance, "Connectors", defs);
            SetState(instance, "Mep", true);
            return new Connector(instance, defs.Count - 1);
        }

        /// <summary>
        /// In Revit, ConnectTo changes the model and so must run inside an open transaction; here
        /// the link is made through Load, with no transaction at all.
        /// </summary>
        public static void Connect(Connector a, Connector b) => Load(a.Owner.Document, () => a.ConnectTo(b));

        public static MEPSystem System(Document doc, string name, MEPSystemType type, params Element[] members)
        {
            MEPSystem s = type is MechanicalSystemType ? Add(doc, new MechanicalSystem(), BuiltInCategory.OST_DuctSystem, name)
                                                       : Add(doc, new PipingSystem(), BuiltInCategory.OST_PipingSystem, name);
            SetState(s, "TypeId", type.Id);
            SetState(s, "Members", members.Select(m => m.Id).ToList());
            return s;
        }

        public static ViewFamilyType ViewFamilyType(Document doc, ViewFamily family, string name)
        {
            ViewFamilyType t = Add(doc, new ViewFamilyType(), BuiltInCategory.INVALID, name);
            SetState(t, "ViewFamily", family);
            return t;
        }

        public static T View<T>(Document doc, T view, ViewType type, string name) where T : View
        {
            Add(doc, view, BuiltInCategory.OST_Views, name);
            SetState(view, "ViewType", type);
            return view;
        }

        public static ViewPlan Plan(Document doc, string name, Level level, ViewType type = ViewType.FloorPlan)
        {
            ViewPlan plan = View(doc, new ViewPlan(), type, name);
            SetState(plan, "GenLevel", level.Id);
            return plan;
        }

        public static View3D ThreeD(Document doc, string name) => View(doc, new View3D(), ViewType.ThreeD, name);

        public static ViewSheet Sheet(Document doc, string number, string name)
        {
            ViewSheet sheet = View(doc, new ViewSheet(), ViewType.DrawingSheet, name);
            SetValue(sheet, BuiltInParameter.SHEET_NUMBER, number);
            SetValue(sheet, BuiltInParameter.SHEET_NAME, name);
            return sheet;
        }

        public static void Warn(Document doc, string text, params ElementId[] ids)
        {
            // In Revit, the warnings that GetWarnings returns arise from failures posted during a
            // transaction; here a message is appended straight to the document's stored list, and
            // the earlier warnings are kept ahead of it.
            List<FailureMessage> kept = new List<FailureMessage>(doc.GetWarnings()) { new FailureMessage(text, ids) };
            doc.State["Warnings"] = kept;
        }
    }
}

namespace Autodesk.Revit.StandIn
{
    public static partial class ModelBuilder
    {
        // A prism: the closed outline of points, extruded up by height.
        public static Solid Prism(IList<XYZ> outline, double height)
        {
            List<Curve> edges = new List<Curve>();
            for (int i = 0; i < outline.Count; i++) edges.Add(Line.CreateBound(outline[i], outline[(i + 1) % outline.Count]));
            return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { CurveLoop.Create(edges) }, XYZ.BasisZ, height);
        }

        public static Solid Box(XYZ min, XYZ max) =>
            Prism(new[] { min, new XYZ(max.X, min.Y, min.Z), new XYZ(max.X, max.Y, min.Z), new XYZ(min.X, max.Y, min.Z) }, max.Z - min.Z);

        // A straight wall along its line, from the line's height up.
        public static Wall Wall(Document doc, XYZ start, XYZ end, double width, double height, Level level = null, WallKind kind = WallKind.Basic)
        {
            WallType type = doc.Elements.OfType<WallType>().FirstOrDefault(t => t.Kind == kind && Math.Abs(t.Get<double>("Width") - width) < 1e-9)
                            ?? Add(doc, new WallType(), BuiltInCategory.OST_Walls, kind + " " + Math.Round(width * 304.8) + " mm");
            SetState(type, "Kind", kind);
            SetState(type, "Width", width);
            Wall w = Add(doc, new Wall(), BuiltInCategory.OST_Walls, type.Name);
            XYZ along = (end - start).Normalize();
            XYZ side = new XYZ(along.Y, -along.X, 0) * (width / 2);
            Load(doc, () =>
            {
                w.State["TypeId"] = type.Id;
                w.State["Width"] = width;
                w.State["Curve"] = Line.CreateBound(start, end);
                if (level != null) w.State["LevelId"] = level.Id;
                w.State["Shape"] = new List<GeometryObject> { Prism(new[] { start + side, end + side, end - side, start - side }, height) };
            });
            return w;
        }

        // A flat floor over the rectangle min..max (plan), its top at topElevation.
        public static Floor Floor(Document doc, XYZ min, XYZ max, double topElevation, double thickness, Level level = null)
        {
            Floor f = Add(doc, new Floor(), BuiltInCategory.OST_Floors, "Floor " + Math.Round(thickness * 304.8) + " mm");
            Load(doc, () =>
            {
                f.State["Thickness"] = thickness;
                if (level != null) f.State["LevelId"] = level.Id;
                f.State["Shape"] = new List<GeometryObject>
                {
                    Box(new XYZ(min.X, min.Y, topElevation - thickness), new XYZ(max.X, max.Y, topElevation))
                };
            });
            return f;
        }
    }
}

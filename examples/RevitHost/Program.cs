using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.StandIn;
using Autodesk.Revit.UI;
using MEPFilterManager;

// Does what Revit does for the add-in, on the stand-in (stubs/RevitAPI): starts it through its
// IExternalApplication, prints the ribbon it built, opens a small model and runs the command of the
// button named on the command line (its button name, its text or its class name).
static class Program
{
    const string Tab = "AT Tools";     // the add-in's ribbon tab

    [STAThread]
    static int Main(string[] args)
    {
        UIControlledApplication ribbon = new UIControlledApplication();
        try
        {
            Console.WriteLine("OnStartup: " + new App().OnStartup(ribbon));
        }
        catch (Exception ex)
        {
            Console.WriteLine("OnStartup stopped: " + ex.GetType().Name + " - " + ex.Message);
        }
        List<PushButton> buttons = new List<PushButton>();
        Console.WriteLine("Tab " + Tab);
        foreach (RibbonPanel panel in ribbon.GetRibbonPanels(Tab))
        {
            Console.WriteLine("  Panel " + panel.Name);
            foreach (PushButton b in panel.GetItems().OfType<PushButton>())
            {
                Console.WriteLine("    " + b.Name + " \"" + b.ItemText.Replace("\n", " ") + "\" -> " + b.ClassName);
                buttons.Add(b);
            }
        }
        if (args.Length == 0) return 0;

        Document doc = SmallModel(out View plan);
        UIApplication revit = ModelBuilder.Open(doc, plan);
        Assembly addin = typeof(App).Assembly;
        string wanted = string.Join(" ", args);
        string className = buttons.FirstOrDefault(b => b.Name == wanted || b.ItemText.Replace("\n", " ") == wanted)?.ClassName
                           ?? Types(addin).FirstOrDefault(t => t.Name == wanted || t.FullName == wanted)?.FullName;
        Type command = className == null ? null : addin.GetType(className);
        if (command == null || !typeof(IExternalCommand).IsAssignableFrom(command))
        {
            Console.WriteLine("No button or command '" + wanted + "'. Commands: "
                + string.Join(", ", Types(addin).Where(t => typeof(IExternalCommand).IsAssignableFrom(t) && !t.IsAbstract).Select(t => t.Name)));
            return 1;
        }
        string message = "";
        try
        {
            Result result = ((IExternalCommand)Activator.CreateInstance(command)).Execute(new ExternalCommandData(revit), ref message, new ElementSet());
            Console.WriteLine(command.Name + ": " + result + (message.Length > 0 ? " - " + message : ""));
            return result == Result.Failed ? 1 : 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine(command.Name + " stopped: " + ex.GetType().Name + " - " + ex.Message);
            return 1;
        }
    }

    // The add-in's classes that load here (where WPF doesn't run, the window classes don't).
    static IEnumerable<Type> Types(Assembly addin)
    {
        try { return addin.GetTypes(); }
        catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null); }
    }

    // A level, a plan, a 3D view and its type, a cold-water pipe run and a supply-air duct on their systems.
    static Document SmallModel(out View plan)
    {
        Document doc = ModelBuilder.NewDocument("Example");
        Level l1 = ModelBuilder.Level(doc, "L1", 0);
        plan = ModelBuilder.Plan(doc, "L1", l1);
        ModelBuilder.ThreeD(doc, "{3D}");
        ModelBuilder.ViewFamilyType(doc, ViewFamily.ThreeDimensional, "3D View");
        MEPSystemType cw = ModelBuilder.SystemType(doc, "Domestic Cold Water", MEPSystemClassification.DomesticColdWater, "DCW");
        MEPSystemType sa = ModelBuilder.SystemType(doc, "Supply Air", MEPSystemClassification.SupplyAir, "SA");
        double mm = 1 / 304.8;
        Element p1 = ModelBuilder.Pipe(doc, new XYZ(0, 0, 9), new XYZ(20, 0, 9), 50 * mm, cw, l1);
        Element p2 = ModelBuilder.Pipe(doc, new XYZ(20, 0, 9), new XYZ(20, 15, 9), 50 * mm, cw, l1);
        Element d1 = ModelBuilder.Duct(doc, new XYZ(0, 5, 10), new XYZ(30, 5, 10), 400 * mm, 250 * mm, sa, l1);
        ModelBuilder.System(doc, "DCW 1", cw, p1, p2);
        ModelBuilder.System(doc, "SA 1", sa, d1);
        return doc;
    }
}

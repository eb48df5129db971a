// Part of the Revit stand-in (stubs/RevitAPI, Revit can't be had here): what is joined to a run's end follows it when the run is moved.
namespace Autodesk.Revit.DB
{
    public partial class MEPCurve
    {
        // As Revit regenerates a moved run: a fitting or accessory joined to a moved end moves with it and the runs
        // joined to that fitting stretch to it; a run joined straight to the end stretches; anything else (a fixture,
        // equipment) keeps its place and the joint comes apart.
        internal void EndsMoved(Curve before)
        {
            if (before == null || Curve == null) return;
            HashSet<long> moved = new HashSet<long> { Id.Value };
            for (int i = 0; i < 2; i++)
            {
                XYZ delta = Curve.GetEndPoint(i) - before.GetEndPoint(i);
                if (delta.GetLength() > 1e-9) Drag(this, i, delta, moved);
            }
        }

        static void Drag(Element from, int index, XYZ delta, HashSet<long> moved)
        {
            foreach (Link l in Connectors.Links(from, index))
            {
                Element other = from.Document.GetElement(new ElementId(l.Owner));
                if (other == null || !moved.Add(l.Owner)) continue;
                if (other is MEPCurve run && l.Index < 2 && run.Curve is Line line)
                {
                    XYZ a = line.GetEndPoint(0), b = line.GetEndPoint(1);
                    run.Set("Curve", l.Index == 0 ? Line.CreateBound(a + delta, b) : Line.CreateBound(a, b + delta));
                }
                else if (other is FamilyInstance fi && fi.Bic is BuiltInCategory.OST_PipeFitting or BuiltInCategory.OST_DuctFitting
                         or BuiltInCategory.OST_PipeAccessory or BuiltInCategory.OST_DuctAccessory && fi.Location is LocationPoint at)
                {
                    at.Point += delta;
                    foreach (Connector c in Connectors.All(fi).Where(c => c.Index != l.Index).ToList()) Drag(fi, c.Index, delta, moved);
                }
                else
                {
                    moved.Remove(l.Owner);
                    Connectors.SetLinks(from, index, Connectors.Links(from, index).Where(x => x != l).ToList());
                    Connectors.SetLinks(other, l.Index, Connectors.Links(other, l.Index).Where(x => x.Owner != from.Id.Value).ToList());
                }
            }
        }
    }
}

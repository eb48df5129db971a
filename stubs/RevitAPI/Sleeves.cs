// Part of the Revit stand-in (stubs/RevitAPI, Revit can't be had here): face references of host objects and linked models.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB
{
    // A reference to a geometry object of an element (here: a face of its solids).
    public partial class Reference
    {
        internal Element OnElement;
        internal GeometryObject Target;

        internal Reference(Element element, GeometryObject target)
        {
            OnElement = element;
            Target = target;
        }
    }

    public static partial class HostObjectUtils
    {
        // The faces of the host's solids that look up (a sloped slab's top included).
        public static IList<Reference> GetTopFaces(HostObject hostObject)
        {
            List<Reference> tops = new List<Reference>();
            foreach (GeometryObject g in hostObject.Shape())
                if (g is Solid s)
                    foreach (PlanarFace f in s.GetPlanarFaces())
                        if (f.FaceNormal.Z > 1.0e-9) tops.Add(new Reference(hostObject, f));
            return tops;
        }
    }

    public partial class Element
    {
        public GeometryObject GetGeometryObjectFromReference(Reference reference)
        {
            if (reference == null || reference.OnElement != this)
                throw new Exceptions.ArgumentException("The reference does not belong to this element.");
            return reference.Target;
        }
    }
}

namespace Autodesk.Revit.StandIn
{
    public static partial class ModelBuilder
    {
        // A Revit link of another document placed by the transform (null: where it was); a null document is an unloaded link.
        public static RevitLinkInstance Link(Document doc, Document linked, Transform transform = null)
        {
            RevitLinkInstance link = Add(doc, new RevitLinkInstance(), BuiltInCategory.OST_RvtLinks, linked?.Title);
            if (linked != null) SetState(link, "LinkDocument", linked);
            if (transform != null) SetState(link, "Transform", transform);
            return link;
        }
    }
}

// Part of the Revit stand-in (stubs/RevitAPI): Revit can't be had here. The section box of a 3D view.
namespace Autodesk.Revit.DB
{
    public partial class View3D
    {
        // As in Revit: the box is kept as a copy and setting it turns the section box on.
        public void SetSectionBox(BoundingBoxXYZ boundingBoxXYZ)
        {
            if (IsTemplate) throw new Exceptions.InvalidOperationException("The view is a view template.");
            XYZ min = boundingBoxXYZ.Min, max = boundingBoxXYZ.Max;
            if (!(min.X < max.X && min.Y < max.Y && min.Z < max.Z)) throw new Exceptions.ArgumentException("Bounding box cannot be empty.");
            Set("SectionBox", new BoundingBoxXYZ { Min = min, Max = max, Transform = boundingBoxXYZ.Transform });
            IsSectionBoxActive = true;
        }

        public BoundingBoxXYZ GetSectionBox()
        {
            BoundingBoxXYZ b = Get<BoundingBoxXYZ>("SectionBox");
            return b == null ? null : new BoundingBoxXYZ { Min = b.Min, Max = b.Max, Transform = b.Transform };
        }
    }
}

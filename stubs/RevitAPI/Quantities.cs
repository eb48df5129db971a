// Part of the Revit stand-in (stubs/RevitAPI: Revit is a host program that can't be had here): what Quantities reads.

namespace Autodesk.Revit.DB
{
    // An element in a design option holds the option's id in State "DesignOption".
    public partial class DesignOption
    {
        public bool IsPrimary => Get<bool>("IsPrimary");
    }

    // A phase: an element's PHASE_CREATED / PHASE_DEMOLISHED names one.
    public partial class Phase : Element { }
}

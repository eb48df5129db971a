/*
 * Mutable record for one element's insulation result. Host is a public field that stays
 * InvalidElementId until set, and the rest are properties.
 */
using Autodesk.Revit.DB;

namespace MEPFilterManager;

public class InsulationRow
{
    public long Element { get; set; }

    public ElementId Host = ElementId.InvalidElementId;

    public string Category { get; set; } = "";

    public string System { get; set; } = "";

    public double SizeMm { get; set; }

    public string Action { get; set; } = "";

    public string Detail { get; set; } = "";

    public int Rule { get; set; }
}

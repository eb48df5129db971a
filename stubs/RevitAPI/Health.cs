// Part of the Revit stand-in (stubs/RevitAPI, Revit can't be had here): what Model Health reads of families and imports.
namespace Autodesk.Revit.DB
{
    public partial class Family
    {
        public bool IsInPlace => Get<bool>("InPlace");

        public ISet<ElementId> GetFamilySymbolIds() =>
            new HashSet<ElementId>(Document.Elements.OfType<FamilySymbol>().Where(s => s.Get<ElementId>("Family") == Id).Select(s => s.Id));
    }

    public partial class ImportInstance
    {
        public bool IsLinked => Get<bool>("Linked");
    }
}

// Part of the Revit stand-in (stubs/RevitAPI: Revit is a host program that can't be had here): what Check Connections reads.
namespace Autodesk.Revit.DB
{
    public partial class FamilyInstance
    {
        // The system type parameter of a pipe or duct fitting or accessory (none for other families).
        BuiltInParameter SystemTypeParameter =>
            Bic is BuiltInCategory.OST_PipeFitting or BuiltInCategory.OST_PipeAccessory ? BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM
            : Bic is BuiltInCategory.OST_DuctFitting or BuiltInCategory.OST_DuctAccessory ? BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM
            : BuiltInParameter.INVALID;

        // An MEP family's system classification is its connectors' ("" when none has one); its system type is that of
        // the curve it is connected to (no value when none is).
        internal override bool Computed(BuiltInParameter bip, out object value)
        {
            if (bip == SystemTypeParameter && Get<bool>("Mep"))
            {
                value = Connectors.All(this).SelectMany(c => c.AllRefs).Select(r => (r.Owner as MEPCurve)?.SystemTypeElement()?.Id).FirstOrDefault(id => id != null);
                return true;
            }
            if (bip != BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM || !Get<bool>("Mep")) return base.Computed(bip, out value);
            value = string.Join(",", Connectors.All(this).Select(c => c.Carried)
                .Where(k => k != MEPSystemClassification.UndefinedSystemClassification).Distinct().Select(MEPSystemType.Label));
            return true;
        }
    }

    public partial class Connector
    {
        // A connector of no classification of its own (a fitting's) carries that of what it is connected to.
        internal MEPSystemClassification Carried => Classification != MEPSystemClassification.UndefinedSystemClassification
            ? Classification : AllRefs.Select(r => r.Classification).FirstOrDefault();
    }
}

// Part of the Revit stand-in (stubs/RevitAPI: Revit is a host program that can't be had here): what Check Connections reads.
namespace Autodesk.Revit.DB
{
    public partial class FamilyInstance
    {
        // An MEP family's system classification is its connectors' ("" when none has one).
        internal override bool Computed(BuiltInParameter bip, out object value)
        {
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

// Part of the Revit stand-in (stubs/RevitAPI: Revit is a host program that can't be had here): tags, references,
// default family types, crop boxes and locked 3D views. A tag is owned by its view and keeps the ids it tags in
// State "Tagged", so deleting a tagged element deletes its tags (Document.Delete).
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB
{
    public partial class Reference
    {
        public Reference(Element element) { ElementId = element.Id; }
        public ElementId ElementId { get; }
    }

    public partial class IndependentTag : Element
    {
        public static IndependentTag Create(Document document, ElementId symbolId, ElementId ownerDBViewId, Reference referenceToTag,
                                            bool addLeader, TagOrientation tagOrientation, XYZ pnt)
        {
            if (!(document.GetElement(ownerDBViewId) is View view) || view.IsTemplate)
                throw new Exceptions.ArgumentException("The view cannot hold tags.");
            if (!(document.GetElement(symbolId) is FamilySymbol type) || !type.Bic.ToString().EndsWith("Tags"))
                throw new Exceptions.ArgumentException("The type is not a tag type.");
            Element host = document.GetElement(referenceToTag.ElementId);
            if (host == null || !view.Shows(host)) throw new Exceptions.ArgumentException("The reference cannot be tagged in this view.");
            IndependentTag tag = document.Add(new IndependentTag { Bic = type.Bic });
            tag.Set("TypeId", symbolId);
            tag.Set("OwnerViewId", ownerDBViewId);
            tag.Set("Tagged", new List<ElementId> { host.Id });
            tag.Set("HasLeader", addLeader);
            tag.Set("Orientation", tagOrientation);
            tag.Set("Head", pnt);
            return tag;
        }

        public XYZ TagHeadPosition => Get<XYZ>("Head");
        public bool HasLeader => Get<bool>("HasLeader");
        public TagOrientation TagOrientation => Get<TagOrientation>("Orientation");
        public ICollection<ElementId> GetTaggedLocalElementIds() => new List<ElementId>(Get<List<ElementId>>("Tagged") ?? new List<ElementId>());
    }

    public partial class Document
    {
        public ElementId GetDefaultFamilyTypeId(ElementId familyCategoryId)
        {
            ElementId id = Get<ElementId>("DefaultFamilyType:" + familyCategoryId.Value);
            return id != null && GetElement(id) != null ? id : ElementId.InvalidElementId;
        }
    }

    public partial class View
    {
        public BoundingBoxXYZ CropBox
        {
            get
            {
                BoundingBoxXYZ b = Get<BoundingBoxXYZ>("CropBox");
                return b == null ? null : new BoundingBoxXYZ { Min = b.Min, Max = b.Max, Transform = b.Transform };
            }
        }
    }

    public partial class View3D
    {
        public bool IsLocked => Get<bool>("Locked");
    }
}

namespace Autodesk.Revit.StandIn
{
    public static partial class ModelBuilder
    {
        // The type Revit would place for the category (the last one placed by hand).
        public static void DefaultType(Document doc, ElementType type) =>
            Load(doc, () => doc.Set("DefaultFamilyType:" + (long)type.Bic, type.Id));

        // Turns the crop region on, the box in the view's own coordinates (to the model by its transform).
        public static void Crop(View view, BoundingBoxXYZ box)
        {
            SetState(view, "CropBox", new BoundingBoxXYZ { Min = box.Min, Max = box.Max, Transform = box.Transform });
            SetState(view, "CropActive", true);
        }
    }
}

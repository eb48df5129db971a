/*
 * Data types and the entry command for the riser diagram tool. RiserOptions holds the diagram
 * settings, RiserTextType is a selectable text style, and RiserRow is one table row of riser data.
 * The command itself only names the tool and creates a RiserWindow for the active document.
 */
using System.Collections.Generic;



using System.Xml.Serialization;

using Autodesk.Revit.Attributes;

using Autodesk.Revit.DB;

using Autodesk.Revit.UI;



namespace MEPFilterManager

{
    public class RiserOptions

    {

        public string ViewName = "";

        public bool NewView;

        public int Scale = 100;

        public List<string> Systems = new List<string>();

        /// <summary>
        /// Minimum riser height, in metres.
        /// </summary>
        public double MinHeightM = 1.0;

        public ElementId TextTypeId;

        /// <summary>Level NAMES the diagram must not show as lines.</summary>

        public List<string> LevelsOff = new List<string>();

    }



    public class RiserTextType

    {

        public ElementId Id;

        public string Name;

        public double SizeMm;

        /// <summary>
        /// Display text for the type list: the name, two spaces, then the size in millimetres to
        /// one decimal.
        /// </summary>
        public override string ToString() { return Name + "  (" + Mep.Num(SizeMm, 1) + " mm)"; }

    }



    public class RiserRow

    {

        public string Mark { get; set; }

        public string System { get; set; }

        public string Size { get; set; }

        public double BottomM { get; set; }

        public double TopM { get; set; }

        public double HeightM { get; set; }

        public int Pipes { get; set; }

        public int Branches { get; set; }

        /// <summary>
        /// Elements that make up this row.
        /// </summary>
        public List<ElementId> Ids = new List<ElementId>();

        public string BottomText { get { return RiserEngine.Elevation(BottomM); } }

        public string TopText { get { return RiserEngine.Elevation(TopM); } }

        /// <summary>
        /// Invariant culture keeps a dot as the separator on every locale, so 3.456 shows as
        /// "3.46".
        /// </summary>
        public string HeightText { get { return HeightM.ToString("0.00", global::System.Globalization.CultureInfo.InvariantCulture); } }

    }

    /// <summary>
    /// Manual mode lets the tool open its own transactions.
    /// </summary>
    [Transaction(TransactionMode.Manual)]

    public class RiserCommand : ToolsCommandBase

    {

        protected override string Tool { get { return "Riser Diagram"; } }

        protected override ToolWindowBase Create(UIDocument uidoc) { return new RiserWindow(uidoc); }

    }

}

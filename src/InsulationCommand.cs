/*
 * Revit command that opens an InsulationWindow for the active document through the shared
 * ToolsCommandBase flow.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace MEPFilterManager;

[Transaction(TransactionMode.Manual)]
public class InsulationCommand : ToolsCommandBase
{
    protected override string Tool => "Insulation";
    protected override ToolWindowBase Create(UIDocument uidoc) => new InsulationWindow(uidoc);
}

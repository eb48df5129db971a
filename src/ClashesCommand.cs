/*
 * Supplies the shared command base with a tool name and a factory for the clashes window.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

namespace MEPFilterManager
{
    /// <summary>
    /// In manual mode Revit opens no transaction, so any model edits must start their own.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ClashesCommand : ToolsCommandBase
    {
        protected override string Tool => "Navis Clashes";

        protected override ToolWindowBase Create(UIDocument uidoc)
        {
            return new ClashesWindow(uidoc);
        }
    }
}

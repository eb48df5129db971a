/*
 * Defines a Revit command, run in manual transaction mode, that supplies the tool name "Auto Tag"
 * and builds a TagsWindow for the given document.
 */
using Autodesk.Revit.Attributes;

namespace MEPFilterManager;

/// <summary>
/// In manual mode Revit opens no transaction itself, so any model change must start its own.
/// </summary>
[TransactionAttribute(TransactionMode.Manual)]
public class TagsCommand : ToolsCommandBase
{
    protected override string Tool => "Auto Tag";
    protected override ToolWindowBase Create(Autodesk.Revit.UI.UIDocument uidoc) => new TagsWindow(uidoc);
}

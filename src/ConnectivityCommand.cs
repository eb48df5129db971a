using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;


namespace MEPFilterManager
{

[Transaction(TransactionMode.Manual)]
public class ConnectivityCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {

        // A failed license check returns Cancelled, so Revit ends the command without reporting an
        // error.
        if (!Licensing.Ensure("Check Connections", commandData.Application.MainWindowHandle))
			{
            return Result.Cancelled;
			}


        // With no project the command fails; message is passed by reference so the helper can set
        // Revit's error text.
        if (RevitCommon.Project(commandData, ref message) == null)
{
return Result.Failed;

}



        ConnectivityHost.Show(commandData.Application);
        return Result.Succeeded;
    }
}
}

/*
 * External command from the Nice3point toolkit, declared with manual transaction mode.
 */
using Autodesk.Revit.Attributes;
using Nice3point.Revit.Toolkit.External;

namespace SynthesisCockpit.Commands;

[Transaction(TransactionMode.Manual)]
public class StartupCommand : ExternalCommand
{
    public override void Execute()
    {
    }
}

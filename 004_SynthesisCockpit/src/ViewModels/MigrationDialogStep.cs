/*
 * Migration dialog steps in declared order: Preflight, Running, Report.
 */
namespace SynthesisCockpit.ViewModels;

public enum MigrationDialogStep
{
    Preflight,
    Running,
    Report
}

/*
 * Swap result: Swapped, Created, FileInUse or Failed.
 */
namespace SynthesisCockpit.Services.Cloud.Logic.LotModels;

public enum SwapOutcome
{
    Swapped,
    Created,
    FileInUse,
    Failed
}

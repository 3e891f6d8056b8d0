/*
 * Model row kind: Published (the default) or Untracked.
 */
namespace SynthesisCockpit.Services.Cloud.Logic.LotModels;

public enum ModelRowKind
{
    Published,
    Untracked
}

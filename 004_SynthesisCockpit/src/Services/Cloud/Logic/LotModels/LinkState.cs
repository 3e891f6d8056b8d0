/*
 * Link state: NotLinked (the default), Linked, or LinkedElsewhere.
 */
namespace SynthesisCockpit.Services.Cloud.Logic.LotModels;

public enum LinkState
{
    NotLinked,
    Linked,
    LinkedElsewhere
}

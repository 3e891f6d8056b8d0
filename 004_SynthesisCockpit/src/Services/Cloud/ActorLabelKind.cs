namespace SynthesisCockpit.Services.Cloud;

/// <summary>
/// Kind of label shown for an actor.
/// </summary>
internal enum ActorLabelKind
{
    Unknown,
    Me,
    Removed,
    Named
}

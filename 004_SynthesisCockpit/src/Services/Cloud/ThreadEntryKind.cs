/*
 * Thread entry kind: Message (the default) or Event.
 */
namespace SynthesisCockpit.Services.Cloud;

public enum ThreadEntryKind
{
    Message,
    Event
}

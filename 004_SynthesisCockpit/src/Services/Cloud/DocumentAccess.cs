/*
 * Access level of a document; NotBound is the default value.
 */
namespace SynthesisCockpit.Services.Cloud;

internal enum DocumentAccess
{
    NotBound,
    NotMember,
    Owner,
    Foreign,
    Unknown,
    Declined
}

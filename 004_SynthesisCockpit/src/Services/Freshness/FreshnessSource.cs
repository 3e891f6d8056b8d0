/*
 * Freshness source: Unknown (the default), Link or ActiveDoc.
 */
namespace SynthesisCockpit.Services.Freshness;

public enum FreshnessSource
{
    Unknown,
    Link,
    ActiveDoc
}

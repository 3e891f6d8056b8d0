/*
 * Action offered for a model: Download, Link or Replace.
 */
namespace SynthesisCockpit.Services.Cloud.Logic.LotModels;

public enum ModelAction
{
    Download,
    Link,
    Replace
}

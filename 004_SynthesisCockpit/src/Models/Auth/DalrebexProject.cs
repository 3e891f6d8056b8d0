namespace SynthesisCockpit.Models.Auth;

/// <summary>A project known to the Cockpit session.</summary>
public class DalrebexProject
{
    public string Id { get; set; }
    public string Name { get; set; }
}

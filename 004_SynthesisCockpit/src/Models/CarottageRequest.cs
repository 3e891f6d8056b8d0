namespace SynthesisCockpit.Models;

/// <summary>Core-drilling request attached to a field check (no field is read yet).</summary>
public class CarottageRequest
{
}

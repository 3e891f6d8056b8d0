using System.IO;
using System.Reflection;
using Serilog;

namespace Production.Services.Data.Mock;

/// <summary>
/// Reads the embedded mock check-in schema documents. Two profiles: the
/// neutral default (every other mock project) and SkyTower's extended form.
/// If a resource is missing or unreadable the reader logs a warning and
/// returns <c>null</c>.
/// </summary>
internal static class MockCheckInSchemas
{
    public const string SpaceResource = "Production.Mock.checkin-schema.json";
    public const string ProjectResource = "Production.Mock.checkin-schema-skytower.json";

    /// <summary>The raw JSON text of the embedded resource, or null if it is not embedded.</summary>
    public static string? Read(string resourceName)
    {
        try
        {
            // Resources are looked up in the assembly that holds this class, by their full
            // manifest name.
            var assembly = typeof(MockCheckInSchemas).GetTypeInfo().Assembly;
            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream is null)
            {
                Log.Warning("Mock check-in schema {Resource} is not embedded in {Assembly}", resourceName, assembly.FullName);
                return null;
            }
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Mock check-in schema {Resource} could not be read", resourceName);
            return null;
        }
    }
}

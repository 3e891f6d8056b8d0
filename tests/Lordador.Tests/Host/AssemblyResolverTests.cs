using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using Lordador.Host;

namespace Lordador.Tests.Host;

/// <summary>AssemblyResolver.Wire: a dependency that is only in lib/ next to Lordador.Host.dll
/// loads by name; a satellite loads only from lib/&lt;culture&gt;/.</summary>
public class AssemblyResolverTests : IDisposable
{
    private readonly string _lib = Path.Combine(Path.GetDirectoryName(typeof(AssemblyResolver).Assembly.Location)!, "lib");
    private readonly string _name = "ProbeFixture" + Guid.NewGuid().ToString("N");

    public AssemblyResolverTests() => AssemblyResolver.Wire();

    public void Dispose()
    {
        try { Directory.Delete(_lib, recursive: true); } catch { }
    }

    /// <summary>Writes a minimal assembly named <paramref name="name"/> to <paramref name="path"/>.</summary>
    private static void WriteAssembly(AssemblyName name, string path)
    {
        var builder = new PersistedAssemblyBuilder(name, typeof(object).Assembly);
        builder.DefineDynamicModule(name.Name!).DefineType("Fixture", TypeAttributes.Public).CreateType();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        builder.Save(path);
    }

    [Fact]
    public void DependencyInLib_LoadsByName()
    {
        var path = Path.Combine(_lib, _name + ".dll");
        WriteAssembly(new AssemblyName(_name), path);

        var loaded = Assembly.Load(new AssemblyName(_name));

        Assert.Equal(Path.GetFullPath(path), loaded.Location);
    }

    [Fact]
    public void Satellite_LoadsFromItsCultureFolderOnly()
    {
        var satellite = new AssemblyName(_name + ".resources") { CultureInfo = new CultureInfo("fr") };
        // A flat copy is not a satellite location: nothing resolves it.
        WriteAssembly(satellite, Path.Combine(_lib, satellite.Name + ".dll"));
        Assert.Throws<FileNotFoundException>(() => Assembly.Load(satellite));

        var path = Path.Combine(_lib, "fr", satellite.Name + ".dll");
        WriteAssembly(satellite, path);
        Assert.Equal(Path.GetFullPath(path), Assembly.Load(satellite).Location);
    }
}

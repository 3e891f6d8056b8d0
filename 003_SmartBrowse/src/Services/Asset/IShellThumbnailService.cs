using System.Threading.Tasks;
using System.Windows.Media;

namespace SmartBrowse.Services.Asset;

/// <summary>
/// Miniatura nativa del shell de Windows (la misma que ves en el Explorador) para
/// cualquier tipo de archivo — incluida la miniatura embebida propia de los .rfa.
/// Se cachea por ruta + fecha de modificación, así que sólo se consulta el shell la
/// primera vez que se ve cada archivo; notablemente más rápido que leer el .rfa.
/// </summary>
public interface IShellThumbnailService
{
    /// <summary>
    /// Size is the requested edge in pixels, 96 by default; null means no thumbnail was obtained.
    /// </summary>
    Task<ImageSource?> GetThumbnailAsync(string filePath, int size = 96);
}

using System.Collections.Generic;

namespace SmartBrowse.Services.Export;

/// <summary>
/// Genera PNGs de los gráficos del dashboard para incrustarlos en el Excel del
/// inventario. Se dibuja en memoria (sin WPF) a un <c>System.Drawing.Bitmap</c> y se
/// devuelve como bytes PNG listos para `worksheet.AddPicture(stream)` de ClosedXML.
/// </summary>
public interface IChartImageRenderer
{
    /// <summary>Panel izquierdo: donut (% por disciplina) + leyenda, PNG cuadrado de <paramref name="sizePx"/>.</summary>
    byte[] RenderDonut(IReadOnlyList<ChartSlice> slices, int sizePx);

    /// <summary>Panel derecho: barras horizontales con valor al borde, ordenadas como vienen.</summary>
    byte[] RenderBars(IReadOnlyList<ChartSlice> bars, int widthPx, int heightPx);
}

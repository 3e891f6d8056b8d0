using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Autodesk.Revit.DB;
using SynthesisCockpit.Helpers;
using SynthesisCockpit.Services.Cloud;

namespace SynthesisCockpit.Services;

/// <summary>
/// Reads, on the Revit thread, the preview image of each named family type in the active
/// document and which of the names the document holds; hands the result back on the WPF thread.
/// </summary>
public static class FamilyPreviewReader
{
    public sealed class Result
    {
        public bool HasDocument { get; set; }
        public string DocumentKey { get; set; }
        public Dictionary<string, ImageSource> Previews { get; } = new(StringComparer.OrdinalIgnoreCase);
        public ISet<string> Present { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Identity of a document for "did the previews change" checks; null without one.</summary>
    public static string KeyFor(Document doc) => doc == null ? null : DocumentIdentity.SessionKey(doc);

    public static void ReadAsync(IEnumerable<string> names, Action<Result> onDone)
    {
        var wanted = names?.ToList() ?? new List<string>();
        RevitContextService.InvokeOnRevitThread(uiapp =>
        {
            var result = new Result();
            try
            {
                var doc = uiapp.ActiveUIDocument?.Document;
                if (doc != null)
                {
                    result.HasDocument = true;
                    result.DocumentKey = KeyFor(doc);
                    var symbols = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                        .Where(s => wanted.Contains(s.FamilyName, StringComparer.OrdinalIgnoreCase))
                        .GroupBy(s => s.FamilyName, StringComparer.OrdinalIgnoreCase);
                    foreach (var g in symbols)
                    {
                        result.Present.Add(g.Key);
                        using var bmp = g.First().GetPreviewImage(new System.Drawing.Size(128, 128));
                        if (bmp != null) result.Previews[g.Key] = GdiInterop.ToBitmapSource(bmp);
                    }
                }
            }
            catch (Exception ex) { LogService.Warning("FamilyPreviewReader: {Message}", ex.Message); }
            RevitContextService.WpfDispatch.BeginInvoke(() => onDone?.Invoke(result));
        });
    }
}

using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace Production.Services.Data.Bcfzip;

/// One loading for every BCF XML read. A doctype is refused, no external resource can be
/// named, comments and processing instructions are not data, and neither the size of the
/// document nor the number of its elements nor their depth is set by the file.
internal static class SafeXml
{
    /// <summary>
    /// Depth is counted from 1 at the root element, so 64 allows 64 nested levels.
    /// </summary>
    internal const int MaxDepth = 64;
    internal const int MaxElements = 1_000_000;

    /// Document too large, too deep, with too many elements or with a doctype is simply not
    /// that XML: the caller falls back.
    public static XDocument TryLoad(byte[] bytes, long maxChars)
        => TryLoad(bytes, maxChars, MaxDepth, MaxElements);

    internal static XDocument TryLoad(byte[] bytes, long maxChars, int maxDepth, int maxElements)
    {
        // A prohibited DTD makes the reader throw, which ends as null below.
        // MaxCharactersInDocument also bounds the counting pass.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersFromEntities = 1024,
            MaxCharactersInDocument = maxChars,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
            CheckCharacters = false,
            CloseInput = true,
        };
        try
        {
            using (var counting = new MemoryStream(bytes, false))
            using (var reader = XmlReader.Create(counting, settings))
            {
                var elements = 0;
                // This first pass keeps no nodes, so an oversized document is refused before any
                // tree is allocated.
                while (reader.Read())
                {
                    if (reader.NodeType != XmlNodeType.Element) continue;
                    elements++;
                    // XmlReader.Depth is 0 at the root, hence the +1.
                    if (elements > maxElements || reader.Depth + 1 > maxDepth) return null;
                }
            }
            // The document is built only after the counting pass has passed.
            using (var stream = new MemoryStream(bytes, false))
            using (var reader = XmlReader.Create(stream, settings))
            {
                return XDocument.Load(reader, LoadOptions.None);
            }
        }
        catch (XmlException) { return null; }
        catch (InvalidOperationException) { return null; }
        catch (System.ArgumentException) { return null; }
    }
}

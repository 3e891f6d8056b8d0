using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SmartBrowse.EventHandlers.Base;
using SmartBrowse.Models;

namespace SmartBrowse.EventHandlers
{
    /// <summary>Request: RFA paths to introspect for type names + metadata.</summary>
    public sealed class ExtractLibraryMetadataRequest
    {
        public List<string> Paths { get; set; } = new();
    }

    /// <summary>Result: the read metadata atoms (one per path, in order).</summary>
    public sealed class ExtractLibraryMetadataResult
    {
        public List<RfaPartAtom> Items { get; set; } = new();
    }

    /// <summary>
    /// Reads each RFA's part-atom XML via <c>ExtractPartAtomFromFamilyFile</c> to recover Revit
    /// TYPE NAMES and part metadata without ever opening the family. Runs on the Revit main thread.
    /// Stateless per request. Each item is isolated — one bad file can't sink the batch.
    /// </summary>
    public sealed class ExtractLibraryMetadataEventHandler : RevitEventHandlerBase<ExtractLibraryMetadataRequest, ExtractLibraryMetadataResult>
    {
        public override Type RequestType => typeof(ExtractLibraryMetadataRequest);

        public override string GetName() => "SmartBrowse.ExtractLibraryMetadata";

        protected override ExtractLibraryMetadataResult ExecuteCore(UIApplication app, ExtractLibraryMetadataRequest req)
        {
            var result = new ExtractLibraryMetadataResult();
            // A null request or a null path list yields an empty result, not an error.
            if (req?.Paths == null) return result;

            var revit = app.Application;

            // Exactly one entry is added per input path in input order, so Items[i] matches
            // Paths[i]; duplicate paths give duplicate entries.
            foreach (var path in req.Paths)
            {
                var entry = new RfaPartAtom { FilePath = path };
                string tempXml = null;
                try
                {
                    // A fresh GUID name per file means concurrent or repeated runs never read
                    // another call's XML.
                    tempXml = Path.Combine(Path.GetTempPath(), "smartbrowse_" + Guid.NewGuid().ToString("N") + ".xml");

                    revit.ExtractPartAtomFromFamilyFile(path, tempXml);

                    // If the extract call returns without writing the file, the entry is marked
                    // "extract-failed" instead of throwing.
                    if (File.Exists(tempXml))
                        ParsePartAtom(tempXml, entry);
                    else
                        entry.Error = "extract-failed";

                    // The version is read even after a failed extract; a parse exception skips it
                    // and leaves only Error set.
                    entry.Version = TryReadVersion(path);
                }
                catch (Exception ex)
                {
                    // Any exception is kept on that entry, and the loop moves on to the next path.
                    entry.Error = ex.Message;
                }
                finally
                {
                    // The finally block deletes the temp XML on both success and failure.
                    if (tempXml != null)
                    {
                        try { if (File.Exists(tempXml)) File.Delete(tempXml); }
                        catch { /* SAFETY: temp cleanup failure is non‑fatal */ }
                    }
                }
                result.Items.Add(entry);
            }
            return result;
        }

        /// <summary>
        /// Parses a temp part-atom.xml into the entry: category (via &lt;category&gt; with scheme containing
        /// "grouping", else the first category element) and the distinct non‑empty &lt;part&gt;/&lt;title&gt;
        /// values as type names. Namespace-blind: matches by LocalName. Pure read.
        /// </summary>
        private static void ParsePartAtom(string xmlPath, RfaPartAtom entry)
        {
            var doc = XDocument.Load(xmlPath);

            // categories: <category> element with a "term" attribute or child element; scheme attribute
            // (or a child <scheme>) may contain "grouping".
            string firstCategory = null;
            foreach (var cat in doc.Descendants().Where(e => e.Name.LocalName == "category"))
            {
                // The term attribute wins over a child term element; whitespace-only terms are
                // skipped.
                var term = (string)cat.Attribute("term") ?? cat.Elements().FirstOrDefault(x => x.Name.LocalName == "term")?.Value;
                if (string.IsNullOrWhiteSpace(term)) continue;
                var scheme = (string)cat.Attribute("scheme") ?? cat.Elements().FirstOrDefault(x => x.Name.LocalName == "scheme")?.Value;
                // The first category whose scheme contains "grouping" (in any case) wins and stops
                // the scan; otherwise the first category with a term is used.
                if (scheme != null && scheme.IndexOf("grouping", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    entry.Category = term.Trim();
                    break; // preferred grouping category found
                }
                if (firstCategory == null) firstCategory = term.Trim();
            }
            // Category is not cleared beforehand, so a value already on the entry stays when no
            // grouping category is found.
            if (string.IsNullOrEmpty(entry.Category) && firstCategory != null)
                entry.Category = firstCategory;

            // type names: non-empty <part><title>…</title></part> values, distinct.
            var typeNames = doc.Descendants()
                .Where(e => e.Name.LocalName == "part")
                .Select(p => p.Elements().FirstOrDefault(x => x.Name.LocalName == "title")?.Value)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => s.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            entry.TypeNames = typeNames;
        }

        /// <summary>Reads the Revit version from the RFA header via <see cref="BasicFileInfo"/> (e.g. year token).
        /// Defensive — returns "" on any failure.</summary>
        private static string TryReadVersion(string path)
        {
            try
            {
                var info = BasicFileInfo.Extract(path);
                var version = info?.Format ?? string.Empty;
                // The first 20xx run in the format string is taken, e.g. "Autodesk Revit 2023"
                // gives "2023"; with no match the result is empty.
                var m = YearToken.Match(version);
                return m.Success ? m.Value : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static readonly Regex YearToken = new Regex(@"20\d{2}", RegexOptions.Compiled);
    }
}

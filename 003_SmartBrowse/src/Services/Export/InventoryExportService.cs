/*
 * Builds Excel workbooks with ClosedXML from loaded-family, asset, project-family and
 * manufacturer-download records, and saves each one to the given path. Each public export method
 * follows the same path: null input becomes an empty array, the workbook default font is set, a
 * dashboard sheet may be added, and then one or two data sheets get a bold teal header row, sorted
 * rows, an autofilter, a frozen header and fixed column widths. Dashboards appear only when a
 * chart renderer was injected. They compute counts and top-eight groupings, hand them to the
 * renderer, and embed the returned PNG bytes at half scale. Every sheet name, header and caption
 * is resolved from a localization key through L.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using ClosedXML.Excel.Drawings;
using Lordador.UI.Helpers;
using SmartBrowse.Models;
using SmartBrowse.UI.ViewModels.Common;

namespace SmartBrowse.Services.Export;

public sealed class InventoryExportService : IInventoryExportService
{
	private const string FontName = "Inter";

	private const string TealHex = "#00C9A7";

	private const string HeaderHex = "#1A1A2E";

	private readonly IChartImageRenderer _charts;

	/// <summary>
	/// The renderer is optional. When it is null, both dashboard builders return at once, so the
	/// workbook holds only the data sheets.
	/// </summary>
	public InventoryExportService(IChartImageRenderer charts = null)
	{
		_charts = charts;
	}

	public void Export(IReadOnlyList<LoadedFamilyRecord> families, string filePath)
	{
		// A null list is treated as empty, so the workbook is still saved with its header rows and
		// no data.
		families = families ?? System.Array.Empty<LoadedFamilyRecord>();
		using XLWorkbook wb = new XLWorkbook();
		wb.Style.Font.FontName = FontName;
		wb.Style.Font.FontSize = 11.0;
		// The dashboard is built before any data sheet is added, so when it exists it comes first
		// in tab order.
		BuildInternalDashboard(wb, families);
		IXLWorksheet ws = wb.AddWorksheet(L("Inv_SheetName"));
		ws.Cell(1, 1).Value = L("Inv_Category");
		ws.Cell(1, 2).Value = L("Inv_Family");
		ws.Cell(1, 3).Value = L("Inv_Types");
		ws.Cell(1, 4).Value = L("Inv_Instances");
		IXLRange range = ws.Range(1, 1, 1, 4);
		range.Style.Font.Bold = true;
		range.Style.Font.FontColor = XLColor.White;
		range.Style.Fill.BackgroundColor = XLColor.FromHtml(TealHex);
		range.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
		ws.Row(1).Height = 22.0;
		// Rows must be ordered by category first so that each category's families sit in
		// consecutive rows; the outline grouping below depends on that adjacency.
		List<LoadedFamilyRecord> sorted = families
			.OrderBy((LoadedFamilyRecord f) => f.Category, System.StringComparer.CurrentCultureIgnoreCase)
			.ThenBy((LoadedFamilyRecord f) => f.Name, System.StringComparer.CurrentCultureIgnoreCase)
			.ToList();
		int row = 2;
		int groupStart = row;
		string previousCategory = null;
		foreach (LoadedFamilyRecord family in sorted)
		{
			// A block closes when the category string differs from the previous row's, and the
			// finished block spans groupStart to row - 1. For categories A, A, B starting at row
			// 2, reaching B at row 4 groups rows 2–3.
			if (previousCategory != null && family.Category != previousCategory)
			{
				GroupBlock(ws, groupStart, row - 1);
				groupStart = row;
			}
			previousCategory = family.Category;
			// A null or empty category is shown as a dash; the family is still listed.
			ws.Cell(row, 1).Value = (string.IsNullOrEmpty(family.Category) ? "—" : family.Category);
			ws.Cell(row, 2).Value = family.Name;
			ws.Cell(row, 3).Value = family.TypeCount;
			ws.Cell(row, 4).Value = family.InstanceCount;
			// A family with zero placed instances gets a red instance count so it stands out.
			if (family.InstanceCount == 0)
			{
				ws.Cell(row, 4).Style.Font.FontColor = XLColor.FromHtml("#E5484D");
			}
			row++;
		}
		// Closes the final block, which the loop never closes itself. This is skipped while
		// previousCategory is still null, as with an empty list.
		if (previousCategory != null)
		{
			GroupBlock(ws, groupStart, row - 1);
		}
		// The filter range runs from the header to the last written row. With three families it
		// covers rows 1–4, and with none it covers only the header row.
		int lastRow = System.Math.Max(1, row - 1);
		ws.Range(1, 1, lastRow, 4).SetAutoFilter();
		ws.SheetView.FreezeRows(1);
		ws.Column(1).Width = 28.0;
		ws.Column(2).Width = 42.0;
		ws.Column(3).Width = 12.0;
		ws.Column(4).Width = 14.0;
		ws.Columns(3, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
		// Puts the outline's expand/collapse control above each grouped block instead of below it.
		ws.Outline.SummaryVLocation = XLOutlineSummaryVLocation.Top;
		IXLWorksheet ws2 = wb.AddWorksheet(L("Inv_SheetTypes"));
		ws2.Cell(1, 1).Value = L("Inv_Category");
		ws2.Cell(1, 2).Value = L("Inv_Family");
		ws2.Cell(1, 3).Value = L("Inv_Type");
		ws2.Cell(1, 4).Value = L("Inv_Instances");
		IXLRange h2 = ws2.Range(1, 1, 1, 4);
		h2.Style.Font.Bold = true;
		h2.Style.Font.FontColor = XLColor.White;
		h2.Style.Fill.BackgroundColor = XLColor.FromHtml(TealHex);
		h2.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
		ws2.Row(1).Height = 22.0;
		// Flattens every family into one row per type, each carrying its parent's category and
		// name. A family whose Types is null or empty contributes no rows, so it appears on the
		// first sheet but not on this one.
		List<(string Category, string Family, string Type, int InstanceCount)> typeRows = families
			.SelectMany((LoadedFamilyRecord f) => (f.Types ?? new List<FamilyTypeRecord>()).Select((FamilyTypeRecord t) => (Category: f.Category, Family: f.Name, Type: t.Name, InstanceCount: t.InstanceCount)))
			.OrderBy(x => x.Category, System.StringComparer.CurrentCultureIgnoreCase)
			.ThenBy(x => x.Family, System.StringComparer.CurrentCultureIgnoreCase)
			.ThenBy(x => x.Type, System.StringComparer.CurrentCultureIgnoreCase)
			.ToList();
		int r = 2;
		foreach (var tr in typeRows)
		{
			ws2.Cell(r, 1).Value = (string.IsNullOrEmpty(tr.Category) ? "—" : tr.Category);
			ws2.Cell(r, 2).Value = tr.Family;
			ws2.Cell(r, 3).Value = tr.Type;
			ws2.Cell(r, 4).Value = tr.InstanceCount;
			if (tr.InstanceCount == 0)
			{
				ws2.Cell(r, 4).Style.Font.FontColor = XLColor.FromHtml("#E5484D");
			}
			r++;
		}
		int last2 = System.Math.Max(1, r - 1);
		ws2.Range(1, 1, last2, 4).SetAutoFilter();
		ws2.SheetView.FreezeRows(1);
		ws2.Column(1).Width = 28.0;
		ws2.Column(2).Width = 36.0;
		ws2.Column(3).Width = 30.0;
		ws2.Column(4).Width = 14.0;
		ws2.Column(4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
		wb.SaveAs(filePath);
	}

	/// <summary>
	/// Lays out the title merged across A1:F1, the KPI values in row 3 with their captions in row
	/// 4, and charts starting at row 6 in columns A and E.
	/// </summary>
	private void BuildInternalDashboard(XLWorkbook wb, IReadOnlyList<LoadedFamilyRecord> families)
	{
		if (_charts == null)
		{
			return;
		}
		IXLWorksheet dash = wb.AddWorksheet(L("Dash_Sheet"));
		dash.Range(1, 1, 1, 6).Merge();
		dash.Cell(1, 1).Value = ("Lordador Library — " + L("Manage_IF_Export"));
		dash.Cell(1, 1).Style.Font.Bold = true;
		dash.Cell(1, 1).Style.Font.FontColor = XLColor.White;
		dash.Cell(1, 1).Style.Font.FontSize = 14.0;
		dash.Cell(1, 1).Style.Fill.BackgroundColor = XLColor.FromHtml(HeaderHex);
		dash.Cell(1, 1).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
		dash.Row(1).Height = 34.0;
		int total = families.Count;
		// A family counts as used when it has at least one instance, and every other family counts
		// as unused, so the two always add up to total.
		int used = families.Count((LoadedFamilyRecord f) => f.InstanceCount > 0);
		int unused = total - used;
		// Counts distinct non-blank categories case-insensitively, so "Doors" and "doors" count
		// once and families without a category add nothing.
		int cats = (from c in families.Select((LoadedFamilyRecord f) => f.Category)
			where !string.IsNullOrWhiteSpace(c)
			select c).Distinct(System.StringComparer.CurrentCultureIgnoreCase).Count();
		WriteKpi(dash, 3, 1, L("Dash_KPI_Families"), total);
		WriteKpi(dash, 3, 2, L("Dash_KPI_Used"), used);
		WriteKpi(dash, 3, 3, L("Dash_KPI_Unused"), unused);
		WriteKpi(dash, 3, 4, L("Dash_KPI_Categories"), cats);
		// Builds a two-slice donut of used against unused families. The brush keys are plain
		// strings that are passed through to the renderer.
		List<ChartSlice> usageSlices = new List<ChartSlice>
		{
			new ChartSlice
			{
				Label = L("Dash_Used"),
				Value = used,
				BrushKey = "TealBrush"
			},
			new ChartSlice
			{
				Label = L("Dash_Unused"),
				Value = unused,
				BrushKey = "DangerBrush"
			}
		};
		EmbedImage(dash, _charts.RenderDonut(usageSlices, 220), 6, 1, L("Dash_Chart_UsedUnused"));
		// Keeps the eight largest non-blank categories by family count. The Select index i picks
		// the palette key, so the largest category gets the key at index 0.
		List<ChartSlice> catSlices = families.Where((LoadedFamilyRecord f) => !string.IsNullOrWhiteSpace(f.Category)).GroupBy((LoadedFamilyRecord f) => f.Category, System.StringComparer.CurrentCultureIgnoreCase).OrderByDescending((IGrouping<string, LoadedFamilyRecord> g) => g.Count()).Take(8)
			.Select((IGrouping<string, LoadedFamilyRecord> g, int i) => new ChartSlice
			{
				Label = g.Key,
				Value = g.Count(),
				BrushKey = CategoryPalette.BrushKeyAt(i)
			}).ToList();
		// The bar image height grows with the bar count, 30 per bar plus 16, with a floor of 80.
		// Eight categories give 256, and two give 76, which is raised to 80.
		EmbedImage(dash, _charts.RenderBars(catSlices, 380, System.Math.Max(80, catSlices.Count * 30 + 16)), 6, 5, L("Dash_Chart_TopCategories"));
		dash.Columns(1, 6).Width = 18.0;
	}

	/// <summary>
	/// Uses the same layout as the family dashboard. Columns 1 and 3 use WriteKpi, but column 2 is
	/// written by hand because the total size is a double shown as formatted text, not an int.
	/// </summary>
	private void BuildAssetDashboard(XLWorkbook wb, IReadOnlyList<AssetRecord> assets)
	{
		if (_charts == null)
		{
			return;
		}
		IXLWorksheet dash = wb.AddWorksheet(L("Dash_Sheet"));
		dash.Range(1, 1, 1, 6).Merge();
		dash.Cell(1, 1).Value = ("Lordador Library — " + L("Action_ExportInventory"));
		dash.Cell(1, 1).Style.Font.Bold = true;
		dash.Cell(1, 1).Style.Font.FontColor = XLColor.White;
		dash.Cell(1, 1).Style.Font.FontSize = 14.0;
		dash.Cell(1, 1).Style.Fill.BackgroundColor = XLColor.FromHtml(HeaderHex);
		dash.Cell(1, 1).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
		dash.Row(1).Height = 34.0;
		int total = assets.Count;
		double totalMb = assets.Sum((AssetRecord a) => a.FileSizeMb);
		int sources = (from s in assets.Select((AssetRecord a) => a.SourceName)
			where !string.IsNullOrWhiteSpace(s)
			select s).Distinct(System.StringComparer.CurrentCultureIgnoreCase).Count();
		WriteKpi(dash, 3, 1, L("Dash_KPI_Families"), total);
		WriteKpi(dash, 3, 3, L("Dash_KPI_Sources"), sources);
		// Sizes of at least 1024 MB are shown in GB with one decimal, and smaller sizes in whole
		// MB. For example, 1536 MB gives "1.5 GB" and 512.4 MB gives "512 MB". Formatting follows
		// the current culture's decimal separator.
		dash.Cell(3, 2).Value = ((totalMb >= 1024.0) ? ((totalMb / 1024.0).ToString("0.0") + " " + L("Unit_GB")) : (totalMb.ToString("0") + " " + L("Unit_MB")));
		dash.Cell(3, 2).Style.Font.Bold = true;
		dash.Cell(3, 2).Style.Font.FontSize = 20.0;
		dash.Cell(3, 2).Style.Font.FontColor = XLColor.FromHtml(TealHex);
		dash.Cell(4, 2).Value = L("Dash_KPI_TotalSize");
		dash.Cell(4, 2).Style.Font.FontColor = XLColor.Gray;
		List<ChartSlice> sourceSlices = assets.Where((AssetRecord a) => !string.IsNullOrWhiteSpace(a.SourceName)).GroupBy((AssetRecord a) => a.SourceName, System.StringComparer.CurrentCultureIgnoreCase).OrderByDescending((IGrouping<string, AssetRecord> g) => g.Count()).Take(8)
			.Select((IGrouping<string, AssetRecord> g, int i) => new ChartSlice
			{
				Label = g.Key,
				Value = g.Count(),
				BrushKey = CategoryPalette.BrushKeyAt(i)
			}).ToList();
		EmbedImage(dash, _charts.RenderDonut(sourceSlices, 220), 6, 1, L("Dash_Chart_BySource"));
		// Returns the first path segment after treating '/' and '\' alike, so "Doors/Interior"
		// gives "Doors". Blank input, or a path starting with a separator (whose first segment is
		// empty), gives "—".
		static string RootFolder(string relativeFolder)
		{
			if (string.IsNullOrWhiteSpace(relativeFolder))
			{
				return "—";
			}
			string firstSeg = relativeFolder.Replace('/', '\\').Split('\\')[0];
			return (firstSeg.Length > 0) ? firstSeg : "—";
		}
		// Assets with a blank folder or a leading separator are counted together under the "—"
		// label. The top eight root folders by asset count become bars, colored by rank as for the
		// categories.
		List<ChartSlice> folderSlices = assets.Select((AssetRecord a) => RootFolder(a.RelativeFolder)).Where((string s) => !string.IsNullOrWhiteSpace(s)).GroupBy((string s) => s, System.StringComparer.CurrentCultureIgnoreCase).OrderByDescending((IGrouping<string, string> g) => g.Count()).Take(8)
			.Select((IGrouping<string, string> g, int i) => new ChartSlice
			{
				Label = g.Key,
				Value = g.Count(),
				BrushKey = CategoryPalette.BrushKeyAt(i)
			}).ToList();
		EmbedImage(dash, _charts.RenderBars(folderSlices, 380, System.Math.Max(80, folderSlices.Count * 30 + 16)), 6, 5, L("Dash_Chart_TopFolders"));
		dash.Columns(1, 6).Width = 18.0;
	}

	/// <summary>
	/// Writes the number in large bold teal at (row, col) and its gray caption in the cell directly
	/// below. Callers reserve two rows per KPI because of this.
	/// </summary>
	private static void WriteKpi(IXLWorksheet ws, int row, int col, string label, int value)
	{
		ws.Cell(row, col).Value = value;
		ws.Cell(row, col).Style.Font.Bold = true;
		ws.Cell(row, col).Style.Font.FontSize = 20.0;
		ws.Cell(row, col).Style.Font.FontColor = XLColor.FromHtml(TealHex);
		ws.Cell(row + 1, col).Value = label;
		ws.Cell(row + 1, col).Style.Font.FontColor = XLColor.Gray;
	}

	/// <summary>
	/// The caption always goes into the anchor cell, and the picture is anchored one row below it
	/// and scaled to half size. A null or empty PNG leaves only the caption, so a renderer that
	/// produces nothing does not break the export.
	/// </summary>
	private static void EmbedImage(IXLWorksheet ws, byte[] png, int fromRow, int fromCol, string label)
	{
		ws.Cell(fromRow, fromCol).Value = label;
		ws.Cell(fromRow, fromCol).Style.Font.Bold = true;
		if (png != null && png.Length != 0)
		{
			using MemoryStream ms = new MemoryStream(png);
			IXLPicture pic = ws.AddPicture(ms, XLPictureFormat.Png);
			pic.MoveTo(ws.Cell(fromRow + 1, fromCol)).Scale(0.5, false);
		}
	}

	/// <summary>
	/// Unlike the family export, asset rows are written in input order without sorting or grouping,
	/// on a single data sheet after the optional dashboard.
	/// </summary>
	public void ExportAssets(IReadOnlyList<AssetRecord> assets, string filePath)
	{
		assets = assets ?? System.Array.Empty<AssetRecord>();
		using XLWorkbook wb = new XLWorkbook();
		wb.Style.Font.FontName = FontName;
		wb.Style.Font.FontSize = 11.0;
		BuildAssetDashboard(wb, assets);
		IXLWorksheet ws = wb.AddWorksheet(L("Inv_SheetFamilies"));
		ws.Cell(1, 1).Value = L("Col_Source");
		ws.Cell(1, 2).Value = L("Col_Folder");
		ws.Cell(1, 3).Value = L("Inv_Family");
		ws.Cell(1, 4).Value = L("Inv_SizeMb");
		ws.Cell(1, 5).Value = L("Col_Modified");
		IXLRange range = ws.Range(1, 1, 1, 5);
		range.Style.Font.Bold = true;
		range.Style.Font.FontColor = XLColor.White;
		range.Style.Fill.BackgroundColor = XLColor.FromHtml(TealHex);
		range.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
		ws.Row(1).Height = 22.0;
		int r = 2;
		foreach (AssetRecord a in assets)
		{
			ws.Cell(r, 1).Value = (a.SourceName ?? string.Empty);
			// An empty folder is labeled "(root)" here, while the dashboard's folder chart uses
			// "—" for the same case.
			ws.Cell(r, 2).Value = (string.IsNullOrEmpty(a.RelativeFolder) ? "(root)" : a.RelativeFolder);
			ws.Cell(r, 3).Value = (a.Name ?? string.Empty);
			// The size is stored as a number, which keeps the column sortable and filterable as
			// numeric.
			ws.Cell(r, 4).Value = a.FileSizeMb;
			// DateTime.MinValue marks a missing date and leaves the cell blank. Other dates are
			// written as text in the stored time, with no local-time conversion.
			ws.Cell(r, 5).Value = ((a.LastModified > System.DateTime.MinValue) ? a.LastModified.ToString("yyyy-MM-dd HH:mm") : string.Empty);
			r++;
		}
		int lastRow = System.Math.Max(1, r - 1);
		ws.Range(1, 1, lastRow, 5).SetAutoFilter();
		ws.SheetView.FreezeRows(1);
		ws.Column(1).Width = 28.0;
		ws.Column(2).Width = 36.0;
		ws.Column(3).Width = 42.0;
		ws.Column(4).Width = 12.0;
		ws.Column(5).Width = 18.0;
		ws.Column(4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
		wb.SaveAs(filePath);
	}

	/// <summary>
	/// Writes no dashboard. The project column comes from each record's source path through
	/// ProjectName, and the second sheet lists one row per type.
	/// </summary>
	public void ExportProjectFamilies(IReadOnlyList<ProjectFamilyRecord> families, string filePath)
	{
		families = families ?? System.Array.Empty<ProjectFamilyRecord>();
		using XLWorkbook wb = new XLWorkbook();
		wb.Style.Font.FontName = FontName;
		wb.Style.Font.FontSize = 11.0;
		IXLWorksheet ws = wb.AddWorksheet(L("Inv_SheetName"));
		ws.Cell(1, 1).Value = L("Inv_Project");
		ws.Cell(1, 2).Value = L("Inv_Category");
		ws.Cell(1, 3).Value = L("Inv_Family");
		ws.Cell(1, 4).Value = L("Inv_Types");
		IXLRange range = ws.Range(1, 1, 1, 4);
		range.Style.Font.Bold = true;
		range.Style.Font.FontColor = XLColor.White;
		range.Style.Fill.BackgroundColor = XLColor.FromHtml(TealHex);
		range.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
		ws.Row(1).Height = 22.0;
		// ProjectName is evaluated for each record as the primary sort key, so families group by
		// project, then category, then name.
		List<ProjectFamilyRecord> sorted = families
			.OrderBy((ProjectFamilyRecord f) => ProjectName(f.SourcePath), System.StringComparer.CurrentCultureIgnoreCase)
			.ThenBy((ProjectFamilyRecord f) => f.Category, System.StringComparer.CurrentCultureIgnoreCase)
			.ThenBy((ProjectFamilyRecord f) => f.Name, System.StringComparer.CurrentCultureIgnoreCase)
			.ToList();
		int r = 2;
		foreach (ProjectFamilyRecord f in sorted)
		{
			ws.Cell(r, 1).Value = ProjectName(f.SourcePath);
			ws.Cell(r, 2).Value = (string.IsNullOrEmpty(f.Category) ? "—" : f.Category);
			ws.Cell(r, 3).Value = f.Name;
			ws.Cell(r, 4).Value = f.TypeCount;
			r++;
		}
		int lastRow = System.Math.Max(1, r - 1);
		ws.Range(1, 1, lastRow, 4).SetAutoFilter();
		ws.SheetView.FreezeRows(1);
		ws.Column(1).Width = 30.0;
		ws.Column(2).Width = 24.0;
		ws.Column(3).Width = 42.0;
		ws.Column(4).Width = 12.0;
		ws.Column(4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
		IXLWorksheet ws2 = wb.AddWorksheet(L("Inv_SheetTypes"));
		ws2.Cell(1, 1).Value = L("Inv_Project");
		ws2.Cell(1, 2).Value = L("Inv_Category");
		ws2.Cell(1, 3).Value = L("Inv_Family");
		ws2.Cell(1, 4).Value = L("Inv_Type");
		IXLRange h2 = ws2.Range(1, 1, 1, 4);
		h2.Style.Font.Bold = true;
		h2.Style.Font.FontColor = XLColor.White;
		h2.Style.Fill.BackgroundColor = XLColor.FromHtml(TealHex);
		h2.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
		ws2.Row(1).Height = 22.0;
		// Families with null or empty Types add no rows here. Each row repeats the derived project
		// name so the sheet can be filtered on its own.
		List<(string Project, string Category, string Family, string Type)> typeRows = families
			.SelectMany((ProjectFamilyRecord f) => (f.Types ?? new List<FamilyTypeRecord>()).Select((FamilyTypeRecord t) => (Project: ProjectName(f.SourcePath), Category: f.Category, Family: f.Name, Type: t.Name)))
			.OrderBy(x => x.Project, System.StringComparer.CurrentCultureIgnoreCase)
			.ThenBy(x => x.Category, System.StringComparer.CurrentCultureIgnoreCase)
			.ThenBy(x => x.Family, System.StringComparer.CurrentCultureIgnoreCase)
			.ThenBy(x => x.Type, System.StringComparer.CurrentCultureIgnoreCase)
			.ToList();
		int r2 = 2;
		foreach (var tr in typeRows)
		{
			ws2.Cell(r2, 1).Value = tr.Project;
			ws2.Cell(r2, 2).Value = (string.IsNullOrEmpty(tr.Category) ? "—" : tr.Category);
			ws2.Cell(r2, 3).Value = tr.Family;
			ws2.Cell(r2, 4).Value = tr.Type;
			r2++;
		}
		int last2 = System.Math.Max(1, r2 - 1);
		ws2.Range(1, 1, last2, 4).SetAutoFilter();
		ws2.SheetView.FreezeRows(1);
		ws2.Column(1).Width = 30.0;
		ws2.Column(2).Width = 24.0;
		ws2.Column(3).Width = 36.0;
		ws2.Column(4).Width = 30.0;
		wb.SaveAs(filePath);
	}

	/// <summary>
	/// Writes two sheets: a summary sorted by download count in descending order, and a detail list
	/// of individual downloads with the newest first.
	/// </summary>
	public void ExportManufacturerDownloads(IReadOnlyList<ManufacturerDownloadStat> summary, IReadOnlyList<ManufacturerDownloadRecord> entries, string filePath)
	{
		summary = summary ?? System.Array.Empty<ManufacturerDownloadStat>();
		entries = entries ?? System.Array.Empty<ManufacturerDownloadRecord>();
		using XLWorkbook wb = new XLWorkbook();
		wb.Style.Font.FontName = FontName;
		wb.Style.Font.FontSize = 11.0;
		IXLWorksheet ws = wb.AddWorksheet(L("MfgExport_SheetSummary"));
		ws.Cell(1, 1).Value = L("MfgExport_Manufacturer");
		ws.Cell(1, 2).Value = L("MfgExport_Downloads");
		ws.Cell(1, 3).Value = L("MfgExport_Families");
		ws.Cell(1, 4).Value = L("MfgExport_LastDownload");
		IXLRange range = ws.Range(1, 1, 1, 4);
		range.Style.Font.Bold = true;
		range.Style.Font.FontColor = XLColor.White;
		range.Style.Fill.BackgroundColor = XLColor.FromHtml(TealHex);
		range.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
		ws.Row(1).Height = 22.0;
		int r = 2;
		foreach (ManufacturerDownloadStat item in from x in summary
			orderby x.DownloadCount descending
			select x)
		{
			ws.Cell(r, 1).Value = (string.IsNullOrEmpty(item.ManufacturerName) ? "—" : item.ManufacturerName);
			ws.Cell(r, 2).Value = item.DownloadCount;
			ws.Cell(r, 3).Value = item.FamilyCount;
			IXLCell cell = ws.Cell(r, 4);
			string value;
			// A timestamp equal to DateTime.MinValue counts as never downloaded and leaves the
			// cell blank. Any other value is converted to local time and written as text.
			if (!(item.LastDownloadedAt > System.DateTime.MinValue))
			{
				value = string.Empty;
			}
			else
			{
				value = item.LastDownloadedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
			}
			cell.Value = value;
			r++;
		}
		int lastRow = System.Math.Max(1, r - 1);
		ws.Range(1, 1, lastRow, 4).SetAutoFilter();
		ws.SheetView.FreezeRows(1);
		ws.Column(1).Width = 36.0;
		ws.Column(2).Width = 14.0;
		ws.Column(3).Width = 14.0;
		ws.Column(4).Width = 18.0;
		ws.Columns(2, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
		IXLWorksheet ws2 = wb.AddWorksheet(L("MfgExport_SheetDetail"));
		ws2.Cell(1, 1).Value = L("MfgExport_Manufacturer");
		ws2.Cell(1, 2).Value = L("MfgExport_Family");
		ws2.Cell(1, 3).Value = L("MfgExport_Date");
		IXLRange h2 = ws2.Range(1, 1, 1, 3);
		h2.Style.Font.Bold = true;
		h2.Style.Font.FontColor = XLColor.White;
		h2.Style.Fill.BackgroundColor = XLColor.FromHtml(TealHex);
		h2.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
		ws2.Row(1).Height = 22.0;
		int r2 = 2;
		// Entries are sorted by DownloadedAt in descending order, so the most recent download is
		// on row 2.
		foreach (ManufacturerDownloadRecord evt in from x in entries
			orderby x.DownloadedAt descending
			select x)
		{
			ws2.Cell(r2, 1).Value = (string.IsNullOrEmpty(evt.ManufacturerName) ? "—" : evt.ManufacturerName);
			ws2.Cell(r2, 2).Value = (evt.FamilyName ?? string.Empty);
			IXLCell cell2 = ws2.Cell(r2, 3);
			string value2;
			if (!(evt.DownloadedAt > System.DateTime.MinValue))
			{
				value2 = string.Empty;
			}
			else
			{
				value2 = evt.DownloadedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
			}
			cell2.Value = value2;
			r2++;
		}
		int lastRow2 = System.Math.Max(1, r2 - 1);
		ws2.Range(1, 1, lastRow2, 3).SetAutoFilter();
		ws2.SheetView.FreezeRows(1);
		ws2.Column(1).Width = 36.0;
		ws2.Column(2).Width = 42.0;
		ws2.Column(3).Width = 18.0;
		wb.SaveAs(filePath);
	}

	/// <summary>
	/// Turns a source path into a display name, so "C:\Jobs\Tower.model" becomes "Tower". A null or
	/// empty path gives "—", and if the path call throws, the raw path is returned.
	/// </summary>
	private static string ProjectName(string sourcePath)
	{
		if (string.IsNullOrEmpty(sourcePath))
		{
			return "—";
		}
		try
		{
			return Path.GetFileNameWithoutExtension(sourcePath);
		}
		catch
		{
		}
		return sourcePath;
	}

	/// <summary>
	/// Only blocks of two or more rows are outlined. A category with a single family, where start
	/// equals end, is left ungrouped.
	/// </summary>
	private static void GroupBlock(IXLWorksheet ws, int start, int end)
	{
		if (end > start)
		{
			ws.Rows(start, end).Group();
		}
	}

	/// <summary>
	/// Every visible label in the workbook, including sheet names, comes from this key lookup.
	/// </summary>
	private static string L(string key) => LocalizationService.GetString(key);
}

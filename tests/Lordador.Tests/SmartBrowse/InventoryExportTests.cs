/*
 * Exports two asset records to a temporary xlsx file, reopens it with ClosedXML and checks it cell
 * by cell: a header row followed by one row per asset, with source, folder, name, size and date in
 * fixed columns.
 */
using ClosedXML.Excel;
using SmartBrowse.Models;
using SmartBrowse.Services.Export;

namespace Lordador.Tests.SmartBrowse;

public sealed class InventoryExportTests
{
    [Fact]
    public void Asset_inventory_is_written_as_xlsx_and_reads_back_row_for_row()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("sb-export-").FullName, "assets.xlsx");
        var assets = new List<AssetRecord>
        {
            new() { SourceName = "Office", RelativeFolder = "Doors", Name = "Door Single", FileSizeMb = 1.5,
                    LastModified = new DateTime(2025, 3, 4, 10, 30, 0) },
            new() { SourceName = "Office", RelativeFolder = "", Name = "Desk", FileSizeMb = 0.25 },
        };

        new InventoryExportService().ExportAssets(assets, path);

        using var wb = new XLWorkbook(path);
        var ws = Assert.Single(wb.Worksheets);   // no chart renderer: no dashboard sheet
        // Row 1 holds the headers, so two assets make row 3 the last one used.
        Assert.Equal(3, ws.LastRowUsed()!.RowNumber());
        Assert.Equal(new[] { "Office", "Doors", "Door Single" },
            new[] { ws.Cell(2, 1).GetString(), ws.Cell(2, 2).GetString(), ws.Cell(2, 3).GetString() });
        Assert.Equal(1.5, ws.Cell(2, 4).GetDouble());
        // The timestamp is read back as text in year-month-day hours:minutes form.
        Assert.Equal("2025-03-04 10:30", ws.Cell(2, 5).GetString());
        // An empty relative folder is written as (root) instead of being left blank.
        Assert.Equal("(root)", ws.Cell(3, 2).GetString());
        Assert.Equal(string.Empty, ws.Cell(3, 5).GetString());   // no date known
    }
}

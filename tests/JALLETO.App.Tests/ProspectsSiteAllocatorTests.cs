/*
 * Tests Lead field rules after a JSON round trip through ProspectListStore, first and last name
 * merging, the store's handling of unreadable content, and CandidateImportService.ImportTable on
 * CSV and XLSX files. Every file lives under TestEnvironment.ConfigHome: imports use fresh names,
 * while the corrupt-file test overwrites the store's own file at ListsPath.
 */
using ClosedXML.Excel;
using JALLETO.App.Models;
using JALLETO.App.Services;
using Xunit;

namespace JALLETO.App.Tests;

public class ProspectsSiteAllocatorTests
{
    private static readonly string ListsPath = Path.Combine(TestEnvironment.ConfigHome, "JALLETO", "prospect_lists.json");

    /// <summary>
    /// A new GUID per call keeps import files from colliding across tests.
    /// </summary>
    private static string TempFile(string extension) =>
        Path.Combine(TestEnvironment.ConfigHome, Guid.NewGuid().ToString("N") + extension);

    [Fact]
    public void Lead_FieldRules_HoldAfterJsonRoundTripThroughProspectListStore()
    {
        var lead = new Lead { Domain = "acme.test", Email = "jo@acme.test", Name = "Jo" };
        lead.SetField("status", "Contacted");
        lead.SetField("Company", "Acme");
        var store = new ProspectListStore();
        store.Save(new[] { new ProspectList { Name = "Q3", Leads = { lead }, CustomColumns = { "Company" } } });

        var list = Assert.Single(store.Load());
        Assert.Equal("Q3", list.Name);
        var loaded = Assert.Single(list.Leads);

        // Fixed fields map to the properties whatever the case; nothing fixed lands in ExtraFields.
        Assert.Equal("Contacted", loaded.Status);
        Assert.Equal("jo@acme.test", loaded.GetField("EMAIL"));
        Assert.Equal("acme.test", loaded["domain"]);
        Assert.Equal(new[] { "Company" }, loaded.ExtraFields.Keys);

        // Extra fields stay case-insensitive after loading: same key read, overwritten and removed.
        Assert.Equal("Acme", loaded.GetField("company"));
        // Setting through the indexer raises Item[], the usual change name for an indexer, while
        // SetField on a fixed field raises that property's own name.
        var changes = new List<string?>();
        loaded.PropertyChanged += (_, e) => changes.Add(e.PropertyName);
        loaded["COMPANY"] = "Acme Ltd";
        loaded.SetField("NAME", "Joanne");
        // Writing COMPANY replaced the Company entry instead of adding a second key.
        Assert.Single(loaded.ExtraFields);
        Assert.Equal("Acme Ltd", loaded.GetField("Company"));
        Assert.Equal(new[] { "Item[]", "Name" }, changes);

        // Removing an absent key raises no event; removing the real one under other casing raises
        // Item[] once, and the field then reads as an empty string.
        loaded.RemoveField("missing");
        loaded.RemoveField("company");
        Assert.Empty(loaded.ExtraFields);
        Assert.Equal(string.Empty, loaded.GetField("Company"));
        Assert.Equal(new[] { "Item[]", "Name", "Item[]" }, changes);
    }

    [Fact]
    public void MergeTemplate_FirstAndLastName_ComeFromName_UnlessTheLeadHasThatField()
    {
        // Outer and doubled spaces are dropped: the first word fills FirstName and the rest
        // LastName; a firstname field, matched regardless of case, then overrides only FirstName.
        var lead = new Lead { Name = " Jo  van Dyke " };
        Assert.Equal("Hi Jo van Dyke,", CampaignSendService.MergeTemplate("Hi {{FirstName}} {{LastName}},", lead));
        lead.SetField("firstname", "Joanna");
        Assert.Equal("Hi Joanna van Dyke,", CampaignSendService.MergeTemplate("Hi {{FirstName}} {{LastName}},", lead));
    }

    [Fact]
    public void ProspectListStore_Load_GivesAnEmptySet_ForCorruptOrNullFile()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ListsPath)!);
        // Both broken JSON and a literal null must load as an empty set.
        foreach (var content in new[] { "{ not json", "null" })
        {
            File.WriteAllText(ListsPath, content);
            Assert.Empty(new ProspectListStore().Load());
        }
    }

    [Fact]
    public void ImportTable_Csv_HandlesQuotesBlankHeadersShortAndBlankRows()
    {
        // Covers a blank line before the header, a padded header, a blank header named by its
        // position, doubled quotes, a skipped all-empty row and blank line, a quoted newline, a
        // short row padded with empty values and an overlong row whose extra cell is dropped;
        // values are trimmed and keys ignore case.
        var path = TempFile(".csv");
        File.WriteAllText(path,
            "\r\nEmail, Name ,,email2\r\n" +
            "\"a@x.test\",\"Smith, \"\"Al\"\"\",c1,e2\r\n" +
            ",,,\r\n" +
            "\n" +
            "b@y.test,\"multi\nline\"\r\n" +
            "  c@z.test  ,Cy,c3,e3,overflow");

        var (headers, rows) = CandidateImportService.ImportTable(path);

        Assert.Equal(new[] { "Email", "Name", "Column3", "email2" }, headers);
        Assert.Equal(3, rows.Count);
        Assert.Equal("Smith, \"Al\"", rows[0]["name"]);
        Assert.Equal("multi\nline", rows[1]["Name"]);
        Assert.Equal(string.Empty, rows[1]["Column3"]);
        Assert.Equal("c@z.test", rows[2]["EMAIL"]);
        Assert.Equal(4, rows[2].Count);
    }

    [Fact]
    public void ImportTable_Xlsx_ReadsFirstSheetToTheUsedWidth()
    {
        // Only the first sheet is read, up to its used width of three columns; the empty row 3 is
        // skipped, numbers come back as text and cells are trimmed.
        var path = TempFile(".xlsx");
        using (var workbook = new XLWorkbook())
        {
            var sheet = workbook.AddWorksheet("Sites");
            sheet.Cell(1, 1).Value = "Url";
            sheet.Cell(1, 2).Value = "DA";
            sheet.Cell(1, 3).Value = "Niche";
            sheet.Cell(2, 1).Value = "one.test";
            sheet.Cell(2, 2).Value = 42;
            sheet.Cell(4, 1).Value = "two.test";
            sheet.Cell(4, 3).Value = " Tech ";
            workbook.AddWorksheet("Other").Cell(1, 1).Value = "ignored";
            workbook.SaveAs(path);
        }

        var (headers, rows) = CandidateImportService.ImportTable(path);

        Assert.Equal(new[] { "Url", "DA", "Niche" }, headers);
        Assert.Equal(2, rows.Count);
        Assert.Equal("42", rows[0]["da"]);
        Assert.Equal(string.Empty, rows[0]["Niche"]);
        Assert.Equal("Tech", rows[1]["Niche"]);
        Assert.Equal(string.Empty, rows[1]["DA"]);
    }
}

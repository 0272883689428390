/*
 * Tests the duplicate-files report: with FILENAME_MTM_SZKB_HASH as the grouping field, only items
 * whose hash another item shares are exported, group by group. The summary counts groups,
 * duplicates and items.
 */
using DM2WebDB;

namespace CVExportSearchResults.Tests;

public class DuplicateFilesReportTests
{
    /// <summary>
    /// Hash h1 is shared by items 1, 3 and 6, and h2 by items 2 and 5; h3 and h4 occur once and
    /// must be left out.
    /// </summary>
    const string Documents = """
        [{"id": "1", "FILE_NAME": "a.txt", "mtm": "2024-01-01T00:00:00Z", "FILENAME_MTM_SZKB_HASH": "h1"},
         {"id": "2", "FILE_NAME": "b.txt", "mtm": "2024-01-02T00:00:00Z", "FILENAME_MTM_SZKB_HASH": "h2"},
         {"id": "3", "FILE_NAME": "a.txt", "mtm": "2024-01-03T00:00:00Z", "FILENAME_MTM_SZKB_HASH": "h1"},
         {"id": "4", "FILE_NAME": "c.txt", "mtm": "2024-01-04T00:00:00Z", "FILENAME_MTM_SZKB_HASH": "h3"},
         {"id": "5", "FILE_NAME": "b.txt", "mtm": "2024-01-05T00:00:00Z", "FILENAME_MTM_SZKB_HASH": "h2"},
         {"id": "6", "FILE_NAME": "a.txt", "mtm": "2024-01-06T00:00:00Z", "FILENAME_MTM_SZKB_HASH": "h1"},
         {"id": "7", "FILE_NAME": "d.txt", "mtm": "2024-01-07T00:00:00Z", "FILENAME_MTM_SZKB_HASH": "h4"}]
        """;

    /// <summary>
    /// Parameter lines five and six name the modified-time field and the grouping field; the
    /// summary reports the grouping as file name, size and modified time.
    /// </summary>
    static string RunReport(string keyword, uint pageSize, string fields) =>
        Export.Run("1", "4", "1", Export.Request(keyword, "", pageSize, "RESPONSE_FIELD_LIST=" + fields), "MODIFIEDTIME", "FILENAME_MTM_SZKB_HASH");

    [Fact]
    public void ListsTheDuplicatedFilesGroupedWithTheirCounts()
    {
        using var solr = new Solr(Documents);

        string guid = RunReport("*", 0, "id,FILE_NAME");

        var files = Export.ReadArchive(guid);
        // Groups come whole and in order, with h1's three items first; this writer quotes every
        // value.
        Assert.Equal("id,FILE_NAME\n\"1\",\"a.txt\"\n\"3\",\"a.txt\"\n\"6\",\"a.txt\"\n\"2\",\"b.txt\"\n\"5\",\"b.txt\"\n",
            files["AnalyticsReport_1.csv"].ReplaceLineEndings("\n"));
        Assert.Contains("Find duplicates by\t:\tFile name, Size and Modified time", files["ExportSummary.txt"]);
        // Two groups hold 5 items, which is 3 beyond one item per group.
        Assert.Contains("Duplicate Count\t\t:\t2\nDuplicate Files\t\t:\t3\nTotal items\t\t\t:\t5", files["ExportSummary.txt"].ReplaceLineEndings("\n"));
        Assert.Equal((int)EDMDownloadStatus.COMPLETED, Export.Download(guid)["status"]);
    }

    [Fact]
    public void KeywordNarrowsTheGroupsAndPageSizeLimitsThem()
    {
        using var solr = new Solr(Documents);

        // Keyword b.txt keeps only the h2 group: 1 group, 2 items, 1 duplicate.
        var narrowed = Export.ReadArchive(RunReport("b.txt", 0, "id,FILE_NAME,FILENAME_MTM_SZKB_HASH"));
        // Page size 1 limits the report to the first group, with all three of its items.
        var firstGroup = Export.ReadArchive(RunReport("*", 1, "id,FILE_NAME"));

        Assert.Equal("id,FILE_NAME,FILENAME_MTM_SZKB_HASH\n\"2\",\"b.txt\",\"h2\"\n\"5\",\"b.txt\",\"h2\"\n", narrowed["AnalyticsReport_1.csv"].ReplaceLineEndings("\n"));
        Assert.Contains("Duplicate Count\t\t:\t1\nDuplicate Files\t\t:\t1\nTotal items\t\t\t:\t2", narrowed["ExportSummary.txt"].ReplaceLineEndings("\n"));
        Assert.Equal("id,FILE_NAME\n\"1\",\"a.txt\"\n\"3\",\"a.txt\"\n\"6\",\"a.txt\"\n", firstGroup["AnalyticsReport_1.csv"].ReplaceLineEndings("\n"));
    }
}

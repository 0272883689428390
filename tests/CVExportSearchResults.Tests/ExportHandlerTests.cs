/*
 * Tests export variants that write Report.csv and ExportSummary.txt straight into the download
 * folder: the sequence switched on by CV_NEW_EXPORT_SEQ, a review-set export and a point-in-time
 * compare.
 */
using DM2WebDB;

namespace CVExportSearchResults.Tests;

public class ExportHandlerTests
{
    /// <summary>
    /// Items 1 and 2 belong to review set 7; h1 is the only hash two items share, and only c.pdf
    /// lacks txt in its name.
    /// </summary>
    const string Documents = """
        [{"id": "1", "FILE_NAME": "a.txt", "FILENAME_MTM_SZKB_HASH": "h1", "REVIEWSET_ID": 7},
         {"id": "2", "FILE_NAME": "b.txt", "FILENAME_MTM_SZKB_HASH": "h2", "REVIEWSET_ID": 7},
         {"id": "3", "FILE_NAME": "a.txt", "FILENAME_MTM_SZKB_HASH": "h1"},
         {"id": "4", "FILE_NAME": "c.pdf", "FILENAME_MTM_SZKB_HASH": "h3"},
         {"id": "5", "FILE_NAME": "d.txt", "FILENAME_MTM_SZKB_HASH": "h4"}]
        """;

    static string Report(string guid) => File.ReadAllText(Path.Combine(Export.ReportDirectory(guid), "Report.csv")).ReplaceLineEndings("\n");

    static string Summary(string guid) => File.ReadAllText(Path.Combine(Export.ReportDirectory(guid), "ExportSummary.txt"));

    [Fact]
    public void NewSequenceExportsEveryMatchAndOnlyDuplicatesWhenGrouped()
    {
        using var solr = new Solr(Documents);
        // Set for this test only and cleared in finally so later tests keep the default sequence;
        // no test runs in parallel to see it.
        Environment.SetEnvironmentVariable("CV_NEW_EXPORT_SEQ", "1");
        try
        {
            // Keyword txt matches items 1, 2, 3 and 5.
            string matches = Export.Run("0", "3", "1", Export.Request("txt", "", 0, "RESPONSE_FIELD_LIST=id,FILE_NAME"), "Size > 1MB");
            string duplicates = Export.Run("1", "4", "1", Export.Request("*", "", 0, "RESPONSE_FIELD_LIST=id"), "MODIFIEDTIME", "FILENAME_MTM_SZKB_HASH");

            // Every match is exported in id order, unquoted.
            Assert.Equal("id,FILE_NAME\n1,a.txt\n2,b.txt\n3,a.txt\n5,d.txt\n", Report(matches));
            Assert.Equal("Export summary\nCreated by user\t\t:\talice\nApplied Filters\t\t:\tSize > 1MB\nTotal results\t\t:\t4\n", Summary(matches));
            var download = Export.Download(matches);
            Assert.Equal((int)EDMDownloadStatus.COMPLETED, download["status"]);
            // file_name points at Report.csv itself, not at an archive.
            Assert.Equal(Path.Combine(Export.ReportDirectory(matches), "Report.csv"), download["file_name"]);
            // Only the h1 pair is kept, and the grouping field follows the requested id column.
            Assert.Equal("id,FILENAME_MTM_SZKB_HASH\n1,h1\n3,h1\n", Report(duplicates));
        }
        finally
        {
            Environment.SetEnvironmentVariable("CV_NEW_EXPORT_SEQ", null);
        }
    }

    [Fact]
    public void ReviewSetExportHoldsOnlyTheReviewSetsItems()
    {
        using var solr = new Solr(Documents);

        // REVIEWSET_ID=7 as a query parameter limits the export to items 1 and 2.
        string guid = Export.Run("0", "5", "1", Export.Request("*", "", 0, "RESPONSE_FIELD_LIST=id,FILE_NAME", "REVIEWSET_ID=7"));

        Assert.Equal("id,FILE_NAME\n1,a.txt\n2,b.txt\n", Report(guid));
        Assert.Equal((int)EDMDownloadStatus.COMPLETED, Export.Download(guid)["status"]);
    }

    [Fact]
    public void PointInTimeCompareExportsTheItemsFoundOnlyNowOrOnlyThen()
    {
        using var solr = new Solr(Documents);
        // Wraps two requests in one PITCompareSearchReq: the current search as searchReq and the
        // earlier one as pointInTimeSearchReq. Replacing "CVSearchReq>" renames the opening and
        // closing tags at once.
        string Compare(string now, string then) => Export.Run("0", "6", "1", "<PITCompareSearchReq>" +
            Export.Request(now, "", 0, "RESPONSE_FIELD_LIST=FILE_NAME").Replace("CVSearchReq>", "searchReq>") +
            Export.Request(then, "", 0, "RESPONSE_FIELD_LIST=FILE_NAME").Replace("CVSearchReq>", "pointInTimeSearchReq>") + "</PITCompareSearchReq>");

        // Now matches items 1, 3 and 4 where then matched 1, 2, 3 and 5, so item 4 was added and
        // items 2 and 5 deleted.
        string changed = Compare("a.txt OR c.pdf", "a.txt OR b.txt OR d.txt");
        // Keyword txt now matches the same four items as then, so nothing changed.
        string same = Compare("txt", "a.txt OR b.txt OR d.txt");

        // An id column follows the requested FILE_NAME, and a Change column ends each row;
        // additions come before deletions.
        Assert.Equal("FILE_NAME,id,Change\nc.pdf,4,Added\nb.txt,2,Deleted\nd.txt,5,Deleted\n", Report(changed));
        Assert.Contains("Total results\t\t:\t3", Summary(changed));
        Assert.Equal((int)EDMDownloadStatus.COMPLETED, Export.Download(changed)["status"]);
        // Without changes only the header is written.
        Assert.Equal("FILE_NAME,id,Change\n", Report(same));
    }
}

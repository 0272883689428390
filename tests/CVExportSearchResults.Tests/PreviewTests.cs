/*
 * Checks the HTML preview that an export run writes as SearchPreview.html in the report directory
 * for a download. A stub Solr is loaded with JSON documents, Export.Run starts the exporter, and
 * the tests read back the preview file and the download row. One test checks that a large result
 * set is rendered in full. The other checks review-set filtering and the comment and tag-history
 * sections.
 */
using System.Text.Json;

namespace CVExportSearchResults.Tests;

public class PreviewTests
{
    /// <summary>
    /// Reads the preview for the given download from the report directory that
    /// Export.ReportDirectory resolves.
    /// </summary>
    static string Preview(string guid) => File.ReadAllText(Path.Combine(Export.ReportDirectory(guid), "SearchPreview.html"));

    [Fact]
    public void RendersEveryPageOfItemsThroughTheExporter()
    {
        // Documents d1 to d501 are served, and each has FILE_NAME "file i.txt". The checks on both
        // d1 and d501 show that nothing is dropped from either end of the result set.
        using var solr = new Solr(JsonSerializer.Serialize(Enumerable.Range(1, 501).Select(i => new { id = $"d{i}", cloudId = "c", FILE_NAME = $"file {i}.txt" })));

        string guid = Export.Run("2", "3", "4", Export.Request("*", "", 0, "RESPONSE_FIELD_LIST=FILE_NAME"));

        string html = Preview(guid);
        Assert.Contains("<p>Items: 501</p>", html);
        Assert.Contains("<h3>d1</h3><table><tr><th>FILE_NAME</th><td>file 1.txt</td></tr></table>", html);
        Assert.Contains("<h3>d501</h3>", html);
        var download = Export.Download(guid);
        // The download row keeps the test's own process id in process_id, while
        // exporter_process_id must be set separately to a positive id.
        Assert.Equal(Environment.ProcessId, download["process_id"]);
        Assert.True((int)download["exporter_process_id"] > 0);
    }

    [Fact]
    public void ReviewSetItemsShowCommentsAndTagHistoryOfKnownTags()
    {
        // Next(1, int.MaxValue) tops out at int.MaxValue - 1, so the reviewSet + 1 used for d2
        // cannot overflow.
        int reviewSet = Random.Shared.Next(1, int.MaxValue);
        string tag = Guid.NewGuid().ToString(), user = Guid.NewGuid().ToString();
        Export.Sql("INSERT INTO containers VALUES ($1, $2)", reviewSet, $"rs{reviewSet}");
        Export.Sql("INSERT INTO users VALUES ($1, 'Bob')", user);
        Export.Sql("INSERT INTO tags VALUES ($1, 'Privileged')", tag);
        Export.Sql("INSERT INTO user_comments VALUES ($1, 'd1', 'Looks <relevant>', 'Carol', '2024-02-01T09:00:00Z')", $"rs{reviewSet}");
        string History(string tagGuid, string operation, int day) => JsonSerializer.Serialize(
            new { userGuid = user, tagGuid = new[] { tagGuid }, timeStamp = $"2024-01-0{day}T10:00:00Z", operationType = operation });
        // The d1 history is stored out of order, and one entry uses a tag that is not in the tags
        // table. The assertion expects day 1 "applied" before day 2 "removed", with the unknown
        // tag left out.
        using var solr = new Solr(JsonSerializer.Serialize(new object[]
        {
            new { id = "d1", cloudId = "c", REVIEWSET_ID = reviewSet, TAGHISTORY = new[] { History(tag, "setdelete", 2), History("unknown", "setadd", 3), History(tag, "setadd", 1) } },
            new { id = "d2", cloudId = "c", REVIEWSET_ID = reviewSet + 1 },
        }));

        // Only d1 matches the REVIEWSET_ID filter, because d2 sits in reviewSet + 1, which gives
        // "Items: 1".
        string html = Preview(Export.Run("2", "3", "4", Export.Request("*", "", 0, "RESPONSE_FIELD_LIST=id", $"REVIEWSET_ID={reviewSet}")));

        Assert.Contains("<p>Items: 1</p>", html);
        Assert.Contains("<a href='viewsource?documentId=d1&amp;cloudId=c'>View source</a>", html);
        // 1704103200000 is 2024-01-01T10:00:00Z in epoch milliseconds, and 1704189600000 is one
        // day later.
        Assert.Contains("<th>UserTagHistory</th><td><p><b>Bob.&nbsp;&nbsp;<script language='javascript'>document.write(new Date(1704103200000).toLocaleString())</script>" +
            "</b> </p><p style='margin-left:20px;'><font color='green'>Tag applied:</font>&nbsp;&nbsp;Privileged</p><p><b>Bob.&nbsp;&nbsp;" +
            "<script language='javascript'>document.write(new Date(1704189600000).toLocaleString())</script></b> </p><p style='margin-left:20px;'>" +
            "<font color='red'>Tag removed:</font>&nbsp;&nbsp;Privileged</p></td>", html);
        // 1706778000000 is the comment time 2024-02-01T09:00:00Z. The angle brackets in the
        // comment text must appear HTML-escaped.
        Assert.Contains("<th>UserComments</th><td><p><b>Carol.&nbsp;&nbsp;<script language='javascript'>document.write(new Date(1706778000000).toLocaleString())</script>" +
            "</b> </p><p style='margin-left:20px;'>Looks &lt;relevant&gt;</p> </td>", html);
    }
}

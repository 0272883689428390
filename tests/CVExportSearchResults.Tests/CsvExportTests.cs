/*
 * End-to-end tests of the search export. Each test starts a local Solr server over fixed JSON
 * documents, writes a download's parameter file and runs the export program. It then checks the
 * archived CSV report, the export summary and the download row in the database. The tests cover
 * client filtering and names, time-zone conversion, empty results, failures on a bad archive or a
 * missing server, report splitting and the query a request turns into.
 */
using com.pelvevel.biz.search;
using DM2ContentIndexingMsg;
using DM2WebDB;

namespace CVExportSearchResults.Tests;

public class CsvExportTests
{
    /// <summary>
    /// Keyword report matches documents 1 to 3 and budget only document 4. Document 2's name has a
    /// comma, so the writer must quote it, and document 3 belongs to client 4, outside TwoClients.
    /// </summary>
    const string Documents = """
        [{"id": "1", "clid": 2, "mtm": "2024-01-02T03:04:05Z", "FILE_NAME": "report one.docx"},
         {"id": "2", "clid": 3, "mtm": "2024-06-02T15:04:05Z", "FILE_NAME": "report, two.docx"},
         {"id": "3", "clid": 4, "mtm": "2024-03-02T03:04:05Z", "FILE_NAME": "report three.docx"},
         {"id": "4", "clid": 2, "mtm": "2024-03-02T03:04:05Z", "FILE_NAME": "budget.xlsx"}]
        """;

    /// <summary>
    /// Client filter naming clients 2 and 3; the report shows these names in place of the ids.
    /// </summary>
    const string TwoClients = "<galaxyFilter><GalaxyFilter><clients><ClientInfo><clientId>2</clientId><clientName>alpha</clientName></ClientInfo>" +
        "<ClientInfo><clientId>3</clientId><clientName>beta</clientName></ClientInfo></clients></GalaxyFilter></galaxyFilter>";

    /// <summary>
    /// Three fields in this order with display names, which become the CSV header.
    /// </summary>
    static readonly string[] Fields = { "RESPONSE_FIELD_LIST=FILE_NAME,CLIENTID,MODIFIEDTIME", "RESPONSE_FIELD_DISP_NAME_LIST=File name,Client,Modified" };

    /// <summary>
    /// Both writer codes, given on the third parameter line, must produce the same CSV text.
    /// </summary>
    [Theory]
    [InlineData("1")]
    [InlineData("2")]
    public void ExportsMatchingItemsWithClientNamesAndClientTimes(string writer)
    {
        using var solr = new Solr(Documents);
        // Overrides the default UTC zone, so modified times are shown in New York time.
        string request = Export.Request("report", TwoClients, 0, Fields.Append("JAVA_CLIENT_TIMEZONE_ID=America/New_York").ToArray());

        // The last parameter line appears in the summary as the applied filters.
        string guid = Export.Run("0", "3", writer, request, "Size > 1MB");

        var files = Export.ReadArchive(guid);
        // 03:04:05 UTC is five hours back in winter, giving 22:04:05 the day before, and 15:04:05
        // UTC is four hours back in summer, giving 11:04:05.
        Assert.Equal("File name,Client,Modified\nreport one.docx,alpha,01/01/2024 22:04:05\n\"report, two.docx\",beta,06/02/2024 11:04:05\n",
            files["AnalyticsReport_1.csv"].ReplaceLineEndings("\n"));
        Assert.Contains("Created by user\t\t:\talice", files["ExportSummary.txt"]);
        Assert.Contains("Search keyword\t\t:\treport\nApplied Filters\t\t:\tSize > 1MB\nClient(s) selected\t:\talpha,beta\nTotal results\t\t:\t2", files["ExportSummary.txt"]);
        var download = Export.Download(guid);
        Assert.Equal((int)EDMDownloadStatus.COMPLETED, download["status"]);
        Assert.Equal(Path.Combine(Export.ReportDirectory(guid), "SearchExport.7z"), download["file_name"]);
        // size_kb is the archive length divided by 1024 with the remainder dropped.
        Assert.Equal(new FileInfo((string)download["file_name"]).Length / 1024, download["size_kb"]);
    }

    [Fact]
    public void ClientIdsWithoutNamesStayAndNoMatchesGiveAnEmptyReport()
    {
        using (var solr = new Solr(Documents))
        {
            // Without a client filter, client id 2 has no name to map to and is written as the id;
            // times stay in UTC.
            string all = Export.Run("0", "3", "1", Export.Request("budget", "", 0, Fields));
            Assert.Equal("File name,Client,Modified\nbudget.xlsx,2,03/02/2024 03:04:05\n", Export.ReadArchive(all)["AnalyticsReport_1.csv"].ReplaceLineEndings("\n"));

            // A keyword with no matches still completes and reports zero results.
            string none = Export.Run("0", "3", "1", Export.Request("nothing", "", 0, Fields));
            Assert.Equal((int)EDMDownloadStatus.COMPLETED, Export.Download(none)["status"]);
            Assert.Contains("Total results\t\t:\t0", Export.ReadArchive(none)["ExportSummary.txt"]);

            // Cuts out the default time-zone element the request builder added; the summary still
            // names UTC.
            string noZone = Export.Run("0", "3", "1", Export.Request("budget", "", 0, "RESPONSE_FIELD_LIST=FILE_NAME,CLIENTID")
                .Replace("<SearchParameters><param>JAVA_CLIENT_TIMEZONE_ID</param><value>UTC</value></SearchParameters>", ""));
            Assert.Contains(" (UTC)\n", Export.ReadArchive(noZone)["ExportSummary.txt"]);

            // Prepare only sets up the download, so a file that is not an archive can be put where
            // the archive goes before the program runs.
            string staleArchive = Export.Prepare("0", "3", "1", Export.Request("budget", "", 0, Fields));
            File.WriteAllText(Path.Combine(Export.ReportDirectory(staleArchive), "SearchExport.7z"), "not an archive");
            DM2ExportSearch.DM2ExportSearchGeneration.Main(new[] { staleArchive, "Report", "Instance001" });
            Assert.Equal((int)EDMDownloadStatus.FAILED, Export.Download(staleArchive)["status"]);
            Assert.StartsWith("Unable to compress csv files", (string)Export.Download(staleArchive)["message"]);
        }

        // The server stopped when the using block ended, so CV_SOLR_URL points at a closed port
        // and the export fails while building its query.
        string failed = Export.Run("0", "3", "1", Export.Request("report", "", 0, Fields));
        Assert.Equal((int)EDMDownloadStatus.FAILED, Export.Download(failed)["status"]);
        Assert.Equal($"Unable to create query builder for downloadGUID[{failed}]", Export.Download(failed)["message"]);
    }

    /// <summary>
    /// Documents with one of 26 MB, past which a report file is split
    /// </summary>
    static string ManyDocuments(int count, int large) => "[" + string.Join(",", Enumerable.Range(1, count).Select(i =>
        $"{{\"id\": \"{i}\", \"clid\": 2, \"FILE_NAME\": \"{(i == large ? new string('x', 26300000) : "f" + i)}\"}}")) + "]";

    /// <summary>
    /// ManyDocuments gives count documents on client 2 named f1, f2 and so on; only the document
    /// numbered large has a 26,300,000-character name, enough to push the first report file past
    /// the split size.
    /// </summary>
    [Fact]
    public void SplitFileKeepsItsHeaderAndTheLastPageStopsAtTheRequestedRows()
    {
        using var solr = new Solr(ManyDocuments(10003, 5001));

        // Page size 10002 asks for one row fewer than the 10003 documents.
        string guid = Export.Run("0", "3", "1", Export.Request("*", "", 10002, "RESPONSE_FIELD_LIST=id,CLIENTID,FILE_NAME"));

        // The second file repeats the header, with CLIENTID under its Solr name clid since no
        // display names are given, and ends at document 10002.
        Assert.Equal("id,clid,FILE_NAME\n10001,2,f10001\n10002,2,f10002\n", Export.ReadArchive(guid)["AnalyticsReport_2.csv"].ReplaceLineEndings("\n"));
        Assert.Equal((int)EDMDownloadStatus.COMPLETED, Export.Download(guid)["status"]);
    }

    [Fact]
    public void SolrLostAfterASplitFailsTheExportAndTheProgramEnds()
    {
        // Not in a using block, because the server is stopped by hand while the export runs.
        var solr = new Solr(ManyDocuments(10003, 5001));
        string guid = Export.Prepare("0", "3", "1", Export.Request("*", "", 0, "RESPONSE_FIELD_LIST=id,CLIENTID,FILE_NAME"));
        // The program runs as a separate process that inherits CV_SOLR_URL, so the test can stop
        // Solr mid-run.
        using var program = System.Diagnostics.Process.Start("dotnet",
            new[] { Path.Combine(AppContext.BaseDirectory, "CVExportSearchResults.dll"), guid, "Report", "Instance001" });
        var firstFile = new FileInfo(Path.Combine(Export.ReportDirectory(guid), "AnalyticsReport_1.csv"));
        // Polls every 10 ms, at most 6000 times, about a minute, until the program ends or the
        // first report file reaches 26214400 bytes.
        for (int wait = 0; wait < 6000 && !program.HasExited && (firstFile.Exists ? firstFile.Length : 0) < 26214400; wait++)
        {
            Thread.Sleep(10);
            firstFile.Refresh();
        }
        solr.Dispose();

        // A program still running after a minute is killed so it does not outlive the test, and
        // the assertion then fails.
        bool ended = program.WaitForExit(60000);
        if (!ended)
        {
            program.Kill();
        }
        Assert.True(ended);
        Assert.Equal((int)EDMDownloadStatus.FAILED, Export.Download(guid)["status"]);
    }

    [Fact]
    public void RequestBecomesQueryFilterAndSolrFieldNames()
    {
        var request = (CVSearchReq)XmlManagedMsg.XMLDecoder.ReadXml(Export.Request("*", TwoClients, 0, Fields), new CVSearchReq());
        string queryUrl = null;
        var response = new CVSearchResp();

        new SearchImpl().Search(request, true, false, ref queryUrl, ref response, false, "");

        // Keyword * becomes q=*:*, the two clients become the filter (clid:2 OR clid:3), fields
        // take their Solr names, and page size 0 becomes rows=0, all form URL encoded.
        Assert.Equal("q=*%3A*&fq=(clid%3A2+OR+clid%3A3)&fl=FILE_NAME%2Cclid%2Cmtm&start=0&rows=0&wt=json", queryUrl);
    }
}

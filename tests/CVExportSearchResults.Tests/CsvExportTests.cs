using com.pelvevel.biz.search;
using DM2ContentIndexingMsg;

namespace CVExportSearchResults.Tests;

public class CsvExportTests
{
    const string Documents = """
        [{"id": "1", "clid": 2, "mtm": "2024-01-02T03:04:05Z", "FILE_NAME": "report one.docx"},
         {"id": "2", "clid": 3, "mtm": "2024-06-02T15:04:05Z", "FILE_NAME": "report, two.docx"},
         {"id": "3", "clid": 4, "mtm": "2024-03-02T03:04:05Z", "FILE_NAME": "report three.docx"},
         {"id": "4", "clid": 2, "mtm": "2024-03-02T03:04:05Z", "FILE_NAME": "budget.xlsx"}]
        """;

    const string TwoClients = "<galaxyFilter><GalaxyFilter><clients><ClientInfo><clientId>2</clientId><clientName>alpha</clientName></ClientInfo>" +
        "<ClientInfo><clientId>3</clientId><clientName>beta</clientName></ClientInfo></clients></GalaxyFilter></galaxyFilter>";

    static readonly string[] Fields = { "RESPONSE_FIELD_LIST=FILE_NAME,CLIENTID,MODIFIEDTIME", "RESPONSE_FIELD_DISP_NAME_LIST=File name,Client,Modified" };

    [Theory]
    [InlineData("1")]
    [InlineData("2")]
    public void ExportsMatchingItemsWithClientNamesAndClientTimes(string writer)
    {
        using var solr = new Solr(Documents);
        string request = Export.Request("report", TwoClients, 0, Fields.Append("JAVA_CLIENT_TIMEZONE_ID=America/New_York").ToArray());

        string guid = Export.Run("0", "3", writer, request, "Size > 1MB");

        var files = Export.ReadArchive(guid);
        Assert.Equal("File name,Client,Modified\nreport one.docx,alpha,01/01/2024 22:04:05\n\"report, two.docx\",beta,06/02/2024 11:04:05\n",
            files["AnalyticsReport_1.csv"].ReplaceLineEndings("\n"));
        Assert.Contains("Created by user\t\t:\talice", files["ExportSummary.txt"]);
        Assert.Contains("Search keyword\t\t:\treport\nApplied Filters\t\t:\tSize > 1MB\nClient(s) selected\t:\talpha,beta\nTotal results\t\t:\t2", files["ExportSummary.txt"]);
        var download = Export.Download(guid);
        Assert.Equal(2, download["status"]);
        Assert.Equal(Path.Combine(Export.ReportDirectory(guid), "SearchExport.7z"), download["file_name"]);
        Assert.Equal(new FileInfo((string)download["file_name"]).Length / 1024, download["size_kb"]);
    }

    [Fact]
    public void ClientIdsWithoutNamesStayAndNoMatchesGiveAnEmptyReport()
    {
        using (var solr = new Solr(Documents))
        {
            string all = Export.Run("0", "3", "1", Export.Request("budget", "", 0, Fields));
            Assert.Equal("File name,Client,Modified\nbudget.xlsx,2,03/02/2024 03:04:05\n", Export.ReadArchive(all)["AnalyticsReport_1.csv"].ReplaceLineEndings("\n"));

            string none = Export.Run("0", "3", "1", Export.Request("nothing", "", 0, Fields));
            Assert.Equal(2, Export.Download(none)["status"]);
            Assert.Contains("Total results\t\t:\t0", Export.ReadArchive(none)["ExportSummary.txt"]);
        }

        string failed = Export.Run("0", "3", "1", Export.Request("report", "", 0, Fields));
        Assert.Equal(3, Export.Download(failed)["status"]);
        Assert.Equal($"Unable to create query builder for downloadGUID[{failed}]", Export.Download(failed)["message"]);
    }

    [Fact]
    public void RequestBecomesQueryFilterAndSolrFieldNames()
    {
        var request = (CVSearchReq)XmlManagedMsg.XMLDecoder.ReadXml(Export.Request("*", TwoClients, 0, Fields), new CVSearchReq());
        string queryUrl = null;
        var response = new CVSearchResp();

        new SearchImpl().Search(request, true, false, ref queryUrl, ref response, false, "");

        Assert.Equal("q=*%3A*&fq=(clid%3A2+OR+clid%3A3)&fl=FILE_NAME%2Cclid%2Cmtm&start=0&rows=0&wt=json", queryUrl);
    }
}

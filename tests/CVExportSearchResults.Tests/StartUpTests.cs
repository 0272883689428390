/*
 * Checks how the exporter starts up: argument and parameter-file checks, a request that cannot be
 * decoded, and the sleep-file wait. Each case runs through Export.Run or
 * DM2ExportSearchGeneration.Main. The tests then inspect the download row, the log and the report
 * directory.
 */
using DM2ExportSearch;
using DM2WebDB;

namespace CVExportSearchResults.Tests;

public class StartUpTests
{
    [Fact]
    public void UndecodableRequestMarksTheStartedDownloadFailed()
    {
        // A malformed XML request sets the download to FAILED and stores the XML parser's error
        // text as its message. The job state is still Running.
        string guid = Export.Run("0", "3", "1", "<CVSearchReq><broken");

        var download = Export.Download(guid);
        Assert.Equal((int)EDMDownloadStatus.FAILED, download["status"]);
        Assert.Equal(Environment.ProcessId, download["process_id"]);
        Assert.Equal((int)EDMJobState.JOB_STATE_Running, download["job_state"]);
        Assert.Contains("There is an error in XML document", (string)download["message"]);
    }

    [Fact]
    public void ParameterFileChecksStopBeforeExporting()
    {
        string request = Export.Request("*", "", 0);
        // Maps each refused run's guid to the reason expected in the log. From the messages, a
        // second argument of "3" is logged as DM2_DOWNLOAD_DII_EX and "0" as DM2_DOWNLOAD_NONE. A
        // third argument of "0" is an invalid writerType.
        var refused = new Dictionary<string, string>
        {
            [Export.Run()] = "Could not find parameter file",
            [Export.Run("0", "3", "0", request)] = "Invalid fileType:[DM2_DOWNLOAD_DII_EX] or writerType:[0]",
            [Export.Run("0", "0", "1", request)] = "Invalid fileType:[DM2_DOWNLOAD_NONE]",
            [Export.Run("0", "3", "1", "")] = "Empty search request",
            [Export.Run("1", "3", "1", request)] = "Missing statistics field and sub-facet field",
        };

        foreach (var (guid, reason) in refused)
        {
            Assert.Contains($"DownloadGUID:[{guid}] {reason}", Export.Log);
            // A refused run leaves the status at RUNNING and writes nothing into the report
            // directory apart from Parameters.txt.
            Assert.Equal((int)EDMDownloadStatus.RUNNING, Export.Download(guid)["status"]);
            Assert.DoesNotContain(Directory.GetFiles(Export.ReportDirectory(guid)), f => !f.EndsWith("Parameters.txt"));
        }
    }

    [Fact]
    public async Task StartChecksArgumentsAndWaitsWhileTheSleepFileExists()
    {
        DM2ExportSearchGeneration.Main(new[] { "only", "two" });
        Assert.Contains("Invalid number of arguments passed(2 : only,two)",
            File.ReadAllText(Path.Combine(Export.Work, "logs", "CVExportSearchResults.log")));

        // The sleep file is placed in "Log Files" under the grandparent of the assembly's
        // directory.
        string logFiles = Path.Combine(new FileInfo(typeof(DM2ExportSearchGeneration).Assembly.Location).Directory.Parent.Parent.FullName, "Log Files");
        Directory.CreateDirectory(logFiles);
        string sleepFile = Path.Combine(logFiles, "CVExportSearchResults.sleep");
        File.WriteAllText(sleepFile, "");
        string guid = Export.Prepare();
        var run = Task.Run(() => DM2ExportSearchGeneration.Main(new[] { guid, "Report", "Instance001" }));
        await Task.Delay(1000);
        // While the sleep file exists, Main has not advanced the download past NOT_STARTED after
        // one second.
        Assert.Equal((int)EDMDownloadStatus.NOT_STARTED, Export.Download(guid)["status"]);
        File.Delete(sleepFile);
        // WaitAsync throws if Main has not returned within ten seconds of the sleep file being
        // deleted.
        await run.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal((int)EDMDownloadStatus.RUNNING, Export.Download(guid)["status"]);
    }
}

/*
 * Test helpers shared by all export tests. A static constructor points the program's restore, log
 * and configuration folders at a temporary work folder. Prepare adds a download row and writes
 * Parameters.txt, Run then calls the program's Main in the test process, and ReadArchive and
 * Download read back what it produced. Solr starts a Python Solr server over given documents and
 * publishes its URL in CV_SOLR_URL. Tests run one at a time because the environment variables and
 * the database are shared.
 */
using System.Diagnostics;
using DM2ExportSearch;
using DM2WebLib;
using Npgsql;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CVExportSearchResults.Tests;

/// <summary>
/// Prepares downloads as the web server does (download row, Parameters.txt) and runs the program on them
/// </summary>
static class Export
{
    /// <summary>
    /// Five levels above the test output folder: the repository root holding the stubs folder.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    /// <summary>
    /// One fresh temporary folder per test process, holding download folders, logs and document
    /// files.
    /// </summary>
    public static readonly string Work = Directory.CreateTempSubdirectory("cvexport").FullName;

    /// <summary>
    /// Static field initializers run before this body, so Work already exists when the variables
    /// are set.
    /// </summary>
    static Export()
    {
        // Each download's folder is CV_RESTORE_FOLDER/guid, as ReportDirectory assumes.
        Environment.SetEnvironmentVariable("CV_RESTORE_FOLDER", Path.Combine(Work, "restore"));
        Environment.SetEnvironmentVariable("CV_LOG_DIR", Path.Combine(Work, "logs"));
        Environment.SetEnvironmentVariable("GALAXY_HOME", Path.Combine(Root, "stubs", "GalaxyHome"));
    }

    public static string ReportDirectory(string guid) => Path.Combine(Work, "restore", guid);

    public static string Log => File.ReadAllText(Path.Combine(Work, "logs", "CVExportSearchResults.log"));

    public static string Prepare(params string[] parameterLines)
    {
        string guid = Guid.NewGuid().ToString();
        // Only guid is set; the other columns keep the table's defaults until the program updates
        // them.
        Sql("INSERT INTO downloads (guid) VALUES ($1)", guid);
        Directory.CreateDirectory(ReportDirectory(guid));
        // Without lines no Parameters.txt is written.
        if (parameterLines.Length > 0)
        {
            File.WriteAllLines(Path.Combine(ReportDirectory(guid), "Parameters.txt"), parameterLines);
        }
        return guid;
    }

    /// <summary>
    /// Prepares a download with the parameter lines and runs the program on it, as the web server starts it
    /// </summary>
    public static string Run(params string[] parameterLines)
    {
        string guid = Prepare(parameterLines);
        // Main runs in this process and so sees the environment variables set here; the guid is
        // followed by the fixed arguments Report and Instance001.
        DM2ExportSearchGeneration.Main(new[] { guid, "Report", "Instance001" });
        return guid;
    }

    public static Dictionary<string, string> ReadArchive(string guid)
    {
        // The archive is named .7z but is opened as a ZIP file.
        using var archive = System.IO.Compression.ZipFile.OpenRead(Path.Combine(ReportDirectory(guid), "SearchExport.7z"));
        // Entries are keyed by file name, so two entries with the same name in different folders
        // would throw.
        return archive.Entries.ToDictionary(entry => entry.Name, entry => new StreamReader(entry.Open()).ReadToEnd());
    }

    public static Dictionary<string, object> Download(string guid)
    {
        using var connection = new NpgsqlConnection(dmConf.getDBConnectionString());
        connection.Open();
        using var command = new NpgsqlCommand("SELECT * FROM downloads WHERE guid = $1", connection) { Parameters = { new() { Value = guid } } };
        using var reader = command.ExecuteReader();
        // Assumes the row exists; if Read finds none, GetValue below throws.
        reader.Read();
        // Keys are column names such as status, message, file_name and size_kb.
        return Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, reader.GetValue);
    }

    public static void Sql(string sql, params object[] values)
    {
        using var connection = new NpgsqlConnection(dmConf.getDBConnectionString());
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        foreach (object value in values)
        {
            // Values bind in order to $1, $2 and so on.
            command.Parameters.Add(new NpgsqlParameter { Value = value });
        }
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Search request XML on one line; queryParams as NAME=value, JAVA_CLIENT_TIMEZONE_ID UTC unless given
    /// </summary>
    public static string Request(string keyword, string clients, uint pageSize, params string[] queryParams)
    {
        // The UTC default is appended last and DistinctBy keeps the first entry per name, so a
        // caller's JAVA_CLIENT_TIMEZONE_ID wins. The value is everything after the first '=', so
        // RESPONSE_FIELD_LIST=a,b gives a,b.
        string parameters = string.Concat(queryParams.Append("JAVA_CLIENT_TIMEZONE_ID=UTC").DistinctBy(p => p.Split('=')[0]).Select(p =>
            $"<SearchParameters><param>{p.Split('=')[0]}</param><value>{p.Substring(p.IndexOf('=') + 1)}</value></SearchParameters>"));
        // Built on one line with no whitespace between tags, so tests can cut out a parameter
        // element with an exact string replace; keyword and values are not XML escaped.
        return "<CVSearchReq><userInformation><userName>alice</userName></userInformation><advSearchGrp>" +
            $"<cvSearchKeyword><keyword>{keyword}</keyword></cvSearchKeyword>{clients}</advSearchGrp><searchProcessingInfo>" +
            $"<pageSize>{pageSize}</pageSize><resultOffset>0</resultOffset><queryParams>{parameters}</queryParams></searchProcessingInfo></CVSearchReq>";
    }
}

/// <summary>
/// The Solr stand-in serving the given documents on a free port, as CV_SOLR_URL
/// </summary>
sealed class Solr : IDisposable
{
    readonly Process process;

    public Solr(string documentsJson)
    {
        // Each server gets its own document file, named by a new guid.
        string documents = Path.Combine(Export.Work, Guid.NewGuid() + ".json");
        File.WriteAllText(documents, documentsJson);
        var startInfo = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
        startInfo.ArgumentList.Add(Path.Combine(Export.Root, "stubs", "solr", "solr.py"));
        // Port 0 lets the server pick a free port.
        startInfo.ArgumentList.Add("0");
        startInfo.ArgumentList.Add(documents);
        process = Process.Start(startInfo);
        // The server's first output line carries the port as its second space-separated word;
        // setting the variable here also passes it to program processes started later.
        Environment.SetEnvironmentVariable("CV_SOLR_URL", $"http://127.0.0.1:{process.StandardOutput.ReadLine().Split(' ')[1]}/solr/core");
    }

    public void Dispose()
    {
        // Waiting for exit ensures the server is gone before the next test starts its own.
        process.Kill();
        process.WaitForExit();
    }
}

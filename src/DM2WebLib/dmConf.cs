/*
 * Reads process settings from environment variables, each falling back to a built-in default when
 * the variable is unset or empty. It also wraps file checks and XML encoding.
 */
using System;
using System.IO;

namespace DM2WebLib
{
    /// <summary>
    /// Settings of the process, read from the environment
    /// </summary>
    public static class dmConf
    {
        public static string externalInstanceName;

        static string Setting(string name, string defaultValue)
        {
            string value = Environment.GetEnvironmentVariable(name);
            // A variable set to empty counts as unset and yields the default.
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }

        public static string getGalaxyHomeDir()
        {
            return Setting("GALAXY_HOME", Path.Combine(AppContext.BaseDirectory, "GalaxyHome"));
        }

        public static string getRestoreFolderPath(string instance = null)
        {
            return Setting("CV_RESTORE_FOLDER", Path.Combine(Path.GetTempPath(), "CVRestore"));
        }

        public static int GetWebServicePortNumber(string instance)
        {
            // int.Parse throws FormatException when the variable is not a whole number.
            return int.Parse(Setting("CV_WEBSERVICE_PORT", "81"));
        }

        public static bool isNewExportSeq()
        {
            string value = Setting("CV_NEW_EXPORT_SEQ", "0");
            // Only "1" or "true" in any letter case enable it, and any other text, such as "yes",
            // counts as false.
            return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        public static string getSolrUrl()
        {
            return Setting("CV_SOLR_URL", "http://127.0.0.1:8983/solr/core");
        }

        public static string getDBConnectionString()
        {
            return Setting("CV_DB", "Host=127.0.0.1;Username=postgres;Password=postgres;Database=cvexport");
        }

        public static string getLogDir()
        {
            return Setting("CV_LOG_DIR", Path.Combine(Path.GetTempPath(), "CVLogs"));
        }
    }

    public static class CVFile
    {
        public static bool Exists(string path)
        {
            return File.Exists(path);
        }
    }

    public static class XMLHelper
    {
        /// <summary>
        /// Serializes the message to XML text through utils.EncodeWrapper.
        /// </summary>
        public static string encode(object message)
        {
            return com.pelvevel.biz.common.utils.EncodeWrapper(message);
        }
    }
}

/*
 * Reads and updates download, container and user records in PostgreSQL through the DB helper. Each
 * helper call opens a new connection from dmConf.getDBConnectionString, binds the values in order
 * to the positional $1, $2 placeholders, runs one statement and disposes both the command and the
 * connection. The update methods return true only when at least one row matched the guid. The
 * lookups return null when no row is found.
 */
using System;
using Npgsql;
using DM2WebLib;

namespace DM2WebDB
{
    /// <summary>
    /// Stored as its integer value in the status column of downloads.
    /// </summary>
    public enum EDMDownloadStatus
    {
        NOT_STARTED = 0,
        RUNNING = 1,
        COMPLETED = 2,
        FAILED = 3
    }

    public enum EDMDownloadFileType
    {
        DM2_DOWNLOAD_NONE = 0,
        DM2_DOWNLOAD_PII_CAT = 1,
        DM2_DOWNLOAD_PII_EX = 2,
        DM2_DOWNLOAD_DII_EX = 3,
        DM2_DOWNLOAD_WORD_CLOUD = 4,
        DM2_DOWNLOAD_REVIEW_SET = 5,
        DM2_DOWNLOAD_PIT_RESULTS = 6
    }

    public enum EDMJobState
    {
        JOB_STATE_Running = 1
    }

    static class DB
    {
        /// <summary>
        /// The command comes back holding an open connection, and the caller owns both and must
        /// dispose them, as Execute and Scalar do. A null value is sent as DBNull, so it writes SQL
        /// NULL.
        /// </summary>
        public static NpgsqlCommand Command(string sql, params object[] values)
        {
            NpgsqlConnection connection = new NpgsqlConnection(dmConf.getDBConnectionString());
            connection.Open();
            NpgsqlCommand command = new NpgsqlCommand(sql, connection);
            foreach (object value in values)
            {
                command.Parameters.Add(new NpgsqlParameter { Value = value ?? DBNull.Value });
            }
            return command;
        }

        public static int Execute(string sql, params object[] values)
        {
            using (NpgsqlCommand command = Command(sql, values))
            using (command.Connection)
            {
                return command.ExecuteNonQuery();
            }
        }

        public static string Scalar(string sql, params object[] values)
        {
            using (NpgsqlCommand command = Command(sql, values))
            using (command.Connection)
            {
                // The as cast yields null both when no row comes back and when the column value is
                // not text.
                return command.ExecuteScalar() as string;
            }
        }
    }

    public class dmDownload
    {
        /// <summary>
        /// Marks the download in progress, false when there is no such download
        /// </summary>
        public bool SetDownloadStatusInProgress(string downloadGuid)
        {
            // Sets status to 1 (RUNNING) and leaves progress and the other columns as they were.
            return DB.Execute("UPDATE downloads SET status = $1 WHERE guid = $2",
                (int)EDMDownloadStatus.RUNNING, downloadGuid) > 0;
        }

        public bool UpdateExportProgress(string downloadGuid, EDMDownloadStatus status, int progress,
            string message, string fileName, long sizeInKB)
        {
            // The status enum is stored as its integer, and the whole set of progress columns is
            // overwritten in one statement.
            return DB.Execute("UPDATE downloads SET status = $1, progress = $2, message = $3, file_name = $4, size_kb = $5 WHERE guid = $6",
                (int)status, progress, message, fileName, sizeInKB, downloadGuid) > 0;
        }
    }

    public static class DownLoadSet
    {
        public static bool updateExportJobDetails(string downloadGuid, int processId, int exporterProcessId, EDMJobState state)
        {
            // Records the two process ids and the job state as an integer for the download's row.
            return DB.Execute("UPDATE downloads SET process_id = $1, exporter_process_id = $2, job_state = $3 WHERE guid = $4",
                processId, exporterProcessId, (int)state, downloadGuid) > 0;
        }
    }

    public class dmContainer
    {
        public string getContainerGuid(int containerId)
        {
            return DB.Scalar("SELECT guid FROM containers WHERE id = $1", containerId);
        }
    }

    public static class dmSecurity
    {
        public static string getUserName(string userGuid)
        {
            return DB.Scalar("SELECT name FROM users WHERE guid = $1", userGuid);
        }
    }
}

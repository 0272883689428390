/*
 * Runs as a console process that exports search results for one download job. Main expects a
 * download GUID, an export name and an instance name. It sets up logging, marks the job as running
 * and reads Parameters.txt from the restore folder for that GUID. It then deserializes the XML
 * search request and hands it to one exporter: a point-in-time comparison, a review set cursor
 * export, the newer export path or one of the older DM2ExportSearch classes. Errors go to the
 * instance logger, or to a fallback logger when that one is not ready. The finally block marks the
 * download failed once an error message and a GUID are both known.
 */
using System;
using DM2ContentIndexingMsg;
using System.IO;
using System.Diagnostics;
using DM2ExportSearch.Utils;
using DM2WebLib;
using DM2WebDB;
using ManagedLogging;
using System.Reflection;
using System.Threading;
using com.pelvevel.biz.search;

namespace DM2ExportSearch {
  /// <summary>
  /// Implements method to initiate index based export
  /// </summary>
  class DM2ExportSearchGeneration {
    /// <summary>
    /// Main instance logger, still null until InitializeLogger succeeds; the catch blocks in Main
    /// test it to choose between this logger and the fallback one.
    /// </summary>
    private static EvDebugDM2Wrapper logger;
    /// <summary>
    /// Replaced by a new ManagedLogger on every call to LogUsingFallbackLogger.
    /// </summary>
    private static ManagedLogger fallbackLogger = null;

    public static EvDebugDM2Wrapper Logger { get { return logger; } }

    /// <summary>
    /// Sets externalInstanceName from the third argument when at least three are given, builds a
    /// file logger and may hold the process while a sleep file exists. Every exception is
    /// swallowed, so the result can be null or a logger that only got part way through setup; Main
    /// uses it only to write "Process ending" in its finally block.
    /// </summary>
    static ManagedLogger initPreInitLogger(string[] args) {
      ManagedLogger preIniLogger = null;
      try {
        if (args != null && args.Length >= 3) {
          dmConf.externalInstanceName = args[2];
        }
        FileInfo fileinfo = new FileInfo(Assembly.GetExecutingAssembly().Location);

        preIniLogger = new ManagedLogger(true);
        // The log folder sits two levels above the assembly's directory: for an assembly at
        // C:\A\B\C\app.exe the directory is C:\A\B\C and the log path is C:\A\Log Files.
        var logpath = Path.Combine(fileinfo.Directory.Parent.Parent.FullName, "Log Files");
        preIniLogger.Initialize(logpath, "CVExportSearchResultsLog", string.Empty, string.Empty,
               1, 2, 5, true, true);
        preIniLogger.LogModule("DM2ExportSearchGeneration::initPreInitLogger",
          0x0, "Process started. Arguments:[{0}]", string.Join(" ", args));

        string commandpath = Path.Combine(logpath, "CVExportSearchResults.sleep");
        long sleeptime = 0;
        // Polls every 3 seconds while the sleep file exists; the wait message is logged when
        // sleeptime is a multiple of 30, so on the first pass and then every tenth pass (30 s, 60
        // s, ...).
        while (CVFile.Exists(commandpath)) {
          if ((sleeptime % 30) == 0) {
            preIniLogger.LogModule("DM2ExportSearchGeneration::initPreInitLogger",
              0x0, "Sleep file exists at path: [{0}]. Delete this file or attach to debugger to start processing.", commandpath);
          }
          Thread.Sleep(3 * 1000);
          sleeptime += 3;
          if (sleeptime == long.MaxValue) {
            sleeptime = 0;
          }
          // An attached debugger breaks in and ends the wait even if the sleep file is still
          // there.
          if (Debugger.IsAttached) {
            Debugger.Break();
            break;
          }
        }
      } catch {

      }
      return preIniLogger;
    }

    public static void Main(string[] args) {
      string errmsg = string.Empty;
      string downloadGuid = string.Empty;
      string localInstance = string.Empty;
      ManagedLogger parameterreadlogger = null;
      DM2ContentIndexingMsg.CVExportSearchType exportType;
      string searchQuery = string.Empty, statsField = string.Empty, statsFacetField = string.Empty;
      EDMDownloadFileType fileType;
      int outputType;
      string additionalFilters = null;

      try {
        parameterreadlogger = initPreInitLogger(args);
        // On a wrong argument count errmsg is set but downloadGuid stays empty, so the finally
        // block does not mark any download as failed.
        if (args == null || args.Length != 3) {
          errmsg = string.Format("Invalid number of arguments passed({0} : {1}). " +
            "Usage: CVExportSearchResults.exe <downloadGUID> <exportName> <instance>",
            args.Length, string.Join(",", args));
          LogUsingFallbackLogger(localInstance, errmsg);
        } else {
          downloadGuid = args[0];
          string exportName = args[1];
          localInstance = args[2];


          // Must run before any use of logger; if it fails, logger stays null, the next DebugLvl
          // call throws, and the general catch sends the error to the fallback logger.
          InitializeLogger(localInstance);

          dmDownload download = new DM2WebDB.dmDownload();

          // The && means the job details are updated only after the download status update
          // succeeds; if either fails the method returns with errmsg still empty, so the download
          // is not marked failed here.
          if (download.SetDownloadStatusInProgress(downloadGuid) &&
            DownLoadSet.updateExportJobDetails(downloadGuid, Process.GetCurrentProcess().Id, 0, EDMJobState.JOB_STATE_Running)) {
            logger.DebugLvl("DM2ExportSearchGeneration::Main", 3, "Job status and download status " +
              "updated to running and in-progress respectively, processing further..");
          } else {
            logger.DebugLvl("DM2ExportSearchGeneration::Main", 1, "Exiting with errors. " +
              "See log lines above to find the cause.");
            return;
          }

          logger.DebugLvl("DM2ExportSearchGeneration::Main", 0x0A, "Search results export begins with arguments:[{0}]",
            string.Join(",", args));
          // When the parameter file is rejected nothing is exported and errmsg stays empty; the
          // reasons are logged inside ReadParameterFile.
          if (ReadParameterFile(downloadGuid, localInstance, out exportType, out fileType, out outputType, out searchQuery,
              out statsField, out statsFacetField, out additionalFilters)) {
            // For point-in-time results the query text holds a PITCompareSearchReq, and the
            // null-conditional chain gives a null userName when searchReq or userInformation is
            // missing.
            if (fileType == EDMDownloadFileType.DM2_DOWNLOAD_PIT_RESULTS) {
              var pitCompareSearchReq = new PITCompareSearchReq();
              pitCompareSearchReq = (PITCompareSearchReq)XmlManagedMsg.XMLDecoder.ReadXml(searchQuery, pitCompareSearchReq);
              ExportSummaryInput summaryInput = new ExportSummaryInput();
              summaryInput.appliedFilters = additionalFilters;
              summaryInput.userName = pitCompareSearchReq.searchReq?.userInformation?.userName;
              ExportResultsInput exportResultsInput = new ExportResultsInput();
              // outputType is the writer number read from the third line of the parameter file.
              exportResultsInput.outputType = (CVExportSearchWriter)outputType;
              exportResultsInput.exportName = exportName;
              exportResultsInput.exportType = exportType;
              exportResultsInput.fileType = (int)fileType;
              exportResultsInput.summaryInfo = summaryInput;
              exportResultsInput.downloadGUID = downloadGuid;
              com.pelvevel.biz.search.SearchImpl compareSearchService = new com.pelvevel.biz.search.SearchImpl();
              com.pelvevel.biz.search.CVSearchReader sr = compareSearchService.CompareResults(pitCompareSearchReq, exportResultsInput);
              // Nothing is read from the returned reader; it is only closed.
              sr.Close();
            } else {

              var cvSearchReq = new CVSearchReq();
              cvSearchReq = (CVSearchReq)XmlManagedMsg.XMLDecoder.ReadXml(searchQuery, cvSearchReq);
              // The review set id is taken from the request before any branch, but it is used only
              // together with the REVIEW_SET file type below.
              int containerId = ReviewSetSearchImpl.GetReviewsetId(cvSearchReq);
              ExportSummaryInput summaryInfo = new ExportSummaryInput();
              summaryInfo.appliedFilters = additionalFilters;
              summaryInfo.userName = cvSearchReq.userInformation.userName;
              if (cvSearchReq == null) {
                throw new System.Exception("Failed to deserialize search request");
              }
              logger.DebugLvl("DM2ExportSearchGeneration::Main", 2, "user {0}", cvSearchReq.userInformation.userName);
              // A positive containerId with any other file type falls through to the new or old
              // export sequence.
              if (containerId > 0 && fileType == EDMDownloadFileType.DM2_DOWNLOAD_REVIEW_SET) {
                logger.DebugLvl("DM2ExportSearchGeneration::Main", 2, "Review set cursor export for containerId {0}", containerId);
                ReviewSetSearchImpl reviewSetSearch = new ReviewSetSearchImpl();
                ExportResultsInput exportResultsInput = new ExportResultsInput();
                exportResultsInput.outputType = (CVExportSearchWriter)outputType;
                exportResultsInput.exportName = exportName;
                exportResultsInput.exportType = exportType;
                exportResultsInput.fileType = (int)fileType;
                exportResultsInput.summaryInfo = summaryInfo;
                exportResultsInput.downloadGUID = downloadGuid;
                CVSearchReader sr = reviewSetSearch.ExportSearchResults(cvSearchReq, exportResultsInput);
                sr.Close();
              } else if (dmConf.isNewExportSeq() && IsNewExportSupported(fileType)) {
                logger.DebugLvl("DM2ExportSearchGeneration::Main", 1, "New Export sequence is enabled. Export report generation will be done using solr export handler");
                ExportResultsInput exportResultsInput = new ExportResultsInput();
                exportResultsInput.outputType = (CVExportSearchWriter)outputType;
                exportResultsInput.exportName = exportName;
                exportResultsInput.exportType = exportType;
                exportResultsInput.fileType = (int)fileType;
                exportResultsInput.summaryInfo = summaryInfo;
                exportResultsInput.downloadGUID = downloadGuid;
                var flaInfo = new ExportFLAInput();
                // statsFacetField is filled only for WORD_CLOUD files, so for DII_EX and PII_EX
                // duplicateBy is the empty string set by ReadParameterFile.
                flaInfo.duplicateBy = statsFacetField;
                exportResultsInput.flaInfo = flaInfo;
                SearchImpl searchService = new SearchImpl();
                CVSearchReader sr = searchService.ExportSearchResults(cvSearchReq, exportResultsInput);
                sr.Close();
              } else {
                logger.DebugLvl("DM2ExportSearchGeneration::Main", 1, "Old Export sequence is enabled.");
                DM2ExportSearch dm2ExportSearch;
                // Old sequence: word cloud files use the stats exporter with both stats fields,
                // HTML output uses the preview exporter, and everything else uses a document
                // export whatever exportType the file gave.
                if (fileType == DM2WebDB.EDMDownloadFileType.DM2_DOWNLOAD_WORD_CLOUD) {
                  dm2ExportSearch = new DM2ExportSearchStats(downloadGuid, localInstance,
                                      (CVExportSearchWriter)outputType,
                                      searchQuery, statsField, statsFacetField);
                } else if (outputType == (int)CVExportSearchWriter.FORMAT_HTML) {
                  dm2ExportSearch = new DM2ExportPreview(downloadGuid, localInstance, searchQuery);
                } else {
                  dm2ExportSearch = new DM2ExportSearch(downloadGuid, localInstance, DM2ContentIndexingMsg.CVExportSearchType.DOCUMENT_EXPORT,
                                                          (CVExportSearchWriter)outputType, searchQuery);
                }
                // The summary filters are set before ExportSearchResults runs.
                dm2ExportSearch.SetSummaryInfo(additionalFilters);
                dm2ExportSearch.ExportSearchResults();
              }

            }
            // Logged only after the chosen exporter has returned.
            logger.DebugLvl("DM2ExportSearchGeneration::Main", 0x0A, "Search results export begins for arguments:[{0}]",
              string.Join(",", args));
          }
        }
        return;
      } catch (IOException ioe) {
        // Uses args[0], which is only present once the argument count check has passed.
        errmsg = string.Format("DownloadGUID:[{0}] Error reading parameter file name. ExceptionMsg:[{1}]", args[0], ioe.Message);
        if (logger != null) {
          logger.DebugLvl("DM2ExportSearchGeneration::Main", 0x1, errmsg);
          logger.logException("DM2ExportSearchGeneration::Main", ioe);
        } else {
          LogUsingFallbackLogger(localInstance, errmsg, ioe);
        }
        return;
      } catch (Exception e) {
        errmsg = string.Format("DownloadGUID:[{0}]. ExceptionMsg:[{1}]", args[0], e.Message);
        if (logger != null) {
          logger.DebugLvl("DM2ExportSearchGeneration::Main", 0x1, errmsg);
          logger.logException("DM2ExportSearchGeneration::Main", e);
        } else {
          LogUsingFallbackLogger(localInstance, errmsg, e);
        }
        return;
      } finally {
        // Runs on every exit, including the early returns; the download is marked failed only when
        // a catch block set errmsg and the GUID was already read from the arguments.
        if (!string.IsNullOrEmpty(errmsg) && !string.IsNullOrEmpty(downloadGuid)) {
          Utilities.UpdateExportProgress(downloadGuid, EDMDownloadStatus.FAILED, 0,
            errmsg, "", 0); // mark download as failed
        }
   

        if (parameterreadlogger != null) {
          parameterreadlogger.LogModule("DM2ExportSearchGeneration::Main", 0, "Process ending");
        }
      }
    }

    /// <summary>
    /// Lists the file types that the newer export sequence in Main may handle.
    /// </summary>
    static bool IsNewExportSupported(EDMDownloadFileType fileType) {
      switch (fileType) {
        case EDMDownloadFileType.DM2_DOWNLOAD_DII_EX:
        case EDMDownloadFileType.DM2_DOWNLOAD_PII_EX:
        case EDMDownloadFileType.DM2_DOWNLOAD_WORD_CLOUD:
          return true;
        default:
          return false;
      }
    }

    /// <summary>
    /// Reads Parameters.txt from the restore folder under the download GUID, one value per line:
    /// export type, file type, writer, search request, then up to three lines whose meaning depends
    /// on the file type. Returns false, and logs why, when the file is missing, the file type or
    /// writer is invalid, a stats export lacks its fields, or the request is empty.
    /// </summary>
    static bool ReadParameterFile(string downloadGuid, string instance, out CVExportSearchType exportType, out EDMDownloadFileType fileType,
                                  out int writer, out string searchReq, out string statsField,
                                  out string statsFacetField, out string additionalFilters) {
      exportType = CVExportSearchType.DOCUMENT_EXPORT;
      fileType = EDMDownloadFileType.DM2_DOWNLOAD_NONE;
      writer = -1;
      statsField = statsFacetField = searchReq = additionalFilters = string.Empty;
      bool processjobs = true;
      int readcount = 0;
      string line = string.Empty;
      string parameterFile = Path.Combine(dmConf.getRestoreFolderPath(instance), downloadGuid, "Parameters.txt");
      if (File.Exists(parameterFile)) {
        StreamReader sr = new StreamReader(parameterFile);
        // Reading stops at the first empty line or at end of file, so a blank line leaves every
        // later value at its default; lines after the seventh are ignored.
        while (!string.IsNullOrEmpty(line = sr.ReadLine())) {
          switch (readcount) {
          case 0: {
              int readType;
              // A line that does not parse leaves readType at 0, and that value is cast to the
              // export type.
              int.TryParse(line, out readType);
              exportType = (CVExportSearchType)readType;
              break;
            }
          case 1: {
              int itype;
              int.TryParse(line, out itype);
              // The file type is accepted only when it is positive and defined in the enum;
              // otherwise it stays DM2_DOWNLOAD_NONE.
              if (itype > 0 && Enum.IsDefined(typeof(EDMDownloadFileType), itype))
                fileType = (EDMDownloadFileType)itype;
              break;
            }
          case 2: {
              // A writer line that does not parse yields 0, which the writer <= 0 check below
              // rejects.
              int.TryParse(line, out writer);
              break;
            }
          case 3:
            searchReq = line;
            break;
          // Depends on the file type from the second line already being parsed.
          case 4: {

              if (fileType == EDMDownloadFileType.DM2_DOWNLOAD_WORD_CLOUD)
                statsField = line;
              else
                additionalFilters = line;

              break;
            }
          case 5: {
              if (fileType == EDMDownloadFileType.DM2_DOWNLOAD_WORD_CLOUD)
                statsFacetField = line;
              else
                additionalFilters = line;

              break;
            }
          // For file types other than word cloud, the fifth to seventh lines all overwrite
          // additionalFilters, so the last non-empty one wins: lines "a" and "b" at the fifth and
          // sixth positions leave "b".
          case 6:
            additionalFilters = line;
            break;
          }
          ++readcount;
        }
        sr.Close();
        // Relies on enum order: any file type with a value below DM2_DOWNLOAD_PII_CAT is rejected,
        // as is a writer of zero or less.
        if (fileType < EDMDownloadFileType.DM2_DOWNLOAD_PII_CAT ||
            writer <= 0) {
          logger.DebugLvl("DM2ExportSearchGeneration::ReadInputParameters", 0x0001,
            "DownloadGUID:[{0}] Invalid fileType:[{1}] or writerType:[{2}] passed. Usage: CVExportSearchResults.exe <downloadGUID>", downloadGuid, fileType, writer);
          processjobs = false;
        } else if (exportType == CVExportSearchType.STATS_EXPORT) {
          if (string.IsNullOrEmpty(statsField) || string.IsNullOrEmpty(statsFacetField)) {
            logger.DebugLvl("DM2ExportSearchGeneration::ReadInputParameters", 0x0001,
              "DownloadGUID:[{0}] Missing statistics field and sub-facet field in parameter file", downloadGuid);
            processjobs = false;
          }
        }
        // Checked on its own so that an empty request is logged even when the checks above already
        // failed.
        if (string.IsNullOrEmpty(searchReq)) {
          logger.DebugLvl("DM2ExportSearchGeneration::ReadInputParameters", 0x0001,
                          "DownloadGUID:[{0}] Empty search request. Usage: CVExportSearchResults.exe <downloadGUID>", downloadGuid);
          processjobs = false;
        }
      } else {
        // Needs logger to be initialized; a null logger throws here and Main's general catch
        // handles it.
        logger.DebugLvl("DM2ExportSearchGeneration::ReadInputParameters", 0x0001,
                        "DownloadGUID:[{0}] Could not find parameter file:[{1}]",
                        downloadGuid, parameterFile);
        processjobs = false;
      }
      return processjobs;
    }
    /// <summary>
    /// Initializes Logger
    /// </summary>
    private static void InitializeLogger(string instance) {
      try {
        // The instance name is set before LogUtil is initialized; on failure the error goes to the
        // fallback logger under "Instance001" and logger is left unchanged.
        dmConf.externalInstanceName = instance;
        DM2WebLib.Utils.LogUtil.Initialize("CVExportSearchResults", instance, true);
        logger = DM2WebLib.Utils.LogUtil.getLogger();
      } catch (Exception exc) {
        LogUsingFallbackLogger("Instance001", "", exc);
      }
    }

    /// <summary>
    /// Builds a new logger on each call and uses "Instance001" when the instance is empty; failures
    /// during its own setup or logging are swallowed so that error reporting cannot throw.
    /// </summary>
    private static void LogUsingFallbackLogger(string instance = "Instance001", string errmsg = "", Exception exception = null) {
      fallbackLogger = new ManagedLogger(true);
      if (string.IsNullOrEmpty(instance)) {
        instance = "Instance001";
      }
      // Focus is set before Initialize so that the instance name is applied when the logger is
      // initialized.
      fallbackLogger.Focus = instance;
      try {
        fallbackLogger.Initialize("CVExportSearchResults");
        if (!string.IsNullOrEmpty(errmsg)) {
          fallbackLogger.LogFunction(1, "InitializeFallBackLogger", 0x0, errmsg);
        }
        if (exception != null) {
          fallbackLogger.LogException("InitializeFallBackLogger", exception);
        }
      } catch (Exception) {

      }
    }
  }
}

/*
 * Runs a search preview export: it decodes the request, works out how many display pages the
 * preview will have, then starts a PHP HTML exporter as the client of an outbound named pipe named
 * after the download GUID. Each call to GenerateExportFile runs one search window, writes the
 * response as XML to a new file in the report directory, and sends that file's name down the pipe.
 * For review-set searches, items first get comment and tag-history HTML added. At the end it waits
 * for the pipe to drain and for the PHP process to exit, and any failure is logged and reported as
 * a FAILED download.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Text;
using com.pelvevel.biz.container;
using com.pelvevel.biz.sea;
using com.pelvevel.biz.search;
using com.pelvevel.biz.tags;
using com.pelvevel.biz.userComment;
using DM2ContentIndexingMsg;
using DM2ExportSearch.Exceptions;
using DM2WebDB;
using DM2WebLib;
using DM2WebLib.Utils;
using SolrIRPlugin.SolrQuery;
using SolrIRPlugin.SolrResults;

namespace DM2ExportSearch
{
    /// <summary>
    /// Preview variant of the export that hands result pages to an external HTML exporter rather
    /// than writing the final output itself.
    /// </summary>
    public class DM2ExportPreview : DM2ExportSearch, IDisposable
    {
        /// <summary>
        /// Server end of the pipe, named by downloadGUID and writable only from this side; it is
        /// created and connected in InitInterProcessCommunication.
        /// </summary>
        NamedPipeServerStream pipeIPC;
        /// <summary>
        /// Wraps pipeIPC only after a client has connected, so it stays null if the connection wait
        /// times out.
        /// </summary>
        BinaryWriter pipeWriter;
        Process htmlExportProcess;

        public DM2ExportPreview(string dwndGuid, string instance, string request) : base(dwndGuid, instance, CVExportSearchType.PREVIEW, CVExportSearchWriter.WEB, request)
        {
            numRespPages = 0; //pageSize in UI will always be <= maxPageSize here (i.e. 500)
            maxPageSize = 500;
        }

        /// <summary>
        /// The order of steps matters: the page count must be known before the PHP process starts,
        /// because it is passed as a command-line argument, and the pipe writer must exist before
        /// ExportResults leads to GenerateExportFile writing to it.
        /// </summary>
        public override void ExportSearchResults()
        {
            try
            {
                // The base decoding runs first, and the override then adds the tag-history flag.
                DecodeSearchRequest();
                PopulateNumberOfPagesOfResponse();
                InitInterProcessCommunication();
                CreateQueryBuilder();
                ExportResults();
                WaitForPostProcessing();
            }
            catch (Exception e)
            {
                DM2ExportSearchGeneration.Logger.logException("DM2ExportPreview::ExportSearchResults", e);
                Utils.Utilities.UpdateExportProgress(downloadGUID, EDMDownloadStatus.FAILED, progressPercentage, GetExportFailureReason(e));
            }
        }

        protected override void DecodeSearchRequest()
        {
            base.DecodeSearchRequest();
            //Force LOAD_TAG_HISTORY = true to construct Html preview
            if (searchReq.searchProcessingInfo == null)
            {
                searchReq.searchProcessingInfo = new SearchProcessingInfo();
            }
            if (searchReq.searchProcessingInfo.queryParams == null)
            {
                searchReq.searchProcessingInfo.queryParams = new List<SearchParameters>();
            }
            searchReq.searchProcessingInfo.queryParams.Add(new SearchParameters()
            {
                param = "LOAD_TAG_HISTORY",
                value = true.ToString()
            });
        }

        /// <summary>
        /// Each resource is released in its own try block, so a failure on the writer does not stop
        /// the process handle from being released, and all exceptions are swallowed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (pipeWriter != null)
                {
                    pipeWriter.Dispose();
                    pipeWriter = null;
                }
            }
            catch
            {
            }
            
            try
            {
                if (htmlExportProcess != null)
                {
                    htmlExportProcess.Dispose();
                }
            }
            catch
            {
            }
            // Stops the finalizer from running Dispose a second time after an explicit call.
            GC.SuppressFinalize(this);
        }

        ~DM2ExportPreview()
        {
            Dispose();
        }

        /// <summary>
        /// Each call produces one packet: a fresh GUID names the XML file, so calls never overwrite
        /// each other's files. Only search timeouts are retried. Any other exception is wrapped and
        /// ends the loop at once.
        /// </summary>
        protected override void GenerateExportFile(DM2SolrQueryBuilder qBuilder)
        {
            string packetFilename = Guid.NewGuid().ToString();
            string fullReportPath = Path.Combine(reportDirectory, packetFilename);
            int nChances = 0;
            bool retry = false;
            SearchServerTimeoutException searchServerTimeOutException = null;
            CVSearchResp response = null;

            // get container ID
            int containerId = com.pelvevel.biz.search.ReviewSetSearchImpl.GetReviewsetId(this.searchReq);
            string containerGuid = null;
            if (containerId > 0)
            {
                DM2WebDB.dmContainer dmc = new dmContainer();
                containerGuid = dmc.getContainerGuid(containerId);
            }

            do
            {
                try
                {
                    // Resetting these flags at the start of each attempt means a success after
                    // earlier timeouts leaves no stored exception, so nothing is thrown after the
                    // loop.
                    searchServerTimeOutException = null;
                    retry = false;
                    DM2ExportSearchGeneration.Logger.DebugLvl("DM2ExportPreview::GenerateExportFile", 1, "Report file [{0}]", Path.Combine(downloadGUID, packetFilename));
                    var indexedDocuments = new DM2SolrSearchResults(queryBuilder);
                    if (null != indexedDocuments)
                    {
                        // Fetch the search response from search service                        
                        searchReq.searchProcessingInfo.pageSize = (uint)qBuilder.Rows;
                        searchReq.searchProcessingInfo.resultOffset = qBuilder.Offset;
                        response = containerId > 0 ? new ReviewSetSearchImpl().Search(this.searchReq) : new SearchImpl().Search(this.searchReq);
                      
                        if (containerId > 0)
                            this.AddCommentsToCvSearchResp(response, containerGuid);

                        //save response to disk
                        File.WriteAllText(fullReportPath, XMLHelper.encode(response));
                        // Only the raw UTF-8 bytes of the name are written, with no separator.
                        // Guid.ToString() always gives a 36-character string, so every name sent
                        // has the same length.
                        pipeWriter.Write(Encoding.UTF8.GetBytes(packetFilename));
                    }
                    else
                    {
                        DM2ExportSearchGeneration.Logger.DebugLvl("DM2ExportPreview::GenerateExportFile", 1, $"Solr response is null for downloadGUID:[{downloadGUID}]");
                    }
                }
                catch (SearchServerTimeoutException e)
                {
                    // nChances counts timeouts. For example, three timeouts in a row give 1, 2 and
                    // 3, the loop condition fails, and the stored exception is rethrown below.
                    ++nChances;
                    searchServerTimeOutException = e;
                    retry = true;
                    DM2ExportSearchGeneration.Logger.Error("DM2ExportPreview::GenerateExportFile", "Solr timed out at attempt:[{0}], ErrorMsg:[{1}], query:[{2}?{3}]", nChances, e.Message, qBuilder.SOLR_SEARCH, qBuilder.QueryUrl);
                }
                catch (IOException ioe)
                {
                    // A broken pipe means the reading process has gone, so it is reported as its
                    // own exception type instead of as a file error.
                    if (ioe.Message.Contains("Pipe is broken"))
                    {
                        throw new PipeBrokenException($"Pipe is broken for downloadGUID:[{downloadGUID}]");
                    }
                    else
                    {
                        throw new ReportFileGenerationException($"Unable to create report file:[{packetFilename}] for downloadGUID:[{downloadGUID}]", ioe);
                    }
                }
                catch (Exception e)
                {
                    throw new ReportFileGenerationException($"Unable to create report file:[{packetFilename}] for downloadGUID:[{downloadGUID}]", e);
                }
            } while (nChances < 3 & retry);

            // This is non-null only when the last attempt also timed out.
            if (null != searchServerTimeOutException)
            {
                throw new ReportFileGenerationException($"Solr server timed out after 3 retries for downloadGUID:[{downloadGUID}]", searchServerTimeOutException);
            }
        }

        /// <summary>
        /// The pipe is flushed first, then closed so that the reader sees the end of the stream,
        /// and only then is the child process waited on.
        /// </summary>
        protected override void WaitForPostProcessing()
        {
            //wait for pipe to drain
            if (pipeIPC.IsConnected)
            {
                DM2ExportSearchGeneration.Logger.Error("DM2ExportPreview::WaitForPostProcessing", "Waiting for pipe to drain for downloadGUID:[{0}]", downloadGUID);
                // WaitForPipeDrain is called only when running on Windows.
                if (OperatingSystem.IsWindows()) pipeIPC.WaitForPipeDrain(); //no pipe drain where the platform has none
                DM2ExportSearchGeneration.Logger.Error("DM2ExportPreview::WaitForPostProcessing", "Pipe drained for downloadGUID:[{0}].. now wait for PHP process to end.", downloadGUID);
            }
            else
            {
                DM2ExportSearchGeneration.Logger.Error("DM2ExportPreview::WaitForPostProcessing", "Pipe already drained for downloadGUID:[{0}].. now wait for PHP process to end.", downloadGUID);
            }

            //wait for PHP to exit
            bool normalExit = false;
            if (htmlExportProcess != null)
            {
                // Closing the server end is what tells the reader that no more file names are
                // coming.
                pipeIPC.Close();
                
                // 86400000 ms is 24 hours. The return value is false when the process is still
                // running at that point.
                normalExit = htmlExportProcess.WaitForExit(86400000);
                if (normalExit)
                {
                    DM2ExportSearchGeneration.Logger.Error("DM2ExportPreview::WaitForPostProcessing", "PHP process ended.");
                }
                else
                {
                    DM2ExportSearchGeneration.Logger.Error("DM2ExportPreview::WaitForPostProcessing", "PHP process # {0} did not exit in 24hrs time!", htmlExportProcess.Id);
                }
            }
            DM2ExportSearchGeneration.Logger.Error("DM2ExportPreview::WaitForPostProcessing", "Exit..");
        }

        /// <summary>
        /// The pipe allows one instance, byte mode and 1024-byte buffers. The Asynchronous option
        /// is needed for BeginWaitForConnection.
        /// </summary>
        private void InitInterProcessCommunication()
        {
            pipeIPC = new NamedPipeServerStream(downloadGUID,
                                     PipeDirection.Out,
                                     1,
                                     PipeTransmissionMode.Byte,
                                     PipeOptions.Asynchronous,
                                     1024,
                                     1024
                                     );

            // The wait for a connection begins before the child starts, so a client that connects
            // at once is not missed.
            IAsyncResult connectionCheckResult = pipeIPC.BeginWaitForConnection(null, null);
            StartHTMLExportProcess();

            //check if connected
            if (connectionCheckResult.AsyncWaitHandle.WaitOne(10000))
            {
                pipeIPC.EndWaitForConnection(connectionCheckResult);
                pipeWriter = new BinaryWriter(pipeIPC);
                DM2ExportSearchGeneration.Logger.Error("DM2ExportPreview::InitInterProcessCommunication", "Got client connection on pipe for downloadGUID:[{0}]", downloadGUID);
            }
            else
            {
                throw new PipeConnectionTimeoutException($"Terminating because no pipe connection request found from client for {10000} msecs for downloadGUID:[{downloadGUID}]");
            }
        }

        private void StartHTMLExportProcess()
        {
            // The PHP binary and the exporter script are both found relative to the Galaxy home
            // directory, and the script's own folder is used as the working directory.
            string galaxyPhpHome = Path.Combine(dmConf.getGalaxyHomeDir(), "Base");
            string htmlExportScriptPath = Path.Combine(dmConf.getGalaxyHomeDir(), "CVHtmlExporter", "CVHtmlExporter.php");
            string phpBinPath = Path.Combine(galaxyPhpHome, "Php7", "php.exe");
            var startInfo = new ProcessStartInfo
            {
                FileName = phpBinPath,
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(htmlExportScriptPath)
            };

            // The arguments are positional: script path, pipe name, report directory, page count,
            // an empty slot, application type as an integer, web service port, and restore folder.
            // Null values become empty strings so later arguments keep their positions.
            startInfo.ArgumentList.Add(htmlExportScriptPath);
            startInfo.ArgumentList.Add(downloadGUID ?? string.Empty);
            startInfo.ArgumentList.Add(reportDirectory ?? string.Empty);
            startInfo.ArgumentList.Add(numRespPages.ToString());
            startInfo.ArgumentList.Add(string.Empty);
            startInfo.ArgumentList.Add(((int)GetSearchApplicationType()).ToString());
            startInfo.ArgumentList.Add($"{dmConf.GetWebServicePortNumber(instanceName)}");
            startInfo.ArgumentList.Add($"{dmConf.getRestoreFolderPath()}");
            // This joined string is used only for logging. ArgumentList quotes the real arguments
            // itself, but this string does not.
            string commandArguments = string.Join(" ", startInfo.ArgumentList);
            
            // Redirecting stderr requires UseShellExecute to be false, which is set above.
            startInfo.RedirectStandardError = true;


            try
            {
                htmlExportProcess = new Process();
                htmlExportProcess.ErrorDataReceived += (sender, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                    {
                        DM2ExportSearchGeneration.Logger.Error("PHP", "Error from script: [" + e.Data + "]");
                    }
                };
                htmlExportProcess.StartInfo = startInfo;
                htmlExportProcess.Start();
                // Reading starts after Start. From then on, each non-empty stderr line from the
                // script is logged through the handler attached above.
                htmlExportProcess.BeginErrorReadLine();

                DM2ExportSearchGeneration.Logger.Error("DM2ExportPreview::StartHTMLExportProcess", "Started preview export script using command:[{0} {1}] for downloadGUID:[{2}]", startInfo.FileName, commandArguments, downloadGUID);
                // Records the job as Running, with both this process's ID and the PHP process ID.
                DownLoadSet.updateExportJobDetails(this.downloadGUID, System.Diagnostics.Process.GetCurrentProcess().Id, htmlExportProcess.Id, EDMJobState.JOB_STATE_Running);
            }
            catch (Exception e)
            {
                throw new ExporterProcessException($"Unable to start preview export script using command:[{startInfo.FileName} {commandArguments}] for downloadGUID:[{downloadGUID}]", e);
            }
        }

        private void PopulateNumberOfPagesOfResponse()
        {
            // CreateQueryBuilder is run here only to get totalResultCount. The request's page size
            // and offset are saved first and restored afterwards, so the later builder starts from
            // the UI's values.
            int origPgSize = (int)searchReq.searchProcessingInfo.pageSize; //pageSize will always be <= maxPageSize here (i.e 500)
            long origOffset = searchReq.searchProcessingInfo.resultOffset;
            CreateQueryBuilder();
            // For example, 1201 results with a page size of 100 give ceil(12.01) = 13 pages.
            numRespPages = (long)Math.Ceiling((double)totalResultCount / pageSize); //calculate the number of displayable "pages" in the preview, based on UI's page size
            searchReq.searchProcessingInfo.pageSize = (uint)origPgSize;
            searchReq.searchProcessingInfo.resultOffset = origOffset;
        }

        private CVSearchType GetSearchApplicationType()
        {
            // The application type of the first galaxy filter is used, and All is used when there
            // is no filter.
            CVSearchType appType = (searchReq.advSearchGrp != null && searchReq.advSearchGrp.galaxyFilter != null && searchReq.advSearchGrp.galaxyFilter.Count > 0) ? searchReq.advSearchGrp.galaxyFilter[0].applicationType : CVSearchType.All;
            // OCR and VS are not accepted here and are replaced with All.
            if (appType == CVSearchType.OCR || appType == CVSearchType.VS)
            {
                DM2ExportSearchGeneration.Logger.Error("DM2ExportPreview::GetSearchApplicationType", "Received invalid/unsupported application type [{0}] from client, using All (i.e. File/Email) type instead", appType.ToString());
                appType = CVSearchType.All;
            }
            return appType;
        }

        /// <summary>
        /// Turns the item's JSON-serialized TAGHISTORY values into one HTML entry named
        /// UserTagHistory. Entries that fail to deserialize, or that resolve no known tags, are
        /// dropped. The caller guarantees that customProperties and nameValues are not null.
        /// </summary>
        private void ProcessTagHistoryForItem(GResultItem gItem)
        {
            List<TagUserHistoryDisplay> userTagHistoryList = new List<TagUserHistoryDisplay>();
            NameValueMap nvp = gItem.customProperties.nameValues.Find(p => p.name == "TAGHISTORY");
            if (nvp != null && nvp.values != null)
            {
                //Construct userTagHistory from nvp
                foreach (string serializedUtag in nvp.values)
                {
                    TagUserHistory userTag = serializedUtag.DeserializeJson<TagUserHistory>();
                    if (userTag != null)
                    {
                        TagUserHistoryDisplay utd = new TagUserHistoryDisplay
                        {
                            userGuid = userTag.userGuid,
                            tagGuid = userTag.tagGuid,
                            timeStamp = userTag.timeStamp,
                            operationType = userTag.operationType,
                            tags = new List<Tag>()
                        };
                        // The value is multiplied by 1000 because the JavaScript Date constructor
                        // in the generated HTML expects milliseconds.
                        utd.unixTimeStamp = 1000 * Utilities.getUnixTimeFromDateTime(userTag.timeStamp);
                        utd.userName = dmSecurity.getUserName(userTag.userGuid);
                        foreach (string tGuid in userTag.tagGuid)
                        {
                            Tag t = TagNameUtil.TagNames[tGuid];
                            if (t != null)
                            {
                                // When an entry has several tags, tagName ends up holding the name
                                // of the last tag resolved; the full set is kept in tags.
                                utd.tagName = t.name;
                                utd.tags.Add(t);
                            }
                        }

                        if (utd.tags.Count > 0)
                        {
                            userTagHistoryList.Add(utd);
                        }
                    }
                }

                // No entry is added when no history survives. The surviving entries are sorted by
                // timeStamp so the oldest event appears first.
                if (userTagHistoryList.Count > 0)
                {
                    //Sort by date ascending
                    userTagHistoryList = userTagHistoryList.OrderBy(u => u.timeStamp).ToList();
                    NameValueMap nvpTagHistory = new NameValueMap();
                    nvpTagHistory.name = "UserTagHistory";
                    nvpTagHistory.value = BuildHtmlForTagHistory(userTagHistoryList);
                    gItem.customProperties.nameValues.Add(nvpTagHistory);
                }
            }
        }

        /// <summary>
        /// User names and tag names are HTML-encoded, while the timestamp is turned into a local
        /// time string in the browser by an inline script.
        /// </summary>
        private string BuildHtmlForTagHistory(List<TagUserHistoryDisplay> userTagHistory)
        {
            StringBuilder sb = new StringBuilder();
            foreach (TagUserHistoryDisplay u in userTagHistory)
            {
                sb.AppendFormat("<p><b>{0}.&nbsp;&nbsp;", WebUtility.HtmlEncode(u.userName));
                sb.AppendFormat("<script language='javascript'>document.write(new Date({0}).toLocaleString())</script>", u.unixTimeStamp);
                // An operation type of setadd, compared without regard to case, is shown as
                // applied in green, and any other value is shown as removed in red. For example,
                // two tags added show "Tags applied:" in green.
                sb.AppendFormat("</b> </p><p style='margin-left:20px;'><font color='{3}'>{0} {1}:</font>&nbsp;&nbsp;{2}</p>",
                        u.tags.Count > 1 ? "Tags" : "Tag",
                        string.Equals(u.operationType, "setadd", StringComparison.OrdinalIgnoreCase) ? "applied" : "removed",
                        u.tags.ToCsv(t => WebUtility.HtmlEncode(t.name)),
                        string.Equals(u.operationType, "setadd", StringComparison.OrdinalIgnoreCase) ? "green" : "red");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Does nothing for a null or empty response. Otherwise it sets a view-source URL on every
        /// item, builds comment HTML for each document, and then adds tag history and comments to
        /// the items.
        /// </summary>
        private void AddCommentsToCvSearchResp(CVSearchResp resp, string containerGuid)
        {
            if (resp != null && resp.searchResult != null && resp.searchResult.resultItem != null && resp.searchResult.resultItem.Any())
            {
                foreach (var gItem in resp.searchResult.resultItem)
                {
                    gItem.viewsourceurl = ReviewSetIndexStore.BuildViewSourceURL(gItem.documentId, gItem.cloudId);
                }

                // Comments are grouped by documentId, so each document gets one HTML block
                // covering all of its comments.
                var userComments = new UserComment().GetUserCommentsOfItems(containerGuid, resp.searchResult).GroupBy(i => i.documentId).ToList();
                Dictionary<string, string> commentDictionary = new Dictionary<string, string>();
                StringBuilder sb = new StringBuilder();
                long unixTimeStamp = 0;
                foreach (var files in userComments)
                {
                    // One StringBuilder is reused across groups, so it must be cleared before each
                    // document's block is built.
                    sb.Clear();
                    foreach (UserCommentData file in files)
                    {
                        unixTimeStamp = 1000 * Utilities.getUnixTimeFromDateTime(file.lastModifiedTime);
                        sb.AppendFormat("<p><b>{0}.&nbsp;&nbsp;", WebUtility.HtmlEncode(file.lastModifiedUserName));
                        sb.AppendFormat("<script language='javascript'>document.write(new Date({0}).toLocaleString())</script>", unixTimeStamp);
                        // The comment text is HTML-encoded before it is inserted into the block.
                        sb.AppendFormat("</b> </p><p style='margin-left:20px;'>{0}</p> ", WebUtility.HtmlEncode(file.comment));
                    }
                    commentDictionary[files.Key] = sb.ToString();
                }
               
                foreach (var gItem in resp.searchResult.resultItem)
                {
                    // Tag history is processed only when the property list already exists.
                    if (gItem.customProperties != null && gItem.customProperties.nameValues != null)
                    {
                        this.ProcessTagHistoryForItem(gItem);
                    }

                    // Comments can still be attached to an item with no properties: the containers
                    // are created here so that the UserComments entry can be added.
                    if (commentDictionary.ContainsKey(gItem.documentId))
                    {
                        if (gItem.customProperties == null) gItem.customProperties = new NameValueMaps();
                        if (gItem.customProperties.nameValues == null) gItem.customProperties.nameValues = new List<NameValueMap>();
                        NameValueMap commentHistory = new NameValueMap();
                        commentHistory.name = "UserComments";
                        commentHistory.value = commentDictionary[gItem.documentId];
                        gItem.customProperties.nameValues.Add(commentHistory);
                    }

                }
            }
        }
    }
}

/*
 * Sends a file to the dossier manager for a document that already exists, and builds the zip
 * archives that hold a process's state. GenerateCreateOrUpdateDocumentFileCommand takes the
 * document, dossier and tenant IDs from the process's external identifiers.
 * SendCreateOrUpdateDocumentFileCommandRequest posts them with the file as multipart data and
 * retries failures. GenerateMetadataZip gathers either a zone-selection zip or a serialized
 * document JSON, plus the first media's validation page files, into one uniquely named zip in the
 * attachment working folder.
 */
using CEActPackaging;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using Octobox.DossierManager.Contracts.V1.Document.Command;
using Octobox.Dossiers.Contracts.V1.File.Enums;
using RestSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;


namespace CEActDossierManager.Services
{
    internal class CreateOrUpdateDocumentFileService
    {
        private readonly IProgress<ProgressMessage> _progress;
        private readonly int _processId;
        private readonly CancellationToken _ct;

        public CreateOrUpdateDocumentFileService(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            _progress = progress;
            _processId = processId;
            _ct = ct;
        }

        /// <summary>
        /// Posts the IDs as form fields and the file as one part, and returns nothing on success.
        /// Unlike the document upload in the dossier service, any successful status counts, with no
        /// response body checked. The fifth failed attempt ends in an exception.
        /// </summary>
        internal void SendCreateOrUpdateDocumentFileCommandRequest(string baseUrl, string apiKey, CreateOrUpdateDocumentFileCommand requestDto, string filePath)
        {
            try
            {
                var options = DossierManagerRestClientOptions.Create(
                    $"{baseUrl}/api/dossiermanager/v1/document/file",
                    _progress,
                    _processId);

                var client = new RestClient(options);

                var request = new RestRequest("/", Method.Post)
                {
                    Timeout = TimeSpan.FromMilliseconds(1800000)
                };

                request.AddHeader("X-API-Key", apiKey);

                // Explicitly add parameters (sent as form data)
                request.AddParameter("DocumentId", requestDto.DocumentId);
                request.AddParameter("ExternalTenantId", requestDto.ExternalTenantId);
                request.AddParameter("DossierId", requestDto.DossierId);
                request.AddParameter("FileType", requestDto.FileType);

                // The part is labelled as PDF whatever the file's actual type.
                request.AddFile("File", filePath, contentType: "application/pdf");
                request.AddHeader("Accept", "application/json");

                const int maxRetries = 5;
                const int delayMs = 2000;

                RestResponse response = null;

                // 5 attempts with a 2000 ms wait between them, each up to 30 minutes. A cancelled
                // run stops waiting and throws.
                for (int attempt = 1; attempt <= maxRetries; attempt++)
                {
                    _ct.ThrowIfCancellationRequested();
                    response = client.Execute(request);

                    if (response.IsSuccessful)
                    {
                        _progress.Report(new ProgressMessage($"CreateOrUpdateDocumentFileCommand request to dossiermanager sent successfully", _processId));

                        return;
                    }

                    if (attempt < maxRetries)
                    {
                        _progress.Report(new ProgressMessage($"Attempt {attempt} failed: {response.StatusCode} - {response.ErrorMessage}. Retrying in {delayMs}ms...", _processId, ProgressTypes.Warning));
                        _ct.WaitHandle.WaitOne(delayMs);
                    }
                }

                // All attempts failed — throw with details from last response
                throw new Exception($"{response.StatusCode} - {response.ErrorMessage} - {response.ErrorException?.Message} - {response.Content}");
            }
            catch (Exception exc)
            {
                _progress.Report(new ProgressMessage("Error sending CreateOrUpdateDocumentFileCommand request to DossierManager:" + exc.Message, _processId, ProgressTypes.Warning));
                throw;
            }
        }

        /// <summary>
        /// Requires the selected document to have an external ID, since .Value throws on null.
        /// ProcessIdExternal must be an integer string, or int.Parse throws, and TenantIdExternal
        /// must be a Guid string.
        /// </summary>
        internal CreateOrUpdateDocumentFileCommand GenerateCreateOrUpdateDocumentFileCommand(
            IDocumentProcess docProcess,
            FileType fileType)
        {
            var requestDto = new CreateOrUpdateDocumentFileCommand
            {
                DocumentId = docProcess.SelectedDocument.DocumentIdExternal.Value,
                DossierId = int.Parse(docProcess.ProcessIdExternal),
                ExternalTenantId = new Guid(docProcess.TenantIdExternal),
                FileType = fileType
            };

            return requestDto;
        }
        /// <summary>
        /// Returns the path of the new zip, whose name is a fresh Guid so that calls do not
        /// collide. The nested Z.zip and document.json use fixed names in the same working folder.
        /// </summary>
        internal string GenerateMetadataZip(IDocumentProcess docProcess, WorkflowDocument doc, bool isUnpacking = false)
        {
            string metaDataZipName = Path.Combine(docProcess.AttachmentWorkingFolder, Guid.NewGuid().ToString() + ".zip");
            var files = new List<string>();

            // zoneselection state
            if (!isUnpacking)
            {
                string zoneSelectionZipName = Path.Combine(docProcess.AttachmentWorkingFolder, "Z.zip");
                GenerateZoneSelectionStateZip(zoneSelectionZipName, docProcess.ZoneSelectionWorkingFolder);
                files.Add(zoneSelectionZipName);
            }
            else
            {
                // workflowdocument
                string documentFilename = Path.Combine(docProcess.AttachmentWorkingFolder, "document.json");
                Crypto.SerializeWorkflowDocument(documentFilename, doc);
                files.Add(documentFilename);
            }

            // validationpages
            foreach (var p in doc.Media[0].ValidationPages)
            {
                if (!string.IsNullOrEmpty(p.Thumbnail))
                {
                    files.Add(p.Thumbnail);
                }
                files.Add(p.FileName);
            }
            GenerateProcessStateZip(metaDataZipName, files);

            return metaDataZipName;
        }
        /// <summary>
        /// On failure, the error is reported as a warning and a new exception is thrown that
        /// carries only the original message.
        /// </summary>
        private string GenerateProcessStateZip(string zipFileName, List<string> files)
        {
            try
            {
                _progress.Report(new ProgressMessage("Generating document state zip: " + zipFileName, _processId));
                var p = new Packager(_progress, _processId, _ct);
                p.GenerateZipFromFiles(zipFileName, files);
                return zipFileName;
            }
            catch (Exception ex)
            {
                _progress.Report(new ProgressMessage("Error generating document state zip: " + ex.Message, _processId, ProgressTypes.Warning));
                throw new Exception("Error generating document state zip: " + ex.Message);
            }
        }

        /// <summary>
        /// Any existing zip at this path is deleted first, so the folder is packed into a new file.
        /// </summary>
        private string GenerateZoneSelectionStateZip(string zipFileName, string zoneSelectionDir)
        {
            try
            {
                _progress.Report(new ProgressMessage("Generating document state zip: " + zipFileName, _processId));
                if (File.Exists(zipFileName))
                {
                    File.Delete(zipFileName);
                }

                var p = new Packager(_progress, _processId, _ct);
                p.GenerateZipFromFolder(zoneSelectionDir, zipFileName);
                return zipFileName;
            }
            catch (Exception ex)
            {

                _progress.Report(new ProgressMessage("Error generating zoneselection state zip: " + ex.Message, _processId, ProgressTypes.Warning));
                throw new Exception("Error generating zoneselection state zip: " + ex.Message);
            }
        }
    }
}

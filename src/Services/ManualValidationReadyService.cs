/*
 * Sends a document to the dossier manager as ready for manual validation. Execute requires exactly
 * one attachment, makes it SelectedDocument, updates the ExtInfo store, and builds a metadata zip
 * and a preview. It then checks that the process's single ExtInfo row belongs to the same
 * document. Next it uploads the preview, edited and metadata files in that order, and finishes
 * with a metadata PATCH whose refusal grounds and start page count come from that row. The
 * temporary preview is deleted and SelectedDocument cleared in the finally block, whether or not a
 * step failed.
 */
using CECommon.Interfaces;
using CECommon.Settings;
using CEActDossierManager.Settings;
using CECommon.Structures;
using CECommon.Structures.DocumentState;
using CECommon.Structures.Keywords.KeywordLogic;
using RestSharp;
using Octobox.DossierManager.Contracts.V1.Document.Command;
using Octobox.Dossiers.Contracts.V1.Document.Dto;
using Octobox.Dossiers.Contracts.V1.Document.Enums;
using Octobox.Dossiers.Contracts.V1.Document.Command;
using Octobox.Dossiers.Contracts.V1.File.Enums;
using CECommon.Helpers;
using CEActZoneRemoval;

namespace CEActDossierManager.Services
{
    public class ManualValidationReadyService
    {
        /// <summary>
        /// Shared with CreateOrUpdateDocumentFileService, FileHelper and the REST options, so every
        /// report carries this process id.
        /// </summary>
        protected IProgress<ProgressMessage> _progress;
        protected int _processId;
        protected CancellationToken _ct;

        public ManualValidationReadyService(IProgress<ProgressMessage> progress, int processId,
            CancellationToken ct)
        {
            _progress = progress;
            _processId = processId;
            _ct = ct;
        }

        /// <summary>
        /// Returns true only if every upload and the metadata request succeed; any exception is
        /// rethrown after cleanup. Steps run in a fixed order, so if a later upload fails, the
        /// earlier ones have already been sent.
        /// </summary>
        public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings)
        {
            ExportSettings exportSettings = baseSettings as ExportSettings;
            AuthenticationSettings authSettings = exportSettings?.AuthenticationSettings as AuthenticationSettings;
            CreateOrUpdateDocumentFileService service =
                new CreateOrUpdateDocumentFileService(_progress, _processId, _ct);
            // Starts as null so the finally block can tell whether a preview was produced before a
            // failure.
            string previewFilePath = null;

            try
            {
                if (exportSettings == null)
                {
                    throw new Exception("Exportsettings not set. The first non-default profile will be used");
                }

                if (docProcess.Attachments.Count > 1)
                {
                    throw new Exception("Exporting multiple documents is not allowed");
                }

                if (docProcess.Attachments.Count == 0)
                {
                    throw new Exception("No document to export");
                }

                var doc = docProcess.Attachments[0];
                docProcess.SelectedDocument = doc;
                
                // Runs before any file is prepared, so this ExtInfo update stays in place even if
                // a later step throws.
                docProcess.UpdateExtInfoDb(new List<string>() { "Ignore" }, null, -1);

                //Prepare files for upload
                string metadataFileName = service.GenerateMetadataZip(docProcess, doc, false);
                // The current file is uploaded as the Edited type here, while the anonymized flow
                // uploads it as Anonymized.
                string editedFileName = doc.Media[0].FileName;
                _progress.Report(new ProgressMessage("Generating document preview", _processId));
                previewFilePath = GenerateDocumentPreview(doc);

                //Check for comparison error
                var firstRow = docProcess.GetExtInfoList(true).SingleOrDefault();

                // SingleOrDefault throws when more than one row comes back. A missing row, or a
                // row for a different DocumentId, also stops the process before any upload.
                if (firstRow != null)
                {
                    if (doc.DocumentId != firstRow.DocumentId)
                    {
                        throw new Exception("Document Ids of doc and info do not match!");
                    }
                }
                else
                {
                    throw new Exception("ExtInfo for the first document in this process cannot be found");
                }

                // upload uploadPreviewFilename as preview
                CreateOrUpdateDocumentFileCommand previewCommand =
                    service.GenerateCreateOrUpdateDocumentFileCommand(docProcess, FileType.Preview);
                // Each command carries only the file type; the local path for that type is passed
                // separately.
                service.SendCreateOrUpdateDocumentFileCommandRequest(authSettings.HostName, authSettings.PassWord,
                    previewCommand, previewFilePath);

                // upload edited file as edited
                CreateOrUpdateDocumentFileCommand editedCommand =
                    service.GenerateCreateOrUpdateDocumentFileCommand(docProcess, FileType.Edited);
                service.SendCreateOrUpdateDocumentFileCommandRequest(authSettings.HostName, authSettings.PassWord,
                    editedCommand,
                    editedFileName);

                // upload report zip as Metadata
                CreateOrUpdateDocumentFileCommand supportMetadataCommand =
                    service.GenerateCreateOrUpdateDocumentFileCommand(docProcess, FileType.Metadata);
                service.SendCreateOrUpdateDocumentFileCommandRequest(authSettings.HostName, authSettings.PassWord,
                    supportMetadataCommand, metadataFileName);

                //Metadata
                UpdateDocumentMetadataRequestDto request =
                    GenerateUpdateDocumentMetadataRequestDto(docProcess, firstRow);

                // Sent last, only after all three files have been uploaded.
                SendUpdateDocumentMetadataRequest(
                    authSettings.HostName,
                    authSettings.PassWord,
                    request);

                docProcess.SelectedDocument = null;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Remove temporary preview file
                if (!string.IsNullOrWhiteSpace(previewFilePath) && previewFilePath.Contains("_rzp"))
                {
                    // Deletes only a preview path that was actually set and contains _rzp, so a
                    // failure before the preview was generated deletes nothing.
                    FileHelper fh = new FileHelper(_progress, _processId);
                    fh.SafeDeleteFile(previewFilePath);
                }

                docProcess.SelectedDocument = null;
            }

            return true;
        }

        /// <summary>
        /// PATCHes the plain typed command to the Metadata endpoint. It makes up to five attempts,
        /// each with a 30-minute timeout and a 2000 ms pause between them. Every failed attempt
        /// except the last is reported as a warning, and if all fail, the last response's status
        /// and content are thrown.
        /// </summary>
        private void SendUpdateDocumentMetadataRequest(
            string baseUrl,
            string apiKey,
            UpdateDocumentMetadataRequestDto requestDto)
        {
            try
            {
                var options = DossierManagerRestClientOptions.Create(
                    $"{baseUrl}/api/dossiers/v1/document/Metadata",
                    _progress,
                    _processId);

                var client = new RestClient(options);

                var request = new RestRequest("/", Method.Patch)
                {
                    Timeout = TimeSpan.FromMilliseconds(1800000),
                };
                request.AddHeader("X-API-Key", apiKey);

                UpdateDocumentMetadataCommand command = new UpdateDocumentMetadataCommand
                {
                    DocumentMetadata = requestDto,
                };

                request.AddJsonBody(command);

                // Retry logic parameters
                int maxRetries = 5;
                int delayMilliseconds = 2000; // 2 second, can be increased for more delay
                RestResponse response = null;

                for (int attempt = 1; attempt <= maxRetries; attempt++)
                {
                    // Checked before each attempt. A cancel during the pause wakes WaitOne, and
                    // the exception is thrown here on the next pass.
                    _ct.ThrowIfCancellationRequested();
                    response = client.Execute(request);

                    if (response.IsSuccessful)
                    {
                        _progress.Report(new ProgressMessage(
                            "UpdateDocumentMetadata request to dossiermanager sent successfully",
                            _processId,
                            ProgressTypes.Information));
                        return; // Success: exit the method
                    }

                    // retry
                    if (attempt < maxRetries)
                    {
                        _progress.Report(new ProgressMessage(
                            $"Attempt {attempt} failed: {response.StatusCode} - {response.ErrorMessage}. Retrying in {delayMilliseconds}ms...",
                            _processId,
                            ProgressTypes.Warning));

                        _ct.WaitHandle.WaitOne(delayMilliseconds);
                    }
                }

                // none of the attempts was successful
                throw new Exception(
                    $"{response.StatusCode} - {response.ErrorMessage} - {response.ErrorException?.Message} - {response.Content}");
            }
            catch (Exception ex)
            {
                // Reports every failure, cancellation included, before rethrowing it.
                _progress.Report(new ProgressMessage(
                    "Error sending UpdateDocumentMetadata request to DossierManager:" + ex.Message, _processId,
                    ProgressTypes.Warning));
                throw;
            }
        }

        /// <summary>
        /// Builds the ready-for-review metadata. Refusal grounds and the start page count come from
        /// the ExtInfo row rather than from the extraction results.
        /// </summary>
        private UpdateDocumentMetadataRequestDto GenerateUpdateDocumentMetadataRequestDto(
            IDocumentProcess docProcess, ExtInfo info)
        {
            List<PageCommentDto> pageComments = new List<PageCommentDto>();
            // Uses only the first media's pages. Zero-based Index 0 becomes PageNumber 1, and
            // blank comments are skipped.
            foreach (ValidationPage page in docProcess.SelectedDocument.Media[0].ValidationPages)
            {
                if (page.Comments != null)
                {
                    foreach (var comment in page.Comments)
                    {
                        if (!string.IsNullOrWhiteSpace(comment.Text))
                        {
                            pageComments.Add(new PageCommentDto
                            {
                                PageNumber = page.Index + 1,
                                CommentId = comment.Id,
                                CommentText = comment.Text,
                                Creator = comment.CreatedBy,
                                TimeStamp = comment.Created,
                            });
                        }
                    }
                }
            }

            // RemovalGrounds must not be null; its semicolons become pipes, so "A;B" becomes
            // "A|B". ProcessIdExternal must parse as an int and TenantIdExternal as a Guid. Tags
            // are de-duplicated and joined with pipes, and the creation date, last save date and
            // author are passed through from the document.
            UpdateDocumentMetadataRequestDto updateDocumentMetadataRequestDto =
                new UpdateDocumentMetadataRequestDto()
                {
                    DocumentState = DocumentState.ManualValidationReady,
                    DocumentId = docProcess.SelectedDocument.DocumentIdExternal,
                    DossierId = int.Parse(docProcess.ProcessIdExternal),
                    ExternalTenantId = new Guid(docProcess.TenantIdExternal),
                    RefusalGrounds = info.RemovalGrounds.Replace(";", "|"),
                    PageCountStart = info.PageCount1,
                    DocumentTags = string.Join("|", docProcess.SelectedDocument.DocumentTags.Distinct()),
                    CreationDate = docProcess.SelectedDocument.PropDateCreated,
                    DateLastModified = docProcess.SelectedDocument.PropDateLastSaved,
                    OriginalFileCreatedBy = docProcess.SelectedDocument.PropAuthor,
                    CalleeAction = ActionType.ReadyForReview,
                    PageComments = pageComments.ToArray(),
                };

            return updateDocumentMetadataRequestDto;
        }

        /// <summary>
        /// Throws if no path comes back or no file exists at that path, reporting a warning first.
        /// Execute's finally block deletes the file.
        /// </summary>
        private string GenerateDocumentPreview(WorkflowDocument doc)
        {
            try
            {
                ZoneRemover zr = new ZoneRemover(null, 0);
                var previewFilePath = zr.GeneratePreviews(doc, 0);

                if (string.IsNullOrWhiteSpace(previewFilePath) || !File.Exists(previewFilePath))
                {
                    throw new Exception("Error generating document preview");
                }

                return previewFilePath;
            }
            catch (Exception ex)
            {
                _progress.Report(new ProgressMessage("Error generating document preview: " + ex.Message, _processId,
                    ProgressTypes.Warning));
                throw;
            }
        }
    }
}

/*
 * Reports the result of anonymizing a single attached document to the dossier manager service.
 * Execute checks that there is exactly one attachment and makes it the process's SelectedDocument.
 * Depending on the activity state, it uploads a preview and the anonymized file through
 * CreateOrUpdateDocumentFileService, then sends a PATCH carrying the document's metadata. That
 * metadata comes from extraction results, page comments and tags. For a document in the Removed
 * state it gains extra removal keys through a dictionary built by reflection. The metadata
 * builders read SelectedDocument, so it is set before they run and cleared in the finally block
 * whatever the outcome.
 */
using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;
using CECommon.Structures.DocumentState;
using CEActDossierManager.Settings;
using CECommon.Structures;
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
    public class DocumentAnonymizedService
    {
        /// <summary>
        /// Holds the removal details taken from the workflow document.
        /// GenerateDocumentRemovalMetadata fills these fields only for a Removed document, so
        /// HasRemovalMetadata is true exactly when IsRemoved is.
        /// </summary>
        private sealed class DocumentRemovalMetadata
        {
            public bool IsRemoved { get; init; }
            public bool DetachChildren { get; init; }
            public string? CommentFromRemoving { get; init; }
            public string? RefusalGroundsFromRemoving { get; init; }

            /// <summary>
            /// Decides whether the PATCH body needs the extra removal keys. Any set flag or any
            /// non-blank text counts, so a comment made only of spaces does not.
            /// </summary>
            public bool HasRemovalMetadata =>
                IsRemoved
                || DetachChildren
                || !string.IsNullOrWhiteSpace(CommentFromRemoving)
                || !string.IsNullOrWhiteSpace(RefusalGroundsFromRemoving);
        }

        /// <summary>
        /// The process id and progress sink also go to CreateOrUpdateDocumentFileService,
        /// FileHelper and the REST client options, so every report names the same process.
        /// </summary>
        protected IProgress<ProgressMessage> _progress;
        protected int _processId;
        protected CancellationToken _ct;

        public DocumentAnonymizedService(IProgress<ProgressMessage> progress, int processId,
            CancellationToken ct)
        {
            _progress = progress;
            _processId = processId;
            _ct = ct;
        }

        /// <summary>
        /// Returns true only when every step succeeds; any failure is rethrown to the caller. The
        /// state picks the uploads: Manual sends the preview and the anonymized file, Comply sends
        /// only the preview, and Fine sends no file. All three then send metadata. Any other state
        /// sends no file and throws while the metadata is built.
        /// </summary>
        public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, ActivityStates state)
        {
            ExportSettings exportSettings = baseSettings as ExportSettings;
            AuthenticationSettings authSettings = exportSettings?.AuthenticationSettings as AuthenticationSettings;

            try
            {
                if (exportSettings == null)
                {
                    throw new Exception("Exportsettings not set. The first non-default profile will be used");
                }

                // Exactly one attachment is accepted, and both checks run before docProcess is
                // changed.
                if (docProcess.Attachments.Count > 1)
                {
                    throw new Exception("Exporting multiple documents is not allowed");
                }

                if (docProcess.Attachments.Count == 0)
                {
                    throw new Exception("No document to export");
                }

                var doc = docProcess.Attachments[0];
                // The metadata builders read SelectedDocument rather than doc, so it must be set
                // before they run.
                docProcess.SelectedDocument = doc;


                // Kept so FileName can be restored after the preview swap, and used as the source
                // of the anonymized upload.
                var currentFileName = doc.Media[0].FileName;

                // A document with no recorded unredacted file is treated as compliant. The state
                // is overridden to Comply, so no anonymized file is uploaded and the metadata
                // reports ComplyAuto, even if the caller passed Manual or Fine.
                if (doc.Media[0].FileNameUnredacted == null)
                {
                    state = ActivityStates.Comply;
                    doc.Media[0].FileNameUnredacted = doc.Media[0].FileName;
                }

                CreateOrUpdateDocumentFileService service =
                    new CreateOrUpdateDocumentFileService(_progress, _processId, _ct);

                if (state == ActivityStates.Manual || state == ActivityStates.Comply)
                {
                    //Preview file
                    doc.Media[0].FileName = doc.Media[0].FileNameUnredacted;
                    // FileName points at the unredacted file only while the preview is generated
                    // and is restored right after, so GeneratePreviews sees the unredacted name
                    // and later uploads use the current one.
                    string filename = GenerateDocumentPreview(doc);
                    doc.Media[0].FileName = currentFileName;
                    try
                    {
                        CreateOrUpdateDocumentFileCommand previewCommand =
                            service.GenerateCreateOrUpdateDocumentFileCommand(docProcess, FileType.Preview);
                        service.SendCreateOrUpdateDocumentFileCommandRequest(authSettings.HostName, authSettings.PassWord,
                            previewCommand, filename);
                    }
                    finally
                    {
                        //Delete temporary preview file
                        if (filename.Contains("_rzp"))
                        {
                            // Deletes only paths containing the _rzp marker; any other returned
                            // path is left in place.
                            FileHelper fh = new FileHelper(_progress, _processId);
                            fh.SafeDeleteFile(filename);
                        }
                    }
                }

                // Only Manual processing uploads the current file as the Anonymized file type.
                if (state == ActivityStates.Manual)
                {
                    //Anonymized file
                    CreateOrUpdateDocumentFileCommand editedCommand =
                        service.GenerateCreateOrUpdateDocumentFileCommand(docProcess, FileType.Anonymized);
                    service.SendCreateOrUpdateDocumentFileCommandRequest(authSettings.HostName, authSettings.PassWord, editedCommand, currentFileName);
                }

                UpdateDocumentMetadataRequestDto request =
                    GenerateUpdateDocumentMetadataRequestDto(docProcess, state);
                // Reads SelectedDocument, which is still set at this point; the result changes the
                // request body only for a Removed document.
                var removalMetadata = GenerateDocumentRemovalMetadata(docProcess.SelectedDocument);

                SendUpdateDocumentMetadataRequest(
                    authSettings.HostName,
                    authSettings.PassWord,
                    request,
                    removalMetadata);

                docProcess.SelectedDocument = null;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                docProcess.SelectedDocument = null;
            }

            return true;
        }

        /// <summary>
        /// Sends the metadata as a PATCH to the document Metadata endpoint, with the API key in the
        /// X-API-Key header, making up to five attempts. If all five fail, four 2000 ms pauses
        /// separate them, and then the last response's status, error text and content are thrown.
        /// </summary>
        private void SendUpdateDocumentMetadataRequest(
            string baseUrl,
            string apiKey,
            UpdateDocumentMetadataRequestDto requestDto,
            DocumentRemovalMetadata? removalMetadata)
        {
            try
            {
                var options = DossierManagerRestClientOptions.Create(
                    $"{baseUrl}/api/dossiers/v1/document/Metadata",
                    _progress,
                    _processId);

                var client = new RestClient(options);

                // 1800000 ms gives each attempt a 30-minute timeout.
                var request = new RestRequest("/", Method.Patch)
                {
                    Timeout = TimeSpan.FromMilliseconds(1800000),
                };
                request.AddHeader("X-API-Key", apiKey);
                request.AddJsonBody(CreateUpdateDocumentMetadataCommand(requestDto, removalMetadata));

                // Retry logic parameters
                int maxRetries = 5;
                int delayMilliseconds = 2000; // 2 second, can be increased for more delay
                RestResponse response = null;

                for (int attempt = 1; attempt <= maxRetries; attempt++)
                {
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

                        // Waits on the token's handle instead of sleeping, so a cancellation cuts
                        // the pause short and the next pass of the loop throws
                        // OperationCanceledException.
                        _ct.WaitHandle.WaitOne(delayMilliseconds);
                    }
                }

                // none of the attempts was successful
                throw new Exception(
                    $"{response.StatusCode} - {response.ErrorMessage} - {response.ErrorException?.Message} - {response.Content}");
            }
            catch (Exception ex)
            {
                // Every failure, cancellation included, is reported as a warning and then rethrown
                // unchanged.
                _progress.Report(new ProgressMessage(
                    "Error sending UpdateDocumentMetadata request to DossierManager:" + ex.Message, _processId,
                    ProgressTypes.Warning));
                throw;
            }
        }

        /// <summary>
        /// Without removal data, the typed command is sent as it is. For a removed document, the
        /// DTO is copied into a dictionary so that four removal keys can sit beside its own values.
        /// Null texts are sent as empty strings.
        /// </summary>
        private static object CreateUpdateDocumentMetadataCommand(
            UpdateDocumentMetadataRequestDto requestDto,
            DocumentRemovalMetadata? removalMetadata)
        {
            // Comparing with true also covers a null removalMetadata.
            if (removalMetadata?.HasRemovalMetadata != true)
            {
                return new UpdateDocumentMetadataCommand
                {
                    DocumentMetadata = requestDto,
                };
            }

            var metadata = CreateDocumentMetadataDictionary(requestDto);
            metadata["IsRemoved"] = removalMetadata.IsRemoved;
            metadata["DetachChildren"] = removalMetadata.DetachChildren;
            metadata["CommentFromRemoving"] = removalMetadata.CommentFromRemoving ?? string.Empty;
            metadata["RefusalGroundsFromRemoving"] = removalMetadata.RefusalGroundsFromRemoving ?? string.Empty;

            return new Dictionary<string, object?>
            {
                ["DocumentMetadata"] = metadata,
            };
        }

        /// <summary>
        /// Copies every readable, non-indexed public property of the DTO, keyed by the property's
        /// name.
        /// </summary>
        private static Dictionary<string, object?> CreateDocumentMetadataDictionary(
            UpdateDocumentMetadataRequestDto requestDto)
        {
            Dictionary<string, object?> metadata = new();

            foreach (var property in typeof(UpdateDocumentMetadataRequestDto).GetProperties())
            {
                if (property.CanRead && property.GetIndexParameters().Length == 0)
                {
                    metadata[property.Name] = property.GetValue(requestDto);
                }
            }

            return metadata;
        }

        /// <summary>
        /// isRemoved gates the other fields. For any other state, or a null doc, DetachChildren is
        /// false and both texts are null. Example: a Removed document with
        /// DossierDocumentDetachChildrenOnRemove set gives IsRemoved true, DetachChildren true and
        /// its comment.
        /// </summary>
        private static DocumentRemovalMetadata GenerateDocumentRemovalMetadata(WorkflowDocument? doc)
        {
            bool isRemoved = doc?.DocumentState?.State == DocumentStates.Removed;
            DocumentRemovalMetadata metadata = new()
            {
                IsRemoved = isRemoved,
                DetachChildren = isRemoved && doc?.DossierDocumentDetachChildrenOnRemove == true,
                CommentFromRemoving = isRemoved ? doc?.DossierDocumentCommentFromRemoving : null,
                RefusalGroundsFromRemoving = isRemoved ? doc?.DossierDocumentRefusalGroundsFromRemoving : null,
            };

            return metadata;
        }

        /// <summary>
        /// Maps Manual to AnonymizeManual, Comply to ComplyAuto and Fine to AnonymizeAuto. Any
        /// other state throws before the extraction results are read.
        /// </summary>
        private UpdateDocumentMetadataRequestDto GenerateUpdateDocumentMetadataRequestDto(
            IDocumentProcess docProcess, ActivityStates state)
        {
            //AnonymizeComplete sets IsPublic, PageComments and RefusalGrounds
            DocumentState documentState = DocumentState.ComplyNo;
            switch (state)
            {
                case ActivityStates.Manual:
                    documentState = DocumentState.AnonymizeManual;
                    break;
                case ActivityStates.Comply:
                    documentState = DocumentState.ComplyAuto;
                    break;
                case ActivityStates.Fine:
                    documentState = DocumentState.AnonymizeAuto;
                    break;
                default:
                    throw new Exception("Unhandled Dossiermanager state: " + state);
            }

            // Construct RefusalGrounds: from the view with min confidence
            List<string> refusalGrounds = new List<string>();

            foreach (var extractionResult in docProcess.SelectedDocument.ExtractionResults.Results)
            {
                var minConfidence = 0;

                // With mode fixed at 0, the threshold is the result's
                // ValidationMinConfidenceUpper.
                var mode = 0;
                switch (mode)
                {
                    case 0:
                        minConfidence = extractionResult.ValidationMinConfidenceUpper;
                        break;
                    case 1:
                        minConfidence = extractionResult.ValidationMinConfidenceLower;
                        break;
                    case 2:
                        minConfidence = 0;
                        break;
                }

                // Keeps alternatives that have a line, reach the threshold and are not the
                // full-page box. Example: Left 0, Right 100, Top 0, Bottom 100 is excluded, while
                // Left 10 passes if its confidence is high enough. Blank descriptions are skipped,
                // and duplicates are removed later by Distinct.
                foreach (var alternative in extractionResult.Alternatives.Where(
                             p => p.Line != null &&
                                  p.Confidence >= minConfidence &&
                                  (p.Line.Left != 0 || p.Line.Right != 100 || p.Line.Top != 0 || p.Line.Bottom != 100)))
                {
                    if (!string.IsNullOrWhiteSpace(alternative.DescriptionValue))
                        refusalGrounds.Add(alternative.DescriptionValue);
                }
            }

            List<PageCommentDto> pageComments = new List<PageCommentDto>();
            // Reads only the first media's pages. Index is zero-based, so Index 0 becomes
            // PageNumber 1, and comments with blank text are dropped.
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

            // Refusal grounds and tags are de-duplicated and joined with pipes, so tags A, A, B
            // become "A|B". ProcessIdExternal must parse as an int and TenantIdExternal as a Guid,
            // or this throws. IsPublic turns false once any alternative has a line with Height
            // strictly between 0 and 100, whatever its confidence.
            UpdateDocumentMetadataRequestDto updateDocumentMetadataRequestDto =
                new UpdateDocumentMetadataRequestDto()
                {
                    DocumentState = documentState,
                    DocumentId = docProcess.SelectedDocument.DocumentIdExternal,
                    DossierId = int.Parse(docProcess.ProcessIdExternal),
                    ExternalTenantId = new Guid(docProcess.TenantIdExternal),
                    RefusalGrounds = string.Join("|", refusalGrounds.Distinct()),
                    DocumentTags = string.Join("|", docProcess.SelectedDocument.DocumentTags.Distinct()),
                    PageCountEnd = docProcess.SelectedDocument.Media[0].PageCount,
                    IsPublic = !docProcess.SelectedDocument.ExtractionResults.Results.Any(p => p.Alternatives.Any(q =>
                        q.Line != null && q.Line.Height > 0 &&
                        q.Line.Height < 100)),
                    Comment = docProcess.SelectedDocument.Note,
                    FileName = docProcess.SelectedDocument.UserFileName,
                    CalleeAction = ActionType.Anonymize, //Anonymize Metadata
                    PageComments = pageComments.ToArray(),
                };

            return updateDocumentMetadataRequestDto;
        }

        /// <summary>
        /// Fails if no path comes back or no file exists at that path, reporting a warning before
        /// rethrowing. The caller deletes the returned file.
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

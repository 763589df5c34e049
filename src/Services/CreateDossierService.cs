/*
 * Finds or creates a dossier on a remote dossier manager for one document process, then uploads
 * each of the process's attachments into it. Execute resolves configured templates through the
 * field populator and parses the tenant, workflow and deadline values. It then looks the dossier
 * up by case ID, which is the dossier name, and creates the dossier only when none is found and
 * creation is allowed. Each attachment is posted as multipart form data with the merged extraction
 * metadata as JSON. The three HTTP calls share one retry pattern and use the progress reporter,
 * process ID and cancellation token set in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using RestSharp;
using CECommon.Structures;
using CEActDossierManager.Settings;
using CECommon.Interfaces;
using System.Security.Cryptography;
using CECommon.Settings;
using Octobox.DossierManager.Contracts.V1.Document.Dto;
using Octobox.DossierManager.Contracts.V1.Dossier.Dto;
using Octobox.DossierManager.Contracts.V1.Document.Command;
using Octobox.DossierManager.Contracts.V1.Dossier.Command;
using Octobox.Dossiers.Contracts.V1.Dossier.Query;
using Octobox.Dossiers.Contracts.V1.Dossier.Dto;
using Octobox.Dossiers.Contracts.V1.Documents.Dto;

namespace CEActDossierManager.Services
{
    public class CreateDossierService
    {
        /// <summary>
        /// Sent as the only group value when the caller has no groups, so the group parameter is
        /// never missing from a lookup query or an upload form; see GetExternalGroups.
        /// </summary>
        private const string MissingExternalGroupsPlaceholder = "__OCTOBOX_NO_EXTERNAL_GROUPS__";

        private IProgress<ProgressMessage> _progress;
        private int _processId;
        /// <summary>
        /// Checked before every HTTP attempt; its wait handle also cuts short the pause between
        /// attempts.
        /// </summary>
        private CancellationToken _ct;

        public CreateDossierService(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            _progress = progress;
            _processId = processId;
            _ct = ct;
        }

        /// <summary>
        /// Returns true only after the dossier is resolved and every attachment is uploaded; any
        /// failure comes out as an exception, never as false. The order matters: each document
        /// upload needs the dossier ID from the lookup or create step.
        /// </summary>
        public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
        {
            // A settings object of any other type becomes null here and is rejected just below.
            var settings = baseSettings as ExportSettings;
            try
            {
                if (settings == null)
                {
                    throw new Exception($"Exportsettings not set.");
                }

                var auth_settings = settings.AuthenticationSettings as AuthenticationSettings;
                var es_settings = settings.ExportTypeSettings as ExportTypeSettingsCreateDossier;

                // Each template is resolved against the current process, and the resolved values
                // feed all the requests built below.
                var dossierName = pop.ConvertText(es_settings.DossierName, docProcess);
                var applicantName = pop.ConvertText(es_settings.ApplicantName, docProcess);
                var tenantIdString = pop.ConvertText(es_settings.VirtualTenantId, docProcess);
                // Optional: a blank value leaves this null, so no virtual tenant is sent, while a
                // non-blank value that is not a Guid stops the run.
                Guid? tenantId = null;
                try
                {
                    if (!string.IsNullOrWhiteSpace(tenantIdString))
                    {
                        tenantId = new Guid(tenantIdString);
                    }
                }
                catch (Exception)
                {
                    throw new Exception($"VirtualTenantId {tenantIdString} is not a valid Guid");
                }

                var workflowIdString = pop.ConvertText(es_settings.WorkflowIdMain, docProcess);
                // Unlike the export workflow, the main workflow is required: a blank or malformed
                // value reaches new Guid and throws.
                Guid workflowIdMain = Guid.Empty;
                try
                {
                    workflowIdMain = new Guid(workflowIdString);
                }
                catch (Exception)
                {
                    throw new Exception($"WorkflowIdMain '{workflowIdString}' is not a valid Guid");
                }

                workflowIdString = pop.ConvertText(es_settings.WorkflowIdExport, docProcess);
                Guid? workflowIdExport = null;
                try
                {
                    if (!string.IsNullOrWhiteSpace(workflowIdString))
                    {
                        workflowIdExport = new Guid(workflowIdString);
                    }
                }
                catch (Exception)
                {
                    throw new Exception($"WorkflowIdExport '{workflowIdString}' is not a valid Guid");
                }

                var deadlineString = pop.ConvertText(es_settings.Deadline, docProcess); // yyyyMMdd
                // With a blank setting, the deadline is 28 days after the local date of the run.
                var deadline = DateOnly.FromDateTime(DateTime.Now.AddDays(28)); //default 4 weeks 
                try
                {
                    if (!string.IsNullOrWhiteSpace(deadlineString))
                    {
                        // Only exactly four year digits followed by two month digits and two day
                        // digits, with no separators, are accepted; anything else throws.
                        deadline = DateOnly.ParseExact(deadlineString, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
                catch (Exception)
                {
                    throw new Exception($"Deadline '{deadlineString}' is not a valid yyyyMMdd date format");
                }

                // Update creation username, creation user attribute groups, creation IdPTenantId

                var creationUserName = pop.ConvertText(es_settings.CreationUsername, docProcess);
                // The configured user name wins; otherwise the process's creation info is used,
                // and the run fails if neither is set.
                if (string.IsNullOrWhiteSpace(creationUserName))
                {
                    if (string.IsNullOrWhiteSpace(docProcess.CreationInfo?.CreationUsername))
                    {
                        throw new Exception($"No creation user was specified and default CreationUsername was not set");
                    }
                    creationUserName = docProcess.CreationInfo.CreationUsername;
                }

                // This must end up as a Guid string, because each DTO builder below passes it to
                // new Guid, which throws on any other text.
                var creationIdpTenantId = pop.ConvertText(es_settings.CreationUserIdpTenantId, docProcess);
                if (string.IsNullOrWhiteSpace(creationIdpTenantId))
                {
                    if (string.IsNullOrWhiteSpace(docProcess.CreationInfo?.CreationIdpTenantId))
                    {
                        throw new Exception($"No creation Idp tenant ID was specified and default CreationIdpTenantId was not set");
                    }
                    creationIdpTenantId = docProcess.CreationInfo.CreationIdpTenantId;
                }

                // May be null; each DTO builder replaces null with an empty list.
                var groups = docProcess.CreationInfo?.CreationUserGroups;

                var dossierId = 0;

                //check if dosier already exists
                var query = GenerateQueryDossierRequestDto(
                       dossierName,
                       groups,
                       creationIdpTenantId,
                       creationUserName,
                       tenantId
                       );

                // A positive result means a dossier with this case ID already exists, and it is
                // reused without being modified.
                dossierId = SendQueryDossierRequest(
                    auth_settings.HostName,
                    auth_settings.PassWord,
                    query
                    );
                // The lookup returns -1 when the call succeeds without a body, which leads to
                // creation here.
                if (dossierId <= 0)
                {
                    if (!es_settings.IsAllowCreateDossier)
                    {
                        throw new Exception($"Dossier does not exist and creation is not allowed");
                    }
                    //create dossier if it does not exist
                    var createDossierRequestDto = GenerateCreateDossierRequestDto(
                        dossierName,
                        applicantName,
                        groups,
                        creationIdpTenantId,
                        creationUserName,
                        tenantId,
                        workflowIdMain,
                        workflowIdExport,
                        deadline
                        );

                    // The new dossier gets the dossier name as its case ID, so a later run's
                    // lookup finds it.
                    dossierId = SendCreateDossierRequest(
                        auth_settings.HostName,
                        auth_settings.PassWord,
                        createDossierRequestDto
                    );
                }

                //create each subset (document)
                foreach (WorkflowDocument doc in docProcess.Attachments)
                {

                    //Add dossier metadata to document
                    string metadata = GetDocumentMetadataDictionaryString(docProcess, doc);

                    // Every attachment shares the dossier ID, the identity fields and the
                    // process's external subset ID; only the metadata and the file differ.
                    var createDocumentRequestDto = GenerateCreateDocumentRequestDto(
                        docProcess,
                        doc,
                        dossierId,
                        groups,
                        creationIdpTenantId,
                        creationUserName,
                        tenantId,
                        metadata
                        );

                    // Only the first media entry of each attachment is uploaded. It is named after
                    // the user file name with the media file's extension, and the returned
                    // document ID is not used further.
                    var documentId = SendCreateDocumentRequest(
                        auth_settings.HostName,
                        auth_settings.PassWord,
                        createDocumentRequestDto,
                        doc.Media[0].FileName,
                        doc.UserFileName
                    );
                }
            }
            catch (Exception)
            {
                throw;
            }
            return true;
        }

        /// <summary>
        /// Merges process-level and document-level extraction results into a flat JSON object of
        /// names and values. For example, process results A=1 and B=2 with a document result B=3
        /// give {"A":"1","B":"3"}.
        /// </summary>
        internal string GetDocumentMetadataDictionaryString(
            IDocumentProcess docProcess,
            WorkflowDocument doc)
        {
            var metadata = new Dictionary<string, string>();
            // A field name present at both process and document level keeps the document's value.
            foreach (var r in docProcess.ExtractionResults.Results)
            {
                metadata[r.ExtractionField.Name] = r.Value;
            }
            foreach (var r in doc.ExtractionResults.Results)
            {
                metadata[r.ExtractionField.Name] = r.Value;
            }
            if (!metadata.Any())
            {
                // Returns null instead of an empty object, so an upload with no extraction results
                // carries no metadata.
                return null;
            }

            var jsonString = System.Text.Json.JsonSerializer.Serialize(metadata);
            return jsonString;
        }

        /// <summary>
        /// Posts the create command to the external dossier endpoint and returns the new dossier's
        /// numeric ID. The same request object is executed again on each attempt. If every attempt
        /// fails, the last response's status, error and body are put into the exception, which is
        /// reported as a warning and rethrown.
        /// </summary>
        private int SendCreateDossierRequest(string baseUrl, string apiKey, ExternalSystemCreateDossierRequestDto requestDto)
        {
            try
            {
                var options = DossierManagerRestClientOptions.Create(
                    $"{baseUrl}/api/dossiermanager/v1/dossier/external",
                    _progress,
                    _processId);

                var client = new RestClient(options);

                var request = new RestRequest("/", Method.Post);

                // The password from the authentication settings is sent as the API key on every
                // call.
                request.AddHeader("X-API-Key", apiKey);

                var command = new ExternalSystemCreateDossierCommand
                {
                    Dossier = requestDto
                };

                // Add JSON body
                request.AddJsonBody(command);

                const int maxRetries = 5;
                const int delayMs = 2000;

                RestResponse<ExternalSystemCreateDossierResponseDto>? response = null;

                // Up to 5 attempts with a fixed 2000 ms sleep between them. That is at most 8 s of
                // waiting, plus request time. A cancelled run stops waiting and throws.
                for (int attempt = 1; attempt <= maxRetries; attempt++)
                {
                    _ct.ThrowIfCancellationRequested();
                    response = client.Execute<ExternalSystemCreateDossierResponseDto>(request);

                    // A success response without a DossierId is retried like a failure.
                    if (response.IsSuccessful && response.Data?.DossierId != null)
                    {
                        _progress.Report(new ProgressMessage($"SendCreateDossierRequest request to dossierManager sent successfully", _processId));
                        return response.Data.DossierId.Value;
                    }

                    if (attempt < maxRetries)
                    {
                        _progress.Report(new ProgressMessage($"Attempt {attempt} failed: {response.StatusCode} - {response.ErrorMessage}. Retrying in {delayMs}ms...", _processId, ProgressTypes.Warning));
                        _ct.WaitHandle.WaitOne(delayMs);
                    }
                }

                // Reached only after all five attempts have failed, so response holds the last
                // attempt.
                throw new Exception($"{response.StatusCode} - {response.ErrorMessage} - {response.ErrorException?.Message} - {response.Content}");
            }
            catch (Exception exc)
            {
                _progress.Report(new ProgressMessage("Error sending CreateDossier request to DossierManager:" + exc.Message, _processId, ProgressTypes.Warning));
                throw;
            }
        }
        /// <summary>
        /// Looks a dossier up by case ID, sending the caller's identity as query parameters.
        /// Returns the dossier ID, or -1 when the call succeeds without data. Unlike the create
        /// calls, a successful response with no data is not retried. Only unsuccessful responses
        /// are retried, up to 5 times with 2000 ms between them, before an exception is thrown.
        /// </summary>
        private int SendQueryDossierRequest(string baseUrl, string apiKey, GetDossierByCaseIdQuery query)
        {
            try
            {
                var options = DossierManagerRestClientOptions.Create(
                    $"{baseUrl}/api/dossiers/v1/dossier/GetByCaseId",
                    _progress,
                    _processId);

                var client = new RestClient(options);

                var request = new RestRequest("/", Method.Get);

                request.AddHeader("X-API-Key", apiKey);
                request.AddParameter("CaseId", query.CaseId);
                // Each group is added as its own repeated EXTSYS_Groups parameter; with no groups,
                // the placeholder is sent once.
                foreach (var group in GetExternalGroups(query.EXTSYS_Groups))
                {
                    request.AddParameter("EXTSYS_Groups", group);
                }
                request.AddParameter("EXTSYS_IdPTenantId", query.EXTSYS_IdPTenantId);
                request.AddParameter("EXTSYS_Username", query.EXTSYS_Username);
                request.AddParameter("EXTSYS_VirtualTenantId", query.EXTSYS_VirtualTenantId?.ToString());
                
                const int maxRetries = 5;
                const int delayMs = 2000;

                RestResponse<GetDossierResponseDto>? response = null;

                for (int attempt = 1; attempt <= maxRetries; attempt++)
                {
                    _ct.ThrowIfCancellationRequested();
                    response = client.Execute<GetDossierResponseDto>(request);

                    // Any successful status ends the loop right away, whether or not a dossier was
                    // returned.
                    if (response.IsSuccessful)
                    {
                        if (response.Data != null)
                        {
                            _progress.Report(new ProgressMessage($"Dossier found with id with Id: {response.Data.Id.Value}", _processId));
                            return response.Data.Id.Value;
                        }
                        else
                        {
                            return -1;
                        }
                    }

                    if (attempt < maxRetries)
                    {
                        _progress.Report(new ProgressMessage($"Attempt {attempt} failed: {response.StatusCode} - {response.ErrorMessage}. Retrying in {delayMs}ms...", _processId, ProgressTypes.Warning));
                        _ct.WaitHandle.WaitOne(delayMs);
                    }
                }

                throw new Exception($"{response.StatusCode} - {response.ErrorMessage} - {response.ErrorException?.Message} - {response.Content}");
            }
            catch (Exception exc)
            {
                _progress.Report(new ProgressMessage("Error sending DossierGetByCaseId request to DossierManager:" + exc.Message, _processId, ProgressTypes.Warning));
                throw;
            }
        }

        /// <summary>
        /// Builds the create DTO from values resolved in Execute; idpTenantId must parse as a Guid,
        /// or new Guid throws here.
        /// </summary>
        private ExternalSystemCreateDossierRequestDto GenerateCreateDossierRequestDto(
            string dossierName,
            string applicationName,
            List<string> groups,
            string idpTenantId,
            string userName,
            Guid? virtualTenantId,
            Guid workflowId,
            Guid? exportWorkflowId,
            DateOnly deadline
            )
        {
            var dossier = new ExternalSystemCreateDossierRequestDto
            {
                ApplicantName = applicationName,
                Deadline = deadline,
                DossierName = dossierName,
                CaseId = dossierName, // needed when external system updates (subset update),
                EXTSYS_Groups = groups ?? new(),
                EXTSYS_IdPTenantId = new Guid(idpTenantId),
                EXTSYS_Username = userName,
                EXTSYS_VirtualTenantId = virtualTenantId,
                WorkflowId = workflowId,
                ExportWorkflowId = exportWorkflowId != null ? exportWorkflowId.Value : null
            };

            _progress.Report(new ProgressMessage($"ExternalSystemCreateDossierRequestDto: {dossier.DossierName} - {dossier.ApplicantName}", _processId));

            return dossier;
        }

        /// <summary>
        /// Carries the same case ID and identity fields as the create DTO, so the lookup and a
        /// later creation refer to the same dossier.
        /// </summary>
        private GetDossierByCaseIdQuery GenerateQueryDossierRequestDto(
            string dossierName,
            List<string> groups,
            string idpTenantId,
            string userName,
            Guid? virtualTenantId
            )
        {
            var dossier = new GetDossierByCaseIdQuery
            {
                CaseId = dossierName,
                EXTSYS_Groups = groups ?? new(),
                EXTSYS_IdPTenantId = new Guid(idpTenantId),
                EXTSYS_Username = userName,
                EXTSYS_VirtualTenantId = virtualTenantId
            };

            _progress.Report(new ProgressMessage($"GetDossierByCaseIdQuery: {dossier.CaseId} - {dossier.EXTSYS_Username}", _processId));

            return dossier;
        }

        /// <summary>
        /// Uploads one document as multipart form data to an existing dossier and returns the new
        /// document's Guid. Failures are retried like the dossier calls: 5 attempts with 2000 ms
        /// between them. When file is null or empty, no file part is added and only the form fields
        /// are sent.
        /// </summary>
        internal Guid SendCreateDocumentRequest(string baseUrl, string apiKey, ExternalSystemCreateDocumentRequestDto requestDto, string file, string userFileName)
        {
            try
            {
                var options = DossierManagerRestClientOptions.Create(
                    $"{baseUrl}/api/dossiermanager/v1/document/external",
                    _progress,
                    _processId);

                var client = new RestClient(options);

                // 1,800,000 ms is 30 minutes per attempt, so five timed-out attempts can take
                // about two and a half hours plus 8 s of waiting.
                var request = new RestRequest("/", Method.Post)
                {
                    Timeout = TimeSpan.FromMilliseconds(1800000)
                };

                request.AddHeader("X-API-Key", apiKey);

                // Explicitly add parameters (sent as form data)
                request.AddParameter("Document.DossierId", requestDto.DossierId);
                request.AddParameter("Document.SubsetId", requestDto.SubsetId);
                request.AddParameter("Document.ParentDocumentId", requestDto.ParentDocumentId?.ToString());
                foreach (var group in GetExternalGroups(requestDto.EXTSYS_Groups))
                {
                    request.AddParameter("Document.EXTSYS_Groups", group);
                }
                request.AddParameter("Document.EXTSYS_IdPTenantId", requestDto.EXTSYS_IdPTenantId);
                request.AddParameter("Document.EXTSYS_Username", requestDto.EXTSYS_Username);
                request.AddParameter("Document.EXTSYS_VirtualTenantId", requestDto.EXTSYS_VirtualTenantId?.ToString());
                // This is null when the process and document have no extraction results.
                request.AddParameter("Document.MetadataFields", requestDto.MetadataFields);

                if (!string.IsNullOrEmpty(file))
                {
                    // The whole file is read into memory once, and the same bytes are reused on
                    // every retry.
                    var fileBytes = System.IO.File.ReadAllBytes(file);
                    // The uploaded name is the trimmed user file name plus the stored file's
                    // lower-cased extension; for example, " Invoice " and "A.PDF" give
                    // "Invoice.pdf".
                    request.AddFile("Document.FormFile", fileBytes,
                        $"{userFileName.Trim()}{Path.GetExtension(file.ToLower())}");
                }

                request.AddHeader("Accept", "application/json");

                const int maxRetries = 5;
                const int delayMs = 2000;

                RestResponse<ExternalSystemCreateDocumentResponseDto>? response = null;

                for (int attempt = 1; attempt <= maxRetries; attempt++)
                {
                    _ct.ThrowIfCancellationRequested();
                    response = client.Execute<ExternalSystemCreateDocumentResponseDto>(request);

                    if (response.IsSuccessful && response.Data?.DocumentId != null)
                    {
                        _progress.Report(new ProgressMessage($"Document uploaded with Id: {response.Data.DocumentId.Value}", _processId));

                        return response.Data.DocumentId.Value;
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
                _progress.Report(new ProgressMessage("Error sending CreateDocument request to DossierManager:" + exc.Message, _processId, ProgressTypes.Warning));
                throw;
            }
        }

        /// <summary>
        /// Builds the upload DTO; the subset ID is taken from the process, not from the document.
        /// idpTenantId must parse as a Guid.
        /// </summary>
        internal ExternalSystemCreateDocumentRequestDto GenerateCreateDocumentRequestDto(
            IDocumentProcess docProcess,
            WorkflowDocument doc,
            int dossierId,
            List<string> groups,
            string idpTenantId,
            string userName,
            Guid? virtualTenantId,
            string metadataString)
        {
            var requestDto = new ExternalSystemCreateDocumentRequestDto
            {
                EXTSYS_Groups = groups ?? new(),
                EXTSYS_IdPTenantId = new Guid(idpTenantId),
                EXTSYS_Username = userName,
                EXTSYS_VirtualTenantId = virtualTenantId,
                DossierId = dossierId,
                SubsetId = docProcess.SubSetIdExternal,
                MetadataFields = metadataString
            };

            _progress.Report(new ProgressMessage($"ExternalSystemCreateDocumentRequestDto: {requestDto.DossierId} - {requestDto.SubsetId}", _processId));

            return requestDto;
        }

        /// <summary>
        /// Returns the groups unchanged when there is at least one; otherwise returns one element
        /// holding the placeholder. Null and empty are treated the same way.
        /// </summary>
        private static IEnumerable<string> GetExternalGroups(IEnumerable<string>? groups)
        {
            return groups is not null && groups.Any()
                ? groups
                : [CreateDossierService.MissingExternalGroupsPlaceholder];
        }
    }
}

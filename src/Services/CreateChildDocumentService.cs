/*
 * Runs the child-creation step against the dossier manager. Execute first checks the profile and
 * the attachments, then builds two helper services that share this object's progress sink, process
 * id and token. For each child it builds a create-document request, points it at the parent, sends
 * it and stores the returned id on the child. It then sets the process's SelectedDocument to that
 * child, so the file service builds the metadata command and zip for it, and uploads them.
 * SelectedDocument is shared state and is cleared again however the loop ends.
 */
using System;
using System.Linq;
using System.Threading;
using CECommon.Interfaces;
using CECommon.Settings;
using CECommon.Structures;
using CEActDossierManager.Settings;
using Octobox.Dossiers.Contracts.V1.File.Enums;

namespace CEActDossierManager.Services
{
    /// <summary>
    /// Creates the documents unpacked from a parent that the dossier manager already knows. The
    /// process's ProcessIdExternal is the dossier, the first attachment is the parent and each
    /// further attachment is created under it, then gets a metadata zip of the serialized document.
    /// </summary>
    public class CreateChildDocumentService
    {
        /// <summary>
        /// These three values are handed on unchanged to both helper services and go into every
        /// progress message.
        /// </summary>
        private IProgress<ProgressMessage> _progress;
        private int _processId;
        private CancellationToken _ct;

        public CreateChildDocumentService(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            _progress = progress;
            _processId = processId;
            _ct = ct;
        }

        /// <summary>
        /// Returns true when every child is created. Any failure is reported and rethrown, so
        /// earlier children may already be created.
        /// </summary>
        public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings)
        {
            // The `as` cast gives null for any other profile type, and the check below then
            // reports it as missing settings.
            var settings = baseSettings as ExportSettings;
            try
            {
                if (settings == null)
                {
                    throw new Exception($"Exportsettings not set.");
                }

                // With exactly one attachment there are no children, so the loop never runs and
                // the method returns true.
                if (docProcess.Attachments.Count == 0)
                {
                    throw new Exception("No document to export");
                }

                var auth_settings = settings.AuthenticationSettings as AuthenticationSettings;
                var documentService = new CreateDossierService(_progress, _processId, _ct);
                var fileService = new CreateOrUpdateDocumentFileService(_progress, _processId, _ct);
                var parent = docProcess.Attachments[0];
                // ProcessIdExternal must be the dossier's number in text. For example, "42"
                // addresses dossier 42, while a non-numeric or null value throws and is reported
                // and rethrown by the catch below.
                var dossierId = int.Parse(docProcess.ProcessIdExternal);
                var creationInfo = docProcess.CreationInfo;

                // Children are handled in attachment order, and each must be a WorkflowDocument,
                // because the foreach casts every element.
                foreach (WorkflowDocument child in docProcess.Attachments.Skip(1))
                {
                    var createDocumentRequestDto = documentService.GenerateCreateDocumentRequestDto(
                        docProcess,
                        child,
                        dossierId,
                        creationInfo.CreationUserGroups,
                        creationInfo.CreationIdpTenantId,
                        creationInfo.CreationUsername,
                        null,
                        documentService.GetDocumentMetadataDictionaryString(docProcess, child)
                        );
                    // The parent's external id is copied as it is, null included, so the parent
                    // must already carry the id that the dossier manager gave it.
                    createDocumentRequestDto.ParentDocumentId = parent.DocumentIdExternal;

                    // Storing the returned id on the child keeps it in the process after the call.
                    // Media[0] means each child needs at least one media entry; otherwise the
                    // index throws.
                    child.DocumentIdExternal = documentService.SendCreateDocumentRequest(
                        auth_settings.HostName,
                        auth_settings.PassWord,
                        createDocumentRequestDto,
                        child.Media[0].FileName,
                        child.UserFileName
                    );

                    // upload the serialized document as Metadata
                    docProcess.SelectedDocument = child;
                    // This command and the zip below are built for whichever document is selected,
                    // so the child must be selected on the line above first.
                    var metadataCommand = fileService.GenerateCreateOrUpdateDocumentFileCommand(docProcess, FileType.Metadata);
                    fileService.SendCreateOrUpdateDocumentFileCommandRequest(auth_settings.HostName, auth_settings.PassWord,
                        metadataCommand, fileService.GenerateMetadataZip(docProcess, child, true));
                }
            }
            catch (Exception exc)
            {
                // The warning is reported and the exception rethrown, so children created earlier
                // in the loop stay created and keep their ids.
                _progress.Report(new ProgressMessage("Error creating child documents in DossierManager:" + exc.Message, _processId, ProgressTypes.Warning));
                throw;
            }
            finally
            {
                // This runs on success and on failure, so the last child handled never stays
                // selected on the process.
                docProcess.SelectedDocument = null;
            }
            // This is reached only after every child has been handled, so the method never returns
            // false.
            return true;
        }
    }
}

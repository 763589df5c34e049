// Stand-in for the dossier manager's contract package: the DTOs, commands, query and enums that
// the plug-in sends and reads, in the namespaces it imports.
using System;
using System.Collections.Generic;
using Octobox.DossierManager.Contracts.V1.Document.Dto;
using Octobox.DossierManager.Contracts.V1.Dossier.Dto;
using Octobox.Dossiers.Contracts.V1.Document.Dto;
using Octobox.Dossiers.Contracts.V1.Document.Enums;
using Octobox.Dossiers.Contracts.V1.File.Enums;

namespace Octobox.DossierManager.Contracts.V1.Dossier.Dto
{
    public class ExternalSystemCreateDossierRequestDto
    {
        public string DossierName { get; set; }
        public string CaseId { get; set; }
        public string ApplicantName { get; set; }
        public DateOnly Deadline { get; set; }
        public Guid WorkflowId { get; set; }
        public Guid? ExportWorkflowId { get; set; }
        public List<string> EXTSYS_Groups { get; set; }
        public Guid EXTSYS_IdPTenantId { get; set; }
        public string EXTSYS_Username { get; set; }
        public Guid? EXTSYS_VirtualTenantId { get; set; }
    }

    public class ExternalSystemCreateDossierResponseDto
    {
        public int? DossierId { get; set; }
    }
}

namespace Octobox.DossierManager.Contracts.V1.Dossier.Command
{
    public class ExternalSystemCreateDossierCommand
    {
        public ExternalSystemCreateDossierRequestDto Dossier { get; set; }
    }
}

namespace Octobox.DossierManager.Contracts.V1.Document.Dto
{
    public class ExternalSystemCreateDocumentRequestDto
    {
        public int DossierId { get; set; }
        public string SubsetId { get; set; }
        public Guid? ParentDocumentId { get; set; }
        public string MetadataFields { get; set; }
        public List<string> EXTSYS_Groups { get; set; }
        public Guid EXTSYS_IdPTenantId { get; set; }
        public string EXTSYS_Username { get; set; }
        public Guid? EXTSYS_VirtualTenantId { get; set; }
    }
}

namespace Octobox.DossierManager.Contracts.V1.Document.Command
{
    public class CreateOrUpdateDocumentFileCommand
    {
        public Guid DocumentId { get; set; }
        public int DossierId { get; set; }
        public Guid ExternalTenantId { get; set; }
        public FileType FileType { get; set; }
    }
}

namespace Octobox.Dossiers.Contracts.V1.Dossier.Query
{
    public class GetDossierByCaseIdQuery
    {
        public string CaseId { get; set; }
        public List<string> EXTSYS_Groups { get; set; }
        public Guid EXTSYS_IdPTenantId { get; set; }
        public string EXTSYS_Username { get; set; }
        public Guid? EXTSYS_VirtualTenantId { get; set; }
    }
}

namespace Octobox.Dossiers.Contracts.V1.Dossier.Dto
{
    public class GetDossierResponseDto
    {
        public int? Id { get; set; }
    }
}

namespace Octobox.Dossiers.Contracts.V1.Documents.Dto
{
    public class ExternalSystemCreateDocumentResponseDto
    {
        public Guid? DocumentId { get; set; }
    }
}

namespace Octobox.Dossiers.Contracts.V1.File.Enums
{
    public enum FileType
    {
        Preview,
        Edited,
        Metadata,
        Anonymized
    }
}

namespace Octobox.Dossiers.Contracts.V1.Document.Enums
{
    public enum DocumentState
    {
        Importing,
        Imported,
        Analysis,
        ManualValidationReady,
        AnonymizeManual,
        AnonymizeAuto,
        ComplyAuto,
        ComplyNo,
        PackageAvailable,
        PackageCreated,
        PublishedApproval,
        PublishedApprovalCancelled,
        Error
    }

    public enum ActionType
    {
        ReadyForReview,
        Anonymize
    }

    // No member is sent by the plug-in.
    public enum DocumentActivityType
    {
    }
}

namespace Octobox.Dossiers.Contracts.V1.Document.Dto
{
    public class UpdateDocumentStateRequestDto
    {
        public Guid DocumentId { get; set; }
        public DocumentState State { get; set; }
        public string FileName { get; set; }
        public string Comment { get; set; }
        public string DocumentTags { get; set; }
        public string SystemNote { get; set; }
        public IEnumerable<DocumentActivityType> ActivityTypes { get; set; }
        public string Username { get; set; }
    }

    public class UpdateDocumentMetadataRequestDto
    {
        public Guid? DocumentId { get; set; }
        public int DossierId { get; set; }
        public Guid ExternalTenantId { get; set; }
        public DocumentState DocumentState { get; set; }
        public ActionType CalleeAction { get; set; }
        public string RefusalGrounds { get; set; }
        public string DocumentTags { get; set; }
        public int? PageCountStart { get; set; }
        public int? PageCountEnd { get; set; }
        public bool? IsPublic { get; set; }
        public string Comment { get; set; }
        public string FileName { get; set; }
        public DateTime? CreationDate { get; set; }
        public DateTime? DateLastModified { get; set; }
        public string OriginalFileCreatedBy { get; set; }
        public PageCommentDto[] PageComments { get; set; }
    }

    public class PageCommentDto
    {
        public int PageNumber { get; set; }
        public Guid CommentId { get; set; }
        public string CommentText { get; set; }
        public string Creator { get; set; }
        public DateTime TimeStamp { get; set; }
    }
}

namespace Octobox.Dossiers.Contracts.V1.Document.Command
{
    public class UpdateDocumentStateCommand
    {
        public UpdateDocumentStateRequestDto Document { get; set; }
    }

    public class UpdateDocumentMetadataCommand
    {
        public UpdateDocumentMetadataRequestDto DocumentMetadata { get; set; }
    }
}

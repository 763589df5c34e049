// Stand-in for the host's document structures: the workflow document, its media, validation pages,
// page comments, extraction results, ext-info rows and document state.
using System;
using System.Collections.Generic;
using CECommon.Structures.DocumentState;
using CECommon.Structures.Keywords.KeywordLogic;

namespace CECommon.Structures
{
    public class WorkflowDocument
    {
        public int DocumentId { get; set; }
        public Guid? DocumentIdExternal { get; set; }
        public string UserFileName { get; set; }
        public string Note { get; set; }
        public string PropAuthor { get; set; }
        public DateTime? PropDateCreated { get; set; }
        public DateTime? PropDateLastSaved { get; set; }
        public List<string> DocumentTags { get; set; } = new();
        public List<Media> Media { get; set; } = new();
        public ExtractionResults ExtractionResults { get; set; } = new();
        public WorkflowDocumentState DocumentState { get; set; }
        public bool DossierDocumentDetachChildrenOnRemove { get; set; }
        public string DossierDocumentCommentFromRemoving { get; set; }
        public string DossierDocumentRefusalGroundsFromRemoving { get; set; }
    }

    public class Media
    {
        public string FileName { get; set; }
        public string FileNameUnredacted { get; set; }
        public int PageCount { get; set; }
        public List<ValidationPage> ValidationPages { get; set; } = new();
    }

    public class ValidationPage
    {
        public int Index { get; set; }
        public string FileName { get; set; }
        public string Thumbnail { get; set; }
        public List<PageComment> Comments { get; set; }
    }

    public class PageComment
    {
        public Guid Id { get; set; }
        public string Text { get; set; }
        public string CreatedBy { get; set; }
        public DateTime Created { get; set; }
    }

    public class ExtractionResults
    {
        public List<ExtractionResult> Results { get; set; } = new();
    }

    public class ExtractionResult
    {
        public ExtractionField ExtractionField { get; set; }
        public string Value { get; set; }
        public int ValidationMinConfidenceUpper { get; set; }
        public int ValidationMinConfidenceLower { get; set; }
        public List<Alternative> Alternatives { get; set; } = new();
    }

    public class ExtractionField
    {
        public string Name { get; set; }
    }

    public class ExtInfo
    {
        public int DocumentId { get; set; }
        public string RemovalGrounds { get; set; }
        public int PageCount1 { get; set; }
    }

    public class CreationInfo
    {
        public string CreationUsername { get; set; }
        public string CreationIdpTenantId { get; set; }
        public List<string> CreationUserGroups { get; set; }
    }
}

namespace CECommon.Structures.Keywords.KeywordLogic
{
    public class Alternative
    {
        public Line Line { get; set; }
        public int Confidence { get; set; }
        public string DescriptionValue { get; set; }
    }

    /// <summary>
    /// A zone on the page in percent of its size.
    /// </summary>
    public class Line
    {
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
        public double Height => Bottom - Top;
    }
}

namespace CECommon.Structures.DocumentState
{
    public enum DocumentStates
    {
        Active,
        Removed
    }

    public class WorkflowDocumentState
    {
        public DocumentStates State { get; set; }
    }
}

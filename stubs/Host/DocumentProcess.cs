// Stand-in for the host's document process and field populator. The host fills the process from
// its database; here it is read from a process.json with System.Text.Json.
using System.Collections.Generic;
using System.Linq;
using CECommon.Interfaces;

namespace CECommon.Structures
{
    public class DocumentProcess : IDocumentProcess
    {
        public int Id { get; set; }
        public List<WorkflowDocument> Attachments { get; set; } = new();
        public ExtractionResults ExtractionResults { get; set; } = new();
        public CreationInfo CreationInfo { get; set; }
        public string ProcessIdExternal { get; set; }
        public string TenantIdExternal { get; set; }
        public string SubSetIdExternal { get; set; }
        public string AttachmentWorkingFolder { get; set; }
        public string ZoneSelectionWorkingFolder { get; set; }
        public WorkflowDocument SelectedDocument { get; set; }
        public List<ExtInfo> ExtInfoRows { get; set; } = new();

        // The host writes these columns to its ext-info database, which isn't here.
        public void UpdateExtInfoDb(List<string> columns, string value, int index)
        {
        }

        public List<ExtInfo> GetExtInfoList(bool refresh)
        {
            return ExtInfoRows;
        }
    }

    /// <summary>
    /// Replaces each {Name} in a setting with the value of the process's extracted field Name.
    /// </summary>
    public class FieldPopulator : IFieldPopulator
    {
        public string ConvertText(string text, IDocumentProcess docProcess)
        {
            return docProcess.ExtractionResults.Results.Aggregate(text,
                (current, r) => current?.Replace("{" + r.ExtractionField.Name + "}", r.Value));
        }
    }
}

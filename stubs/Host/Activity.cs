// Stand-in for the host's activity SDK: the activity and process interfaces, activity states and
// progress messages.
using System.Collections.Generic;
using CECommon.Settings;
using CECommon.Structures;

namespace CECommon
{
    public enum ActivityStates
    {
        DossierManagerNotUsed,
        InProcess,
        Completed,
        CompletedApproval,
        Error,
        WaitCE,
        Manual,
        Comply,
        Fine
    }
}

namespace CECommon.Structures
{
    public enum ProgressTypes
    {
        Information,
        Warning,
        Error
    }

    public class ProgressMessage
    {
        public ProgressMessage(string message, int processId, ProgressTypes type = ProgressTypes.Information)
        {
            Message = message;
            ProcessId = processId;
            Type = type;
        }

        public string Message { get; }
        public int ProcessId { get; }
        public ProgressTypes Type { get; }
    }
}

namespace CECommon.Interfaces
{
    public interface IActivity
    {
        bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop);
    }

    public interface IFieldPopulator
    {
        string ConvertText(string text, IDocumentProcess docProcess);
    }

    public interface IDocumentProcess
    {
        List<WorkflowDocument> Attachments { get; }
        ExtractionResults ExtractionResults { get; }
        CreationInfo CreationInfo { get; }
        string ProcessIdExternal { get; }
        string TenantIdExternal { get; }
        string SubSetIdExternal { get; }
        string AttachmentWorkingFolder { get; }
        string ZoneSelectionWorkingFolder { get; }
        WorkflowDocument SelectedDocument { get; set; }
        void UpdateExtInfoDb(List<string> columns, string value, int index);
        List<ExtInfo> GetExtInfoList(bool refresh);
    }
}

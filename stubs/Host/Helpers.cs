// Stand-in for the host's file and serialization helpers.
using System;
using System.IO;
using System.Text.Json;
using CECommon.Structures;

namespace CECommon.Helpers
{
    public class FileHelper
    {
        private readonly IProgress<ProgressMessage> _progress;
        private readonly int _processId;

        public FileHelper(IProgress<ProgressMessage> progress, int processId)
        {
            _progress = progress;
            _processId = processId;
        }

        /// <summary>
        /// Deletes the file if it exists; a failure is reported, not thrown.
        /// </summary>
        public void SafeDeleteFile(string fileName)
        {
            try
            {
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }
            }
            catch (Exception ex)
            {
                _progress?.Report(new ProgressMessage($"Could not delete {fileName}: {ex.Message}", _processId, ProgressTypes.Warning));
            }
        }
    }
}

namespace CECommon
{
    public static class Crypto
    {
        /// <summary>
        /// Writes the document as JSON.
        /// </summary>
        public static void SerializeWorkflowDocument(string fileName, WorkflowDocument doc)
        {
            File.WriteAllText(fileName, JsonSerializer.Serialize(doc));
        }
    }
}

// Plain stand-in for the zone-removal activity's redaction renderer: the "preview" is a copy of the
// document's file, written beside it with _rzp in its name.
using System;
using System.IO;
using CECommon.Structures;

namespace CEActZoneRemoval
{
    public class ZoneRemover
    {
        public ZoneRemover(IProgress<ProgressMessage> progress, int processId)
        {
        }

        public string GeneratePreviews(WorkflowDocument doc, int firstPage)
        {
            var fileName = doc.Media[0].FileName;
            var previewFileName = Path.Combine(Path.GetDirectoryName(fileName) ?? "",
                Path.GetFileNameWithoutExtension(fileName) + "_rzp" + Path.GetExtension(fileName));
            File.Copy(fileName, previewFileName, true);
            return previewFileName;
        }
    }
}

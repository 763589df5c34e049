// Stand-in for the host's packaging activity: builds zip archives with System.IO.Compression.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using CECommon.Structures;

namespace CEActPackaging
{
    public class Packager
    {
        public Packager(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
        }

        public void GenerateZipFromFiles(string zipFileName, List<string> files)
        {
            using var zip = ZipFile.Open(zipFileName, ZipArchiveMode.Create);
            foreach (var file in files)
            {
                zip.CreateEntryFromFile(file, Path.GetFileName(file));
            }
        }

        public void GenerateZipFromFolder(string folder, string zipFileName)
        {
            ZipFile.CreateFromDirectory(folder, zipFileName);
        }
    }
}

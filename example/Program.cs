// The host's part, and no more: loads the profiles and the process, runs one job of the plug-in
// and writes its progress to the console.
// dotnet run --project example -- <profiles.xml> <process.json> <job> [argument]
using System.Text.Json;
using System.Xml;
using CEActDossierManager;
using CEActDossierManager.Services;
using CEActDossierManager.Settings;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using Octobox.Dossiers.Contracts.V1.Document.Enums;

// A run needs at least the two file paths and a job name. A wrong argument count exits with 2, any
// failure inside the job exits with 1, and success exits with 0.
if (args.Length < 3)
{
    Console.Error.WriteLine("usage: <profiles.xml> <process.json> export | ready | anonymized <Manual|Comply|Fine> | state <ActivityStates name> [system note] | cancel <old DocumentState name or number>");
    return 2;
}

try
{
    var xml = new XmlDocument();
    xml.Load(args[0]);
    var authentication = new AuthenticationSettings();
    // Each profile is read from the root's child element named after the type's full name. Passing
    // false for optional means an element that is missing throws.
    authentication.LoadFromXml(xml.DocumentElement.SelectSingleNode(typeof(AuthenticationSettings).FullName), false);
    // Answers each lookup with the one loaded authentication profile. An id equal to its Id
    // matches, and an empty id matches only when that profile is not marked default; every other
    // id gives null.
    ExportSettings.GetDossierManagerAuthentication += id =>
        id == authentication.Id || (id == Guid.Empty && !authentication.IsDefault) ? authentication : null;
    var exportSettings = new ExportSettings();
    exportSettings.LoadFromXml(xml.DocumentElement.SelectSingleNode(typeof(ExportSettings).FullName), false);

    var process = JsonSerializer.Deserialize<DocumentProcess>(File.ReadAllText(args[1]));
    // The working folders named in process.json are created before any job runs. CreateDirectory
    // leaves folders that already exist as they are.
    Directory.CreateDirectory(process.AttachmentWorkingFolder);
    Directory.CreateDirectory(process.ZoneSelectionWorkingFolder);
    var progress = new ConsoleProgress();
    var ct = CancellationToken.None;
    // The state and cancel jobs address this first attachment through its DocumentIdExternal,
    // which must be set, since .Value throws on null.
    var doc = process.Attachments[0];
    using var exporter = new Exporter(progress, process.Id, ct);
    // For cancel, Enum.Parse turns a name into its enum value and passes a digit string through as
    // that number. The optional fifth argument of state becomes the system note, or null when it
    // is absent.
    var result = args[2] switch
    {
        "export" => ((IActivity)exporter).Execute(process, exportSettings, new FieldPopulator()),
        "ready" => new ManualValidationReadyService(progress, process.Id, ct).Execute(process, exportSettings),
        "anonymized" => new DocumentAnonymizedService(progress, process.Id, ct).Execute(process, exportSettings, Enum.Parse<ActivityStates>(args[3])),
        "state" => new UpdateDocumentStateService(progress, process.Id, ct).Execute(doc.DocumentIdExternal.Value,
            authentication.HostName, authentication.PassWord, Enum.Parse<ActivityStates>(args[3]), doc.UserFileName,
            doc.Note, doc.DocumentTags, args.ElementAtOrDefault(4)),
        "cancel" => new UpdateDocumentStateService(progress, process.Id, ct).ExecuteCancellation(doc.DocumentIdExternal.Value,
            authentication.HostName, authentication.PassWord, (int)Enum.Parse<DocumentState>(args[3])),
        _ => throw new Exception("Unknown job: " + args[2]),
    };
    Console.WriteLine("Result: " + result);
    return 0;
}
catch (Exception ex)
{
    // Only the exception's message is written; the stack trace is dropped.
    Console.Error.WriteLine(ex.Message);
    return 1;
}

class ConsoleProgress : IProgress<ProgressMessage>
{
    /// <summary>
    /// Each message is written straight away on the reporting thread, with its type in brackets in
    /// front.
    /// </summary>
    public void Report(ProgressMessage value) => Console.WriteLine($"[{value.Type}] {value.Message}");
}

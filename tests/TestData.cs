using System.Collections.Concurrent;
using System.Text.Json;
using System.Xml;
using CEActDossierManager.Settings;
using CECommon.Structures;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace CEActDossierManager.Tests;

/// <summary>
/// The example's sample profiles and processes, pointed at the stand-in server; the one handler of
/// ExportSettings.GetDossierManagerAuthentication answers every profile loaded here.
/// </summary>
public static class TestData
{
    /// <summary>
    /// This key is also passed to the server as --ApiKey, so requests made with it are accepted.
    /// </summary>
    public const string ApiKey = "test-key";
    /// <summary>
    /// The dictionary is concurrent because test classes in different collections can run at the
    /// same time and all register profiles here.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, AuthenticationSettings> Authentications = new();

    static TestData()
    {
        // The relative "example" paths resolve against the test output folder only after this
        // call.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        // The handler is added once, in the static constructor, and returns null for an id that
        // was never registered.
        ExportSettings.GetDossierManagerAuthentication += id => Authentications.GetValueOrDefault(id);
    }

    public static AuthenticationSettings Register(AuthenticationSettings authentication)
    {
        Authentications[authentication.Id] = authentication;
        return authentication;
    }

    public static ExportSettings Profile(string hostName, string file = "profiles.xml")
    {
        var xml = new XmlDocument();
        xml.Load(Path.Combine("example", file));
        var authentication = new AuthenticationSettings();
        authentication.LoadFromXml(xml.DocumentElement.SelectSingleNode(typeof(AuthenticationSettings).FullName), false);
        authentication.HostName = hostName;
        authentication.PassWord = ApiKey;
        // The profile is registered before the export profile loads, so the handler can already
        // resolve its authentication id.
        Register(authentication);
        var settings = new ExportSettings();
        settings.LoadFromXml(xml.DocumentElement.SelectSingleNode(typeof(ExportSettings).FullName), false);
        return settings;
    }

    /// <summary>
    /// A sample process with a case number of its own, so each test gets its own dossier.
    /// </summary>
    public static DocumentProcess Process(string file = "process.json")
    {
        var process = JsonSerializer.Deserialize<DocumentProcess>(File.ReadAllText(Path.Combine("example", file)));
        // The working folders named in the JSON are created, because the services write into them.
        Directory.CreateDirectory(process.AttachmentWorkingFolder);
        Directory.CreateDirectory(process.ZoneSelectionWorkingFolder);
        process.ExtractionResults.Results[0].Value = "CASE-" + Guid.NewGuid();
        return process;
    }
}

public class Messages : List<ProgressMessage>, IProgress<ProgressMessage>
{
    /// <summary>
    /// List&lt;T&gt; is not thread-safe, so Add runs under a lock on the list itself.
    /// </summary>
    public void Report(ProgressMessage value)
    {
        lock (this)
        {
            Add(value);
        }
    }
}

public class ServerFixture : IAsyncLifetime
{
    public WebApplication App { get; private set; }
    public DossierStore Store { get; private set; }
    public string HostName { get; private set; }

    public async Task InitializeAsync()
    {
        // Port 0 lets the system pick a free port; the real address is read from App.Urls once the
        // server has started.
        App = DossierManagerServer.Create(["--urls", "http://127.0.0.1:0", "--ApiKey", TestData.ApiKey]);
        await App.StartAsync();
        HostName = App.Urls.First();
        // The store is taken from the app's services, so tests see exactly what the server's
        // handlers wrote.
        Store = App.Services.GetRequiredService<DossierStore>();
    }

    public Task DisposeAsync() => App.StopAsync();

    /// <summary>
    /// Exports the sample process and returns its dossier and the first document as a process of
    /// its own (example/single.json) that the per-document services take.
    /// </summary>
    public DocumentProcess ExportedSingle()
    {
        var process = TestData.Process();
        new Exporter(new Messages(), 42, default).Execute(process, TestData.Profile(HostName), new FieldPopulator());
        // Single relies on the fresh case number that TestData.Process assigns, which leaves
        // exactly one dossier with this CaseId.
        var dossier = Store.Dossiers.Single(d => d.Fields["CaseId"] == process.ExtractionResults.Results[0].Value);
        var single = TestData.Process("single.json");
        single.ProcessIdExternal = dossier.Id.ToString();
        // The single-document process is tied to the exported dossier and to its Letter.pdf
        // document.
        single.Attachments[0].DocumentIdExternal = Store.Documents.Values.Single(d => d.DossierId == dossier.Id && d.FileName == "Letter.pdf").Id;
        return single;
    }
}

/// <summary>
/// Every test class marked [Collection("server")] shares one ServerFixture, and xUnit does not run
/// those classes in parallel with each other.
/// </summary>
[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<ServerFixture>
{
}

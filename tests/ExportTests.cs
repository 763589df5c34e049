using System.IO.Compression;
using System.Text.Json;
using CEActDossierManager.Services;
using CEActDossierManager.Settings;
using CECommon.Interfaces;
using CECommon.Structures;

namespace CEActDossierManager.Tests;

[Collection("server")]
public class ExportTests(ServerFixture server)
{
    /// <summary>
    /// The Exporter is called through IActivity, the interface entry point that takes the process,
    /// the profile and a FieldPopulator, and returns whether the export succeeded.
    /// </summary>
    private static bool Export(DocumentProcess process, ExportSettings settings) =>
        ((IActivity)new Exporter(new Messages(), 42, default)).Execute(process, settings, new FieldPopulator());

    [Fact]
    public void Export_NewCase_CreatesDossierWithBothAttachments_AndASecondExportFindsIt()
    {
        var process = TestData.Process();
        var caseId = process.ExtractionResults.Results[0].Value;

        Assert.True(Export(process, TestData.Profile(server.HostName)));
        // The second export must find the dossier the first one created; the Single below fails if
        // it made a new one.
        Assert.True(Export(process, TestData.Profile(server.HostName)));

        var dossier = Assert.Single(server.Store.Dossiers, d => d.Fields["CaseId"] == caseId);
        Assert.Equal(caseId, dossier.Fields["DossierName"]);
        Assert.Equal("P. de Vries", dossier.Fields["ApplicantName"]);
        // The Deadline setting must be in yyyyMMdd form, as the malformed-setting case shows, but
        // the dossier stores it as 2027-01-31.
        Assert.Equal("2027-01-31", dossier.Fields["Deadline"]);
        var documents = server.Store.Documents.Values.Where(d => d.DossierId == dossier.Id).ToList();
        // There are two attachments exported twice, and each export adds its own documents to the
        // one dossier, so four documents result.
        Assert.Equal(["Annex.pdf", "Annex.pdf", "Letter.pdf", "Letter.pdf"], documents.Select(d => d.FileName).Order());
        var letter = documents.First(d => d.FileName == "Letter.pdf");
        Assert.Equal(new FileInfo("example/sample.pdf").Length, letter.Size);
        Assert.Equal($"{{\"CaseNumber\":\"{caseId}\",\"Applicant\":\"P. de Vries\",\"Subject\":\"Request for information\"}}",
            letter.Fields["Document.MetadataFields"]);
        Assert.Equal("j.jansen", letter.Fields["Document.EXTSYS_Username"]);
        Assert.Equal("Legal,Archive", letter.Fields["Document.EXTSYS_Groups"]);
    }

    [Fact]
    public void Export_MissingDossier_WhenCreationIsNotAllowed_EndsInTheCodesMessage()
    {
        var settings = TestData.Profile(server.HostName);
        ((ExportTypeSettingsCreateDossier)settings.ExportTypeSettings).IsAllowCreateDossier = false;
        var process = TestData.Process();

        var error = Assert.Throws<Exception>(() => Export(process, settings));

        Assert.Equal("Dossier does not exist and creation is not allowed", error.Message);
        Assert.DoesNotContain(server.Store.Dossiers, d => d.Fields["CaseId"] == process.ExtractionResults.Results[0].Value);
    }

    [Theory]
    [InlineData(nameof(ExportTypeSettingsCreateDossier.WorkflowIdMain), " ", "WorkflowIdMain ' ' is not a valid Guid")]
    [InlineData(nameof(ExportTypeSettingsCreateDossier.VirtualTenantId), "tenant", "VirtualTenantId tenant is not a valid Guid")]
    [InlineData(nameof(ExportTypeSettingsCreateDossier.Deadline), "2027-01-31", "Deadline '2027-01-31' is not a valid yyyyMMdd date format")]
    public void Export_MalformedSetting_EndsInTheCodesMessageBeforeAnyRequest(string setting, string value, string message)
    {
        var settings = TestData.Profile(server.HostName);
        // Reflection writes the string value into the named property of the create-dossier
        // settings. The expected messages quote the value for WorkflowIdMain and Deadline but not
        // for VirtualTenantId.
        typeof(ExportTypeSettingsCreateDossier).GetProperty(setting).SetValue(settings.ExportTypeSettings, value);

        Assert.Equal(message, Assert.Throws<Exception>(() => Export(TestData.Process(), settings)).Message);
    }

    [Fact]
    public void Export_CreateChildDocuments_CreatesEachChildUnderTheParentWithItsSerializedDocument()
    {
        var parent = server.ExportedSingle();
        var process = TestData.Process("children.json");
        // The child export reuses the parent's dossier id and its first document id, so the
        // children are created under a document that already exists.
        process.ProcessIdExternal = parent.ProcessIdExternal;
        process.Attachments[0].DocumentIdExternal = parent.Attachments[0].DocumentIdExternal;

        Assert.True(Export(process, TestData.Profile(server.HostName, "profiles-children.xml")));

        Assert.Null(process.SelectedDocument);
        // Every attachment after the first is a child of the parent document.
        foreach (var child in process.Attachments.Skip(1))
        {
            var stored = server.Store.Documents[child.DocumentIdExternal.Value];
            Assert.Equal(parent.Attachments[0].DocumentIdExternal, stored.ParentDocumentId);
            // The dossier id is the parent's ProcessIdExternal parsed as an int.
            Assert.Equal(int.Parse(parent.ProcessIdExternal), stored.DossierId);
            Assert.Equal(child.UserFileName + ".pdf", stored.FileName);
            Assert.Contains($"\"AnnexNumber\":\"{child.UserFileName}\"", stored.Fields["Document.MetadataFields"]);
            using var zip = new ZipArchive(new MemoryStream(stored.Files["Metadata"]));
            Assert.Equal(["document.json", "page1.png"], zip.Entries.Select(e => e.FullName).Order());
            // The document.json entry deserializes back into a WorkflowDocument, so each child
            // carries its own serialized document.
            var document = JsonSerializer.Deserialize<WorkflowDocument>(zip.GetEntry("document.json").Open());
            Assert.Equal(child.UserFileName, document.UserFileName);
        }
    }

    [Fact]
    public void CreateChildDocuments_WithoutExportSettings_EndsInTheCodesMessage()
    {
        var service = new CreateChildDocumentService(new Messages(), 42, default);

        // Passing authentication settings instead of export settings makes the service throw.
        var error = Assert.Throws<Exception>(() => service.Execute(TestData.Process("children.json"), new AuthenticationSettings()));

        Assert.Equal("Exportsettings not set.", error.Message);
    }
}

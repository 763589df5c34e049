using CEActDossierManager.Services;
using CECommon;
using CECommon.Structures;
using CECommon.Structures.DocumentState;

namespace CEActDossierManager.Tests;

[Collection("server")]
public class DocumentServicesTests(ServerFixture server)
{
    /// <summary>
    /// DocumentIdExternal.Value throws when the id is unset, so this only works on a process that
    /// ExportedSingle has already linked to a stored document.
    /// </summary>
    private StoredDocument Stored(DocumentProcess process) => server.Store.Documents[process.Attachments[0].DocumentIdExternal.Value];

    [Fact]
    public void ManualValidationReady_UploadsPreviewEditedAndMetadataZip_ThenTheMetadata()
    {
        var process = server.ExportedSingle();
        // The zone file is written before Execute, so the service runs with zone-selection data
        // present; the entry check on the metadata zip below shows what the service packs from it.
        File.WriteAllText(Path.Combine(process.ZoneSelectionWorkingFolder, "zones.xml"), "<zones />");

        Assert.True(new ManualValidationReadyService(new Messages(), 42, default).Execute(process, TestData.Profile(server.HostName)));

        var stored = Stored(process);
        // The keys are sorted so that the assertion does not depend on the order in which the
        // service uploaded the files.
        Assert.Equal(["Edited", "Metadata", "Preview"], stored.Files.Keys.Order());
        // The preview is byte-for-byte the sample file, because the ZoneRemover stub only copies
        // the document to a file with _rzp added to its name.
        Assert.Equal(File.ReadAllBytes("example/sample.pdf"), stored.Files["Preview"]);
        // The stub's copy, sample_rzp.pdf, must be gone after Execute, so the service deletes the
        // preview file once it has been uploaded.
        Assert.False(File.Exists("example/sample_rzp.pdf"));
        using var zip = new System.IO.Compression.ZipArchive(new MemoryStream(stored.Files["Metadata"]));
        Assert.Equal(["page1.png", "Z.zip"], zip.Entries.Select(e => e.FullName).Order());
        Assert.Equal("ManualValidationReady", stored.Metadata["DocumentState"]);
        Assert.Equal("ReadyForReview", stored.Metadata["CalleeAction"]);
        // Refusal grounds arrive in this metadata joined with '|', unlike the single "5.1.2e
        // Privacy" value that the anonymized service sends.
        Assert.Equal("5.1.2e|5.2", stored.Metadata["RefusalGrounds"]);
        Assert.Equal("1", stored.Metadata["PageCountStart"]);
        Assert.Equal("incoming|letter", stored.Metadata["DocumentTags"]);
        Assert.Equal("P. de Vries", stored.Metadata["OriginalFileCreatedBy"]);
        Assert.Equal("2026-11-02T09:30:00", stored.Metadata["CreationDate"]);
        Assert.Contains("\"pageNumber\":1,\"commentId\":\"c1a2b3c4-d5e6-4f70-8192-a3b4c5d6e7f8\",\"commentText\":\"Check the address\"", stored.Metadata["PageComments"]);
        // A successful run leaves the process with no selected document.
        Assert.Null(process.SelectedDocument);
    }

    [Fact]
    public void ManualValidationReady_ExtInfoOfAnotherDocument_EndsInTheCodesMessage()
    {
        var process = server.ExportedSingle();
        // Giving the info row a document id other than the document's own makes the service throw.
        process.ExtInfoRows[0].DocumentId = 7;

        var error = Assert.Throws<Exception>(() =>
            new ManualValidationReadyService(new Messages(), 42, default).Execute(process, TestData.Profile(server.HostName)));

        Assert.Equal("Document Ids of doc and info do not match!", error.Message);
        // No file is stored, so the id check runs before any upload.
        Assert.Empty(Stored(process).Files);
    }

    [Fact]
    public void Anonymized_Manual_UploadsPreviewAndAnonymized_WithTheRefusalGroundsOfTheMarkedZones()
    {
        var process = server.ExportedSingle();

        // ActivityStates.Manual is reported as the DocumentState "AnonymizeManual".
        Assert.True(new DocumentAnonymizedService(new Messages(), 42, default).Execute(process, TestData.Profile(server.HostName), ActivityStates.Manual));

        var stored = Stored(process);
        Assert.Equal(["Anonymized", "Preview"], stored.Files.Keys.Order());
        Assert.Equal("AnonymizeManual", stored.Metadata["DocumentState"]);
        Assert.Equal("5.1.2e Privacy", stored.Metadata["RefusalGrounds"]);
        Assert.Equal("false", stored.Metadata["IsPublic"]);
        Assert.Equal("1", stored.Metadata["PageCountEnd"]);
        Assert.Equal("Letter", stored.Metadata["FileName"]);
        Assert.Equal("Received by mail", stored.Metadata["Comment"]);
        Assert.Contains("Check the address", stored.Metadata["PageComments"]);
        // IsRemoved is left out entirely for a document that is not in the Removed state.
        Assert.False(stored.Metadata.ContainsKey("IsRemoved"));
    }

    [Fact]
    public void Anonymized_WithoutUnredactedFile_IsReportedAsComply_AndARemovedDocumentSendsItsRemovalFields()
    {
        var process = server.ExportedSingle();
        var doc = process.Attachments[0];
        // With no unredacted file only the Preview is uploaded, and the state is sent as
        // ComplyAuto even though the activity state passed in is Fine.
        doc.Media[0].FileNameUnredacted = null;
        doc.DocumentState = new WorkflowDocumentState { State = DocumentStates.Removed };
        doc.DossierDocumentCommentFromRemoving = "Duplicate";
        doc.DossierDocumentDetachChildrenOnRemove = true;

        new DocumentAnonymizedService(new Messages(), 42, default).Execute(process, TestData.Profile(server.HostName), ActivityStates.Fine);

        var stored = Stored(process);
        Assert.Equal(["Preview"], stored.Files.Keys);
        Assert.Equal("ComplyAuto", stored.Metadata["DocumentState"]);
        Assert.Equal("true", stored.Metadata["IsRemoved"]);
        Assert.Equal("true", stored.Metadata["DetachChildren"]);
        Assert.Equal("Duplicate", stored.Metadata["CommentFromRemoving"]);
        // RefusalGroundsFromRemoving is sent as an empty string rather than left out when nothing
        // sets it.
        Assert.Equal("", stored.Metadata["RefusalGroundsFromRemoving"]);
    }

    [Fact]
    public void UpdateState_SendsTheMappedState_AndTheTranslatedPrefixedNote()
    {
        var process = server.ExportedSingle();
        var doc = process.Attachments[0];
        var settings = TestData.Profile(server.HostName);
        var authentication = (Settings.AuthenticationSettings)settings.AuthenticationSettings;

        // The error text carries an address, yet the translator still maps it to a fixed sentence,
        // which then gets the PID prefix.
        new UpdateDocumentStateService(new Messages(), 42, default).Execute(doc.DocumentIdExternal.Value, authentication.HostName,
            authentication.PassWord, ActivityStates.InProcess, doc.UserFileName, doc.Note, doc.DocumentTags,
            "Error: Unable to connect to the remote server (127.0.0.1)");

        var update = Assert.Single(Stored(process).StateUpdates);
        // ActivityStates.InProcess maps to the dossier state "Analysis".
        Assert.Equal("Analysis", update["State"]);
        Assert.Equal("[PID=42] The dossier manager could not be reached", update["SystemNote"]);
        Assert.Equal("incoming|letter|incoming", update["DocumentTags"]);
        Assert.Equal("Letter", update["FileName"]);
    }

    [Fact]
    public void Cancellation_SendsBothRollbackStatesInOrder_AndRefusesAStateThatCantBeCancelled()
    {
        var process = server.ExportedSingle();
        var id = process.Attachments[0].DocumentIdExternal.Value;
        var service = new UpdateDocumentStateService(new Messages(), 42, default);

        // Cancelling PublishedApproval sends two updates: PublishedApprovalCancelled first, then
        // PublishedApproval again.
        service.ExecuteCancellation(id, server.HostName, TestData.ApiKey, (int)Octobox.Dossiers.Contracts.V1.Document.Enums.DocumentState.PublishedApproval);
        var error = Assert.Throws<Exception>(() => service.ExecuteCancellation(id, server.HostName, TestData.ApiKey,
            (int)Octobox.Dossiers.Contracts.V1.Document.Enums.DocumentState.Imported));

        // Only the two updates from the first call are stored, so the refused Imported
        // cancellation sent nothing before it threw.
        Assert.Equal(["PublishedApprovalCancelled", "PublishedApproval"], Stored(process).StateUpdates.Select(u => u["State"]));
        Assert.Equal("Cancellation ignored. Current document state is not valid for cancellation: Imported", error.Message);
    }
}

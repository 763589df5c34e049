/*
 * Tests the settings profiles and the connection helpers without any server. Saved turns a profile
 * into an XML element that LoadFromXml accepts, so round trips can be checked field by field.
 * Authentication profiles are registered with TestData so that a loaded export profile can resolve
 * its authentication id through the ExportSettings.GetDossierManagerAuthentication handler. The
 * rest covers validation messages, error translation and the AllowInvalidServerCertificates
 * option.
 */
using System.Xml;
using CEActDossierManager.Helpers;
using CEActDossierManager.Services;
using CEActDossierManager.Settings;
using CECommon.Settings;

namespace CEActDossierManager.Tests;

public class SettingsTests
{
    /// <summary>
    /// SaveToXml needs an owning XmlDocument to create nodes, so the element is placed under a
    /// Profiles root and returned as that root's first child.
    /// </summary>
    private static XmlElement Saved(SettingsProfile profile)
    {
        var xml = new XmlDocument();
        xml.AppendChild(xml.CreateElement("Profiles")).AppendChild(profile.SaveToXml(xml));
        return (XmlElement)xml.DocumentElement.FirstChild;
    }

    [Fact]
    public void Profiles_OfEitherExportType_SaveToXmlAndLoadBack()
    {
        // The profile is registered so the lookup handler can return this same instance;
        // Assert.Same below relies on that.
        var authentication = TestData.Register(new AuthenticationSettings { HostName = "https://dm.local", PassWord = "key" });
        var loadedAuthentication = (AuthenticationSettings)new AuthenticationSettings().LoadFromXml(Saved(authentication), false);
        // AuthenticationType is never set here, yet it is ApiKey after loading.
        Assert.Equal((authentication.Id, "https://dm.local", "key", AuthenticationTypes.ApiKey),
            (loadedAuthentication.Id, loadedAuthentication.HostName, loadedAuthentication.PassWord, loadedAuthentication.AuthenticationType));

        var settings = new ExportSettings { AuthenticationSettingsId = authentication.Id };
        settings.SetExportType(ExportSettings.ExportTypes.CreateDossier);
        var createDossier = (ExportTypeSettingsCreateDossier)settings.ExportTypeSettings;
        (createDossier.DossierName, createDossier.ApplicantName, createDossier.WorkflowIdMain, createDossier.Deadline) = ("{Case}", "A", Guid.NewGuid().ToString(), "20270131");
        (createDossier.CreationUsername, createDossier.IsAllowCreateDossier) = ("u", true);

        var loaded = (ExportSettings)new ExportSettings().LoadFromXml(Saved(settings), false);
        var loadedCreateDossier = (ExportTypeSettingsCreateDossier)loaded.ExportTypeSettings;
        Assert.Equal((settings.Id, authentication.Id, ExportSettings.ExportTypes.CreateDossier), (loaded.Id, loaded.AuthenticationSettingsId, loaded.ExportType));
        // VirtualTenantId is never set, and it loads back as an empty string.
        Assert.Equal((createDossier.DossierName, createDossier.ApplicantName, createDossier.WorkflowIdMain, createDossier.Deadline, "u", true, ""),
            (loadedCreateDossier.DossierName, loadedCreateDossier.ApplicantName, loadedCreateDossier.WorkflowIdMain, loadedCreateDossier.Deadline,
             loadedCreateDossier.CreationUsername, loadedCreateDossier.IsAllowCreateDossier, loadedCreateDossier.VirtualTenantId));
        Assert.Same(authentication, loaded.AuthenticationSettings);

        // Switching the export type replaces ExportTypeSettings with the child-documents settings
        // type, and that type survives a save and load.
        settings.SetExportType(ExportSettings.ExportTypes.CreateChildDocuments);
        loaded = (ExportSettings)new ExportSettings().LoadFromXml(Saved(settings), false);
        Assert.Equal(ExportSettings.ExportTypes.CreateChildDocuments, loaded.ExportType);
        Assert.IsType<ExportTypeSettingsCreateChildDocuments>(loaded.ExportTypeSettings);
    }

    [Fact]
    public void Validate_BlankProfiles_GiveTheCodesMessages()
    {
        // An id that the handler cannot resolve yields exactly one message.
        Assert.Equal(["A specific non-default authentication profile must be set"],
            new ExportSettings { AuthenticationSettingsId = Guid.NewGuid() }.Validate().Select(r => r.Message));
        // A blank WorkflowIdMain counts as missing, and the messages come in this fixed order.
        Assert.Equal(["WorkflowIdMain is required", "ApplicantName is required", "DossierName is required", "VirtualTenantId is required",
                "CreationUsername is required", "CreationUserIdpTenantId is required"],
            new ExportTypeSettingsCreateDossier { WorkflowIdMain = " " }.Validate(null).Select(r => r.Message));
    }

    [Fact]
    public void LinkAndStore_KeepTheFirstStoredAuthenticationProfileOnce()
    {
        var authentication = TestData.Register(new AuthenticationSettings());
        var settings = new ExportSettings();

        // Of the two registered profiles only the first is linked, and calling StoreItems twice
        // still leaves it listed once.
        settings.LinkStoredProfiles([authentication, TestData.Register(new AuthenticationSettings())]);
        settings.StoreItems();
        settings.StoreItems();

        Assert.Equal(authentication.Id, settings.AuthenticationSettingsId);
        Assert.Equal([authentication], settings.StoredProfiles);
        // Once a registered profile is linked, validation reports nothing.
        Assert.Empty(settings.Validate());
    }

    [Theory]
    [InlineData("Message: The operation has timed out. details: x", "The dossier manager did not answer in time")]
    [InlineData("Failure. Message:  Dossier 4 is locked. Retry later. details:", "Message: Dossier 4 is locked.")]
    [InlineData("Server said no details:", "Server said no")]
    [InlineData("short", "short")]
    public void ErrorTranslator_TranslationLineWins_ElseTheMessageIsExtracted(string message, string expected)
    {
        Assert.Equal(expected, ErrorTranslator.TranslateError(message));
    }

    [Theory]
    [InlineData("{\"DossierManager\":{\"AllowInvalidServerCertificates\":true}}", true)]
    [InlineData("{\"dossiermanager\":{\"allowInvalidServerCertificates\":\"true\"},}", true)]
    [InlineData("{\"DossierManager\":{\"AllowInvalidServerCertificates\":false}}", false)]
    [InlineData("{\"Other\":{\"AllowInvalidServerCertificates\":true}}", false)]
    public void AllowInvalidServerCertificates_IsReadFromTheDossierManagerSection(string json, bool expected)
    {
        Assert.Equal(expected, DossierManagerRestClientOptions.ReadAllowInvalidServerCertificates(json));
    }

    [Fact]
    public void AllowInvalidServerCertificates_FromTheConfigFile_AcceptsUntrustedChainsAndSaysSo()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // A folder with no configuration file gives false.
        Assert.False(DossierManagerRestClientOptions.LoadAllowInvalidServerCertificates(folder));
        File.WriteAllText(Path.Combine(folder, DossierManagerRestClientOptions.ConfigurationFileName),
            "{ \"DossierManager\": { \"AllowInvalidServerCertificates\": true } }");
        var messages = new Messages();

        var options = DossierManagerRestClientOptions.Create("https://dm.local",
            DossierManagerRestClientOptions.LoadAllowInvalidServerCertificates(folder), messages, 42);

        // Only certificate-chain errors are accepted; a name mismatch is still rejected.
        Assert.True(options.RemoteCertificateValidationCallback(this, null, null, System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors));
        Assert.False(options.RemoteCertificateValidationCallback(this, null, null, System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch));
        // Turning the option on reports exactly one progress message that warns that validation is
        // off.
        Assert.Contains("DossierManager:AllowInvalidServerCertificates=true disables TLS certificate validation", Assert.Single(messages).Message);
        // With the option off, no callback is set, so the default certificate validation applies.
        Assert.Null(DossierManagerRestClientOptions.Create("https://dm.local", false).RemoteCertificateValidationCallback);
    }
}

/*
 * Stores the export configuration: which authentication profile to use, which export type to run,
 * and that type's own settings object. The authentication profile is not held directly but is
 * fetched by id through the static GetDossierManagerAuthentication event, which must have a
 * subscriber before the id or the profile is read. SetExportType swaps in a matching type-settings
 * instance, and XML loading relies on it to create the object that then reads its nested element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;

namespace CEActDossierManager.Settings;

[Serializable]
public class ExportSettings : SettingsProfile , IValidate, IMigrate, IExportSettings
{
    private Guid authenticationSettingsId;
    public enum ExportTypes
    {
        CreateDossier,
        CreateChildDocuments
    }
    public ExportSettings()
    {
        
    }
    
    /// <summary>
    /// When no id is set, the getter passes Guid.Empty to the event handler and caches the id of
    /// the returned profile, or Guid.Empty if the handler returns null.
    /// </summary>
    public Guid AuthenticationSettingsId
    {
        get
        {
            if (authenticationSettingsId == Guid.Empty)
            {
                authenticationSettingsId = GetDossierManagerAuthentication.Invoke(authenticationSettingsId)?.Id ?? Guid.Empty;
            }
            return authenticationSettingsId;
        }
        set => authenticationSettingsId = value;
    }

    /// <summary>
    /// Resolved again on every read from the stored field rather than through the lazy getter, so
    /// an empty id goes straight to the handler.
    /// </summary>
    public SettingsProfile AuthenticationSettings => GetDossierManagerAuthentication.Invoke(authenticationSettingsId);

    public ExportTypes ExportType { get; set; }
    public IExportTypeSettings ExportTypeSettings { get; set; }
    /// <summary>
    /// Replaces ExportTypeSettings with a blank instance on each call, dropping any values it held.
    /// </summary>
    public void SetExportType(ExportTypes value)
    {
        ExportType = value;
        switch (value)
        {
            case ExportTypes.CreateDossier:
                ExportTypeSettings = new ExportTypeSettingsCreateDossier();
                
                break;
            case ExportTypes.CreateChildDocuments:
                ExportTypeSettings = new ExportTypeSettingsCreateChildDocuments();
                break;
            default:
                throw new Exception("Export type not supported");
        }
    }

    public IExportDestination IDestination { get;set;}
    public ICEContentType DocumentContentType { get;set; }
    
    public static event Func<Guid, AuthenticationSettings> GetDossierManagerAuthentication;

    public override XmlElement SaveToXml(XmlDocument xml)
    {
        XmlElement xnMain = xml.CreateElement(GetType().FullName);
        xnMain = SaveBaseToXml(xml, xnMain);

        var xnAuthenticationSettingsId = xml.CreateElement(nameof(AuthenticationSettingsId));
        xnAuthenticationSettingsId.InnerText = AuthenticationSettingsId.ToString();
        xnMain.AppendChild(xnAuthenticationSettingsId);

        var xnExportType = xml.CreateElement(nameof(ExportType));
        xnExportType.InnerText = ((int)ExportType).ToString();
        xnMain.AppendChild(xnExportType);

        // ExportTypeSettings must already be set, or there is no object here to save.
        xnMain.AppendChild(ExportTypeSettings.SaveToXml(xml));

        return xnMain;
    }

    public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
    {
        LoadBaseToXml(xnMain);
        AuthenticationSettingsId = SettingsLoader.LoadGuid(xnMain, nameof(AuthenticationSettingsId), optional);
        ExportType = (ExportTypes)SettingsLoader.LoadInteger(xnMain, nameof(ExportType), optional);
        // Must run before the next line, because it creates the type-settings object that then
        // reads its own nested element from the same node.
        SetExportType(ExportType);
        ExportTypeSettings.LoadFromXml(xnMain, optional);
        return this;
    }

    public override List<ValidateResult> Validate()
    {
        var messages = new List<ValidateResult>();
        if (AuthenticationSettings == null || AuthenticationSettings.IsDefault)
        {
            messages.Add(new ValidateResult("A specific non-default authentication profile must be set"));
        }
        return messages;
    }

    public override void Migrate(ConfigMigration migration)
    {
    }
    public override void LinkStoredProfiles(List<SettingsProfile> storedProfiles)
    {
        // Takes the first stored profile's id. With an empty list the id becomes Guid.Empty, so
        // the getter looks the profile up again.
        AuthenticationSettingsId = storedProfiles.FirstOrDefault()?.Id ?? Guid.Empty;
    }

    public override void StoreItems()
    {
        // Adds the resolved profile only when it is non-default and not already stored, so
        // repeated calls do not add it twice.
        if (!AuthenticationSettings.IsDefault && !StoredProfiles.Contains(AuthenticationSettings))
        {
            StoredProfiles.Add(AuthenticationSettings);
        }
    }
}

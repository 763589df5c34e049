/*
 * Holds the settings for the dossier-creation export type: workflow ids, applicant and dossier
 * names, deadline, tenant and creating-user details, and a flag that allows dossier creation.
 * SaveToXml writes each value as a child element inside an element named after the class, and
 * LoadFromXml finds that element under the parent node and reads the same names back. Validate
 * checks that the required text values are present.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using CECommon;
using CECommon.Interfaces;

namespace CEActDossierManager.Settings;

[Serializable]
public class ExportTypeSettingsCreateDossier :  IValidate, IExportTypeSettings, IMigrate
{
    public ExportTypeSettingsCreateDossier()
    {
    }

    public string ApplicantName { get; set; }
    public string WorkflowIdMain { get; set; }
    public string WorkflowIdExport { get; set; }
    public string DossierName { get; set; }
    public string Deadline { get; set; }
    public string VirtualTenantId { get; set; }

    /// <summary>
    /// Saved and loaded with the other values, but Validate places no requirement on it.
    /// </summary>
    public bool IsAllowCreateDossier { get; set; }

    public string CreationUsername { get; set; }
    public string CreationUserIdpTenantId { get; set; }

    public XmlElement SaveToXml(XmlDocument xml)
    {
        // The element name is the short class name, the same name LoadFromXml later searches for
        // beneath the parent node.
        XmlElement xnMain = xml.CreateElement(GetType().Name);
        
        var xnPropertyType = xml.CreateElement(nameof(WorkflowIdMain));
        xnPropertyType.InnerText = WorkflowIdMain;
        xnMain.AppendChild(xnPropertyType);
        
        xnPropertyType = xml.CreateElement(nameof(WorkflowIdExport));
        xnPropertyType.InnerText = WorkflowIdExport;
        xnMain.AppendChild(xnPropertyType);
        
        xnPropertyType = xml.CreateElement(nameof(ApplicantName));
        xnPropertyType.InnerText = ApplicantName;
        xnMain.AppendChild(xnPropertyType);
        
        xnPropertyType = xml.CreateElement(nameof(DossierName));
        xnPropertyType.InnerText = DossierName;
        xnMain.AppendChild(xnPropertyType);
        
        xnPropertyType = xml.CreateElement(nameof(Deadline));
        xnPropertyType.InnerText = Deadline;
        xnMain.AppendChild(xnPropertyType);
        
        xnPropertyType = xml.CreateElement(nameof(VirtualTenantId));
        xnPropertyType.InnerText = VirtualTenantId;
        xnMain.AppendChild(xnPropertyType);
        
        xnPropertyType = xml.CreateElement(nameof(CreationUsername));
        xnPropertyType.InnerText = CreationUsername;
        xnMain.AppendChild(xnPropertyType);
        
        xnPropertyType = xml.CreateElement(nameof(CreationUserIdpTenantId));
        xnPropertyType.InnerText = CreationUserIdpTenantId;
        xnMain.AppendChild(xnPropertyType);
        
        xnPropertyType = xml.CreateElement(nameof(IsAllowCreateDossier));
        // Written with bool.ToString, so the element holds True or False.
        xnPropertyType.InnerText = IsAllowCreateDossier.ToString();
        xnMain.AppendChild(xnPropertyType);
        
        return xnMain;
    }

    public IExportTypeSettings LoadFromXml(XmlNode xnMain, bool optional)
    {
        // xnMain is the parent ExportSettings element. The lookup descends one level to this
        // class's own element before any value is read.
        var xn0 = xnMain.SelectSingleNode ( GetType().Name );

        // Each value is requested by its element name, so this order need not match the order
        // SaveToXml writes them in.
        WorkflowIdMain = SettingsLoader.LoadString(xn0, nameof(WorkflowIdMain), optional);
        WorkflowIdExport = SettingsLoader.LoadString(xn0, nameof(WorkflowIdExport), optional);
        ApplicantName = SettingsLoader.LoadString(xn0, nameof(ApplicantName), optional);
        DossierName = SettingsLoader.LoadString(xn0, nameof(DossierName), optional);
        Deadline = SettingsLoader.LoadString(xn0, nameof(Deadline), optional);
        VirtualTenantId = SettingsLoader.LoadString(xn0, nameof(VirtualTenantId), optional);
        CreationUsername = SettingsLoader.LoadString(xn0, nameof(CreationUsername), optional);
        CreationUserIdpTenantId = SettingsLoader.LoadString(xn0, nameof(CreationUserIdpTenantId), optional);
        IsAllowCreateDossier = SettingsLoader.LoadBoolean(xn0, nameof(IsAllowCreateDossier), optional);
        return  this;
    }

    /// <summary>
    /// Adds one message for each blank required value, treating null, empty and whitespace-only
    /// text alike. WorkflowIdExport and Deadline are not checked, so a completely blank object
    /// yields six messages.
    /// </summary>
    public List<ValidateResult> Validate(List<Guid> parentIds)
    {
        var messages = new List<ValidateResult>();
        if (string.IsNullOrWhiteSpace(WorkflowIdMain))
        {
            messages.Add(new ValidateResult("WorkflowIdMain is required"));
        }
        if (string.IsNullOrWhiteSpace(ApplicantName))
        {
            messages.Add(new ValidateResult("ApplicantName is required"));
        }
        if (string.IsNullOrWhiteSpace(DossierName))
        {
            messages.Add(new ValidateResult("DossierName is required"));
        }
        if (string.IsNullOrWhiteSpace(VirtualTenantId))
        {
            messages.Add(new ValidateResult("VirtualTenantId is required"));
        }
        if (string.IsNullOrWhiteSpace(CreationUsername))
        {
            messages.Add(new ValidateResult("CreationUsername is required"));
        }
        if (string.IsNullOrWhiteSpace(CreationUserIdpTenantId))
        {
            messages.Add(new ValidateResult("CreationUserIdpTenantId is required"));
        }
        
        return messages;
    }

    public void Migrate(ConfigMigration migration)
    {
    }

}

/*
 * Settings for the child-document export type, which carries no values of its own. It writes an
 * empty element named after the class, and its validation returns no messages.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using CECommon;
using CECommon.Interfaces;

namespace CEActDossierManager.Settings;

[Serializable]
public class ExportTypeSettingsCreateChildDocuments:  IValidate, IExportTypeSettings, IMigrate
{
    public ExportTypeSettingsCreateChildDocuments()
    {
    }
    public XmlElement SaveToXml(XmlDocument xml)
    {
        XmlElement xnMain = xml.CreateElement(GetType().Name);
        return xnMain;
    }

    public IExportTypeSettings LoadFromXml(XmlNode xnMain, bool optional)
    {
        // Finds the class-named element written by SaveToXml but reads nothing from it.
        var xn0 = xnMain.SelectSingleNode(GetType().Name);
        return this;
    }

    public List<ValidateResult> Validate(List<Guid> parentIds)
    {
        return new List<ValidateResult>();
    }

    public void Migrate(ConfigMigration migration)
    {
    }
}

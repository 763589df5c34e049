/*
 * Holds a protected settings profile that names an authentication type and a host name, and reads
 * and writes both as XML child elements beneath the base profile's element.
 */
using System;
using System.Xml;
using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;

namespace CEActDossierManager.Settings;
[Serializable]
public class AuthenticationSettings: SettingsProfileProtected
{
    public AuthenticationSettings()
    {
        // New profiles default to API-key authentication until XML loading overwrites it.
        AuthenticationType = AuthenticationTypes.ApiKey;
    }

    public AuthenticationTypes AuthenticationType { get; set; }
    
    
    public string HostName {get;set;}

    public override ISettingsObject LoadFromXml(XmlNode xn, bool optional)
    {
        base.LoadFromXml(xn, optional);
        // The enum is stored as its integer value, matching SaveToXml. Element names come from
        // nameof, so renaming a property also changes the tag that is read and written.
        AuthenticationType = (AuthenticationTypes)SettingsLoader.LoadInteger(xn, nameof(AuthenticationType), optional);
        HostName = SettingsLoader.LoadString(xn, nameof(HostName), optional);
        return this;
    }

    public override XmlElement SaveToXml(XmlDocument xml)
    {
        var xnMain = base.SaveToXml(xml);
        var xnAuthenticationType = xml.CreateElement(nameof(AuthenticationType));
        xnAuthenticationType.InnerText = ((int)AuthenticationType).ToString();
        xnMain.AppendChild(xnAuthenticationType);
        
        var xnHostName = xml.CreateElement(nameof(HostName));
        xnHostName.InnerText = HostName;
        xnMain.AppendChild(xnHostName);
        return xnMain;
    }
}

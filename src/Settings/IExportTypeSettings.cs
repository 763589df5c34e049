/*
 * Defines the XML load and save contract for export-type settings, and the single supported
 * authentication type.
 */
using System.Xml;

namespace CEActDossierManager.Settings
{
	public enum AuthenticationTypes
	{
		ApiKey
	}

	public interface IExportTypeSettings : CECommon.Interfaces.IValidate, CECommon.Interfaces.IMigrate
	{
		IExportTypeSettings LoadFromXml(XmlNode xnMain, bool optional);
		XmlElement SaveToXml(XmlDocument xml);
	}
}

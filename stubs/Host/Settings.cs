// Stand-in for the host's settings SDK (profiles, their XML loading, validation and migration).
// Only the members that the plug-in and the example use are here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using CECommon.Interfaces;

namespace CECommon.Interfaces
{
    public interface ISettingsObject
    {
    }

    public interface IValidate
    {
        List<ValidateResult> Validate(List<Guid> parentIds);
    }

    public interface IMigrate
    {
        void Migrate(ConfigMigration migration);
    }

    public interface IExportSettings
    {
    }

    public interface IExportDestination
    {
    }

    public interface ICEContentType
    {
    }
}

namespace CECommon
{
    public class ValidateResult
    {
        public ValidateResult(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    public class ConfigMigration
    {
    }

    /// <summary>
    /// Reads one child element of a profile's node. A missing node or element gives the type's
    /// default when optional, and throws otherwise.
    /// </summary>
    public static class SettingsLoader
    {
        public static string LoadString(XmlNode xn, string name, bool optional)
        {
            var child = xn?.SelectSingleNode(name);
            if (child == null)
            {
                if (optional)
                {
                    return null;
                }
                throw new Exception($"Setting '{name}' is missing");
            }
            return child.InnerText;
        }

        public static int LoadInteger(XmlNode xn, string name, bool optional)
        {
            var text = LoadString(xn, name, optional);
            return text == null ? 0 : int.Parse(text, CultureInfo.InvariantCulture);
        }

        public static Guid LoadGuid(XmlNode xn, string name, bool optional)
        {
            var text = LoadString(xn, name, optional);
            return text == null ? Guid.Empty : Guid.Parse(text);
        }

        public static bool LoadBoolean(XmlNode xn, string name, bool optional)
        {
            var text = LoadString(xn, name, optional);
            return text != null && bool.Parse(text);
        }
    }
}

namespace CECommon.Settings
{
    [Serializable]
    public abstract class SettingsProfile : ISettingsObject
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool IsDefault { get; set; }
        public List<SettingsProfile> StoredProfiles { get; set; } = new();

        public abstract XmlElement SaveToXml(XmlDocument xml);
        public abstract ISettingsObject LoadFromXml(XmlNode xn, bool optional);

        public virtual List<ValidateResult> Validate()
        {
            return new List<ValidateResult>();
        }

        // The host validates every profile through IValidate.
        public List<ValidateResult> Validate(List<Guid> parentIds)
        {
            return Validate();
        }

        public virtual void Migrate(ConfigMigration migration)
        {
        }

        public virtual void LinkStoredProfiles(List<SettingsProfile> storedProfiles)
        {
        }

        public virtual void StoreItems()
        {
        }

        protected XmlElement SaveBaseToXml(XmlDocument xml, XmlElement xnMain)
        {
            var xnId = xml.CreateElement(nameof(Id));
            xnId.InnerText = Id.ToString();
            xnMain.AppendChild(xnId);
            var xnIsDefault = xml.CreateElement(nameof(IsDefault));
            xnIsDefault.InnerText = IsDefault.ToString();
            xnMain.AppendChild(xnIsDefault);
            return xnMain;
        }

        protected void LoadBaseToXml(XmlNode xn)
        {
            Id = SettingsLoader.LoadGuid(xn, nameof(Id), false);
            IsDefault = SettingsLoader.LoadBoolean(xn, nameof(IsDefault), true);
        }
    }

    /// <summary>
    /// A profile that holds a password. The stand-in keeps it as plain text in the XML.
    /// </summary>
    [Serializable]
    public class SettingsProfileProtected : SettingsProfile
    {
        public string PassWord { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            var xnMain = SaveBaseToXml(xml, xml.CreateElement(GetType().FullName));
            var xnPassWord = xml.CreateElement(nameof(PassWord));
            xnPassWord.InnerText = PassWord;
            xnMain.AppendChild(xnPassWord);
            return xnMain;
        }

        public override ISettingsObject LoadFromXml(XmlNode xn, bool optional)
        {
            LoadBaseToXml(xn);
            PassWord = SettingsLoader.LoadString(xn, nameof(PassWord), optional);
            return this;
        }
    }
}

// Stand-in for the host program's CECommon library: settings profiles, their loading and the item collections.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using CECommon.Interfaces;

namespace CECommon.Settings
{
    [Serializable]
    public class SettingsProfile : ISettingsObject
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool IsDefault { get; set; }

        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            return SaveBaseToXml(xml, xml.CreateElement(GetType().FullName));
        }

        public virtual ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            LoadBaseToXml(xnMain);
            return this;
        }

        public virtual List<ValidateResult> Validate()
        {
            return new List<ValidateResult>();
        }

        public XmlElement SaveBaseToXml(XmlDocument xml, XmlElement xmlMain)
        {
            SettingsLoader.SaveString(xml, xmlMain, "Id", Id.ToString());
            SettingsLoader.SaveString(xml, xmlMain, "Name", Name);
            SettingsLoader.SaveString(xml, xmlMain, "IsDefault", IsDefault.ToString());
            return xmlMain;
        }

        public void LoadBaseToXml(XmlNode xnMain)
        {
            Id = SettingsLoader.LoadGuid(xnMain, "Id", false);
            Name = SettingsLoader.LoadString(xnMain, "Name", false);
            IsDefault = SettingsLoader.LoadBoolean(xnMain, "IsDefault", true);
        }
    }

    public static class SettingsLoader
    {
        // The writing counterpart of LoadString, for the stand-in's own SaveToXml methods.
        internal static XmlElement SaveString(XmlDocument xml, XmlNode xnParent, string name, string text)
        {
            var xn = xml.CreateElement(name);
            xn.InnerText = text ?? "";
            xnParent.AppendChild(xn);
            return xn;
        }

        public static string LoadString(XmlNode xnMain, string name, bool optional)
        {
            var xn = xnMain.SelectSingleNode(name);
            if (xn == null && !optional)
            {
                throw new Exception($"Setting {name} is missing in {xnMain.Name}");
            }
            return xn?.InnerText ?? "";
        }

        public static Guid LoadGuid(XmlNode xnMain, string name, bool optional)
        {
            var value = LoadString(xnMain, name, optional);
            return value == "" ? Guid.Empty : Guid.Parse(value);
        }

        public static bool LoadBoolean(XmlNode xnMain, string name, bool optional)
        {
            var value = LoadString(xnMain, name, optional);
            return value != "" && bool.Parse(value);
        }
    }

    public class ValidateResult
    {
        public enum ObjectTypes
        {
            Projects
        }

        public ValidateResult(string message)
        {
            Message = message;
        }

        public string Message { get; set; }
        public Guid ObjectId { get; set; }
        public string ObjectTypeString { get; set; }
        public string ObjectName { get; set; }
        public ObjectTypes ObjectType { get; set; }
    }

    public class ConfigMigration
    {
        private readonly string oldFolder;
        private readonly string newFolder;

        public ConfigMigration(string oldFolder, string newFolder)
        {
            this.oldFolder = Path.TrimEndingDirectorySeparator(oldFolder) + Path.DirectorySeparatorChar;
            this.newFolder = newFolder;
        }

        public string Migrate(string path)
        {
            if (path == null || !path.StartsWith(oldFolder))
            {
                return path;
            }
            return Path.Combine(newFolder, path.Substring(oldFolder.Length));
        }
    }

    public class RulePasteLogic
    {
    }

    public static class BaseItemsCollection
    {
        public static ISettingsObject LoadSettings(Guid id, List<ISettingsObject> items)
        {
            return items.FirstOrDefault(p => p.Id == id);
        }

        public static Guid SaveSettings<T>(ISettingsObject item, bool bSaveAsNew, IList itemsList) where T : ISettingsObject
        {
            if (bSaveAsNew)
            {
                item.Id = Guid.NewGuid();
            }
            var index = itemsList.Cast<ISettingsObject>().ToList().FindIndex(p => p.Id == item.Id);
            if (index < 0)
            {
                itemsList.Add((T)item);
            }
            else
            {
                itemsList[index] = (T)item;
            }
            return item.Id;
        }

        public static XmlDocument SaveToXml(XmlDocument xml, XmlNode xnNodeItems, PropertyInfo[] propInfos)
        {
            foreach (var pi in propInfos)
            {
                var xnItems = xnNodeItems.AppendChild(xml.CreateElement(pi.Name));
                foreach (ISettingsObject item in (IEnumerable)pi.GetValue(null))
                {
                    xnItems.AppendChild(item.SaveToXml(xml));
                }
            }
            return xml;
        }
    }
}

/*
 * Keeps a process-wide static list of Project settings, together with the operations that load,
 * save, merge, validate and resolve paths against it. Loading, saving and clearing find the list
 * by reflection over the class's public static properties. AddItemGlobal and ReplaceItemGlobal
 * merge incoming projects and record each old-to-new id pair in Global.UpdatedStoredIds. Later
 * calls check that map, so an item seen again takes its mapped id instead of being added twice.
 * ParseRelativePath builds full paths from either the loaded project folder or a referenced
 * project's path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.IO;
using System.Xml.Serialization;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using CECommon.Settings;

namespace CEActRouting.Settings
{
    [Serializable]
    public class ProjectsCollection
    {
        /// <summary>
        /// Set on the first InitializeEvents call and never reset.
        /// </summary>
        private static bool eventsInitialized = false;

        public static List<Project> Projects { get { return projects; } }

        private static List<Project> projects = new List<Project>();

        public static ISettingsObject LoadSettings(Guid id, List<ISettingsObject> items)
        {
            return BaseItemsCollection.LoadSettings(id, items);
        }

        public static Guid SaveSettings(ISettingsObject item, bool bSaveAsNew, IList itemsList)
        {
            return BaseItemsCollection.SaveSettings<Project>(item, bSaveAsNew, itemsList);
        }

        public static Project LoadSettingsCopy(Guid id, List<Project> items)
        {
            // Returns a deep copy, so edits do not reach the list; First throws when no item has
            // the id.
            return ObjectCopier.Clone(items.Where(a => a.Id == id).First());
        }

        public static XmlDocument SaveToXml(XmlDocument xml, XmlNode xnNodeItems)
        {
            // Reflection collects the public static properties, here Projects, for
            // BaseItemsCollection to write.
            PropertyInfo[] propInfos = typeof(ProjectsCollection).GetProperties(BindingFlags.Public | BindingFlags.Static);
            return BaseItemsCollection.SaveToXml(xml, xnNodeItems, propInfos);
        }

        // Regarding: isExternalProject. If external - making sure we are appending non-existing items to the local collection. Makes sure items dont get duplicated within the global projectCollection
        public static void LoadFromXml(XmlNode xnMain, bool isExternalProject, Guid projectId, bool optional)
        {
            InitializeEvents();
            // Properties whose names start with "All" are skipped, which leaves Projects here.
            List<PropertyInfo> propInfos = typeof(ProjectsCollection).GetProperties(BindingFlags.Public | BindingFlags.Static).Where(p => !p.Name.StartsWith("All")).ToList();
            string sectionName = "Projects";
            {
                foreach (PropertyInfo pi in propInfos)
                {
                    bool bFoundOne = false;
                    List<Project> items = pi.GetValue(null, null) as List<Project>;
                    // A local load replaces the list; an external load keeps it and appends only
                    // projects whose Id is not present yet.
                    if (!isExternalProject) items.Clear();

                    Type type;
                    // Items are found under Projects/<property name>, that is, Projects/Projects.
                    var ptNode = xnMain.SelectSingleNode(string.Format("{0}/{1}", sectionName, pi.Name));
                    if (ptNode != null)
                    {
                        if (ptNode.ChildNodes.Count > 0)
                        {
                            // The item type comes from the first child's AssemblyQualifiedName
                            // attribute when it has attributes, and otherwise from its element
                            // name; every item is then read as that one type.
                            if (ptNode.FirstChild.Attributes.Count > 0)
                            {
                                type = Type.GetType(ptNode.FirstChild.Attributes["AssemblyQualifiedName"].Value);
                            }
                            else
                            {
                                type = Type.GetType(ptNode.FirstChild.Name);
                            }

                            if (type != null)
                            {
                                bFoundOne = true;

                                foreach (XmlNode xnProfile in xnMain.SelectNodes(string.Format("{0}/{1}/{2}", sectionName, pi.Name, type.FullName)))
                                {
                                    var settings = (Project)Activator.CreateInstance(type);
                                    // Every item loaded from this node records the projectId the
                                    // caller passed in.
                                    settings.ParentProjectId = projectId;

                                    // The element is loaded once to read its Id; if that Id is
                                    // new, it is loaded again into the same instance, which is
                                    // then added.
                                    if (!items.Any(p => p.Id.Equals(settings.LoadFromXml(xnProfile, optional).Id)))
                                        items.Add((Project)settings.LoadFromXml(xnProfile, optional));
                                }
                            }
                        }

                        // A type was found but the list is still empty, which is treated as a load
                        // failure.
                        if (!items.Any() & bFoundOne)
                        {
                            throw new Exception(sectionName + " list was not filled correctly");
                        }

                    }
                }
            }
        }

        public static List<ValidateResult> ValidateAllItems()
        {
            List<ValidateResult> results = new List<ValidateResult>();
            // Every project's ProjectId plus the loaded configuration id; Project.Validate flags
            // any ProjectId that appears more than once here.
            List<Guid> projectIds = Projects.Select(p => p.ProjectId).ToList();
            projectIds.Add(Global.LoadedConfigId);
            foreach (Project item in Projects)
            {
                foreach (var result in item.Validate(projectIds))
                {
                    // Each result is stamped with its project's id, type name and name, so it
                    // names the project it came from.
                    result.ObjectId = item.Id;
                    result.ObjectTypeString = item.GetType().Name;
                    result.ObjectName = item.Name;
                    result.ObjectType = ValidateResult.ObjectTypes.Projects;
                    results.Add(result);
                }
            }
            return results;
        }

        public static Project GetItem(Guid locId)
        {
            return Projects.FirstOrDefault(p => p.Id.Equals(locId));
        }

        public static void AddItemGlobal(Project item, bool duplicateIfExists)
        {
            if (item == null)
                return;

            // An item whose id is already a key or value in UpdatedStoredIds was merged before; it
            // takes the mapped new id and is not added again.
            if (Global.UpdatedStoredIds.Any(p => p.Key == item.Id || p.Value == item.Id))
            {
                item.Id = Global.UpdatedStoredIds.First(p => p.Key == item.Id || p.Value == item.Id).Value;
                return;
            }

            List<Project> list = Projects;

            Guid oldId = item.Id;
            // The item always gets a fresh id; the old one is kept for the mapping.
            item.Id = Guid.NewGuid();

            if (list.Any(p => p.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase)))
            {
                if (duplicateIfExists)
                {
                    int i = 1;
                    string sName = item.Name;
                    // A rising counter is appended until the name is free: with "Main" and "Main1"
                    // taken, "Main" becomes "Main2".
                    while (list.Any(p => p.Name.Equals(sName, StringComparison.OrdinalIgnoreCase)))
                    {
                        sName = item.Name + i++;
                    }
                    item.Name = sName;
                    list.Add(item);
                    Global.UpdatedStoredIds.Add(oldId, item.Id);
                }
                else item.Id = list.First(p => p.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase)).Id;
                return;
            }

            list.Add(item);
            Global.UpdatedStoredIds.Add(oldId, item.Id);
              
        }

        public static void ReplaceItemGlobal(Project item)
        {
            if (item == null)
                return;

            // This is the same early return as in AddItemGlobal.
            if (Global.UpdatedStoredIds.Any(p => p.Key == item.Id || p.Value == item.Id))
            {
                item.Id = Global.UpdatedStoredIds.First(p => p.Key == item.Id || p.Value == item.Id).Value;
                return;
            }

            List<Project> list = Projects;

            Guid oldId = item.Id;
            item.Id = Guid.NewGuid();

            var previous = list.FirstOrDefault(p => p.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase));

            // A project with the same name, ignoring case, is removed and its id is mapped to the
            // new one, so references to it move to the replacement.
            if (previous != null)
            {
                Global.UpdatedStoredIds.Add(previous.Id, item.Id);
                list.Remove(previous);
            }

            list.Add(item);

            // If the replaced project had the item's old id, that key was added just above and is
            // not added again.
            if (!Global.UpdatedStoredIds.ContainsKey(oldId))
                Global.UpdatedStoredIds.Add(oldId, item.Id);
        }

        public static void InitializeEvents()
        {
            // Only the flag is set; later calls return at once.
            if (eventsInitialized)
                return;

            eventsInitialized = true;
        }

        public static void ClearCollections()
        {
            // Clears every list, found the same way LoadFromXml finds them.
            List<PropertyInfo> propInfos = typeof(ProjectsCollection).GetProperties(BindingFlags.Public | BindingFlags.Static).Where(p => !p.Name.StartsWith("All")).ToList();
            foreach (PropertyInfo pi in propInfos)
            {
                (pi.GetValue(null, null) as List<Project>).Clear();
            }
        }

        public static String ParseRelativePath(string relativePath, Guid projectId)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
                return null;

            // A path with a drive part such as "C:\data" at positions 1 and 2, or a UNC path
            // starting with two backslashes, is already absolute and is returned as is.
            if ((relativePath.Length >= 3 && relativePath.Substring(1,2).Equals(":\\")) || relativePath.StartsWith("\\\\"))
            {
                return relativePath;
            }

            // An empty id or the loaded configuration's id means the path belongs to the open
            // configuration.
            if(projectId == Guid.Empty || projectId == Global.LoadedConfigId)
            {
                return Path.Combine(Global.LoadedProjectFolder, relativePath);
            }

            // A project with this ProjectId must exist, or First throws. If its ProjectPath is a
            // folder, that folder is the base; otherwise the path is treated as a file and its
            // folder is used, so "D:\p\proj.xml" with "img\a.tif" gives "D:\p\img\a.tif".
            if (Directory.Exists(Projects.First(p => p.ProjectId == projectId).ProjectPath))
            {
                return Path.Combine(Projects.First(p => p.ProjectId == projectId).ProjectPath,  relativePath);
            }

            return Path.Combine(Path.GetDirectoryName(Projects.First(p => p.ProjectId == projectId).ProjectPath), relativePath);
        }
    }

}

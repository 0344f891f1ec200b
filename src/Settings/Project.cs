/*
 * Holds one referenced project's settings: its id, name, description and the path to its
 * configuration file. SaveToXml and LoadFromXml round-trip these four fields. ProjectId is not
 * stored with them; LoadWorkflowsCollection reads it from the configuration file's ConfigId
 * attribute while loading that file's workflows. Validate compares ProjectId across the projects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using CECommon;
using CECommon.Settings;
using System.Xml.Serialization;
using CECommon.Interfaces;
using System.IO;

namespace CEActRouting.Settings
{
    [Serializable]
    public class Project : IProject
    {
        public Project()
        {
            // Every new project gets a fresh Id; LoadFromXml replaces it with the stored one.
            Id = Guid.NewGuid();
            WorkflowsCollection = new List<IWorkflow>();
        }

        /// <summary>
        /// ProjectsCollection.LoadFromXml sets this; it is neither written nor read by this class's
        /// XML methods.
        /// </summary>
        public Guid ParentProjectId { get; set; }
        public Guid Id { get; set; }
        public string Name { get; set; }

        public string ProjectPath { get; set; }
        public Guid ProjectId { get; set; }
        public string Description { get; set; }

        public List<IWorkflow> WorkflowsCollection { get; set; }

        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            // The element is named after the runtime type's full name, which is the name
            // ProjectsCollection.LoadFromXml looks for when it reads items back.
            XmlElement xnMain = xml.CreateElement(GetType().FullName);
            XmlElement xn;

            #region Itemmethod
            xn = xml.CreateElement("Id");
            xn.InnerText = Id.ToString();
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("Name");
            xn.InnerText = Name;
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("ProjectPath");
            xn.InnerText = ProjectPath;
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("Description");
            xn.InnerText = Description;
            xnMain.AppendChild(xn);
            #endregion Itemmethod


            return xnMain;
        }

        public virtual ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            #region Itemmethod
            Id = SettingsLoader.LoadGuid(xnMain, "Id", optional);
            Name = SettingsLoader.LoadString(xnMain, "Name", optional);
            ProjectPath = SettingsLoader.LoadString(xnMain, "ProjectPath", optional);
            Description = SettingsLoader.LoadString(xnMain, "Description", optional);
            #endregion Itemmethod

            return this;
        }

        public void Migrate(ConfigMigration migration)
        {
            // Only the path is migrated; the other fields stay as they are.
            ProjectPath = migration.Migrate(ProjectPath);
        }

        public virtual List<ValidateResult> Validate(List<Guid> projectIds)
        {
            var results = new List<ValidateResult>();

            // projectIds holds the ProjectId of every loaded project plus the loaded configuration
            // id, so a ProjectId shared with either occurs more than once.
            if (projectIds.Count(p => p == ProjectId) > 1)
            {
                results.Add(new ValidateResult("Project requires a unique Id, please open the projects configuration and generate a new one"));
            }

            return results;
        }

        public virtual void StoreItems()
        {
        }

        public virtual void UnStoreItems()
        {
        }

        public virtual void UpdateFromStored(RulePasteLogic logic)
        {
        }

        public void LoadWorkflowsCollection<T>() where T : IWorkflow, new()
        {
            // This runs only while the collection is empty, so repeated calls do not load the
            // workflows twice.
            if (!WorkflowsCollection.Any())
            {
                XmlDocument xml = new XmlDocument();

                // A blank or missing path leaves both the collection and ProjectId unchanged.
                if (string.IsNullOrEmpty(ProjectPath) || !File.Exists(ProjectPath))
                {
                    return;
                }

                xml.Load(ProjectPath);
                XmlNode xnRoot = xml.SelectSingleNode("Configuration");
                // The root Configuration element must carry a ConfigId attribute holding a GUID;
                // Guid.Parse throws otherwise.
                ProjectId = Guid.Parse(xnRoot.Attributes["ConfigId"].Value);

                // Each workflow element is loaded into a new T with optional set to true.
                foreach (XmlNode xnWorkflow in xnRoot.SelectNodes($"Profiles/WorkflowProfiles/CEImport.Settings.Workflow"))
                {
                    var workflow = new T();
                    WorkflowsCollection.Add(workflow.LoadFromXml(xnWorkflow, true) as IWorkflow);
                }

            }
        }
    }
}

/*
 * Stores a routing target as three Guids (project, workflow, initial activity), a stop flag and a
 * list of OCR result key/value migrations, and turns the Guids into live objects each time they
 * are read. Project is looked up in ProjectsCollection, Workflow in that project or through the
 * GetWorkflowSettings event, and InitialActvity inside Workflow, so each lookup depends on the one
 * before it. SaveToXml and LoadFromXml write and read the same element names, and Validate checks
 * that the chain resolves.
 */
using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace CEActRouting.Settings
{
    [Serializable]
    public class RoutingSettings : SettingsProfile
    {
        /// <summary>
        /// An empty Guid means unset; the Guid property setters skip it, so only the object
        /// setters, given null, can clear these fields.
        /// </summary>
        private Guid targetProjectId;
        private Guid workflowId;
        private Guid activityId;

        /// <summary>
        /// The subscriber resolves a workflow id when no project is found or when the process is
        /// not CEConverter.
        /// </summary>
        public static event Func<Guid, IWorkflow> GetWorkflowSettings;

        public RoutingSettings()
        {
            OcrResultMigrations = new List<KeyValuePair<string, string>>();
        }

        /// <summary>
        /// Assigning Guid.Empty is ignored, so the previous id stays.
        /// </summary>
        public Guid TargetProjectId { get => targetProjectId; set { if (!value.Equals(default(Guid))) { targetProjectId = value; } } }
        public IProject Project
        {
            get
            {
                if (targetProjectId.Equals(default(Guid)))
                    return null;
                // Returns null when no loaded project has this id.
                return ProjectsCollection.Projects.FirstOrDefault(p => p.Id == targetProjectId);
            }
            set
            {
                if (value == null)
                {
                    targetProjectId = default;
                    return;
                }
                targetProjectId = value.Id;
            }
        }

        public Guid WorkflowId { get => workflowId; set { if (!value.Equals(default(Guid))) { workflowId = value; } } }
        public IWorkflow Workflow
        {
            get
            {
                if (workflowId == default)
                    return null;
                // Outside CEConverter the workflow comes from the event even when the project
                // resolves.
                if (Project == null || Global.ExecutingAssembly != ExecutingAssembly.CEConverter)
                    return GetWorkflowSettings(workflowId);
                return Project.WorkflowsCollection.FirstOrDefault(p => p.Id.Equals(workflowId));
            }
            set
            {
                if (value == null)
                {
                    workflowId = default;
                    return;
                }
                workflowId = value.Id;
            }
        }

        public Guid ActivityId { get => activityId; set { if (!value.Equals(default(Guid))) { activityId = value; } } }
        public IActivityContainer InitialActvity
        {
            get
            {
                if (activityId == default)
                    return null;

                // Null when the workflow cannot be resolved or holds no activity with this id.
                return Workflow?.Activities.FirstOrDefault(p => p.Id == activityId);
            }
            set
            {
                if (value == null)
                {
                    activityId = default;
                    return;
                }
                activityId = value.Id;
            }
        }
        public bool StopExecution { get; set; }
        public List<KeyValuePair<string, string>> OcrResultMigrations { get; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xmlMain = xml.CreateElement(GetType().FullName);
            xmlMain = SaveBaseToXml(xml, xmlMain);

            var xmlElement = xml.CreateElement("WorkflowId");
            xmlElement.InnerText = WorkflowId.ToString();
            xmlMain.AppendChild(xmlElement);

            xmlElement = xml.CreateElement("TargetProjectId");
            xmlElement.InnerText = TargetProjectId.ToString();
            xmlMain.AppendChild(xmlElement);

            xmlElement = xml.CreateElement("ActivityId");
            xmlElement.InnerText = ActivityId.ToString();
            xmlMain.AppendChild(xmlElement);

            xmlElement = xml.CreateElement("StopExecution");
            xmlElement.InnerText = StopExecution.ToString();
            xmlMain.AppendChild(xmlElement);

            xmlElement = xml.CreateElement("OcrResultMigrations");
            // Each pair is written as key|value and pairs are separated by ||, so a→b and c→d give
            // "a|b||c|d".
            xmlElement.InnerText = string.Join("||", OcrResultMigrations.Select(p => p.Key + '|' + p.Value));
            xmlMain.AppendChild(xmlElement);

            return xmlMain;
        }

        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadBaseToXml(xnMain);

            // Because the setters ignore Guid.Empty, an empty id read here leaves the value
            // already held instead of clearing it.
            TargetProjectId = SettingsLoader.LoadGuid(xnMain, "TargetProjectId", optional);
            WorkflowId = SettingsLoader.LoadGuid(xnMain, "WorkflowId", optional);
            ActivityId = SettingsLoader.LoadGuid(xnMain, "ActivityId", optional);
            StopExecution = SettingsLoader.LoadBoolean(xnMain, "StopExecution", optional);
            OcrResultMigrations.Clear();
            // Read as key, value and the empty part between two pairs, so an empty key or value
            // keeps its place and an empty string yields an empty list.
            var migrations = SettingsLoader.LoadString(xnMain, "OcrResultMigrations", optional).Split('|');
            // With "a|b||c|d" the split gives a, b, "", c, d; stepping by three reads pairs at 0
            // and 3, and a last part with no partner is skipped.
            for (int i = 0; i + 1 < migrations.Length; i += 3)
                OcrResultMigrations.Add(new KeyValuePair<string, string>(migrations[i], migrations[i + 1]));

            return this;
        }

        public override List<ValidateResult> Validate()
        {
            List<ValidateResult> result = new List<ValidateResult>();

            // When IsDefault is true nothing is checked; otherwise at most one error is returned,
            // and the workflow error takes precedence over the activity one.
            if (IsDefault == false)
            {
                if (Workflow == null)
                    result.Add(new ValidateResult("Workflow must be set"));
                else if (InitialActvity == null)
                    result.Add(new ValidateResult("Initial activity must be set"));
            }

            return result;
        }

        public bool HasProjectId(Guid id)
        {
            return TargetProjectId.Equals(id);
        }

        public void ReplaceProjectId(Guid oldId, Guid newId)
        {
            if (TargetProjectId.Equals(oldId))
            {
                // A Guid.Empty newId is ignored by the setter, so the old id stays.
                TargetProjectId = newId;
            }
        }
    }
}

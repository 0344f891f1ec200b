// Stand-in for the host program's CECommon library: workflows, their activities, and the host's own workflow class.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using CECommon.Interfaces;
using CECommon.Structures;

namespace CECommon.Settings
{
    [Serializable]
    public class ActivityContainerBase : IActivityContainer
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public ActivityTypes ActivityType { get; set; }
        public List<Guid> AssignedDocumentTypeIds { get; set; } = new List<Guid>();
        // The ids of the activities this one leads to.
        public List<Guid> EndPointIds { get; set; } = new List<Guid>();
    }

    [Serializable]
    public class WorkflowBase : IWorkflow
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public List<DocumentType> DocumentTypesInFlow { get; set; } = new List<DocumentType>();
        public List<IActivityContainer> Activities { get; set; } = new List<IActivityContainer>();

        // The activities that no other activity leads to.
        public IEnumerable<IActivityContainer> IndependantActivities
        {
            get { return Activities.Where(a => !Activities.OfType<ActivityContainerBase>().Any(p => p.Id != a.Id && p.EndPointIds.Contains(a.Id))); }
        }

        public bool HasEndPointActivity(IActivityContainer from, IActivityContainer to)
        {
            var reached = new HashSet<Guid>();
            var pending = new Stack<Guid>();
            pending.Push(from.Id);
            while (pending.Count > 0)
            {
                var id = pending.Pop();
                var current = Activities.FirstOrDefault(p => p.Id == id) as ActivityContainerBase;
                foreach (var next in current?.EndPointIds ?? new List<Guid>())
                {
                    if (reached.Add(next))
                    {
                        pending.Push(next);
                    }
                }
            }
            return reached.Contains(to.Id);
        }

        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            var xnMain = xml.CreateElement(GetType().FullName);
            SettingsLoader.SaveString(xml, xnMain, "Id", Id.ToString());
            SettingsLoader.SaveString(xml, xnMain, "Name", Name);
            foreach (var type in DocumentTypesInFlow)
            {
                var xnType = SettingsLoader.SaveString(xml, xnMain, "DocumentType", null);
                SettingsLoader.SaveString(xml, xnType, "Id", type.Id.ToString());
                SettingsLoader.SaveString(xml, xnType, "Name", type.Name);
            }
            foreach (ActivityContainerBase activity in Activities)
            {
                var xnActivity = SettingsLoader.SaveString(xml, xnMain, "Activity", null);
                SettingsLoader.SaveString(xml, xnActivity, "Id", activity.Id.ToString());
                SettingsLoader.SaveString(xml, xnActivity, "Name", activity.Name);
                SettingsLoader.SaveString(xml, xnActivity, "ActivityType", activity.ActivityType.ToString());
                activity.AssignedDocumentTypeIds.ForEach(p => SettingsLoader.SaveString(xml, xnActivity, "DocumentTypeId", p.ToString()));
                activity.EndPointIds.ForEach(p => SettingsLoader.SaveString(xml, xnActivity, "EndPointId", p.ToString()));
            }
            return xnMain;
        }

        public virtual ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            Id = SettingsLoader.LoadGuid(xnMain, "Id", optional);
            Name = SettingsLoader.LoadString(xnMain, "Name", optional);
            DocumentTypesInFlow = xnMain.SelectNodes("DocumentType").Cast<XmlNode>().Select(p => new DocumentType
            {
                Id = SettingsLoader.LoadGuid(p, "Id", false),
                Name = SettingsLoader.LoadString(p, "Name", false)
            }).ToList();
            Activities = xnMain.SelectNodes("Activity").Cast<XmlNode>().Select(p => (IActivityContainer)new ActivityContainerBase
            {
                Id = SettingsLoader.LoadGuid(p, "Id", false),
                Name = SettingsLoader.LoadString(p, "Name", false),
                ActivityType = Enum.Parse<ActivityTypes>(SettingsLoader.LoadString(p, "ActivityType", false)),
                AssignedDocumentTypeIds = p.SelectNodes("DocumentTypeId").Cast<XmlNode>().Select(n => Guid.Parse(n.InnerText)).ToList(),
                EndPointIds = p.SelectNodes("EndPointId").Cast<XmlNode>().Select(n => Guid.Parse(n.InnerText)).ToList()
            }).ToList();
            return this;
        }
    }
}

namespace CEImport.Settings
{
    // The host program's workflow class; its full name names the workflow nodes of a configuration file.
    [Serializable]
    public class Workflow : CECommon.Settings.WorkflowBase
    {
    }
}

// Stand-in for the host program's CECommon library: the interfaces the plug-in is joined by.
using System;
using System.Collections.Generic;
using System.Xml;
using CECommon.Settings;
using CECommon.Structures;

namespace CECommon.Interfaces
{
    public interface ISettingsObject
    {
        Guid Id { get; set; }
        XmlElement SaveToXml(XmlDocument xml);
        ISettingsObject LoadFromXml(XmlNode xnMain, bool optional);
    }

    public interface IProject : ISettingsObject
    {
        string Name { get; set; }
        List<IWorkflow> WorkflowsCollection { get; set; }
    }

    public interface IWorkflow : ISettingsObject
    {
        string Name { get; set; }
        List<DocumentType> DocumentTypesInFlow { get; }
        List<IActivityContainer> Activities { get; }
        IEnumerable<IActivityContainer> IndependantActivities { get; }
        bool HasEndPointActivity(IActivityContainer from, IActivityContainer to);
    }

    public interface IActivityContainer
    {
        Guid Id { get; set; }
        string Name { get; set; }
        ActivityTypes ActivityType { get; set; }
    }

    public interface IActivity
    {
        bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop);
    }

    public interface IDocumentProcess
    {
        IWorkflow ISelectedWorkflow { get; set; }
        IWorkflow StoredSelectedWorkflow { get; set; }
        List<Guid> IncludedWorkflowIds { get; }
        Guid NextActivityId { get; set; }
        List<ExportDocument> AllExportDocumentsAll { get; }
        List<DocumentType> CurrentDocumentTypes { get; }
    }

    public interface IFieldPopulator
    {
    }
}

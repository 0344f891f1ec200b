/*
 * Base for the router and settings tests: its constructor resets the host's statics and project
 * collection and attaches handlers that answer workflow and recognition-profile lookups from two
 * lists, and Dispose detaches them. xUnit builds a new instance for every test and disposes it
 * afterwards, so each test starts from the same state. The helpers build document types,
 * activities and workflows with fresh ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CEActRouting;
using CEActRouting.Settings;
using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;
using CECommon.Structures;
using Xunit;

// The tests set the host's statics, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CEActRouting.Tests
{
    /// <summary>
    /// Does the host's part for a test: resets the statics and answers the two events from its own lists.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        /// <summary>
        /// The handlers search these lists on every lookup, so items a test adds after construction
        /// are still found.
        /// </summary>
        protected readonly List<IWorkflow> Workflows = new List<IWorkflow>();
        protected readonly List<SettingsProfile> RecognitionProfiles = new List<SettingsProfile>();

        protected HostTest()
        {
            Global.ExecutingAssembly = default;
            Global.LoadedConfigId = Guid.NewGuid();
            Global.LoadedProjectFolder = "/configs/main";
            // The dictionary is static and would otherwise carry ids mapped by an earlier test.
            Global.UpdatedStoredIds.Clear();
            ProjectsCollection.ClearCollections();
            RoutingSettings.GetWorkflowSettings += FindWorkflow;
            Router.GetRecognitionSettings += FindProfile;
        }

        private IWorkflow FindWorkflow(Guid id)
        {
            return Workflows.FirstOrDefault(p => p.Id == id);
        }

        private SettingsProfile FindProfile(string name)
        {
            return RecognitionProfiles.FirstOrDefault(p => p.Name == name);
        }

        protected static DocumentType Type(string name)
        {
            return new DocumentType { Id = Guid.NewGuid(), Name = name };
        }

        /// <summary>
        /// Example: Activity("Scan", ActivityTypes.Other, new[] { invoice }, route) assigns
        /// invoice's id and leads only to route.
        /// </summary>
        protected static ActivityContainerBase Activity(string name, ActivityTypes type, DocumentType[] types, params ActivityContainerBase[] leadsTo)
        {
            return new ActivityContainerBase
            {
                Id = Guid.NewGuid(),
                Name = name,
                ActivityType = type,
                AssignedDocumentTypeIds = types.Select(p => p.Id).ToList(),
                EndPointIds = leadsTo.Select(p => p.Id).ToList()
            };
        }

        protected static T Workflow<T>(string name, DocumentType[] types, params ActivityContainerBase[] activities) where T : WorkflowBase, new()
        {
            var workflow = new T { Id = Guid.NewGuid(), Name = name };
            workflow.DocumentTypesInFlow.AddRange(types);
            workflow.Activities.AddRange(activities);
            return workflow;
        }

        /// <summary>
        /// Without this, handlers of finished tests would stay on the static events and keep their
        /// lists alive.
        /// </summary>
        public void Dispose()
        {
            RoutingSettings.GetWorkflowSettings -= FindWorkflow;
            Router.GetRecognitionSettings -= FindProfile;
        }
    }
}

/*
 * Routes a document process into another workflow by copying that workflow's reachable activities
 * into a clone of the selected workflow. Execute clones the selected workflow, reports progress
 * and calls PerformRouteToExternalRule, which checks document types, copies activities with
 * remapped document type ids, migrates OCR result profiles and merges document types. State is
 * shared through the document process: IncludedWorkflowIds stops a workflow from being copied in
 * twice, and NextActivityId tells the caller where to continue.
 */
using System;
using System.Linq;
using System.Threading;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using CEActRouting.Settings;
using CECommon.Settings;

namespace CEActRouting
{
    public class Router : IActivity, IDisposable
    {
        private IProgress<ProgressMessage> progress;
        private int processId;
        private CancellationToken ct;
        /// <summary>
        /// Raised twice per migration pair, once for the source key and once for the target key; a
        /// null profile is treated as an error.
        /// </summary>
        public static event Func<string, SettingsProfile> GetRecognitionSettings;
        public bool IsTest { get; set; }

        public Router(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            this.progress = progress;
            this.processId = processId;
            this.ct = ct;
        }

        public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
        {
            // Every later step reads the target workflow and initial activity from these settings.
            var settings = baseSettings as RoutingSettings;
            var originalWorkflow = docProcess.ISelectedWorkflow as WorkflowBase;
            // Routing works on a deep copy, so the activities it adds do not touch the workflow
            // the process selected.
            var wf = ObjectCopier.Clone(originalWorkflow);

            if (settings.Project == null)
            {
                // Without a project, routing to the workflow's own id would copy the workflow into
                // itself, so that case is rejected before anything changes.
                if (wf.Id == settings.WorkflowId)
                {
                    throw new Exception("A workflow cannot include itself");
                }

                progress.Report(new ProgressMessage("Routing to workflow: " + settings.Workflow.Name + " - activity:  " + settings.InitialActvity.Name, processId));
                PerformRouteToExternalRule(wf, settings, docProcess);
            }
            else
            {
                progress.Report(new ProgressMessage($"Routing to project: {settings.Project.Name} - workflow: {settings.Workflow.Name} - activity:  {settings.InitialActvity.Name}", processId));
                PerformRouteToExternalRule(wf, settings, docProcess);
            }

            // This is reached only if routing threw nothing, so a failed route leaves
            // StoredSelectedWorkflow as it was.
            docProcess.StoredSelectedWorkflow = wf;
            return true;
        }

        private void PerformRouteToExternalRule(IWorkflow wf, RoutingSettings settings, IDocumentProcess docProcess)
        {
            // The activities of a workflow that is already included are already in the workflow,
            // so only the jump to the initial activity is needed.
            if (docProcess.IncludedWorkflowIds.Contains(settings.WorkflowId))
            {
                docProcess.NextActivityId = settings.InitialActvity.Id;
                return;
            }

            var includedDocumentTypes = settings.Workflow.DocumentTypesInFlow;

            // Verify target workflow contains necessary document types
            foreach (var type in wf.DocumentTypesInFlow)
                if (!includedDocumentTypes.Any(p => p.Name.Equals(type.Name, StringComparison.InvariantCultureIgnoreCase)))
                    throw new Exception("Missing document type in targetrule: " + type.Name);

            // The initial activity must be one of the target's independent activities; First
            // throws if its id is not among them.
            var initActivity = settings.Workflow.IndependantActivities.First(p => p.Id == settings.InitialActvity.Id) as ActivityContainerBase;

            foreach (var activity in settings.Workflow.IndependantActivities.Union(settings.Workflow.Activities.Where(p => p.ActivityType == ActivityTypes.DocumentRecognition)))
            {
                // Only the initial activity and activities that HasEndPointActivity links from it
                // are copied.
                if (activity.Id == initActivity.Id || settings.Workflow.HasEndPointActivity(initActivity, activity))
                {
                    if (activity.ActivityType == ActivityTypes.Routing)
                        throw new Exception("Only a single level of config inclusion is allowed. Included activities cannot contain another routing activity");

                    // Create copy since it will be used with new ids
                    ActivityContainerBase newAct = ObjectCopier.Clone(activity as ActivityContainerBase);

                    // Map colliding document types by name
                    for (int iType = 0; iType < newAct.AssignedDocumentTypeIds.Count; iType++)
                    {
                        // An assigned id that is not among the target's document types gives no name.
                        var docTypeName = includedDocumentTypes.FirstOrDefault(p => p.Id == newAct.AssignedDocumentTypeIds[iType])?.Name;
                        // The match is by name, ignoring case: a target id named "Invoice" becomes
                        // the id of the process's "INVOICE" type. A null name matches nothing, and
                        // an unmatched id stays as it is.
                        var docType = docProcess.CurrentDocumentTypes.FirstOrDefault(p => p.Name.Equals(docTypeName, StringComparison.InvariantCultureIgnoreCase));

                        if (docType != null)
                        {
                            newAct.AssignedDocumentTypeIds[iType] = docType.Id;
                        }
                    }

                    wf.Activities.Add(newAct);
                }
            }

            // Result-migration: remap ProfileId on all OCR results in export documents
            // so that downstream activities using a different profile can find their results. It
            // runs after the checks above, so a route that fails there leaves the results as they were.
            foreach (var kvp in settings.OcrResultMigrations)
            {
                // A pair that maps a profile key to itself, ignoring case, would change nothing,
                // so it is skipped before either profile is looked up.
                if (kvp.Key.Equals(kvp.Value, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var sourceProfile = GetRecognitionSettings(kvp.Key);
                var targetProfile = GetRecognitionSettings(kvp.Value);
                // Both profiles are resolved before any result changes, so a missing profile stops
                // this pair untouched, while pairs handled earlier stay migrated.
                if (sourceProfile == null)
                {
                    throw new Exception($"Result migration profile {kvp.Key} does not exist");
                }
                if (targetProfile == null)
                {
                    throw new Exception($"Result migration profile {kvp.Value} does not exist");
                }
                foreach (var doc in docProcess.AllExportDocumentsAll)
                {
                    foreach (var media in doc.Media)
                    {
                        foreach (var ocr in media.OcrResults)
                        {
                            if (ocr.ProfileId == sourceProfile.Id)
                            {
                                ocr.ProfileId = targetProfile.Id;
                            }
                        }
                    }
                }
            }

            // For current types {"Invoice"} and target types {"invoice","Receipt"}, only Receipt
            // is added.
            foreach (var type in settings.Workflow.DocumentTypesInFlow)
            {
                if (!docProcess.CurrentDocumentTypes.Any(p => p.Name.Equals(type.Name, StringComparison.InvariantCultureIgnoreCase)))
                    docProcess.CurrentDocumentTypes.Add(type);
            }
            // Recording the id makes a later route to the same workflow take the early return
            // above.
            docProcess.IncludedWorkflowIds.Add(settings.WorkflowId);

            docProcess.NextActivityId = settings.InitialActvity.Id;
        }

        public void Dispose()
        {
        }
    }
}

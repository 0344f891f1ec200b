/*
 * Routes a process that sits in the two-activity workflow Main, where Scan leads to Route, into
 * other workflows with Router.Execute and checks what it leaves behind. The expectations cover the
 * combined stored workflow, document types merged by name, the included workflow ids, the next
 * activity, OCR result migration, and the errors that leave the process untouched. The fields are
 * rebuilt for every test, and when no project is given, workflows are found in the base class's
 * Workflows list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using CEActRouting.Settings;
using CECommon;
using CECommon.Settings;
using CECommon.Structures;
using Xunit;

namespace CEActRouting.Tests
{
    public class RouterTests : HostTest
    {
        private readonly DocumentType invoice = Type("Invoice");
        /// <summary>
        /// Same name as invoice but another id, so the expectations show target types matched to
        /// the process's types by name and their ids rewritten.
        /// </summary>
        private readonly DocumentType reviewInvoice = Type("Invoice");
        private readonly DocumentType letter = Type("Letter");
        private readonly ActivityContainerBase scan;
        private readonly ActivityContainerBase start;
        private readonly WorkflowBase main;
        private readonly WorkflowBase review;
        private readonly DocumentProcess process = new DocumentProcess();

        public RouterTests()
        {
            var route = Activity("Route", ActivityTypes.Routing, new DocumentType[0]);
            scan = Activity("Scan", ActivityTypes.Other, new[] { invoice }, route);
            main = Workflow<WorkflowBase>("Main", new[] { invoice }, scan, route);

            var recognize = Activity("Recognize", ActivityTypes.DocumentRecognition, new[] { reviewInvoice });
            var lost = Activity("Lost", ActivityTypes.DocumentRecognition, new DocumentType[0]);
            start = Activity("Start", ActivityTypes.Other, new[] { reviewInvoice, letter }, recognize);
            // Orphan leads to Lost, but Start reaches neither, and the expected combined list
            // leaves both out.
            review = Workflow<WorkflowBase>("Review", new[] { reviewInvoice, letter }, start, recognize, Activity("Orphan", ActivityTypes.Other, new DocumentType[0], lost), lost);

            Workflows.AddRange(new[] { main, review });
            process.ISelectedWorkflow = main;
            process.CurrentDocumentTypes.Add(invoice);
        }

        private RoutingSettings ToReview
        {
            get { return new RoutingSettings { WorkflowId = review.Id, ActivityId = start.Id }; }
        }

        private bool Route(RoutingSettings settings)
        {
            return new Router(new Progress<ProgressMessage>(), 1, CancellationToken.None).Execute(process, settings, null);
        }

        [Fact]
        public void RoutesWithinTheConfiguration()
        {
            Assert.True(Route(ToReview));

            var stored = process.StoredSelectedWorkflow;
            Assert.Equal(new[] { "Scan", "Route", "Start", "Recognize" }, stored.Activities.Select(p => p.Name));
            // Start's reviewInvoice id is rewritten to invoice's id because both are named
            // Invoice; letter has no counterpart in the process and keeps its own id.
            Assert.Equal(new[] { invoice.Id, letter.Id }, ((ActivityContainerBase)stored.Activities[2]).AssignedDocumentTypeIds);
            // Letter is added to the process because Review has it and the process did not.
            Assert.Equal(new[] { "Invoice", "Letter" }, process.CurrentDocumentTypes.Select(p => p.Name));
            Assert.Equal(new[] { review.Id }, process.IncludedWorkflowIds);
            Assert.Equal(start.Id, process.NextActivityId);
            // Main is still selected and still has two activities, so the combined workflow is a
            // separate object.
            Assert.Same(main, process.ISelectedWorkflow);
            Assert.Equal(2, main.Activities.Count);

            process.ISelectedWorkflow = stored;
            // Resetting first shows the second run sets NextActivityId again even though Review is
            // already in the stored workflow, whose activity count stays at four.
            process.NextActivityId = Guid.Empty;
            Route(ToReview);
            Assert.Equal(4, process.StoredSelectedWorkflow.Activities.Count);
            Assert.Equal(start.Id, process.NextActivityId);
        }

        [Fact]
        public void RoutesToALinkedProjectsWorkflow()
        {
            Global.ExecutingAssembly = ExecutingAssembly.CEConverter;
            var check = Activity("Check", ActivityTypes.DocumentRecognition, new[] { reviewInvoice });
            // intake is of the host's CEImport workflow class and is written into a configuration
            // file with its own ConfigId.
            var intake = Workflow<CEImport.Settings.Workflow>("Intake", new[] { reviewInvoice }, Activity("Receive", ActivityTypes.Other, new[] { reviewInvoice }, check), check);
            var configId = Guid.NewGuid();
            var xml = new XmlDocument();
            xml.LoadXml($"<Configuration ConfigId=\"{configId}\"><Profiles><WorkflowProfiles/></Profiles></Configuration>");
            xml.SelectSingleNode("//WorkflowProfiles").AppendChild(intake.SaveToXml(xml));
            var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Linked.config.xml");
            xml.Save(path);

            var project = new Project { Name = "Linked", ProjectPath = path };
            ProjectsCollection.Projects.Add(project);
            project.LoadWorkflowsCollection<CEImport.Settings.Workflow>();
            // Loading the project's workflows takes its ProjectId from the file's ConfigId.
            Assert.Equal(configId, project.ProjectId);

            // intake is not in the Workflows list, so the expected result shows the workflow found
            // through the given project.
            Route(new RoutingSettings { Project = project, WorkflowId = intake.Id, ActivityId = intake.Activities[0].Id });
            Assert.Equal(new[] { "Scan", "Route", "Receive", "Check" }, process.StoredSelectedWorkflow.Activities.Select(p => p.Name));
            Assert.Equal(intake.Activities[0].Id, process.NextActivityId);
        }

        [Fact]
        public void MigratesOcrResultsBetweenProfiles()
        {
            var fast = new SettingsProfile { Id = Guid.NewGuid(), Name = "Fast" };
            var accurate = new SettingsProfile { Id = Guid.NewGuid(), Name = "Accurate" };
            var other = new SettingsProfile { Id = Guid.NewGuid(), Name = "Other" };
            // The results point at Fast and Other; only Fast is named in a migration.
            RecognitionProfiles.AddRange(new[] { fast, accurate, other });
            var media = new Media();
            media.OcrResults.Add(new OcrResult { ProfileId = fast.Id });
            media.OcrResults.Add(new OcrResult { ProfileId = other.Id });
            process.AllExportDocumentsAll.Add(new ExportDocument());
            process.AllExportDocumentsAll[0].Media.Add(media);

            var settings = ToReview;
            settings.OcrResultMigrations.Add(new KeyValuePair<string, string>("Fast", "Unknown"));
            // The unknown target name fails the whole run with this message.
            Assert.Equal("Result migration profile Unknown does not exist", Assert.Throws<Exception>(() => Route(settings)).Message);

            settings.OcrResultMigrations[0] = new KeyValuePair<string, string>("Fast", "Accurate");
            Route(settings);
            // Fast's result now carries Accurate's id, and Other's result is untouched.
            Assert.Equal(new[] { accurate.Id, other.Id }, media.OcrResults.Select(p => p.ProfileId));
        }

        [Fact]
        public void RouterErrorsLeaveTheNextActivity()
        {
            var letters = Workflow<WorkflowBase>("Letters", new[] { letter }, Activity("Sort", ActivityTypes.Other, new[] { letter }));
            var nested = Workflow<WorkflowBase>("Nested", new[] { Type("INVOICE") }, Activity("Again", ActivityTypes.Routing, new DocumentType[0]));
            Workflows.AddRange(new[] { letters, nested });
            // Set beforehand so the last asserts can show that no failing run moved it.
            process.NextActivityId = scan.Id;

            // The process is already in Main, so routing into Main is refused.
            Assert.Equal("A workflow cannot include itself", Assert.Throws<Exception>(() => Route(new RoutingSettings { WorkflowId = main.Id, ActivityId = scan.Id })).Message);
            // Letters lacks a type named Invoice, which the process holds.
            Assert.StartsWith("Missing document type", Assert.Throws<Exception>(() => Route(new RoutingSettings { WorkflowId = letters.Id, ActivityId = letters.Activities[0].Id })).Message);
            // Nested has INVOICE, so the document types cannot be what fails; its Routing activity
            // is refused.
            Assert.StartsWith("Only a single level", Assert.Throws<Exception>(() => Route(new RoutingSettings { WorkflowId = nested.Id, ActivityId = nested.Activities[0].Id })).Message);
            Assert.Equal(scan.Id, process.NextActivityId);
            Assert.Null(process.StoredSelectedWorkflow);
        }

        [Fact]
        public void ProjectIdsAreValidatedAndDocumentTypesMergeIgnoringCase()
        {
            // An id equal to the loaded configuration's id counts as not unique.
            var clash = new Project { Name = "Clash", ProjectId = Global.LoadedConfigId };
            ProjectsCollection.Projects.Add(clash);
            var result = Assert.Single(ProjectsCollection.ValidateAllItems());
            Assert.StartsWith("Project requires a unique Id, ", result.Message);
            Assert.Equal(("Clash", ValidateResult.ObjectTypes.Projects), (result.ObjectName, result.ObjectType));
            clash.ProjectId = Guid.NewGuid();
            ProjectsCollection.Projects.Add(new Project { Name = "Other", ProjectId = Guid.NewGuid() });
            Assert.Empty(ProjectsCollection.ValidateAllItems());

            var upper = Type("INVOICE");
            var unknownId = Guid.NewGuid();
            var sort = Activity("Sort", ActivityTypes.Other, new[] { upper });
            // An assigned id that none of the target workflow's types has.
            sort.AssignedDocumentTypeIds.Add(unknownId);
            var target = Workflow<WorkflowBase>("Upper", new[] { upper }, sort);
            Workflows.Add(target);
            Route(new RoutingSettings { WorkflowId = target.Id, ActivityId = sort.Id });
            // INVOICE matches Invoice ignoring case, so no second type is added.
            Assert.Equal(new[] { invoice }, process.CurrentDocumentTypes);
            // upper's id is rewritten to invoice's, and the unknown id is kept as it was.
            Assert.Equal(new[] { invoice.Id, unknownId }, ((ActivityContainerBase)process.StoredSelectedWorkflow.Activities[2]).AssignedDocumentTypeIds);
        }
    }
}

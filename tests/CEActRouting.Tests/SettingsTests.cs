/*
 * Checks the settings side: a RoutingSettings profile survives an XML round trip, validates
 * against the workflows the base class serves, and swaps its target project id only on a match.
 * ProjectsCollection saves and reloads projects, numbers and maps pasted ones, replaces by name,
 * resolves relative paths, and stores, copies and migrates project settings. Each test relies on
 * the base constructor having emptied the collection and the id map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using CEActRouting.Settings;
using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;
using CECommon.Structures;
using Xunit;

namespace CEActRouting.Tests
{
    public class SettingsTests : HostTest
    {
        [Fact]
        public void RoutingSettingsRoundTripValidateAndReplaceProjectId()
        {
            var workflow = Workflow<WorkflowBase>("Review", new DocumentType[0], Activity("Start", ActivityTypes.Other, new DocumentType[0]));
            Workflows.Add(workflow);
            var projectId = Guid.NewGuid();
            var settings = new RoutingSettings { Id = Guid.NewGuid(), Name = "To review", TargetProjectId = projectId, WorkflowId = workflow.Id, ActivityId = workflow.Activities[0].Id, StopExecution = true };
            settings.OcrResultMigrations.Add(new KeyValuePair<string, string>("Fast", "Accurate"));
            // An empty target name must survive the round trip too, and the pairs keep their
            // order.
            settings.OcrResultMigrations.Add(new KeyValuePair<string, string>("Old", ""));
            settings.OcrResultMigrations.Add(new KeyValuePair<string, string>("Draft", "Fast"));

            var loaded = (RoutingSettings)new RoutingSettings().LoadFromXml(settings.SaveToXml(new XmlDocument()), false);
            Assert.Equal(new object[] { settings.Id, "To review", projectId, workflow.Id, workflow.Activities[0].Id, true },
                new object[] { loaded.Id, loaded.Name, loaded.TargetProjectId, loaded.WorkflowId, loaded.ActivityId, loaded.StopExecution });
            Assert.Equal(settings.OcrResultMigrations, loaded.OcrResultMigrations);
            // Both ids resolve: the workflow through the base class handler and the activity
            // within it.
            Assert.Empty(loaded.Validate());

            loaded.ActivityId = Guid.NewGuid();
            Assert.Equal("Initial activity must be set", Assert.Single(loaded.Validate()).Message);
            loaded.WorkflowId = Guid.NewGuid();
            // With the workflow unknown, only the workflow message comes back, not the activity
            // one as well.
            Assert.Equal("Workflow must be set", Assert.Single(loaded.Validate()).Message);
            loaded.IsDefault = true;
            // A default profile yields no results even with both ids unknown.
            Assert.Empty(loaded.Validate());

            var newId = Guid.NewGuid();
            // An old id that does not match leaves TargetProjectId as it was.
            loaded.ReplaceProjectId(Guid.NewGuid(), newId);
            Assert.Equal(projectId, loaded.TargetProjectId);
            loaded.ReplaceProjectId(projectId, newId);
            Assert.Equal(newId, loaded.TargetProjectId);
        }

        [Fact]
        public void ProjectsCollectionSavesAndLoadsLocalAndExternal()
        {
            var alpha = new Project { Name = "Alpha", ProjectPath = "alpha.config.xml", Description = "first" };
            var beta = new Project { Name = "Beta", ProjectPath = "beta.config.xml" };
            ProjectsCollection.Projects.AddRange(new[] { alpha, beta });
            var xml = new XmlDocument();
            xml.LoadXml("<Configuration><Projects/></Configuration>");
            ProjectsCollection.SaveToXml(xml, xml.DocumentElement.FirstChild);

            ProjectsCollection.Projects.Add(new Project { Name = "Gamma" });
            // Gamma was added after saving, and loading with false drops it: the list becomes the
            // two saved projects, in order, with their ids.
            ProjectsCollection.LoadFromXml(xml.DocumentElement, false, Global.LoadedConfigId, false);
            Assert.Equal(new[] { alpha.Id, beta.Id }, ProjectsCollection.Projects.Select(p => p.Id));
            var loadedAlpha = ProjectsCollection.GetItem(alpha.Id);
            // ParentProjectId is the id passed to LoadFromXml.
            Assert.Equal(new object[] { "Alpha", "alpha.config.xml", "first", Global.LoadedConfigId },
                new object[] { loadedAlpha.Name, loadedAlpha.ProjectPath, loadedAlpha.Description, loadedAlpha.ParentProjectId });

            var linkedId = Guid.NewGuid();
            ProjectsCollection.Projects.RemoveAt(1);
            // Loading with true keeps projects already present, down to the same alpha instance,
            // and adds the missing Beta with the new id as ParentProjectId.
            ProjectsCollection.LoadFromXml(xml.DocumentElement, true, linkedId, false);
            Assert.Same(loadedAlpha, ProjectsCollection.Projects[0]);
            Assert.Equal(linkedId, ProjectsCollection.GetItem(beta.Id).ParentProjectId);
            Assert.Null(ProjectsCollection.GetItem(Guid.NewGuid()));

            ProjectsCollection.ClearCollections();
            Assert.Empty(ProjectsCollection.Projects);
        }

        [Fact]
        public void PastedProjectsAreNumberedMappedAndReplaced()
        {
            var alpha = new Project { Name = "Alpha" };
            ProjectsCollection.Projects.Add(alpha);
            var pastedId = Guid.NewGuid();
            var copy = new Project { Id = pastedId, Name = "ALPHA" };
            // "ALPHA" clashes with "Alpha" ignoring case, so the pasted copy is renamed ALPHA1,
            // gets a new id, and the map sends the pasted id to it.
            ProjectsCollection.AddItemGlobal(copy, true);
            Assert.Equal("ALPHA1", copy.Name);
            Assert.Equal(copy.Id, Global.UpdatedStoredIds[pastedId]);

            var again = new Project { Id = pastedId, Name = "ALPHA" };
            ProjectsCollection.AddItemGlobal(again, true);
            var same = new Project { Name = "alpha" };
            ProjectsCollection.AddItemGlobal(same, false);
            // again resolves to copy's id through the map, same takes alpha's id by name ignoring
            // case, and neither is added.
            Assert.Equal(new[] { copy.Id, alpha.Id }, new[] { again.Id, same.Id });
            Assert.Equal(2, ProjectsCollection.Projects.Count);

            var replacement = new Project { Name = "Alpha" };
            var replacementOldId = replacement.Id;
            // The replacement takes alpha's place by name: alpha is removed and the replacement
            // comes after copy, while both alpha's id and the replacement's id from before the
            // call map to the replacement's current id.
            ProjectsCollection.ReplaceItemGlobal(replacement);
            Assert.Equal(new[] { copy, replacement }, ProjectsCollection.Projects);
            Assert.Equal(replacement.Id, Global.UpdatedStoredIds[alpha.Id]);
            Assert.Equal(replacement.Id, Global.UpdatedStoredIds[replacementOldId]);
        }

        [Fact]
        public void ParseRelativePathResolvesAgainstTheRightFolder()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            var inFolder = new Project { ProjectId = Guid.NewGuid(), ProjectPath = folder };
            var inFile = new Project { ProjectId = Guid.NewGuid(), ProjectPath = "/configs/linked/Linked.config.xml" };
            ProjectsCollection.Projects.AddRange(new[] { inFolder, inFile });

            // Returned as given even with inFile as parent.
            Assert.Equal(@"C:\data\x.xml", ProjectsCollection.ParseRelativePath(@"C:\data\x.xml", inFile.ProjectId));
            // The loaded configuration's id resolves against LoadedProjectFolder, which the base
            // class sets to /configs/main.
            Assert.Equal("/configs/main/x.xml", ProjectsCollection.ParseRelativePath("x.xml", Global.LoadedConfigId));
            // inFolder's path is an existing folder and serves as the base itself.
            Assert.Equal(Path.Combine(folder, "x.xml"), ProjectsCollection.ParseRelativePath("x.xml", inFolder.ProjectId));
            // inFile's path names a file, so its directory is the base.
            Assert.Equal("/configs/linked/x.xml", ProjectsCollection.ParseRelativePath("x.xml", inFile.ProjectId));
        }

        [Fact]
        public void ProjectsAreSavedLoadedCopiedAndMigrated()
        {
            var items = new List<ISettingsObject>();
            var alpha = new Project { Name = "Alpha", ProjectPath = "/configs/old/linked/Linked.config.xml" };
            Assert.Equal(alpha.Id, ProjectsCollection.SaveSettings(alpha, false, items));
            var edited = new Project { Id = alpha.Id, Name = "Alpha edited" };
            // The same id makes edited replace alpha in place.
            ProjectsCollection.SaveSettings(edited, false, items);
            // true gives alpha a new id and appends it, so the list ends as edited, then alpha.
            var newId = ProjectsCollection.SaveSettings(alpha, true, items);
            Assert.Equal(new ISettingsObject[] { edited, alpha }, items);
            Assert.NotEqual(edited.Id, newId);
            Assert.Same(alpha, ProjectsCollection.LoadSettings(newId, items));

            alpha.WorkflowsCollection.Add(new WorkflowBase { Name = "Intake" });
            // The copy is independent: renaming it and clearing its workflows leaves alpha
            // unchanged.
            var copy = ProjectsCollection.LoadSettingsCopy(newId, new List<Project> { alpha });
            copy.Name = "Copy";
            copy.WorkflowsCollection.Clear();
            Assert.Equal("Alpha", alpha.Name);
            Assert.Single(alpha.WorkflowsCollection);

            // The prefix /configs/old/ is cut from /configs/old/linked/Linked.config.xml, and the
            // rest, linked/Linked.config.xml, is joined to /configs/new.
            alpha.Migrate(new ConfigMigration("/configs/old", "/configs/new"));
            Assert.Equal("/configs/new/linked/Linked.config.xml", alpha.ProjectPath);
        }
    }
}

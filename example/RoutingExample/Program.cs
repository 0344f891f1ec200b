/*
 * Loads one configuration file into the host-side statics, projects and profile lists, then routes
 * a single document process with each routing profile named after the file path, printing the
 * state each run leaves. The two event handlers answer lookups from the loaded profile lists, so
 * they are attached before any routing. The same process and media are reused across runs, so each
 * run starts from the combined workflow the one before produced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;
using CECommon.Structures;
using CEActRouting.Settings;

namespace CEActRouting.Example
{
    /// <summary>
    /// Does the host program's part, and no more: loads a configuration, wires the events and runs
    /// Router with the named routing profiles, in turn, on one document process.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            var xml = new XmlDocument();
            xml.Load(args[0]);
            XmlNode xnRoot = xml.SelectSingleNode("Configuration");
            Global.LoadedConfigId = Guid.Parse(xnRoot.Attributes["ConfigId"].Value);
            // The tests expect relative paths of the loaded configuration to resolve against this
            // folder, so it is set before project paths are parsed.
            Global.LoadedProjectFolder = Path.GetDirectoryName(Path.GetFullPath(args[0]));
            Global.ExecutingAssembly = ExecutingAssembly.CEConverter;

            // With false as second argument, the tests show the project list replaced by the
            // projects saved under this root, each given the third argument as its
            // ParentProjectId.
            ProjectsCollection.LoadFromXml(xnRoot, false, Global.LoadedConfigId, true);
            foreach (var project in ProjectsCollection.Projects)
            {
                // The path is resolved first because loading reads the project's file, whose
                // ConfigId then becomes the project's ProjectId.
                project.ProjectPath = ProjectsCollection.ParseRelativePath(project.ProjectPath, project.ParentProjectId);
                project.LoadWorkflowsCollection<CEImport.Settings.Workflow>();
            }
            foreach (var result in ProjectsCollection.ValidateAllItems())
            {
                Console.WriteLine($"Project {result.ObjectName}: {result.Message}");
            }

            var workflows = Load<CEImport.Settings.Workflow>(xnRoot, "WorkflowProfiles");
            var recognitionProfiles = Load<SettingsProfile>(xnRoot, "RecognitionProfiles");
            var routingProfiles = Load<RoutingSettings>(xnRoot, "RoutingProfiles");
            // Both lookups are linear searches that give null when nothing matches.
            RoutingSettings.GetWorkflowSettings += id => workflows.FirstOrDefault(p => p.Id == id);
            Router.GetRecognitionSettings += name => recognitionProfiles.FirstOrDefault(p => p.Name == name);

            // An empty WorkflowProfiles section makes workflows[0] throw
            // ArgumentOutOfRangeException.
            var process = new DocumentProcess { ISelectedWorkflow = workflows[0] };
            process.CurrentDocumentTypes.AddRange(workflows[0].DocumentTypesInFlow);
            var media = new Media();
            // One result per recognition profile lets the last line show migrations: with profiles
            // Fast and Accurate and a Fast-to-Accurate migration, the tests imply it prints
            // "Accurate, Accurate".
            media.OcrResults.AddRange(recognitionProfiles.Select(p => new OcrResult { ProfileId = p.Id }));
            process.AllExportDocumentsAll.Add(new ExportDocument());
            process.AllExportDocumentsAll[0].Media.Add(media);

            foreach (var name in args.Skip(1))
            {
                Console.WriteLine($"== {name}");
                var profile = routingProfiles.FirstOrDefault(p => p.Name == name);
                if (profile == null)
                {
                    Console.WriteLine("No routing profile of that name");
                    continue;
                }
                foreach (var result in profile.Validate())
                {
                    Console.WriteLine("Invalid: " + result.Message);
                }
                try
                {
                    using (var router = new Router(new ConsoleProgress(), 1, CancellationToken.None))
                    {
                        router.Execute(process, profile, null);
                    }
                }
                catch (Exception ex)
                {
                    // The tests show a failed run leaves NextActivityId and StoredSelectedWorkflow
                    // as they were, so the next profile routes from the same state.
                    Console.WriteLine("Routing error: " + ex.Message);
                    continue;
                }

                // Execute leaves ISelectedWorkflow alone and puts the combined workflow in
                // StoredSelectedWorkflow; switching to it lets the next run build on it, and the
                // tests show an already included workflow is not appended twice.
                process.ISelectedWorkflow = process.StoredSelectedWorkflow;
                var activities = process.ISelectedWorkflow.Activities;
                Console.WriteLine("Next activity: " + activities.First(p => p.Id == process.NextActivityId).Name);
                Console.WriteLine("Activities: " + string.Join(", ", activities.Select(p => p.Name)));
                Console.WriteLine("Document types: " + string.Join(", ", process.CurrentDocumentTypes.Select(p => p.Name)));
                Console.WriteLine("OCR results: " + string.Join(", ", media.OcrResults.Select(r => recognitionProfiles.First(p => p.Id == r.ProfileId).Name)));
            }
        }

        /// <summary>
        /// Every child element of the section, whatever its name, becomes a new T loaded with
        /// optional set to true; a missing or empty section gives an empty list.
        /// </summary>
        private static List<T> Load<T>(XmlNode xnRoot, string section) where T : ISettingsObject, new()
        {
            return xnRoot.SelectNodes($"Profiles/{section}/*").Cast<XmlNode>().Select(p => (T)new T().LoadFromXml(p, true)).ToList();
        }

        private class ConsoleProgress : IProgress<ProgressMessage>
        {
            public void Report(ProgressMessage value)
            {
                Console.WriteLine(value.Message);
            }
        }
    }
}

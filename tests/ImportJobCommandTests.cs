/*
 * Tests the fabrication job import command end to end. Each test writes configuration and job text
 * files to fresh temporary folders, builds a document and calls Run, which redirects the console
 * and answers the command's modal dialogs from a queue polled by a timer. Configure writes
 * Metric.txt and points FABRICATION_CONFIGURATIONS at its folder, so it (or Configured) must come
 * before any run that needs a configuration. Outcomes are checked through the returned Result, the
 * captured console text, the parts left in the document and the HTML log files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Fabrication;
using Autodesk.Revit.UI;
using Xunit;

// The command keeps its state in statics and shows modal dialogs.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MEPFabricationOpenJob.Tests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own pair of temporary
    /// folders from the field initialisers.
    /// </summary>
    public class ImportJobCommandTests
    {
        /// <summary>
        /// A job line whose second field is the family name (Part finds it as "Duct") and whose
        /// third is the service. It runs from the origin 10 units along x.
        /// </summary>
        private const string Straight = "Straight;Duct;Supply Air;0,0,0;10,0,0";
        /// <summary>
        /// Holds the job files and the chosen log path. StopsWithoutAChosenOrInstalledConfiguration
        /// also uses it as a configuration folder that contains no configuration.
        /// </summary>
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        private readonly string configurations = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        [Fact]
        public void ImportsAJob()
        {
            Document doc = Configured();
            // The bend sits at 10,0,0, the straight's end point.
            var run = Run(doc, "", PickFile(Job(Straight, "Fitting;Bend;Supply Air;10,0,0")));

            Assert.Equal(Result.Succeeded, run.Item1);
            Assert.Contains("Fabrication job imported successfully.", run.Item2);
            Assert.Equal(2, Parts(doc).Count);
        }

        [Fact]
        public void CancelledDialogShowsNothingAndAnEmptyJobRollsBack()
        {
            Document doc = Configured();
            // Closing the first dialog counts as cancelling it, which gives Cancelled and prints
            // nothing.
            var cancelled = Run(doc, "", form => form.Close());
            var empty = Run(doc, "", PickFile(Job()));

            Assert.Equal(Result.Cancelled, cancelled.Item1);
            Assert.Equal("", cancelled.Item2);
            Assert.Equal(Result.Failed, empty.Item1);
            Assert.Contains("Fabrication job contains no parts.", empty.Item2);
        }

        [Fact]
        public void ChoosesAConfigurationInTheDialog()
        {
            Configure("1;Supply Air");
            // No configuration is set, so the configuration list is answered first and the file
            // dialog second, in queue order.
            Document doc = new Document(Guid.NewGuid().ToString());
            var run = Run(doc, "", form => Choose(form, 0), PickFile(Job(Straight)));

            Assert.Equal(Result.Succeeded, run.Item1);
            Assert.Equal("Metric", FabricationConfiguration.GetFabricationConfiguration(doc).Name);
            Assert.Single(Parts(doc));
        }

        [Fact]
        public void StopsWithoutAChosenOrInstalledConfiguration()
        {
            Configure("1;Supply Air");
            // Index -1 clears the selection, so OK is pressed with nothing chosen.
            var noneChosen = Run(new Document("Project1"), "", form => Choose(form, -1));
            // The variable stays set after this test; the next Configure call resets it.
            Environment.SetEnvironmentVariable("FABRICATION_CONFIGURATIONS", folder);
            var noneInstalled = Run(new Document("Project1"), "");

            Assert.Contains("you must specify a fabrication configuration.", noneChosen.Item2);
            Assert.Contains("No fabrication configurations available.", noneInstalled.Item2);
        }

        [Fact]
        public void RefusesADocumentWithAPartInAGroup()
        {
            Document doc = Configured();
            using (Transaction transaction = new Transaction(doc))
            {
                transaction.Start("Group");
                // The parts are opened directly, outside the command, and grouped inside a
                // transaction before the command ever runs.
                new Autodesk.Revit.DB.Group(doc, FabricationUtils.OpenFabricationJob(doc, Job(Straight), false));
                transaction.Commit();
            }
            var run = Run(doc, "", form => form.Close());

            Assert.Equal(Result.Failed, run.Item1);
            Assert.Contains("You cannot import a fabrication job into a project that contains fabrication parts.", run.Item2);
        }

        [Fact]
        public void LoadsTheServicesThePartsUseAndListsTheMissing()
        {
            Document doc = Configured();
            // Chilled Water is not among the services written to Metric.txt, so it is reported as
            // missing.
            var run = Run(doc, "", PickFile(Job(Straight, "Fitting;Bend;Chilled Water;10,0,0")));

            Assert.Contains("were loaded:" + Environment.NewLine + "Supply Air", run.Item2);
            Assert.Contains("could not be found:" + Environment.NewLine + "Chilled Water", run.Item2);
            Assert.Equal("Supply Air", FabricationConfiguration.GetFabricationConfiguration(doc).GetAllLoadedServices().Single().Name);
        }

        [Fact]
        public void ReportsAConfigurationThatFailsToReload()
        {
            Document doc = Configured();
            // The document still names Metric, but reloading it from disk now fails.
            File.Delete(Path.Combine(configurations, "Metric.txt"));
            var run = Run(doc, "", PickFile(Job(Straight)));

            Assert.Contains("Error loading fabrication configuration from disk: Metric", run.Item2);
        }

        [Fact]
        public void WarningsCommitAndErrorsRollBack()
        {
            Document warned = Configured();
            // Two identical straights in the same place give warnings only, and both parts are
            // kept.
            var warnings = Run(warned, "", PickFile(Job(Straight, Straight)));
            Document failed = Configured();
            // The second straight starts and ends at 1,1,1, which is an error. It rolls back the
            // whole import, including the valid straight.
            var errors = Run(failed, "", PickFile(Job(Straight, "Straight;Duct;Supply Air;1,1,1;1,1,1")));

            Assert.Equal(Result.Succeeded, warnings.Item1);
            Assert.Contains("Fabrication job imported with warnings.", warnings.Item2);
            Assert.Contains("2 warning(s)", warnings.Item2);
            Assert.Equal(2, Parts(warned).Count);
            Assert.Equal(Result.Failed, errors.Item1);
            Assert.Contains("The import failed due to errors.", errors.Item2);
            Assert.Empty(Parts(failed));
        }

        [Fact]
        public void WritesTheLogToTheLogFolderMergingErrorsAndKeepingEachWarning()
        {
            Document doc = Configured();
            string zeroLength = "Straight;Duct;Supply Air;1,1,1;1,1,1";
            // The two zero-length straights give one merged error row with a count of 2.
            Run(doc, "", PickFile(Job(zeroLength, zeroLength)));

            string logFolder = Path.Combine(Path.GetDirectoryName(typeof(ImportJobCommand).Assembly.Location), "Log");
            // The document title is a GUID, so the pattern matches only the file this test wrote.
            string log = File.ReadAllText(Directory.GetFiles(logFolder, doc.Title + "_*.html").Single());
            Assert.Contains("<title>Fabrication Import Log - " + doc.Title + "</title>", log);
            Assert.Contains("<td>Duct</td><td>Supply Air</td><td>The straight has no length.</td><td>2</td></tr></table>", log);
            Assert.Equal(2, Regex.Matches(log, "<td>Duct</td><td>Supply Air</td><td>Identical parts stand in the same place.</td><td>\\d+</td>").Count);
            Assert.EndsWith("</html>", log.TrimEnd());
        }

        [Fact]
        public void WritesTheLogToAChosenPathSortedByPartAndClearsTheLoggers()
        {
            // Entries build up in the static loggers until a write empties them.
            ImportJobCommand.WriteErrorWarningLog(true, "Elbow", "Supply Air", "Bent");
            ImportJobCommand.WriteErrorWarningLog(true, "Duct", "Supply Air", "Short");
            ImportJobCommand.WriteErrorWarningLog(false, "Hanger", "Supply Air", "Loose", "7");
            string path = Path.Combine(folder, "Chosen.html");

            Assert.True(ImportJobCommand.WriteErrorWarningLogToFile("Project1", path));
            string log = File.ReadAllText(path);
            // Duct was logged after Elbow but is written first, because the rows are sorted by
            // part.
            Assert.True(log.IndexOf("<td>Duct</td>") < log.IndexOf("<td>Elbow</td>"));
            Assert.Contains("<td>Hanger</td><td>Supply Air</td><td>Loose</td><td>7</td>", log);
            Assert.Empty(ImportJobCommand.ErrorLogger);
            Assert.Empty(ImportJobCommand.WarningLogger);

            ImportJobCommand.WriteErrorWarningLog(true, "Elbow", "Supply Air", "Bent");
            // The target directory does not exist, so the write returns false, yet the loggers are
            // still emptied.
            Assert.False(ImportJobCommand.WriteErrorWarningLogToFile("Project1", Path.Combine(folder, "Missing", "Chosen.html")));
            Assert.Empty(ImportJobCommand.ErrorLogger);
        }

        [Fact]
        public void AssociatesHangersWithTheirStraights()
        {
            Document doc = Configured();
            // The strap at 5,0,0 lies on the straight running from 0,0,0 to 10,0,0; the clevis at
            // 50,50,0 lies on no straight.
            var run = Run(doc, "", PickFile(Job(Straight, "Hanger;Strap;Supply Air;5,0,0;1,0,0", "Hanger;Clevis;Supply Air;50,50,0;1,0,0")));

            Assert.Equal(Part(doc, "Duct").Id, Part(doc, "Strap").GetHostedInfo().HostId);
            Assert.Null(Part(doc, "Clevis").GetHostedInfo().HostId);
            Assert.Contains("1 Hanger(s) associated successfully", run.Item2);
            Assert.Contains("1 Hanger(s) association failed", run.Item2);
        }

        [Fact]
        public void PlacesAHangerOnTheStraightAlignedWithIt()
        {
            Document doc = Configured();
            // Both straights pass through 5,0,0. Across runs along y and Duct runs along x, so the
            // hanger's 1,0,0 matches Duct.
            Run(doc, "", PickFile(Job("Straight;Across;Supply Air;5,-5,0;5,5,0", Straight, "Hanger;Strap;Supply Air;5,0,0;1,0,0")));

            Assert.Equal(Part(doc, "Duct").Id, Part(doc, "Strap").GetHostedInfo().HostId);
        }

        /// <summary>
        /// Runs the command as the host does, with the console answering its task dialog and
        /// the given answers taking its modal dialogs in turn. Any other dialog is closed.
        /// </summary>
        private static Tuple<Result, string> Run(Document doc, string input, params Action<Form>[] answers)
        {
            // The answers are used in the order the dialogs appear.
            Queue<Action<Form>> queue = new Queue<Action<Form>>(answers);
            // A form that is closing can still be visible on the next tick; this list keeps it
            // from being answered twice.
            List<Form> answered = new List<Form>();
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            // A Windows Forms timer ticks on the UI thread through the modal dialog's own message
            // loop, so it can act while Execute is blocked in a dialog.
            using (Timer timer = new Timer() { Interval = 200 })
            {
                timer.Tick += (s, e) =>
                {
                    // ToList takes a snapshot, because closing a form changes
                    // Application.OpenForms during the loop.
                    foreach (Form form in Application.OpenForms.Cast<Form>().Where(x => x.Visible && !answered.Contains(x)).ToList())
                    {
                        answered.Add(form);
                        (queue.Count > 0 ? queue.Dequeue() : x => x.Close())(form);
                    }
                };
                timer.Start();
                // The input string answers the task dialog; an empty string gives end of input
                // straight away.
                Console.SetIn(new StringReader(input));
                Console.SetOut(output);
                try
                {
                    string message = string.Empty;
                    // The host objects are built around the given document; the returned message
                    // is not checked.
                    Result result = new ImportJobCommand().Execute(new ExternalCommandData(new UIApplication(new UIDocument(doc))), ref message, new ElementSet());
                    return Tuple.Create(result, output.ToString());
                }
                finally
                {
                    // The captured text is read before this line restores the real console output.
                    Console.SetOut(console);
                }
            }
        }

        /// <summary>
        /// Types the path into the file dialog's name box and opens it.
        /// </summary>
        private static Action<Form> PickFile(string path)
        {
            return form =>
            {
                // Takes the second ComboBox in the depth-first walk; ElementAt throws if the form
                // has fewer than two.
                Controls(form).Where(x => x.GetType() == typeof(ComboBox)).ElementAt(1).Text = path;
                Controls(form).OfType<Button>().First(x => x.Text == "Open").PerformClick();
            };
        }

        private static void Choose(Form form, int index)
        {
            // Single throws unless the form has exactly one list box.
            Controls(form).OfType<ListBox>().Single().SelectedIndex = index;
            Controls(form).OfType<Button>().First(x => x.Text == "OK").PerformClick();
        }

        private static IEnumerable<Control> Controls(Control parent)
        {
            // Walks the tree in pre-order: each control, then all of its descendants, at any
            // depth.
            return parent.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Controls(x)));
        }

        private void Configure(string services)
        {
            // The file name becomes the configuration name, which is why
            // ChoosesAConfigurationInTheDialog expects "Metric".
            File.WriteAllText(Path.Combine(configurations, "Metric.txt"), services);
            // The variable is process-wide, which is one reason parallel test runs are turned off.
            Environment.SetEnvironmentVariable("FABRICATION_CONFIGURATIONS", configurations);
        }

        /// <summary>
        /// A new document with the Metric configuration, whose one service, Supply Air, is not loaded.
        /// </summary>
        private Document Configured()
        {
            Configure("1;Supply Air");
            Document doc = new Document(Guid.NewGuid().ToString());
            using (Transaction transaction = new Transaction(doc))
            {
                transaction.Start("Configure");
                // Single throws unless exactly one configuration is found. The change needs the
                // open transaction.
                FabricationConfiguration.GetFabricationConfiguration(doc).SetConfiguration(FabricationConfigurationInfo.GetAllFabricationConfigurations().Single());
                transaction.Commit();
            }
            return doc;
        }

        private string Job(params string[] lines)
        {
            // A GUID file name keeps several jobs in one test from overwriting each other. With no
            // lines, the file is empty.
            string path = Path.Combine(folder, Guid.NewGuid() + ".MAJ");
            File.WriteAllLines(path, lines);
            return path;
        }

        private static List<FabricationPart> Parts(Document doc)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(FabricationPart)).Cast<FabricationPart>().ToList();
        }

        private static FabricationPart Part(Document doc, string family)
        {
            // Single throws when no part, or more than one part, has that family, so each test
            // uses each family once.
            return Parts(doc).Single(x => ((FabricationPartType)doc.GetElement(x.GetTypeId())).FamilyName == family);
        }
    }
}

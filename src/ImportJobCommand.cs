/*
 * Imports a fabrication job file into the active Revit document as a Revit external command, then
 * reports what happened and can write an HTML log. Execute loops until the document has a valid
 * fabrication configuration or the user gives up, and refuses to import into a project that
 * already holds fabrication parts. The import runs in one transaction whose FailurePreprocessor
 * fills the static counters and loggers through ProcessErrorLog and WriteErrorWarningLog during
 * commit. Before that commit, the services used by the imported parts are loaded. After it,
 * hangers are placed on host straights, each in a transaction of its own. The static Doc must be
 * set before commit, because the preprocessor path reads it to look up failing elements.
 */
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Windows.Forms;
using System.Collections.Generic;

using System.Linq;
using System.Text;

using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Fabrication;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.Exceptions;

namespace MEPFabricationOpenJob
{
    /// <summary>
    /// Manual transaction mode means every model change here runs inside a Transaction that this
    /// class opens and commits itself.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    class ImportJobCommand : IExternalCommand
    {
        /// <summary>
        /// Holds one row of the HTML log; ProcessErrorLog fills PartName and ServiceName with "-"
        /// when a failure names no elements.
        /// </summary>
        public class LogMessage
        {
            public String PartName { get; set; }
            public String ServiceName { get; set; }
            public String Description { get; set; }
        }

        /// <summary>
        /// One error row. Count is raised instead of adding a row when part name, service and
        /// description all match an existing row.
        /// </summary>
        public class ErrorMessage : LogMessage
        {
            public int Count { get; set; }
        }

        /// <summary>
        /// One warning row per failing element; warnings are never merged, so ElementId keeps each
        /// row distinct.
        /// </summary>
        public class WarningMessage : LogMessage
        {
            public String ElementId { get; set; }
        }
        
        /// <summary>
        /// Attached to the import transaction in Execute, so it runs while that transaction
        /// commits. It logs failures and removes warnings. If any error is present, it turns the
        /// commit into a rollback.
        /// </summary>
        public class FailurePreprocessor : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
            {
                // The loop only reads the failures one by one; error element ids are gathered here
                // and acted on after the loop, once every message has been logged.
                IList<FailureMessageAccessor> ListOfFailures = failuresAccessor.GetFailureMessages();
                List<ElementId> lstErrorElements = new List<ElementId>();

                foreach (FailureMessageAccessor ListItem in ListOfFailures)
                {
                    FailureSeverity FailureSev = ListItem.GetSeverity();
                    switch (FailureSev)
                    {
                        case FailureSeverity.Error:
                            lstErrorElements.AddRange(ListItem.GetFailingElementIds());
                            // Each failing element that is a fabrication part becomes one error
                            // row, and ProcessErrorLog folds repeats into a Count.
                            ImportJobCommand.ProcessErrorLog(ListItem.GetDescriptionText(), ListItem.GetFailingElementIds().ToList<ElementId>(), true);
                            break;
                        case FailureSeverity.Warning:
                            // A Revit InvalidOperationException while reading the failing ids is
                            // swallowed, so that warning goes unlogged and uncounted but is still
                            // deleted below.
                            List<ElementId> warningElementIds = null;
                            try
                            {
                                warningElementIds = ListItem.GetFailingElementIds().ToList<ElementId>();
                                if (warningElementIds != null && warningElementIds.Count > 0)
                                {
                                    // The counter grows by elements, not by messages: one warning
                                    // naming 3 elements adds 3.
                                    ImportJobCommand.OpenJobWarningCount += warningElementIds.Count;
                                    ImportJobCommand.ProcessErrorLog(ListItem.GetDescriptionText(), warningElementIds, false);
                                }
                            }
                            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                            {
                            }
                            
                            // Deleting the warning removes it from the failures left for Revit to
                            // handle, so it is not shown to the user during the forced modal
                            // handling set in Execute.
                            failuresAccessor.DeleteWarning(ListItem);
                            break;
                        default:
                            break;
                    }     
                }

                // OpenJobFailureCount is the number of gathered element ids, which can include the
                // same id from several error messages. The elements are deleted and rollback is
                // requested, so the import transaction does not end as Committed.
                if (lstErrorElements.Count > 0)
                {
                    failuresAccessor.DeleteElements(lstErrorElements);
                    ImportJobCommand.OpenJobFailureCount = lstErrorElements.Count;
                    return FailureProcessingResult.ProceedWithRollBack;
                }

                return FailureProcessingResult.Continue;
            }
        }

        #region "Properties"
        /// <summary>
        /// These statics carry state from the preprocessor to Execute and to the log writer.
        /// Execute resets both counters at the start of each run. The loggers are cleared only
        /// when a log file is written or fails to be written.
        /// </summary>
        public static int OpenJobFailureCount { get; set; }
        public static int OpenJobWarningCount { get; set; }
        public static List<ErrorMessage> ErrorLogger { get; set; }
        public static List<WarningMessage> WarningLogger { get; set; }

        /// <summary>
        /// Set at the start of Execute; ProcessErrorLog reads it, so any failure processing needs
        /// Execute to have run first in this session.
        /// </summary>
        public static Document Doc { get; set; }
        public static String LogFile { get; set; }
        #endregion "Properties"

        /// <summary>
        /// Returns Succeeded only when the import transaction ends as Committed. It returns
        /// Cancelled when the user cancels the file dialog or a Revit OperationCanceledException
        /// escapes, and Failed for every other outcome.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Stays Failed unless a branch below sets it, so refusals such as a project that
            // already has parts, or no configuration, are reported as failures.
            Result result = Result.Failed;
            ImportJobCommand.Doc = commandData.Application.ActiveUIDocument.Document;
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            string results = string.Empty;
            string sResults = string.Empty;
            int groupsWithParts = 0;
            // Both counters are reset on every run, but the loggers are not; they rely on the
            // previous log write having cleared them.
            ImportJobCommand.OpenJobFailureCount = 0;
            ImportJobCommand.OpenJobWarningCount = 0;
            bool configured = false;
            bool cancel = false;
            try
            {
                // The loop repeats only after a configuration has been chosen and set. For
                // example, the first pass finds no valid configuration and the user picks one. The
                // second pass then sees configured as true and imports, and the loop ends because
                // configured stays true whatever the import outcome.
                while(!configured && !cancel)
                {
                    configured = FabricationConfiguration.GetFabricationConfiguration(ImportJobCommand.Doc).HasValidConfiguration();
                    if (configured)
                    {
                        // Parts are counted directly and also through the groups that contain
                        // them; any non-zero total blocks the import.
                        FilteredElementCollector collPartsInDoc = new FilteredElementCollector(ImportJobCommand.Doc).OfClass(typeof(FabricationPart));
                        FilteredElementCollector grpsInDoc = new FilteredElementCollector(ImportJobCommand.Doc).OfClass(typeof(Group));
                        
                        foreach (Element grp in grpsInDoc)
                        {
                            Group group = ImportJobCommand.Doc.GetElement(grp.Id) as Group;
                            if (group != null)
                            {
                                // The type test is an exact match on FabricationPart, not an "is"
                                // test, so only elements whose runtime type is exactly
                                // FabricationPart make a group count.
                                List<ElementId> ids = group.GetMemberIds().Where(x => ImportJobCommand.Doc.GetElement(x).GetType() == typeof(FabricationPart)).ToList();
                                if (ids.Count > 0)
                                    groupsWithParts++;
                            }
                        }
                        if (collPartsInDoc.Count<Element>() + groupsWithParts > 0)
                        {
                            results = "You cannot import a fabrication job into a project that contains fabrication parts. To continue, create a new project.";
                        }
                        else
                        {

                            OpenFileDialog ofDialog = new OpenFileDialog()
                            {
                                CheckPathExists = true,
                                Filter = "Fabrication Job File (*.MAJ)|*.MAJ",
                                Title = Properties.Resources.ImportMAJCaption,
                                Multiselect = false
                            };
                            // The dialog is parented to the Revit process main window so that it
                            // opens modal over Revit.
                            if (ofDialog.ShowDialog(Control.FromHandle(Process.GetCurrentProcess().MainWindowHandle)) == System.Windows.Forms.DialogResult.OK)
                            {
                                using (Transaction transaction = new Transaction(ImportJobCommand.Doc))
                                {
                                    // The preprocessor catches errors and warnings at commit.
                                    // ClearAfterRollback and forced modal handling are set on the
                                    // same options object before it is applied to the transaction.
                                    FailureHandlingOptions failOption = transaction.GetFailureHandlingOptions();
                                    failOption.SetFailuresPreprocessor(new FailurePreprocessor());
                                    failOption.SetClearAfterRollback(true);
                                    failOption.SetForcedModalHandling(true);
                                    transaction.SetFailureHandlingOptions(failOption);

                                    transaction.Start("Open Fabrication Job");
                                    // The returned set holds the ids of the elements the job
                                    // created; it is the input for the service loading below.
                                    ISet<ElementId> result_set = FabricationUtils.OpenFabricationJob(ImportJobCommand.Doc, ofDialog.FileName, false);
                                    if (result_set != null && result_set.Count > 0)
                                    {
                                        // Services are loaded inside the still-open import
                                        // transaction, so they are committed or rolled back
                                        // together with the parts. The returned bool is not used;
                                        // only the text in sResults is kept.
                                        LoadRequiredFabricationServices(result_set, ImportJobCommand.Doc, out sResults);
                                        // Commit runs FailurePreprocessor, which can change the
                                        // counters and turn this commit into a rollback. The
                                        // status is therefore read back afterwards instead of
                                        // assuming success.
                                        transaction.Commit();

                                        TransactionStatus status = transaction.GetStatus();
                                        switch (status)
                                        {
                                            case TransactionStatus.Committed:
                                                // The headline is built from the two counters. With
                                                // 0 failures and 2 warnings it reads "Fabrication
                                                // job imported with warnings."; with both non-zero
                                                // it reads "Fabrication job imported with errors and
                                                // warnings.".
                                                if (ImportJobCommand.OpenJobFailureCount + ImportJobCommand.OpenJobWarningCount > 0)
                                                {
                                                    results = "Fabrication job imported with" +
                                                    (ImportJobCommand.OpenJobFailureCount > 0 ? " errors" : "") +
                                                    (ImportJobCommand.OpenJobFailureCount > 0 && ImportJobCommand.OpenJobWarningCount > 0 ? " and " : "") +
                                                    (ImportJobCommand.OpenJobWarningCount > 0 ? " warnings" : "") + ".";

                                                    if (ImportJobCommand.OpenJobFailureCount > 0)
                                                    {
                                                        sResults += "\r\nFabrication import job errors:\r\n" + ImportJobCommand.OpenJobFailureCount.ToString() + " error(s)";
                                                    }

                                                    if (ImportJobCommand.OpenJobWarningCount > 0)
                                                    {
                                                        sResults += "\r\nFabrication import job warnings:\r\n" + ImportJobCommand.OpenJobWarningCount.ToString() + " warning(s)";
                                                    }
                                                }
                                                else
                                                    results = "Fabrication job imported successfully.";

                                                // The import has committed, so each hanger can be
                                                // placed on its host in a transaction of its own.
                                                AssociateHangers(ImportJobCommand.Doc, out string hangerResults);
                                                sResults += hangerResults;
                                                result = Result.Succeeded;
                                                break;
                                            default:
                                                // Any status other than Committed, such as the
                                                // rollback requested by the preprocessor, leaves
                                                // result as Failed.
                                                results = "The import failed due to errors.";
                                                break;
                                        }

                                    }
                                    else
                                    {
                                        // An empty or null result set means the file produced
                                        // nothing, so the started transaction is rolled back
                                        // before the transaction is disposed.
                                        transaction.RollBack();
                                        results = "Fabrication job contains no parts.";
                                    }
                                }
                            }
                            else
                            {
                                // Setting cancel ends the loop, and a Cancelled result later skips
                                // the report dialog and any log writing.
                                results = "Import fabrication job canceled";
                                cancel = true;
                                result = Result.Cancelled;
                            }
                        }
                    }
                    else
                    {
                        // Only when at least one configuration is installed does the user get a
                        // choice. Otherwise the command stops with a message and does not loop
                        // again.
                        if (FabricationConfigurationInfo.GetAllFabricationConfigurations().Count > 0)
                        {
                            Dialogs.frmSelectFabricationConfiguration frm = new Dialogs.frmSelectFabricationConfiguration();
                            if (frm.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                            {
                                // The dialog can return OK with no selection; that case is treated
                                // the same as cancelling the dialog.
                                if (frm.ConfigurationInfo != null)
                                {
                                    using (Transaction curTrans = new Transaction(ImportJobCommand.Doc))
                                    {
                                        curTrans.Start("Load Fabrication Configuration");
                                        // The configuration is set in its own committed
                                        // transaction, so the next pass of the loop finds it valid
                                        // through the same HasValidConfiguration check.
                                        FabricationConfiguration.GetFabricationConfiguration(ImportJobCommand.Doc).SetConfiguration(frm.ConfigurationInfo);
                                        curTrans.Commit();
                                    }
                                }
                                else
                                {
                                    cancel = true;
                                    results = "To import a fabrication job file,  you must specify a fabrication configuration.";
                                }
                            }
                            else
                            {
                                cancel = true;
                                results = "To import a fabrication job file,  you must specify a fabrication configuration.";
                            }
                        }
                        else
                        {
                            cancel = true;
                            results = "No fabrication configurations available.";
                        }
                    }
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // This catch covers the whole loop, including the dialogs and the transactions,
                // and ends the command as Cancelled with no report dialog.
                results = "Import Fabrication job canceled.";
                result = Result.Cancelled;
            }

            // The report appears for both Succeeded and Failed. The dialog title comes from the
            // enum name, so it reads "Import Succeeded" or "Import Failed".
            if (result != Result.Cancelled)
            {
                TaskDialog tdImport = new TaskDialog("Import " + Enum.GetName(typeof(Result), result));
                tdImport.MainInstruction = results;
                tdImport.CommonButtons = TaskDialogCommonButtons.Ok;
                // The expandable details only appear on success with non-empty text from service
                // loading, the counters or hanger association.
                if (!string.IsNullOrEmpty(sResults) && result == Result.Succeeded)
                {
                    tdImport.MainContent = "View additional details below";
                    tdImport.ExpandedContent = sResults;
                    // The log-file checkbox and the warning icon are offered only when the
                    // preprocessor recorded something.
                    if (ImportJobCommand.OpenJobFailureCount > 0 || ImportJobCommand.OpenJobWarningCount > 0)
                    {
                        tdImport.VerificationText = "Generate Log File";
                        tdImport.MainIcon = TaskDialogIcon.TaskDialogIconWarning;
                    }
                }
                tdImport.Show();

                // A log is written whenever there were errors or warnings. If the checkbox was
                // ticked, the user picks the path and the file is opened. Otherwise, including the
                // Failed case where no checkbox is shown, it goes to the default Log folder.
                if (ImportJobCommand.OpenJobFailureCount > 0 || ImportJobCommand.OpenJobWarningCount > 0)
                {
                    if (tdImport.WasVerificationChecked())
                    {
                        PromptUserForLogFile(ImportJobCommand.Doc.Title);
                    }
                    else
                    {
                        WriteErrorWarningLogToFile(ImportJobCommand.Doc.Title, String.Empty);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Gathers the distinct non-empty service names of the imported fabrication parts and
        /// matches them by name against the installed services. It loads, by ServiceId, those not
        /// already loaded, and builds a report of loaded and unfound names. It returns true only
        /// when LoadServices ran without a Revit InvalidOperationException.
        /// </summary>
        private bool LoadRequiredFabricationServices(ISet<ElementId> set, Document Doc, out string results)
        {
            bool loaded = false;
            StringBuilder builder = new StringBuilder();
            results = string.Empty;
            //Get list of all fabrication service names that are used
            List<string> lstUsedServices = new List<string>();
            foreach (ElementId elementId in set)
            {
                FabricationPart fp = Doc.GetElement(elementId) as FabricationPart;
                if (fp != null)
                {
                    Parameter para = fp.get_Parameter(BuiltInParameter.FABRICATION_PART_SERVICE);
                    // The value string of the service parameter is the service name used for
                    // matching below; an empty value is skipped.
                    string value = para.AsValueString();
                    if (!string.IsNullOrEmpty(value) && !lstUsedServices.Contains(value))
                    {
                        lstUsedServices.Add(value);
                    }
                }
            }
            if (lstUsedServices.Count > 0)
            {
                //Get all installed and loaded fabrication services.
                FabricationConfiguration fabricationConfiguration = FabricationConfiguration.GetFabricationConfiguration(Doc);
                List<FabricationService> lstInstalledServices = fabricationConfiguration.GetAllServices().ToList<FabricationService>();
                List<FabricationService> lstLoadedServices = fabricationConfiguration.GetAllLoadedServices().ToList<FabricationService>();

                //use the list of service names to capture existing fabrication services in the document
                List<FabricationService> lstUsedNotLoaded = lstInstalledServices.Where(x => lstUsedServices.Contains(x.Name)).ToList<FabricationService>();
                if (lstUsedNotLoaded.Count > 0)
                {
                    // Except drops the ids that are already loaded and also removes duplicate ids,
                    // so only services still missing are passed to LoadServices.
                    List<int> lstServiceIds = lstUsedNotLoaded.Select(x => x.ServiceId).Except(lstLoadedServices.Select(x => x.ServiceId)).ToList<int>();

                    //Load the installed fabrication services that are used in the document
                    if (lstServiceIds != null && lstServiceIds.Count > 0)
                    {
                        try
                        {
                            // The configuration is reloaded before services are added to it.
                            // Either call failing with InvalidOperationException skips the success
                            // list and reports the configuration name instead.
                            fabricationConfiguration.ReloadConfiguration();
                            fabricationConfiguration.LoadServices(lstServiceIds);
                            loaded = true;
                            builder.AppendLine("The following fabrication services were loaded:");
                            lstUsedNotLoaded.Where(x => lstServiceIds.Contains(x.ServiceId)).ToList<FabricationService>().ForEach(x =>
                            {
                                builder.AppendLine(x.Name);
                            });
                        }
                        catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                        {
                            builder.AppendLine("Error loading fabrication configuration from disk: " + fabricationConfiguration.Name);
                        }
                    }
                }

                // The counts are compared to decide whether to report unfound names. For example,
                // used names {A, B} with only A installed give 2 > 1, and B is listed as not
                // found.
                if(lstUsedServices.Count > lstUsedNotLoaded.Count)
                {
                    builder.AppendLine();
                    builder.AppendLine("The following fabrication services could not be found:");

                    foreach (string serviceName in lstUsedServices)
                    {
                        if (lstUsedNotLoaded.FirstOrDefault(x => x.Name == serviceName) == null)
                        {
                            builder.AppendLine(serviceName);
                        }
                    }
                }
            }

            results = builder.ToString();
            return loaded;
        }

        /// <summary>
        /// Finds every fabrication part that is a hanger and uses the origin of its primary
        /// connector to find candidate hosts. It picks a straight host and places the hanger on it
        /// in its own transaction, then appends a success and failure summary to results. Each
        /// attempt commits or rolls back on its own, so one failure does not undo the others.
        /// </summary>
        private void AssociateHangers(Document Doc, out string results)
        {
            StringBuilder builder = new StringBuilder();
            int hostAssociationsSuccess = 0;
            int hostAssociationsFails = 0;
            results = string.Empty;
            // All fabrication parts are collected, and the hanger test is applied per element
            // below.
            FilteredElementCollector collHangers = new FilteredElementCollector(Doc).OfClass(typeof(FabricationPart));
            List<FabricationPart> lstHangers = new List<FabricationPart>();
            foreach (Element el in collHangers)
            {
                FabricationPart part = Doc.GetElement(el.Id) as FabricationPart;
                if (part != null)
                {
                    if (part.IsAHanger())
                    {
                        lstHangers.Add(part);
                    }
                }
            }

            if (lstHangers.Count > 0)
            {
                foreach (FabricationPart part in lstHangers)
                {
                    foreach (Connector connHanger in part.ConnectorManager.Connectors)
                    {
                        MEPConnectorInfo connInfo = connHanger.GetMEPConnectorInfo();
                        // Only primary connectors drive host finding; other connectors of the
                        // hanger are ignored.
                        if (connInfo.IsPrimary)
                        {
                            XYZ connOrigin = connHanger.Origin;

                            // Candidate hosts are fabrication parts whose bounding box contains
                            // the connector origin. If none contain it, nothing is counted as
                            // either a success or a failure for that connector.
                            BoundingBoxContainsPointFilter hostFilter = new BoundingBoxContainsPointFilter(connOrigin);
                            List<ElementId> hostIds = new FilteredElementCollector(Doc).OfClass(typeof(FabricationPart)).WherePasses(hostFilter).ToElementIds().ToList();
                            if (hostIds != null && hostIds.Count > 0)
                            {
                                List<FabricationPart> lstStraights = new List<FabricationPart>();
                                foreach (ElementId hostId in hostIds)
                                {
                                    FabricationPart hpart = Doc.GetElement(hostId) as FabricationPart;
                                    if (hpart.IsAStraight())
                                    {
                                        lstStraights.Add(hpart);
                                    }
                                }

                                FabricationPart hostPart = null;
                                // With several straights, the first one with a connector whose Z
                                // axis is parallel or antiparallel to the hanger connector's Z
                                // axis wins. For example, (0,0,1) with (0,0,1) gives a zero cross
                                // product and matches, while (1,0,0) with (0,0,1) gives (0,-1,0)
                                // and does not. If none match, hostPart stays null and a failure
                                // is counted.
                                if (lstStraights.Count > 1)
                                {
                                    foreach (FabricationPart strPart in lstStraights)
                                    {
                                        foreach (Connector hc in strPart.ConnectorManager.Connectors)
                                        {
                                            XYZ crossHostDir = hc.CoordinateSystem.BasisZ.CrossProduct(connHanger.CoordinateSystem.BasisZ);
                                            if (crossHostDir.IsZeroLength())
                                            {
                                                hostPart = strPart;
                                                break;
                                            }
                                        }

                                        if (hostPart != null)
                                        {
                                            break;
                                        }
                                    }
                                }
                                else if (lstStraights.Count == 1)
                                {
                                    hostPart = lstStraights[0];
                                }

                                if (hostPart != null)
                                {
                                    // Create and modify instance hanger info
                                    FabricationHostedInfo hostInfo = part.GetHostedInfo();
                                    // Only the first connector of the host is used, because the
                                    // loop breaks after one attempt.
                                    foreach (Connector hostConnector in hostPart.ConnectorManager.Connectors)
                                    {
                                        using (Transaction transaction = new Transaction(Doc))
                                        {

                                            transaction.Start("Associate Hanger to HostId: " + hostPart.Id.ToString());

                                            var distance = 0.0;
                                            try
                                            {
                                                // The placement distance is the straight-line
                                                // distance from that host connector's origin to the
                                                // hanger's primary connector origin.
                                                distance = hostConnector.Origin.DistanceTo(connOrigin);
                                                hostInfo.PlaceOnHost(hostPart.Id, hostConnector, distance);
                                                // Rods are attached to structure in the same
                                                // transaction, so a throw here also rolls back the
                                                // placement.
                                                part.GetRodInfo().AttachToStructure();

                                                transaction.Commit();
                                            }
                                            catch (Exception)
                                            {
                                                transaction.RollBack();
                                            }

                                            // The outcome is read from the transaction status, so
                                            // both a caught exception and any other non-committed
                                            // end count as a failure.
                                            TransactionStatus status = transaction.GetStatus();
                                            switch (status)
                                            {
                                                case TransactionStatus.Committed:
                                                    hostAssociationsSuccess++;
                                                    break;
                                                default:
                                                    hostAssociationsFails++;
                                                    break;
                                            }
                                        }

                                        break;
                                    }
                                }
                                else
                                {
                                    // A connector inside some fabrication part's bounds but with
                                    // no suitable straight counts as a failed association.
                                    hostAssociationsFails++;
                                }
                            }
                        }
                    }
                }
            }

            // The summary is only produced when the document has hangers; otherwise results stays
            // empty.
            if (lstHangers.Count > 0)
            {
                builder.AppendLine();
                builder.AppendLine("Hanger association information:");
                builder.AppendLine(hostAssociationsSuccess.ToString() + " Hanger(s) associated successfully");
                if (hostAssociationsFails > 0)
                    builder.AppendLine(hostAssociationsFails.ToString() + " Hanger(s) association failed");
            }

            results = builder.ToString();
        }

        /// <summary>
        /// Called by FailurePreprocessor for each failure. It writes one log row for every failing
        /// element that is a FabricationPart and silently skips other elements, so a list with no
        /// fabrication parts logs nothing. Only a null or empty id list produces a single row with
        /// "-" for part and service. Warnings carry the element id and errors carry none.
        /// </summary>
        public static void ProcessErrorLog(string errorMessage, List<ElementId> elementIds, bool isError)
        {
            string partName = "-";
            string ServiceName = "-";

            if (elementIds != null && elementIds.Count > 0)
            {
                foreach (ElementId elementId in elementIds)
                {
                    FabricationPart fabPart = ImportJobCommand.Doc.GetElement(elementId) as FabricationPart;
                    if (fabPart != null)
                    {
                        ElementId typeId = fabPart.GetTypeId();
                        FabricationPartType fabType = ImportJobCommand.Doc.GetElement(typeId) as FabricationPartType;
                        // The part name is the family name of the part's type, or "Unknown" when
                        // the type is not a FabricationPartType.
                        partName = fabType == null ? "Unknown" : fabType.FamilyName;
                        ServiceName = fabPart.get_Parameter(BuiltInParameter.FABRICATION_PART_SERVICE).AsValueString();
                        WriteErrorWarningLog(isError, partName, ServiceName, errorMessage, isError ? null : elementId.ToString());
                    }
                }
            }
            else
            {
                WriteErrorWarningLog(isError, partName, ServiceName, errorMessage);
            }
        }

        /// <summary>
        /// Creates the loggers on first use. Errors are merged on part name, service and
        /// description: two failing parts of the same family and service with the same message give
        /// one row with Count 2. Every warning call adds a new row.
        /// </summary>
        public static void WriteErrorWarningLog(bool isError, string name, string serviceName, string errorMessage, string elementId = null)
        {
            if (isError)
            {
                ErrorLogger = ErrorLogger ?? new List<ErrorMessage>();
                ErrorMessage curMessage = new ErrorMessage() { PartName = name, ServiceName = serviceName, Description = errorMessage, Count = 1 };
                ErrorMessage existingMessage = ErrorLogger.FirstOrDefault(x => x.PartName == name && x.ServiceName == serviceName && x.Description == errorMessage);
                if (existingMessage == null)
                {
                    ErrorLogger.Add(curMessage);
                }
                else
                {
                    existingMessage.Count += 1;
                }
            }
            else
            {
                WarningLogger = WarningLogger ?? new List<WarningMessage>();
                WarningMessage curMessage = new WarningMessage() { PartName = name, ServiceName = serviceName, Description = errorMessage, ElementId = elementId };
                WarningLogger.Add(curMessage);
            }
            
        }

        /// <summary>
        /// Writes the log to the chosen path and, once written, opens it with the shell's default
        /// handler for .html. Cancelling the dialog writes nothing, so the loggers stay filled.
        /// </summary>
        public static void PromptUserForLogFile(string projectName)
        {
            // The suggested name uses minute resolution, so two logs for the same project within
            // one minute get the same name and OverwritePrompt asks before replacing it.
            SaveFileDialog saveLogFile = new SaveFileDialog()
            {
                OverwritePrompt = true,
                AddExtension = true,
                DefaultExt = "html",
                CheckPathExists = true,
                Filter = "Web Page (*.html)|*.html",
                Title = Properties.Resources.SaveLogFileCaption,
                FileName = projectName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".html"
            };
            if (saveLogFile.ShowDialog(Control.FromHandle(Process.GetCurrentProcess().MainWindowHandle)) == System.Windows.Forms.DialogResult.OK)
            {
                // The saved file is opened only when the write returned true.
                if (WriteErrorWarningLogToFile(projectName, saveLogFile.FileName))
                    Process.Start(saveLogFile.FileName);
            }
        }

        /// <summary>
        /// Fills the HTML template resource and writes it. An empty path means a timestamped file
        /// in a Log folder next to this assembly. On any exception it tells the user and returns
        /// false. Either way the loggers are cleared.
        /// </summary>
        public static bool WriteErrorWarningLogToFile(String projectName, String logFilePath)
        {
            bool blnRet = false;
            try
            {
                if (String.IsNullOrEmpty(logFilePath))
                {
                    // The default folder sits beside this assembly and is created on first use. A
                    // second default log in the same minute replaces the first, because
                    // File.WriteAllText overwrites.
                    string location = Assembly.GetAssembly(typeof(ImportJobCommand)).Location;
                    String logPath = Path.Combine(Path.GetDirectoryName(location), "Log");
                    logFilePath = Path.Combine(logPath, projectName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".html");

                    if (!Directory.Exists(logPath))
                    {
                        Directory.CreateDirectory(logPath);
                    }
                }

                // The template carries placeholder tokens that are filled by plain string
                // replacement. Each section is replaced with an empty string when its logger has
                // nothing, so the token text never reaches the file.
                String HtmlText = Properties.Resources.FabricationImportLog;

                HtmlText = HtmlText.Replace("placeholder-projectName", projectName);

                if (ErrorLogger != null && ErrorLogger.Count > 0)
                {
                    // The logger is reassigned to a sorted copy, so rows appear grouped by part
                    // name. The copy is what ClearErrorLog empties afterwards.
                    ErrorLogger = ErrorLogger.OrderBy(x => x.PartName).ToList<ErrorMessage>();

                    var sbErrors = "<a class=\"report-subtitle\">Errors</a><table><tr><th>Part Name</th><th>Service</th><th>Description</th><th>Count</th></tr>";
                    foreach (ErrorMessage error in ErrorLogger)
                    {
                        sbErrors += string.Format("{0}{1}{2}{3}",
                            "<tr><td>" + error.PartName + "</td>",
                            "<td>" + error.ServiceName + "</td>",
                            "<td>" + error.Description + "</td>",
                            "<td>" + error.Count + "</td></tr>");
                    }

                    // The errors table is followed by two line breaks to separate it from the
                    // warnings table that may come after it.
                    HtmlText = HtmlText.Replace("placeholder-errors", sbErrors + "</table><br/><br/>");
                }
                else
                    HtmlText = HtmlText.Replace("placeholder-errors", string.Empty);

                if (WarningLogger != null && WarningLogger.Count > 0)
                {
                    WarningLogger = WarningLogger.OrderBy(x => x.PartName).ToList<WarningMessage>();

                    var sbWarnings = "<a class=\"report-subtitle\">Warnings</a><table><tr><th>Part Name</th><th>Service</th><th>Description</th><th>ElementId</th></tr>";
                    foreach (WarningMessage warning in WarningLogger)
                    {
                        sbWarnings += string.Format("{0}{1}{2}{3}",
                            "<tr><td>" + warning.PartName + "</td>",
                            "<td>" + warning.ServiceName + "</td>",
                            "<td>" + warning.Description + "</td>",
                            "<td>" + warning.ElementId + "</td></tr>");
                    }

                    HtmlText = HtmlText.Replace("placeholder-warnings", sbWarnings + "</table>");
                }
                else
                    HtmlText = HtmlText.Replace("placeholder-warnings", string.Empty);

                File.WriteAllText(logFilePath, HtmlText);
                blnRet = true;
            }
            catch (Exception ex)
            {
                TaskDialog tdLog = new TaskDialog("Log File");
                tdLog.MainInstruction = "The log file could not be written: " + ex.Message;
                tdLog.Show();
            }
            finally
            {
                // Clearing runs even when writing failed, so rows from a failed write are lost and
                // the next run starts with empty loggers.
                ClearErrorLog();
            }

            return blnRet;
        }

        /// <summary>
        /// Empties both loggers but keeps the list objects; the counters are left alone because
        /// Execute resets them itself.
        /// </summary>
        public static void ClearErrorLog()
        {
            if (ErrorLogger != null)
                ErrorLogger.Clear();
            if (WarningLogger != null)
                WarningLogger.Clear();
        }
    }
}

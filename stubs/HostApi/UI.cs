// Stand-in for the host CAD program's command, dialog, attribute and exception API: only the
// members that the add-in, its example host and its tests call. TaskDialog uses the console.
using System;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Failed,
        Succeeded,
        Cancelled
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class ExternalCommandData
    {
        /// <summary>
        /// Revit creates ExternalCommandData itself and gives it no public constructor. Here the
        /// caller builds it around a UIApplication.
        /// </summary>
        public ExternalCommandData(UIApplication application)
        {
            Application = application;
        }

        public UIApplication Application { get; private set; }
    }

    public class UIApplication
    {
        /// <summary>
        /// Revit's UIApplication wraps the application, not a document. This stub takes the
        /// UIDocument directly and only returns it as the active one.
        /// </summary>
        public UIApplication(UIDocument activeUIDocument)
        {
            ActiveUIDocument = activeUIDocument;
        }

        public UIDocument ActiveUIDocument { get; private set; }
    }

    public class UIDocument
    {
        public UIDocument(Document document)
        {
            Document = document;
        }

        public Document Document { get; private set; }
    }

    public enum TaskDialogCommonButtons
    {
        None,
        Ok
    }

    public enum TaskDialogIcon
    {
        TaskDialogIconNone,
        TaskDialogIconWarning
    }

    /// <summary>
    /// Writes its title and texts to the console and, where VerificationText is set, asks for the
    /// box there (y/N).
    /// </summary>
    public class TaskDialog
    {
        private readonly string title;
        private bool verificationChecked;

        public TaskDialog(string title)
        {
            this.title = title;
        }

        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public string ExpandedContent { get; set; }
        public string VerificationText { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }
        public TaskDialogIcon MainIcon { get; set; }

        public void Show()
        {
            Console.WriteLine("== " + title + " ==");
            foreach (string text in new[] { MainInstruction, MainContent, ExpandedContent }.Where(x => !string.IsNullOrEmpty(x)))
                Console.WriteLine(text);
            if (!string.IsNullOrEmpty(VerificationText))
            {
                Console.Write(VerificationText + "? (y/N) ");
                string answer = Console.ReadLine();
                verificationChecked = answer != null && answer.Trim().StartsWith("y", StringComparison.OrdinalIgnoreCase);
            }
        }

        public bool WasVerificationChecked()
        {
            return verificationChecked;
        }
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode
    {
        Manual
    }

    public enum RegenerationOption
    {
        Manual
    }

    /// <summary>
    /// Manual: the command opens its own transactions.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option)
        {
        }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class InvalidOperationException : System.Exception
    {
        public InvalidOperationException(string message) : base(message)
        {
        }
    }

    public class OperationCanceledException : System.Exception
    {
    }
}

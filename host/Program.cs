// Example host: does the host program's part for the add-in and no more. It makes a new empty
// document, reads the add-in manifest, creates the command it names and runs it on that document
// as often as the user asks.
using System;
using System.IO;
using System.Reflection;
using System.Xml.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ExampleHost
{
    class Program
    {
        /// <summary>
        /// The argument is the path of the add-in manifest (.addin).
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            XElement addIn = XDocument.Load(args[0]).Root.Element("AddIn");
            Assembly assembly = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[0])), addIn.Element("Assembly").Value));
            Type commandType = assembly.GetType(addIn.Element("FullClassName").Value, true);
            ExternalCommandData commandData = new ExternalCommandData(new UIApplication(new UIDocument(new Document("Project1"))));
            do
            {
                try
                {
                    IExternalCommand command = (IExternalCommand)Activator.CreateInstance(commandType);
                    string message = string.Empty;
                    Console.WriteLine("Result: " + command.Execute(commandData, ref message, new ElementSet()));
                }
                catch (Exception ex)
                {
                    Console.WriteLine("The command failed: " + ex);
                }
                Console.Write("Run \"" + addIn.Element("Text").Value + "\" again? (y/N) ");
            }
            while ((Console.ReadLine() ?? string.Empty).Trim().StartsWith("y", StringComparison.OrdinalIgnoreCase));
        }
    }
}

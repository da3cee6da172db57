using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml.Linq;

using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;

namespace RevitHost
{
    // The start: does Revit's part and no more. It reads the add-in manifests beside it, loads their
    // assemblies and creates the commands they name, opens a new project, then runs the commands named on
    // the command line in order through Execute and prints what each returned and what the project holds.
    public static class Program
    {
        /// <summary>
        /// Keys are lower-case because each argument is lowered before the lookup; values are class
        /// names as the manifests' FullClassName gives them.
        /// </summary>
        static readonly Dictionary<string, string> s_Aliases = new Dictionary<string, string>
        {
            { "import", "BranoRo.CreatePipes" },
            { "export", "MepRevitExport.ExportToZENSARIA" }
        };

        /// <summary>
        /// The add-ins' WinForms dialogs need a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // This runs first of all, ahead of anything that may open a display.
            InitXlibThreads();
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            SetFamilyFolder(Path.Combine(folder, "families"));
            Dictionary<string, IExternalCommand> commands = LoadCommands(folder);
            Application app = new Application();
            // This is set before any command runs; a file already set is kept.
            SetSharedParameterFile(app, Path.Combine(folder, "MEPToRevitParameters.txt"));
            UIApplication uiApp = new UIApplication(app);
            Document doc = ProjectTemplate.NewProject(app, Path.Combine(folder, "Project1.rvt"));
            // The commands reach the project only through the UIApplication they are given, so it
            // must be active before the first one runs.
            uiApp.ActiveUIDocument = new UIDocument(doc);

            foreach (string arg in args)
            {
                string sClass;
                IExternalCommand command;
                // An unknown word, or an alias whose class no manifest named, ends the run with
                // exit code 2; the commands before it have already run.
                if (!s_Aliases.TryGetValue(arg.ToLowerInvariant(), out sClass) || !commands.TryGetValue(sClass, out command))
                {
                    Console.WriteLine("No command \"" + arg + "\". Commands: " + string.Join(", ", s_Aliases.Keys));
                    return 2;
                }
                string message = "";
                Result result = command.Execute(new ExternalCommandData(uiApp), ref message, new ElementSet());
                Console.WriteLine(arg + ": " + result + (message == "" ? "" : " (" + message + ")"));
                // This is printed after every command, so each listing holds all that the commands
                // so far have made.
                Console.Write(Describe(doc));
            }
            return 0;
        }

        // Under X, the add-ins' two WinForms threads (their dialogs and their progress window) call Xlib at once:
        // Xlib must lock its display, which it does once told so before the display is opened.
        [DllImport("libX11.so.6")]
        static extern int XInitThreads();
        public static void InitXlibThreads()
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                XInitThreads();
        }

        // As an installer would: the importer's family folder, where it is not set yet.
        static void SetFamilyFolder(string families)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\M.E.P.CAD, Inc.\\MEPToRevit\\2015"))
                if (key.GetValue("FAMILYFOLDER") == null)
                    key.SetValue("FAMILYFOLDER", families);
        }

        // As an installer would: Revit's shared parameter file, where none is set, is the one the import ships.
        public static void SetSharedParameterFile(Application app, string file)
        {
            if (string.IsNullOrEmpty(app.SharedParametersFilename))
                app.SharedParametersFilename = file;
        }

        // The commands named by the .addin manifests in the folder, by their class names.
        public static Dictionary<string, IExternalCommand> LoadCommands(string folder)
        {
            Dictionary<string, IExternalCommand> commands = new Dictionary<string, IExternalCommand>();
            foreach (string manifest in Directory.GetFiles(folder, "*.addin"))
            {
                // Only add-ins of Type "Command" are taken; where two manifests name the same
                // class, the instance from the one read last is kept.
                foreach (XElement addIn in XDocument.Load(manifest).Root.Elements("AddIn").Where(a => (string)a.Attribute("Type") == "Command"))
                {
                    Assembly assembly = Assembly.LoadFrom(Path.Combine(folder, (string)addIn.Element("Assembly")));
                    string sClass = (string)addIn.Element("FullClassName");
                    commands[sClass] = (IExternalCommand)assembly.CreateInstance(sClass);
                }
            }
            return commands;
        }

        // What the document holds: a count by kind, then a line for each pipe and family instance.
        public static string Describe(Document doc)
        {
            // Types, views, families, materials, segments and uncategorised elements are left out,
            // so only placed content is counted, e.g. "  Pipes: 3".
            var model = doc.Elements.Where(e => !(e is ElementType || e is View || e is Family || e is Material || e is Segment) && e.Category != null).ToList();
            string text = string.Join("", model.GroupBy(e => e.Category.Name).OrderBy(g => g.Key).Select(g => "  " + g.Key + ": " + g.Count() + "\n"));
            foreach (Element e in model.Where(x => x.Location != null))
            {
                LocationCurve lc = e.Location as LocationCurve;
                LocationPoint lp = e.Location as LocationPoint;
                text += "    " + e.Category.Name + " " + e.Id + " " + e.Name + " at "
                    + (lc != null ? lc.Curve.GetEndPoint(0) + " - " + lc.Curve.GetEndPoint(1) : lp.Point.ToString()) + "\n";
            }
            return text;
        }
    }
}

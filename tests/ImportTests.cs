using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using BranoRo;
using Microsoft.Win32;
using Xunit;
using Application = Autodesk.Revit.ApplicationServices.Application;

namespace Tests
{
    public class ImportTests
    {
        // A family folder with blank placeholder families of these file names, where the importer looks for it.
        static string FamilyFolder(params string[] files)
        {
            string folder = Path.Combine(Path.GetTempPath(), "families-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string file in files)
                File.WriteAllText(Path.Combine(folder, file), "");
            Registry.CurrentUser.CreateSubKey("SOFTWARE\\M.E.P.CAD, Inc.\\MEPToRevit\\2015").SetValue("FAMILYFOLDER", folder);
            return folder;
        }

        static Document NewProject()
        {
            return RevitHost.ProjectTemplate.NewProject(new Application(), Path.Combine(Path.GetTempPath(), "Project1.rvt"));
        }

        static Result Import(Document doc, Dialogs dialogs)
        {
            UIApplication uiApp = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) };
            string message = "";
            using (dialogs)
                return new CreatePipes().Execute(new ExternalCommandData(uiApp), ref message, new ElementSet());
        }

        // The user's answers: the file, the insertion point dialog (OK unless given), then what follows.
        static Dialogs Answers(string file, Action<Form> insertion, params object[] more)
        {
            return new Dialogs(new object[] { "Open", Dialogs.FileName(file, "Open"), "Insertion Point", insertion ?? Dialogs.Click("OK") }.Concat(more).ToArray());
        }

        static Dialogs Answers(string file)
        {
            return Answers(file, null, "Import Complete.", Dialogs.Click("OK"));
        }

        const string FromCad = "INSERT INTO IsFromZENSARIA VALUES (1);";

        [Fact]
        public void PipesSuppliesCurvePipesAndFlexDrops()
        {
            FamilyFolder("MEP - Supply.rfa", "MEP - Cap - Generic.rfa");
            Document doc = NewProject();
            string file = Mrv.Create(FromCad
                + "INSERT INTO Pipes (StartX, StartY, StartZ, EndX, EndY, EndZ, Diameter, EltId, ColorID, Material, PipeTypeGroup) VALUES (0, 0, 10, 10, 0, 10, 0.1666667, 11, 1, 'Steel', 'Branch Line');"
                + "INSERT INTO Pipes (StartX, StartY, StartZ, EndX, EndY, EndZ, Diameter, EltId, ColorID, Material) VALUES (10, 0, 10, 10, 5, 10, 0.1666667, 12, 1, 'Steel');");

            Assert.Equal(Result.Succeeded, Import(doc, Answers(file)));

            Assert.Equal(2, doc.Elements.OfType<Pipe>().Count());
        }
    }
}

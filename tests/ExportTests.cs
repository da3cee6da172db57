/*
 * Drives the export command end to end. Each test builds a project through Scene, runs
 * ExportToZENSARIA.Execute with a Dialogs script that pairs window titles with answers, and reads
 * the written file back with Mrv. Answers lays out the usual sequence: Save As with the file name,
 * Export Options, Layer Names, then whatever follows. Options and Check let a test change the
 * options form before OK is pressed. The tests cover the failure and cancel paths, the pipe and
 * fitting tables, option filtering, layer name settings, skipped elements, stored entries, metric
 * units and cancelling from the progress dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using MepRevitExport;
using Xunit;
using Application = Autodesk.Revit.ApplicationServices.Application;

namespace Tests
{
    public class ExportTests : LeavesNothing
    {
        internal static string NewFile() { return Mrv.NewPath(".mrv"); }

        /// <summary>
        /// Wraps the document in a UIApplication, with no active UI document when doc is null, runs
        /// the command with an empty element set and an empty message, and disposes the dialog
        /// script once Execute returns.
        /// </summary>
        internal static Result Export(Document doc, Dialogs dialogs)
        {
            UIApplication uiApp = new UIApplication(new Application()) { ActiveUIDocument = doc == null ? null : new UIDocument(doc) };
            string message = "";
            using (dialogs)
                return new ExportToZENSARIA().Execute(new ExternalCommandData(uiApp), ref message, new ElementSet());
        }

        // The user's answers: the file name, the options and layer names dialogs (OK unless given), then what follows.
        static Dialogs Answers(string file, Action<Form> options, Action<Form> layers, params object[] more)
        {
            // Titles and answers alternate in the order the tests expect the dialogs to appear; a
            // null options or layers answer falls back to pressing OK.
            return new Dialogs(new object[] { "Save As", Dialogs.FileName(file, "Save"), "Export Options", options ?? Dialogs.Click("OK"),
                "Layer Names", layers ?? Dialogs.Click("OK") }.Concat(more).ToArray());
        }

        internal static Dialogs Answers(string file, Action<Form> options = null, Action<Form> layers = null)
        {
            // The plain case ends with the "Export Complete." message box, answered OK.
            return Answers(file, options, layers, "Export Complete.", Dialogs.Click("OK"));
        }

        static Action<Form> Options(Action<Form> set)
        {
            // Applies the test's changes to the options form first, then presses OK on the same
            // form.
            return f => { set(f); Dialogs.Click("OK")(f); };
        }

        static void Check(Form f, string text, bool value)
        {
            // Picks the first check box whose caption matches exactly; First throws if none
            // matches, which fails the test.
            Dialogs.Controls(f).OfType<CheckBox>().First(c => c.Text == text).Checked = value;
        }

        static long Count(string file, string table) { return Convert.ToInt64(Mrv.Scalar(file, "SELECT COUNT(*) FROM " + table)); }

        [Fact]
        public void WithoutAProjectNothingIsExported()
        {
            Dialogs dialogs = new Dialogs("No Project Loaded", Dialogs.Click("OK"));
            // Without an active document the command fails and shows a single message, seen as its
            // title and text joined by ": ", before any save dialog.
            Assert.Equal(Result.Failed, Export(null, dialogs));
            Assert.Equal("No Project Loaded: Open a project before running the export command", dialogs.Seen.Single());
        }

        [Fact]
        public void CancellingTheSaveDialogExportsNothing()
        {
            Document doc = Scene.NewProject();
            Scene.Pipe(doc, new XYZ(0, 0, 0), new XYZ(5, 0, 0), 0.1);
            string file = NewFile();
            // Cancel in the save dialog is reported as Cancelled, and the chosen path is never
            // created.
            Assert.Equal(Result.Cancelled, Export(doc, new Dialogs("Save As", Dialogs.FileName(file, "Cancel"))));
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void PipesAreWrittenWithTheirEndsSizesAndData()
        {
            Document doc = Scene.NewProject();
            PipeType type = (PipeType)doc.Elements.First(e => e is PipeType);
            type.LookupParameter("Manufacturer").Set("Allied");
            type.AddParameter(new Parameter("Finish", StorageType.String, "Black"));
            // p1 stops 0.25 short of the elbow at x 10 and p2 starts 0.25 past it along y; both
            // are 2/12 feet, 2 inches, across.
            Pipe p1 = Scene.Pipe(doc, new XYZ(0, 0, 10), new XYZ(9.75, 0, 10), 2.0 / 12);
            Pipe p2 = Scene.Pipe(doc, new XYZ(10, 0.25, 10), new XYZ(10, 8, 10), 2.0 / 12);
            p1.AddParameter(new Parameter("Description", StorageType.String, "Main run"));
            // The value "BL" is expected back as "Branch Line" in PipeTypeGroup.
            p1.AddParameter(new Parameter("Pipe Type", StorageType.String, "BL"));
            p1.AddParameter(new Parameter("Assembly Code", StorageType.String, "D4010"));
            FamilyInstance elbow = Scene.Fitting(doc, "Elbow - Grooved", 5, new XYZ(10, 0, 10), 1.0 / 12, new XYZ(-1, 0, 0), new XYZ(0, 1, 0));
            Scene.Connect(p1, elbow);
            Scene.Connect(elbow, p2);
            string file = NewFile();

            Assert.Equal(Result.Succeeded, Export(doc, Answers(file)));

            Assert.Equal(2L, Count(file, "Pipes"));
            string where = " FROM Pipes WHERE EltId = " + p1.Id;
            // p1's end is expected at (10,0,10), the elbow's location, rather than the modelled
            // 9.75.
            Assert.Equal("0|0|10|10|0|10", Mrv.Row(file, "SELECT StartX, StartY, StartZ, EndX, EndY, EndZ" + where));
            // Diameter 2/12 prints as 0.166666666666667; Manuf comes from the type's Manufacturer,
            // Finish from the added type parameter, and Material is "Carbon Steel" without the
            // test setting it; the rest come from p1's own parameters.
            Assert.Equal("0.166666666666667|Allied|Carbon Steel|Black|Main run|Branch Line|D4010",
                Mrv.Row(file, "SELECT Diameter, Manuf, Material, Finish, Description, PipeTypeGroup, AssemblyCode" + where));
            Assert.Equal("Level 1\\Pipes", Mrv.Scalar(file, "SELECT LayerName FROM Layers WHERE rowid = (SELECT LayerID" + where + ")"));
        }

        // A fitting of each part type the export knows, connected to a pipe, with a layer of its own kind.
        static Dictionary<string, FamilyInstance> FittingOfEachKind(Document doc)
        {
            // Each tuple gives the table the fitting should land in, a value passed on to
            // Scene.Fitting as it stands, and how many of the four directions become connectors.
            var kinds = new[] { Tuple.Create("Elbows", 5, 2), Tuple.Create("Caps", 9, 1), Tuple.Create("Tees", 6, 3), Tuple.Create("Cross", 8, 4),
                Tuple.Create("Flange", 32, 2), Tuple.Create("Couplings", 13, 2), Tuple.Create("Valves", 20, 2), Tuple.Create("ReducerAdapters", 7, 2),
                Tuple.Create("FlowDevice", 52, 1), Tuple.Create("Strainers", 4, 4) };
            XYZ[] directions = { new XYZ(-1, 0, 0), new XYZ(1, 0, 0), new XYZ(0, 1, 0), new XYZ(0, -1, 0) };
            Dictionary<string, FamilyInstance> fittings = new Dictionary<string, FamilyInstance>();
            double x = 0;
            foreach (var kind in kinds)
            {
                FamilyInstance fi = Scene.Fitting(doc, kind.Item1 + " family", kind.Item2, new XYZ(x, 20, 0), 0.05, directions.Take(kind.Item3).ToArray());
                // A pipe ending 0.25 before each fitting is connected to its first connector; the
                // fittings stand 10 apart along the line y = 20.
                Scene.Connect(Scene.Pipe(doc, new XYZ(x - 3, 20, 0), new XYZ(x - 0.25, 20, 0), 0.1), fi);
                fittings[kind.Item1] = fi;
                x += 10;
            }
            return fittings;
        }

        [Fact]
        public void FittingsGoToTheTableOfTheirPartType()
        {
            Document doc = Scene.NewProject();
            Dictionary<string, FamilyInstance> fittings = FittingOfEachKind(doc);
            XYZ coupling = ((LocationPoint)fittings["Couplings"].Location).Point;
            // A second pipe beyond the coupling fills its other connector and is expected back as
            // Connect2.
            Pipe beyond = Scene.Pipe(doc, coupling + new XYZ(0.25, 0, 0), coupling + new XYZ(3, 0, 0), 0.1);
            Scene.Connect(fittings["Couplings"], beyond);
            string file = NewFile();

            Assert.Equal(Result.Succeeded, Export(doc, Answers(file)));

            foreach (var kind in fittings)
                Assert.Equal(kind.Value.Id.IntegerValue, Convert.ToInt32(Mrv.Scalar(file, "SELECT EltId FROM " + kind.Key)));
            // Walks from the elbow's first connector to the connector joined to it and takes that
            // connector's owner, the pipe made for the elbow.
            Pipe pipe = (Pipe)Scene.ConnectorSet(fittings["Elbows"]).Cast<Connector>().First().AllRefs.Cast<Connector>().First().Owner;
            // Elbow row: Connect1 is that pipe, Connect2 is 0 for the open second connector, 0.05
            // is the value passed to Scene.Fitting, and the outlets are the first two directions,
            // (-1,0,0) and (1,0,0).
            Assert.Equal(pipe.Id.IntegerValue + "|0|0.05|-1|0|0|1|0|0", Mrv.Row(file, "SELECT Connect1, Connect2, NomRad1, OutletDir0x, OutletDir0y, OutletDir0z, OutletDir1x, OutletDir1y, OutletDir1z FROM Elbows"));
            Assert.Equal("Elbows", Mrv.Scalar(file, "SELECT LayerName FROM Layers WHERE rowid = (SELECT LayerID FROM Elbows)"));
            Assert.Equal(beyond.Id.IntegerValue, Convert.ToInt32(Mrv.Scalar(file, "SELECT Connect2 FROM Couplings")));
            // Fitting layers carry the names held in Settings, which can differ from the table:
            // couplings go to "Unions" and flow devices to "Sensors", with no level prefix.
            Assert.Equal("Unions", Mrv.Scalar(file, "SELECT LayerName FROM Layers WHERE rowid = (SELECT LayerID FROM Couplings)"));
            Assert.Equal("Sensors", Mrv.Scalar(file, "SELECT LayerName FROM Layers WHERE rowid = (SELECT LayerID FROM FlowDevice)"));
            // Fittings written to their own tables add no triangles.
            Assert.Equal(0L, Count(file, "TriangleDetails"));
        }

        // A generic model with one square face of this material, as Revit gives its geometry.
        static Element Box(Document doc, Material material, Level level)
        {
            Element e = doc.AddElement(new FamilyInstance { Name = "Box", Category = doc.Settings.Categories.get_Item(BuiltInCategory.OST_GenericModel), LevelId = level.Id });
            XYZ a = new XYZ(0, 0, 0), b = new XYZ(1, 0, 0), c = new XYZ(1, 1, 0), d = new XYZ(0, 1, 0);
            // Two triangles, a-b-c and a-c-d, make up the unit square face.
            e.Geometry.Add(new Solid(new[] { new Face(new[] { new[] { a, b, c }, new[] { a, c, d } }, material.Id) }));
            e.AddParameter(new Parameter("Material", StorageType.ElementId, material.Id));
            return e;
        }

        [Fact]
        public void OptionsChooseLevelsFittingKindsAndGeometryFormat()
        {
            Document doc = Scene.NewProject();
            // Level 2 stands at elevation 10, matching the second pipe's z.
            Level level2 = doc.AddElement(new Level { Name = "Level 2", Elevation = 10 });
            Scene.Pipe(doc, new XYZ(0, 0, 0), new XYZ(5, 0, 0), 0.1);
            Scene.Pipe(doc, new XYZ(0, 0, 10), new XYZ(5, 0, 10), 0.1, level2);
            Scene.Fitting(doc, "Elbow", 5, new XYZ(10, 0, 0), 0.05, new XYZ(-1, 0, 0), new XYZ(0, 1, 0));
            Scene.Fitting(doc, "Tee", 6, new XYZ(20, 0, 0), 0.05, new XYZ(-1, 0, 0), new XYZ(1, 0, 0), new XYZ(0, 1, 0));
            Element box = Box(doc, (Material)doc.Elements.First(e => e.Name == "Carbon Steel"), Scene.Level(doc, "Level 1"));
            string file = NewFile();

            Assert.Equal(Result.Succeeded, Export(doc, Answers(file, Options(f =>
            {
                CheckedListBox levels = Dialogs.Controls(f).OfType<CheckedListBox>().Single();
                // Unchecking Level 2 is expected to drop the pipe at z 10, unchecking Elbows the
                // elbow alone, and Fast geometry export moves triangles from Triangles into
                // TrianglesBin blobs.
                levels.SetItemChecked(levels.Items.IndexOf("Level 2"), false);
                Check(f, "Elbows", false);
                Check(f, "Fast geometry export", true);
            }))));
            // Appending " and more" when the count isn't 1 lets one assertion check both the kept
            // pipe's z and that it is the only pipe.
            Assert.Equal("0", Mrv.Row(file, "SELECT StartZ FROM Pipes") + (Count(file, "Pipes") == 1 ? "" : " and more"));
            Assert.Equal(0L, Count(file, "Elbows"));
            Assert.Equal(1L, Count(file, "Tees"));
            Assert.Equal(0L, Count(file, "Triangles"));
            // the box's two triangles: nine coordinates and the element's id each
            byte[] blob = (byte[])Mrv.Scalar(file, "SELECT Data FROM TrianglesBin ORDER BY length(Data) DESC");
            // Each triangle takes 76 bytes: nine 8-byte doubles (72 bytes), then a 4-byte integer
            // id.
            Assert.Equal(2 * 76, blob.Length);
            // Offset 24 is the fourth double, b.x = 1; 76 + 48 is the seventh double of the second
            // triangle, d.x = 0; 76 + 72 is the second triangle's id.
            Assert.Equal("1 0 " + box.Id, BitConverter.ToDouble(blob, 24) + " " + BitConverter.ToDouble(blob, 76 + 48) + " " + BitConverter.ToInt32(blob, 76 + 72));

            file = NewFile();
            // This second run uses a fresh form with only "Export fittings" unchecked, so both
            // levels' pipes return and the box comes back as two Triangles rows.
            Assert.Equal(Result.Succeeded, Export(doc, Answers(file, Options(f => Check(f, "Export fittings", false)))));
            Assert.Equal(2L, Count(file, "Pipes"));
            Assert.Equal(0L, Count(file, "Elbows") + Count(file, "Tees"));
            Assert.Equal(2L, Count(file, "Triangles"));
        }

        [Fact]
        public void LayerNamesAreKeptInTheTemplateAndNameTheFittingLayers()
        {
            Document doc = Scene.NewProject();
            Scene.Fitting(doc, "Elbow", 5, new XYZ(10, 0, 0), 0.05, new XYZ(-1, 0, 0), new XYZ(0, 1, 0));
            // The template beside the test binaries is changed by this run, so the finally block
            // writes 'Elbows' back for the tests that follow.
            string template = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RDataDist.mrv");
            string file = NewFile();
            string shown = null;
            try
            {
                Assert.Equal(Result.Succeeded, Export(doc, Answers(file, null, f =>
                {
                    TextBox elbows = Dialogs.Controls(f).OfType<TextBox>().First(t => t.Name == "LayerElbow");
                    // Captures the name the form shows before editing, expected to be the stored
                    // 'Elbows'.
                    shown = elbows.Text;
                    elbows.Text = "Sprinkler Elbows";
                    Dialogs.Click("OK")(f);
                })));
                Assert.Equal("Elbows", shown);
                // After OK the typed name is expected in the template's Settings, in the exported
                // file's Settings, and as the elbow's layer.
                Assert.Equal("Sprinkler Elbows", Mrv.Scalar(template, "SELECT VarValue FROM Settings WHERE VarName = 'LayerElbow'"));
                Assert.Equal("Sprinkler Elbows", Mrv.Scalar(file, "SELECT VarValue FROM Settings WHERE VarName = 'LayerElbow'"));
                Assert.Equal("Sprinkler Elbows", Mrv.Scalar(file, "SELECT LayerName FROM Layers WHERE rowid = (SELECT LayerID FROM Elbows)"));
            }
            finally
            {
                Mrv.Scalar(template, "UPDATE Settings SET VarValue = 'Elbows' WHERE VarName = 'LayerElbow'");
            }

            // after Cancel, the fittings are on the layers of the Settings table, whatever was typed
            file = NewFile();
            string[] labels = null;
            Assert.Equal(Result.Succeeded, Export(doc, Answers(file, null, f =>
            {
                labels = Dialogs.Controls(f).OfType<Label>().Select(l => l.Text).ToArray();
                Dialogs.Controls(f).OfType<TextBox>().First(t => t.Name == "LayerElbow").Text = "Typed Elbows";
                Dialogs.Click("Cancel")(f);
            })));
            // The form labels each layer box, and "Crosses:" is expected among the labels.
            Assert.Contains("Crosses:", labels);
            Assert.Equal("Elbows", Mrv.Scalar(file, "SELECT LayerName FROM Layers WHERE rowid = (SELECT LayerID FROM Elbows)"));
        }

        [Fact]
        public void AFittingOfUnknownKindIsExportedAsTrianglesAndListedAsSkipped()
        {
            Document doc = Scene.NewProject();
            FamilyInstance odd = Scene.Fitting(doc, "Sight Glass", 99, new XYZ(10, 0, 0), 0.05, new XYZ(-1, 0, 0), new XYZ(1, 0, 0));
            // The fitting's geometry is borrowed from a box, and the box element itself also stays
            // in the project, which is why the count below filters by ParentID.
            odd.Geometry.AddRange(Box(doc, (Material)doc.Elements.First(e => e.Name == "Carbon Steel"), Scene.Level(doc, "Level 1")).Geometry);
            string file = NewFile();
            List<string> listed = null;

            Assert.Equal(Result.Succeeded, Export(doc, Answers(file, null, null,
                "Skipped Elements", (Action<Form>)(f => { listed = Dialogs.Controls(f).OfType<ListBox>().Single().Items.Cast<string>().ToList(); Dialogs.Click("OK")(f); }),
                "Export Complete.", Dialogs.Click("OK"))));

            // Skipped Elements is expected to list exactly one entry, the fitting's id followed by
            // "   Standard".
            Assert.Equal(new[] { "ID: " + odd.Id + "   Standard" }, listed);
            Assert.Equal(odd.Id.IntegerValue, Convert.ToInt32(Mrv.Scalar(file, "SELECT ParentID FROM TriangleDetails")));
            // The borrowed square face yields two triangles, both under the fitting's id.
            Assert.Equal(2L, Convert.ToInt64(Mrv.Scalar(file, "SELECT COUNT(*) FROM Triangles WHERE ParentID = " + odd.Id)));
        }

        [Fact]
        public void StoredDatabaseEntriesAreExported()
        {
            Document doc = Scene.NewProject();
            Pipe pipe = Scene.Pipe(doc, new XYZ(0, 0, 0), new XYZ(5, 0, 0), 0.1);
            // The last two values are expected back as DbCode 1204 and DbSize 3 on the pipe's id.
            Scene.StoreEntry(pipe, 7, 1204, 3);
            string file = NewFile();

            Assert.Equal(Result.Succeeded, Export(doc, Answers(file)));

            Assert.Equal(pipe.Id + "|1204|3", Mrv.Row(file, "SELECT EltId, DbCode, DbSize FROM tblMEPDBElts"));
        }

        [Fact]
        public void MetricFlagLayersAndColorsAreWritten()
        {
            Document doc = Scene.NewProject();
            doc.SetUnits(new Units(UnitSystem.Metric));
            Material red = doc.AddElement(new Material { Name = "Red", Color = new Color(200, 10, 10) });
            Box(doc, red, Scene.Level(doc, "Level 1"));
            string file = NewFile();

            Assert.Equal(Result.Succeeded, Export(doc, Answers(file)));

            // After switching to metric units, isDrawingMetric is 1, and the red material's colour
            // is written with Transparent 0.
            Assert.Equal("1", Mrv.Row(file, "SELECT isDrawingMetric FROM isMetric"));
            Assert.Equal("200|10|10|0", Mrv.Row(file, "SELECT RVal, GVal, BVal, Transparent FROM Colors WHERE ColorID = (SELECT ColorID FROM TriangleDetails)"));
            Assert.Equal("Level 1\\Generic Models", Mrv.Scalar(file, "SELECT LayerName FROM Layers WHERE rowid = (SELECT LayerID FROM TriangleDetails)"));
        }

        [Fact]
        public void CancelInTheProgressDialogStopsTheExport()
        {
            Document doc = Scene.NewProject();
            // A progress window titled "Exporting: Pipe" is expected while these 3000 pipes are
            // exported; Cancel in it leads to an "Export Cancelled." message and a Cancelled
            // result.
            for (int i = 0; i < 3000; i++)
                Scene.Pipe(doc, new XYZ(0, i, 0), new XYZ(5, i, 0), 0.1);
            string file = NewFile();
            string progress = null;

            Result result = Export(doc, Answers(file, null, null,
                "Exporting: Pipe", (Action<Form>)(f =>
                {
                    // The progress window holds a single label, read before Cancel is pressed.
                    progress = Dialogs.Controls(f).OfType<Label>().Single().Text;
                    Dialogs.Click("Cancel")(f);
                }),
                "Export Cancelled.", Dialogs.Click("OK")));

            Assert.Equal(Result.Cancelled, result);
            Assert.StartsWith("Progress: ", progress);
        }
    }
}

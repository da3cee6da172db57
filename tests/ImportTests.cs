/*
 * Tests of the import command as a whole, together with the helpers the other test classes use to
 * drive it. FamilyFolder records a folder in s_FamilyFolder. Import then runs the CreatePipes
 * command inside WithFamilyFolder, so the command finds that folder through the registry, and a
 * Dialogs script answers each window it opens. Answers builds the usual script: choose the file,
 * accept the insertion point, acknowledge completion. The facts build MRV files from SQL strings
 * such as FromCad, Pipe and Sprinkler, and check the elements, views, types, parameters and stored
 * entries the import leaves in the project.
 */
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
    public class ImportTests : LeavesNothing
    {
        /// <summary>
        /// Shared by every test: the most recent FamilyFolder call decides the folder the next
        /// Import passes. While it is null, WithFamilyFolder removes the registry value instead.
        /// </summary>
        static string s_FamilyFolder;

        // A family folder with blank placeholder families of these file names, where the next imports look for it.
        internal static string FamilyFolder(params string[] files)
        {
            // The path is a fresh name under Mrv.Folder, so LeavesNothing deletes it after the
            // test.
            string folder = Mrv.NewPath();
            Directory.CreateDirectory(folder);
            foreach (string file in files)
                File.WriteAllText(Path.Combine(folder, file), "");
            return s_FamilyFolder = folder;
        }

        // Runs with the importer's family folder value in Mono's registry set to 'folder' (none when null), then puts back the value found.
        internal static T WithFamilyFolder<T>(string folder, Func<T> run)
        {
            // CreateSubKey opens the key if it exists and creates it otherwise, so later GetValue
            // and SetValue calls always have a key.
            RegistryKey key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\M.E.P.CAD, Inc.\\MEPToRevit\\2015");
            // found is null when no value was set, and restoring null then deletes the value
            // again.
            object found = key.GetValue("FAMILYFOLDER");
            // Passing false to DeleteValue keeps a missing value from throwing.
            Action<object> set = value => { if (value == null) key.DeleteValue("FAMILYFOLDER", false); else key.SetValue("FAMILYFOLDER", value); };
            set(folder);
            try
            {
                return run();
            }
            finally
            {
                set(found);
            }
        }

        internal static Result Import(Document doc, Dialogs dialogs)
        {
            // The command reads the document through the application's active UIDocument, so one
            // is set on a fresh UIApplication.
            UIApplication uiApp = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) };
            string message = "";
            // Dialogs is disposed once the command has returned, whatever the result.
            using (dialogs)
                return WithFamilyFolder(s_FamilyFolder, () => new CreatePipes().Execute(new ExternalCommandData(uiApp), ref message, new ElementSet()));
        }

        // The user's answers: the file, the insertion point dialog (OK unless given), then what follows.
        static Dialogs Answers(string file, Action<Form> insertion, params object[] more)
        {
            // The script alternates between a dialog's expected text and the action taken on that
            // dialog. When no insertion action is given, the default simply clicks OK.
            return new Dialogs(new object[] { "Open", Dialogs.FileName(file, "Open"), "Insertion Point", insertion ?? Dialogs.Click("OK") }.Concat(more).ToArray());
        }

        internal static Dialogs Answers(string file)
        {
            // This is the script for an import expected to finish normally.
            return Answers(file, null, "Import Complete.", Dialogs.Click("OK"));
        }

        /// <summary>
        /// Without this row the file is refused (see
        /// AFileNotFromTheCadProgramOrWithoutAVersionIsNotImported).
        /// </summary>
        internal const string FromCad = "INSERT INTO IsFromZENSARIA VALUES (1);";

        /// <summary>
        /// The pipe is level at height 10, 0.1666667 ft (2 in) across, with colour 1, CPVC, in the
        /// Branch Line group. The EltId is the id other rows use to refer to it.
        /// </summary>
        internal static string Pipe(int id, double x1, double y1, double x2, double y2)
        {
            return "INSERT INTO Pipes (StartX, StartY, StartZ, EndX, EndY, EndZ, Diameter, EltId, ColorID, Material, PipeTypeGroup, Manuf) VALUES ("
                + x1 + ", " + y1 + ", 10, " + x2 + ", " + y2 + ", 10, 0.1666667, " + id + ", 1, 'CPVC', 'Branch Line', 'Allied');";
        }

        /// <summary>
        /// One Pendent.rfa sprinkler of type K5.6 at (5,5,9), with EltId 31 and radius 0.25 in.
        /// SprinklersNotesGridsAndSwayBraces swaps its last value, Symbol, from 2 to 130.
        /// </summary>
        const string Sprinkler = "INSERT INTO Sprinklers (LocationX, LocationY, LocationZ, Connect1, EltId, FamilyName, FamilyTypeName, Type, Manuf, Finish, Description, "
            + "RotationX, RotationY, RotationZ, Size, Radius, SymRadius, TotalLength, SINNumber, PartNo, NodeID, KFactor, OrificeSize, TempRating, Response, Coverage, "
            + "PressureClass, Symbol) VALUES (5, 5, 9, 0, 31, 'Pendent.rfa', 'K5.6', 'Pendent', 'Tyco', 'Chrome', 'TY-B', 0, 0, 0, '1/2', 0.25, 0.5, 3, 'TY315', 'P-1', 7, 5.6, "
            + "0.5, 155, 'Quick', 'Standard', '175', 2);";

        [Fact]
        public void WithoutTheFamilyFolderNothingIsImported()
        {
            string folder = FamilyFolder();
            // Deleting the folder leaves s_FamilyFolder naming a path that no longer exists.
            Directory.Delete(folder);
            // No Open answer is scripted, because the command stops at the missing-path message.
            Dialogs dialogs = new Dialogs("Missing path", Dialogs.Click("OK"));
            Assert.Equal(Result.Failed, Import(Scene.NewProject(), dialogs));
            // The one message shown must name the missing folder.
            Assert.Contains(folder, dialogs.Seen.Single());
        }

        [Fact]
        public void CancellingTheOpenDialogImportsNothing()
        {
            // An empty but existing folder gets the command past the folder check.
            FamilyFolder();
            Document doc = Scene.NewProject();
            int before = doc.Elements.Count();
            // Cancelling must leave the element count exactly as it was.
            Assert.Equal(Result.Cancelled, Import(doc, new Dialogs("Open", Dialogs.Click("Cancel"))));
            Assert.Equal(before, doc.Elements.Count());
        }

        [Fact]
        public void InsertionPointAndCreationOptionsFromTheDialog()
        {
            FamilyFolder("Pendent.rfa");
            string file = Mrv.Create(FromCad + Pipe(11, 0, 0, 10, 0) + Sprinkler);
            Document doc = Scene.NewProject();
            // The project's shared position is moved by 100 east and 50 north, so the two
            // insertion choices give different results.
            doc.ActiveProjectLocation.Position = new ProjectPosition(100, 50, 0, 0);
            Assert.Equal(Result.Succeeded, Import(doc, Answers(file)));
            // With the default insertion point, the file's coordinates are kept: the pipe starts
            // at X 0.
            Assert.Equal(0.0, ((LocationCurve)doc.Elements.OfType<Pipe>().Single().Location).Curve.GetEndPoint(0).X);
            Assert.NotEmpty(doc.Elements.OfType<FilledRegion>());

            doc = Scene.NewProject();
            doc.ActiveProjectLocation.Position = new ProjectPosition(100, 50, 0, 0);
            // An insertion action replaces Answers' default OK, so this action must click OK
            // itself.
            Assert.Equal(Result.Succeeded, Import(doc, Answers(file, f =>
            {
                ((RadioButton)Dialogs.Controls(f).First(c => c.Text == "Project origin")).Checked = true;
                ((CheckBox)Dialogs.Controls(f).First(c => c.Text == "Sprinkler plan symbols")).Checked = false;
                Dialogs.Click("OK")(f);
            }, "Import Complete.", Dialogs.Click("OK"))));
            XYZ start = ((LocationCurve)doc.Elements.OfType<Pipe>().Single().Location).Curve.GetEndPoint(0);
            // Inserting at the project origin moves the file by the negated position: (0,0)
            // becomes (-100,-50).
            Assert.Equal("-100 -50", start.X + " " + start.Y);
            // With the plan symbol option off, the sprinkler leaves neither filled regions nor
            // detail lines.
            Assert.Empty(doc.Elements.OfType<FilledRegion>());
            Assert.Empty(doc.Elements.OfType<DetailCurve>());
        }

        [Fact]
        public void AFileNotFromTheCadProgramOrWithoutAVersionIsNotImported()
        {
            FamilyFolder();
            Document doc = Scene.NewProject();
            int before = doc.Elements.Count();
            // A file without the FromCad row is refused with a message, yet the command reports
            // Succeeded and adds nothing.
            Dialogs dialogs = Answers(Mrv.Create(Pipe(11, 0, 0, 10, 0)), null, "not valid for this application", Dialogs.Click("OK"));
            Assert.Equal(Result.Succeeded, Import(doc, dialogs));
            Assert.Equal(before, doc.Elements.Count());

            // A file without tblVersion makes the command fail with a message naming that table.
            // No pipe is kept and no completion message appears.
            dialogs = Answers(Mrv.Create(FromCad + Pipe(11, 0, 0, 10, 0) + "DROP TABLE tblVersion;"), null, "tblVersion", Dialogs.Click("OK"));
            Assert.Equal(Result.Failed, Import(doc, dialogs));
            Assert.Empty(doc.Elements.OfType<Pipe>());
            Assert.DoesNotContain(dialogs.Seen, s => s.Contains("Import Complete."));
        }

        [Fact]
        public void EachImportHasItsOwnViewShowingOnlyWhatItBrought()
        {
            FamilyFolder();
            Document doc = Scene.NewProject();
            // This pipe exists before any import, so each import's view must hide it.
            Pipe existing = Scene.Pipe(doc, new XYZ(0, 0, 0), new XYZ(5, 0, 0), 0.1);
            // Colour 4 is pure blue. The grid line is named A, and the note reads MAIN RISER.
            string gridAndNote = "INSERT INTO Colors (ColorID, RVal, GVal, BVal) VALUES (4, 0, 0, 255); INSERT INTO ColumnLines VALUES (0, 0, 0, 0, 40, 0, 1, 'A', 3);"
                + "INSERT INTO Notes VALUES (1, 2, 0, 'MAIN RISER', 0.125, 1, 0, 0, 0, 1, 1, 2, 4);";
            Assert.Equal(Result.Succeeded, Import(doc, Answers(Mrv.Create(FromCad + Pipe(11, 0, 0, 10, 0) + gridAndNote))));
            View3D first = (View3D)doc.ActiveView;
            // Last picks the pipe the import just made; the existing pipe came first.
            Pipe firstPipe = doc.Elements.OfType<Pipe>().Last();
            Assert.StartsWith("Import from AutoSPRINK", first.Name);
            Assert.True(existing.IsHidden(first));
            Assert.False(firstPipe.IsHidden(first));

            // The second file repeats the same grid and note but has its own pipe.
            Assert.Equal(Result.Succeeded, Import(doc, Answers(Mrv.Create(FromCad + Pipe(12, 0, 5, 10, 5) + gridAndNote))));
            Pipe secondPipe = doc.Elements.OfType<Pipe>().Last();
            // Each import opens a view of its own, so the active view changes.
            Assert.NotSame(first, doc.ActiveView);
            Assert.True(secondPipe.IsHidden(first));
            Assert.True(firstPipe.IsHidden(doc.ActiveView));
            Assert.False(secondPipe.IsHidden(doc.ActiveView));
            // the second import's grid line and its note, in the colour of the file, by the types the first one made
            Assert.Equal("A A0", string.Join(" ", doc.Elements.OfType<Grid>().Select(g => g.Name)));
            Assert.Equal("1.5_00255", doc.Elements.OfType<TextNote>().Last().TextNoteType.Name);
        }

        [Fact]
        public void UnitsColoursContractorSheetLocationsAndStoredEntries()
        {
            FamilyFolder("Pendent.rfa");
            string file = Mrv.Create(FromCad + Pipe(11, 0, 0, 10, 0) + Sprinkler
                + "INSERT INTO isMetric VALUES (1); INSERT INTO Colors (ColorID, RVal, GVal, BVal) VALUES (1, 200, 10, 10);"
                + "INSERT INTO ContractorInfo (CompanyName, ContractorName, Phone, Extension, URL) VALUES ('Acme Fire', 'J. Smith', '555', '12', 'acme.test');"
                + "INSERT INTO DetailSheetLocs VALUES (11, 'FP-101'); INSERT INTO tblMEPDBElts VALUES (11, 1204, 3);");
            Document doc = Scene.NewProject();

            Assert.Equal(Result.Succeeded, Import(doc, Answers(file)));

            // The isMetric row switches the project's display units to metric.
            Assert.Equal(DisplayUnit.METRIC, doc.DisplayUnitSystem);
            // The material name is built from colour 1's values, 200 10 10.
            Material red = doc.Elements.OfType<Material>().Single(m => m.Name == "MEP-200_10_10");
            Assert.Equal("200 10 10", red.Color.Red + " " + red.Color.Green + " " + red.Color.Blue);
            Pipe pipe = doc.Elements.OfType<Pipe>().Single();
            // DetailSheetLocs is keyed by EltId, so 11 reaches the pipe with that id.
            Assert.Equal("FP-101", pipe.LookupParameter("Detail Sheet Location").AsString());
            // The pipe group from the Pipe row appears in a material name.
            Assert.Contains("Branch Line", doc.Elements.OfType<Material>().Select(m => m.Name).First(n => n.StartsWith("MEP Branch")));
            FamilyInstance sprinkler = doc.Elements.OfType<FamilyInstance>().Single(f => f.Symbol.Family.Name == "Pendent");
            // The phone is stored with its extension after an "x": 555 x12.
            Assert.Equal("Acme Fire|J. Smith|555 x12", sprinkler.LookupParameter("Contractor Company").AsString() + "|"
                + sprinkler.LookupParameter("Contractor Name").AsString() + "|" + sprinkler.LookupParameter("Phone").AsString());
            Assert.Equal("acme.test", sprinkler.Symbol.LookupParameter("URL").AsString());
            // The tblMEPDBElts row for EltId 11 is kept on the pipe as an extensible storage
            // entity of the exporter's schema.
            var entry = pipe.GetEntity(MepRevitExport.ExportToZENSARIA.GetDBSchema());
            Assert.Equal("11 1204 3", entry.Get<int>("EltId") + " " + entry.Get<int>("DBCode") + " " + entry.Get<int>("DBSize"));
        }

        // A shared parameter file of the user's own, with the pipe parameters only: those are bound all the same.
        [Fact]
        public void ASharedParameterFileWithoutTheFittingGroups()
        {
            FamilyFolder();
            string shared = Mrv.NewPath(".txt");
            // A tab-separated shared parameter file with one group (3, Pipes) and a single text
            // parameter, Detail Sheet Location, in that group.
            File.WriteAllText(shared, "*META\tVERSION\tMINVERSION\nMETA\t2\t1\n*GROUP\tID\tNAME\nGROUP\t3\tPipes\n"
                + "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\n"
                + "PARAM\t6bf7b957-ae40-4ff8-9a51-fc1b00e33b71\tDetail Sheet Location\tTEXT\t\t3\t1\t\t1\n");
            // The Application carries the user's own shared parameter file into the new project.
            Document doc = Scene.NewProject(new Application { SharedParametersFilename = shared });

            Assert.Equal(Result.Succeeded, Import(doc, Answers(Mrv.Create(FromCad + Pipe(11, 0, 0, 10, 0) + "INSERT INTO DetailSheetLocs VALUES (11, 'FP-101');"))));

            Assert.Equal("FP-101", doc.Elements.OfType<Pipe>().Single().LookupParameter("Detail Sheet Location").AsString());
        }

        [Fact]
        public void PipesSuppliesCurvePipesAndFlexDrops()
        {
            // The cap family is loaded before the import, with part type 9 and a single connector
            // at its origin facing +X.
            FamilyFolder("MEP - Supply.rfa");
            Document doc = Scene.NewProject();
            Scene.Family(doc, "MEP - Cap - Generic", 9, 0, 0.05, new XYZ(1, 0, 0));
            // Pipes 11 and 12 meet at (10,0,10). Vertex row 42 belongs to no curve pipe. Drops 51
            // and 52 have three and two vertices.
            string file = Mrv.Create(FromCad + Pipe(11, 0, 0, 10, 0) + Pipe(12, 10, 0, 20, 0)
                + "INSERT INTO Supplies VALUES (0, 0, 0, 21, 11, 65, 50, 500, 250, 6);"
                + "INSERT INTO CurvePipes VALUES (20, 0, 10, 30, 0, 10, 1, 41, 'Flexhead', 'Flexhead 1in', NULL, 'Braided', NULL, NULL, 1.3, 1.0);"
                + "INSERT INTO CurvePipeVertices VALUES (41, 20, 0, 10), (41, 25, 2, 10), (41, 30, 0, 10), (42, 99, 99, 99);"
                + "INSERT INTO FlexDrops VALUES (51, 0, 0, 'Flexhead Drop', 0.5, 0.6), (52, 0, 0, 'Flexhead Drop', 0.5, 0.6);"
                + "INSERT INTO FlexDropVerts VALUES (51, 1, 40, 0, 10), (51, 2, 40, 0, 5), (51, 3, 42, 0, 5), (52, 4, 50, 0, 10), (52, 5, 48, 0, 10);");

            Assert.Equal(Result.Succeeded, Import(doc, Answers(file)));

            Pipe p1 = doc.Elements.OfType<Pipe>().First(), p2 = doc.Elements.OfType<Pipe>().Last();
            // Imported pipes get a pipe type of their own, carrying the file's manufacturer.
            Assert.Equal("AutoSPRINK Pipe", p1.PipeType.Name);
            Assert.Equal("Allied", p1.PipeType.LookupParameter("Manufacturer").AsString());
            Segment segment = (Segment)doc.GetElement(p1.LookupParameter("Pipe Segment").AsElementId());
            // The segment is named from the pipe group and the material.
            Assert.Equal("MEP Branch Line CPVC - CPVC", segment.Name);
            // The segment's size list must contain the file's diameter, so the pipe can take it.
            Assert.Contains(segment.GetSizes(), s => Math.Abs(s.NominalDiameter - 0.1666667) < 1e-6);
            Assert.Equal(0.1666667, p1.Diameter, 6);
            // The connector at X 10 is pipe 11's end, and its only reference is pipe 12.
            Connector end = Scene.ConnectorSet(p1).Cast<Connector>().First(c => c.Origin.X == 10);
            Assert.Same(p2, end.AllRefs.Cast<Connector>().Single().Owner);

            FamilyInstance supply = doc.Elements.OfType<FamilyInstance>().Single(f => f.Symbol.Family.Name == "MEP - Supply");
            // Static Pressure takes the supply row's 65 unchanged.
            Assert.Equal(65.0, supply.LookupParameter("Static Pressure").AsDouble());
            Assert.Equal(0.5, supply.LookupParameter("Radius").AsDouble(), 6);

            FlexPipe curve = doc.Elements.OfType<FlexPipe>().First();
            // Only vertices of curve 41 are used, in order: X 20, 25, 30.
            Assert.Equal("20 25 30", string.Join(" ", curve.FlexPoints.Select(p => p.X)));
            Assert.Equal("Flexhead 1in", curve.FlexPipeType.Name);
            // two drops of a flex type the project did not have, each through its own vertices
            FlexPipe[] drops = doc.Elements.OfType<FlexPipe>().Where(f => f.FlexPipeType.Name == "Flexhead Drop").ToArray();
            // Each drop follows only its own vertices: 51 runs through X 40, 40, 42, and 52
            // through its two points.
            Assert.Equal("40 40 42 | 50,0,10 48,0,10", string.Join(" ", drops[0].FlexPoints.Select(p => p.X)) + " | " + string.Join(" ", drops[1].FlexPoints.Select(p => p.X + "," + p.Y + "," + p.Z)));
            Assert.Equal(1.0 / 12, drops[0].Diameter, 6);
        }

        [Fact]
        public void SprinklersNotesGridsAndSwayBraces()
        {
            FamilyFolder("Pendent.rfa", "MEP - Sway Brace - Lateral.rfa", "MEP - Sway Brace - Longitudinal.rfa");
            string file = Mrv.Create(FromCad + Sprinkler.Replace("'175', 2)", "'175', 130)")
                + "INSERT INTO Colors (ColorID, RVal, GVal, BVal) VALUES (4, 0, 0, 255);"
                + "INSERT INTO Notes VALUES (1, 2, 0, 'MAIN RISER', 0.125, 1, 0, 0, 0, 1, 1, 2, 4);"
                + "INSERT INTO ColumnLines VALUES (0, 0, 0, 0, 40, 0, 1, 'A', 3);"
                + "INSERT INTO SwayBraces VALUES (0, 0, 10, 0, 3, 13, 1.0, 2.0, 0, 61, 'SB-1', 'Lateral'), (0, 0, 10, 0, -3, 13, 1.0, 2.0, 0, 62, 'SB-2', 'Lateral'),"
                + " (0, 0, 10, -3, 0, 13, 1.0, 2.0, 0, 63, 'SB-3', 'Longitudinal');");
            Document doc = Scene.NewProject();

            Assert.Equal(Result.Succeeded, Import(doc, Answers(file)));

            FamilyInstance sprinkler = doc.Elements.OfType<FamilyInstance>().Single(f => f.Symbol.Family.Name == "Pendent");
            Assert.Equal("K5.6", sprinkler.Symbol.Name);
            Assert.Equal("Tyco|TY315|7", sprinkler.Symbol.LookupParameter("Manufacturer").AsString() + "|"
                + sprinkler.LookupParameter("SIN No").AsString() + "|" + sprinkler.LookupParameter("Node ID").AsDouble());
            Assert.Equal(0.25 / 12, sprinkler.Symbol.LookupParameter("Radius").AsDouble(), 6);
            // The plan symbol's filled regions belong to the Level 1 view.
            Assert.NotEmpty(doc.Elements.OfType<FilledRegion>().Where(r => r.OwnerViewId == doc.Elements.First(v => v.Name == "Level 1" && v is Autodesk.Revit.DB.View).Id));
            // the symbol's filled circle and filled inner triangle, each a closed boundary
            Assert.Contains(doc.Elements.OfType<FilledRegion>(), r => r.Boundaries.Single().Count() == 3);

            TextNote note = doc.Elements.OfType<TextNote>().Single();
            Assert.Equal("MAIN RISER", note.Text);
            Assert.Equal("1.5_00255", note.TextNoteType.Name);
            Assert.Equal(1.5 / 12, note.TextNoteType.LookupParameter("Text Size").AsDouble(), 6);
            // Revit stores a colour as red + green·256 + blue·65536, so pure blue is 255 << 16.
            Assert.Equal(255 << 16, note.TextNoteType.LookupParameter("Color").AsInteger());

            Grid grid = doc.Elements.OfType<Grid>().Single();
            Assert.Equal("A", grid.Name);
            // Both ends of the grid type show a bubble.
            Assert.Equal("1 1", grid.GridType.get_Parameter(BuiltInParameter.GRID_BUBBLE_END_1).AsInteger() + " "
                + grid.GridType.get_Parameter(BuiltInParameter.GRID_BUBBLE_END_2).AsInteger());

            FamilyInstance brace = doc.Elements.OfType<FamilyInstance>().First(f => f.Symbol.Family.Name == "MEP - Sway Brace - Lateral");
            Assert.Equal(0.5, brace.LookupParameter("BraceRad").AsDouble());
            // The expected length is √(9 + 6.25) ≈ 3.905.
            Assert.Equal(Math.Sqrt(9 + 2.5 * 2.5), brace.LookupParameter("BraceLength").AsDouble(), 6);
            // each brace turned toward its end: a lateral family points to -X, a longitudinal one to +Y
            var pointing = doc.Elements.OfType<FamilyInstance>().Where(f => f.Symbol.Family.Name.StartsWith("MEP - Sway Brace")).Select(f =>
                f.Symbol.Family.Name.EndsWith("Lateral") ? f.GetTransform().BasisX.Negate() : f.GetTransform().BasisY);
            // Adding 0 after rounding turns -0 into 0, so no "-0" appears in the joined string.
            Assert.Equal("0 1|0 -1|-1 0", string.Join("|", pointing.Select(v => Math.Round(v.X, 6) + 0 + " " + (Math.Round(v.Y, 6) + 0))));
        }

        [Fact]
        public void CancelInTheProgressDialogKeepsNothing()
        {
            FamilyFolder();
            Document doc = Scene.NewProject();
            Autodesk.Revit.DB.View view = doc.ActiveView;
            int before = doc.Elements.Count();
            // 400 pipe rows, each from (0,i,10) to (10,i,10) with EltId i.
            string file = Mrv.Create(FromCad + string.Concat(Enumerable.Range(1, 400).Select(i => Pipe(i, 0, i, 10, i))));
            string progress = null;

            // The progress dialog is answered by reading its only label and then clicking Cancel.
            // After that, "Import Cancelled." is acknowledged.
            Result result = Import(doc, Answers(file, null, "Importing: Pipe", (Action<Form>)(f =>
            {
                progress = Dialogs.Controls(f).OfType<Label>().Single().Text;
                Dialogs.Click("Cancel")(f);
            }), "Import Cancelled.", Dialogs.Click("OK")));

            Assert.Equal(Result.Cancelled, result);
            Assert.StartsWith("Progress: ", progress);
            // Cancelling keeps none of the created elements, not even the import's view.
            Assert.Equal(before, doc.Elements.Count());
            // The view active before the import is still active.
            Assert.Same(view, doc.ActiveView);
        }
    }
}

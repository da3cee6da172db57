/*
 * Checks how the export writes everything that is not a pipe run. Each test builds a project
 * through Scene, runs the whole external command through the local Export helper with the default
 * dialog answers, and then queries the written file with Mrv.Row and Mrv.Scalar; Row joins a row's
 * columns with "|". Grid lines are expected in ColumnLines; tags, room tags, text notes and
 * dimensions in Notes; sprinklers in Sprinklers and tblMEPDBElts; other element geometry in
 * Triangles, Lines and Arcs. Elements of linked models are expected in the usual tables, placed
 * through their link transforms.
 */
using System;
using System.IO;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using MepRevitExport;
using Xunit;
using Application = Autodesk.Revit.ApplicationServices.Application;

namespace Tests
{
    // The export of what is not piping: grid lines, annotations, sprinklers, the other geometry, linked models.
    public class ExportModelTests : LeavesNothing
    {
        /// <summary>
        /// Makes a fresh output path, runs the command with every dialog answered OK, and fails the
        /// test at once unless the command reports Succeeded, so each caller can query the returned
        /// path directly.
        /// </summary>
        static string Export(Document doc)
        {
            string file = ExportTests.NewFile();
            Assert.Equal(Result.Succeeded, ExportTests.Export(doc, ExportTests.Answers(file)));
            return file;
        }

        /// <summary>
        /// Looks up the project's category object for a built-in category; the tests set it on the
        /// elements they add because the expected tables and layer names follow the category.
        /// </summary>
        static Category Category(Document doc, BuiltInCategory c) { return doc.Settings.Categories.get_Item(c); }

        // An instance of a generic model family whose type has this name.
        static FamilyInstance Generic(Document doc, string name)
        {
            FamilySymbol symbol = Scene.Family(doc, name, 0, 0, 0);
            // The type name is what a tag without its own text is expected to show, as "Riser Box"
            // in TagsTextNotesAndDimensionsBecomeNotes.
            symbol.Name = name;
            // Family and type both get the generic model category, which together with the level
            // below gives the expected "Level 1\Generic Models" layer.
            symbol.Family.Category = symbol.Category = Category(doc, BuiltInCategory.OST_GenericModel);
            symbol.AnswersAnyParameter = false;
            FamilyInstance fi = doc.Create.NewFamilyInstance(XYZ.Zero, symbol, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
            fi.LevelId = Scene.Level(doc, "Level 1").Id;
            return fi;
        }

        [Fact]
        public void GridLinesWithTheirBubbles()
        {
            Document doc = Scene.NewProject();
            // The expected row is the start (0,0,0) and end (0,30,0) of this line, then the grid's
            // element id and its name "B", followed by 1.
            Grid grid = doc.Create.NewGrid(Line.CreateBound(new XYZ(0, 0, 0), new XYZ(0, 30, 0)));
            grid.Name = "B";

            string file = Export(doc);

            Assert.Equal("0|0|0|0|30|0|" + grid.Id + "|B|1", Mrv.Row(file, "SELECT * FROM ColumnLines"));
        }

        [Fact]
        public void TagsTextNotesAndDimensionsBecomeNotes()
        {
            Document doc = Scene.NewProject();
            Pipe pipe = Scene.Pipe(doc, new XYZ(0, 0, 0), new XYZ(5, 0, 0), 0.1);
            Level level = Scene.Level(doc, "Level 1");
            // This pipe tag carries its own TagText, so "2\" CM" is the note expected at y = 1.
            doc.AddElement(new IndependentTag { Category = Category(doc, BuiltInCategory.OST_PipeTags), TagText = "2\" CM", TaggedLocalElementId = pipe.Id,
                TagHeadPosition = new XYZ(2, 1, 0), Location = new LocationPoint(new XYZ(2, 1, 0)) });
            FamilyInstance box = Generic(doc, "Riser Box");
            // This tag has no TagText, so the note expected at y = 4 is the tagged box's type
            // name, "Riser Box".
            doc.AddElement(new IndependentTag { Category = Category(doc, BuiltInCategory.OST_GenericModelTags), TaggedLocalElementId = box.Id,
                TagHeadPosition = new XYZ(4, 4, 0), Location = new LocationPoint(new XYZ(4, 4, 0)) });
            // the tag of an element of a linked model, which the project does not hold
            doc.AddElement(new IndependentTag { Category = Category(doc, BuiltInCategory.OST_GenericModelTags), TagText = "Linked Box",
                TagHeadPosition = new XYZ(4, 6, 0), Location = new LocationPoint(new XYZ(4, 6, 0)) });
            Room room = doc.AddElement(new Room { Name = "Office", Number = "101" });
            // A room tag is expected as the room's name and number: "Office", a space, a line
            // break, then "101".
            doc.AddElement(new RoomTag { Room = room, Category = Category(doc, BuiltInCategory.OST_RoomTags), Location = new LocationPoint(new XYZ(8, 8, 0)) });
            // The expected row is the location (1,2,0), the text, height 0.01, the base direction
            // (0,1,0) as the vector, HALIGN 2 and VALIGN 0 for right and top alignment, and width
            // 0.5.
            doc.AddElement(new TextNote { Text = "SEE DETAIL 3", Coord = new XYZ(1, 2, 0), Height = 0.01, Width = 0.5, BaseDirection = new XYZ(0, 1, 0),
                Align = TextAlignFlags.TEF_ALIGN_RIGHT | TextAlignFlags.TEF_ALIGN_TOP, TextNoteType = doc.Elements.OfType<TextNoteType>().First(),
                Category = Category(doc, BuiltInCategory.OST_TextNotes) });
            // A dimension's note is its ValueString, expected at the start of its curve, (0,-2,0).
            doc.AddElement(new Dimension { References = new ReferenceArray(3), Curve = Line.CreateBound(new XYZ(0, -2, 0), new XYZ(10, -2, 0)),
                ValueString = "5' - 0\"", Category = Category(doc, BuiltInCategory.OST_Dimensions) });

            string file = Export(doc);

            // Each note is picked out by the distinct y coordinate at which its tag or text was
            // placed.
            Assert.Equal("2\" CM", Mrv.Scalar(file, "SELECT AnnNote FROM Notes WHERE LocationY = 1"));
            Assert.Equal("Riser Box", Mrv.Scalar(file, "SELECT AnnNote FROM Notes WHERE LocationY = 4"));
            Assert.Equal("Linked Box", Mrv.Scalar(file, "SELECT AnnNote FROM Notes WHERE LocationY = 6"));
            Assert.Equal("Office \n101", Mrv.Scalar(file, "SELECT AnnNote FROM Notes WHERE LocationY = 8"));
            Assert.Equal("1|2|0|SEE DETAIL 3|0.01|0|1|0|2|0|0.5", Mrv.Row(file, "SELECT LocationX, LocationY, LocationZ, AnnNote, AnnHeight, VectorX, VectorY, VectorZ, HALIGN, VALIGN, TextWidth FROM Notes WHERE LocationY = 2"));
            Assert.Equal("0|-2|0|5' - 0\"", Mrv.Row(file, "SELECT LocationX, LocationY, LocationZ, AnnNote FROM Notes WHERE LocationY = -2"));
        }

        [Fact]
        public void SprinklersWithTheirDataAndStoredEntries()
        {
            Document doc = Scene.NewProject();
            Pipe pipe = Scene.Pipe(doc, new XYZ(0, 0, 10), new XYZ(5, 0, 10), 0.1);
            Family family = doc.AddElement(new Family { Name = "Pendent", Category = Category(doc, BuiltInCategory.OST_Sprinklers) });
            FamilySymbol symbol = doc.AddElement(new FamilySymbol { Name = "K5.6", Family = family, Category = family.Category });
            // The connector template sits 0.25 above the family origin, so with the instance at z
            // 9.75 it lands at (5,0,10), the pipe end it is joined to below.
            symbol.ConnectorTemplates.Add(new Connector(new XYZ(0, 0, 0.25), new XYZ(0, 0, 1), 0.02));
            // K-Factor and Response are type parameters while Description is set on the instance,
            // so the expected row needs values from both.
            symbol.AddParameter(new Parameter("K-Factor", StorageType.Double, 5.6));
            symbol.AddParameter(new Parameter("Response", StorageType.Integer, 1));
            FamilyInstance sprinkler = doc.Create.NewFamilyInstance(new XYZ(5, 0, 9.75), symbol, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
            sprinkler.AddParameter(new Parameter("Description", StorageType.String, "Quick response pendent"));
            Connector top = Scene.ConnectorSet(sprinkler).Cast<Connector>().Single();
            // The sprinkler's only connector is joined to the pipe's last connector; the test
            // expects the pipe's id back in Connect1.
            top.ConnectTo(Scene.ConnectorSet(pipe).Cast<Connector>().Last());
            // The last two values are expected back as DbCode 77 and DbSize 1 in tblMEPDBElts,
            // keyed by the sprinkler's id.
            Scene.StoreEntry(sprinkler, 9, 77, 1);

            string file = Export(doc);

            string where = " FROM Sprinklers WHERE EltId = " + sprinkler.Id;
            // The integer Response of 1 is expected as the text "Quick", and KFactor as the type's
            // 5.6.
            Assert.Equal("5|0|9.75|Quick response pendent|5.6|Quick", Mrv.Row(file, "SELECT LocationX, LocationY, LocationZ, Description, KFactor, Response" + where));
            // The layer is found by matching the row's LayerID to the Layers rowid; its name is
            // the level, a backslash, then the category.
            Assert.Equal("Level 1\\Sprinklers", Mrv.Scalar(file, "SELECT LayerName FROM Layers WHERE rowid = (SELECT LayerID" + where + ")"));
            Assert.Equal(pipe.Id.IntegerValue, Convert.ToInt32(Mrv.Scalar(file, "SELECT Connect1" + where)));
            Assert.Equal(sprinkler.Id + "|77|1", Mrv.Row(file, "SELECT EltId, DbCode, DbSize FROM tblMEPDBElts"));
        }

        [Fact]
        public void OtherElementsAsTrianglesLinesAndArcsOnce()
        {
            Document doc = Scene.NewProject();
            // The project position (east 100, north 50, elevation 3, no angle) is expected back as
            // the start of the line row with EltId -3.
            doc.ActiveProjectLocation.Position = new ProjectPosition(100, 50, 3, 0);
            Material red = doc.AddElement(new Material { Name = "Red", Color = new Color(200, 0, 0) });
            GraphicsStyle style = doc.AddElement(new GraphicsStyle { Name = "Medium Lines" });
            FamilyInstance box = Generic(doc, "Box");
            XYZ a = new XYZ(0, 0, 0), b = new XYZ(1, 0, 0), c = new XYZ(1, 1, 0);
            // The box gets one red triangle a, b, c, a straight edge from a to c, and below a
            // styled arc.
            box.Geometry.Add(new Solid(new[] { new Face(new[] { new[] { a, b, c } }, red.Id) }));
            box.Geometry.Add(new Line[] { Line.CreateBound(a, c) }[0]);
            // Arc.Create takes two ends and a point on the arc; (2,0), (0,2) and (√2,√2) all lie
            // on the circle of radius 2 about the origin, so the expected centre is (0,0,0) and
            // the radius 2.
            Arc arc = Arc.Create(new XYZ(2, 0, 0), new XYZ(0, 2, 0), new XYZ(Math.Sqrt(2), Math.Sqrt(2), 0));
            arc.GraphicsStyleId = style.Id;
            box.Geometry.Add(arc);
            Pipe pipe = Scene.Pipe(doc, new XYZ(0, 5, 0), new XYZ(5, 5, 0), 0.1);
            // The pipe gets the same red solid, but the assertions below expect no triangles owned
            // by it.
            pipe.Geometry.Add(new Solid(new[] { new Face(new[] { new[] { a, b, c } }, red.Id) }));
            // a wall takes the colour of its type's layer material, whatever its faces say
            Material blue = doc.AddElement(new Material { Name = "Blue", Color = new Color(0, 0, 200) });
            WallType wallType = doc.AddElement(new WallType { Name = "Generic - 8\"" });
            wallType.SetCompoundStructure(CompoundStructure.CreateSimpleCompoundStructure(new[] { new CompoundStructureLayer(0.5, MaterialFunctionAssignment.Structure, blue.Id) }));
            Wall wall = doc.AddElement(new Wall { WallType = wallType, Category = Category(doc, BuiltInCategory.OST_Walls), LevelId = box.LevelId });
            wall.Geometry.Add(new Solid(new[] { new Face(new[] { new[] { a, b, c } }, red.Id) }));

            string file = Export(doc);

            string where = " WHERE ParentID = ";
            // With the wall excluded, the box is the only expected owner of triangles, so the
            // pipe's solid adds none.
            Assert.Equal(box.Id + "|Level 1\\Generic Models", Mrv.Row(file, "SELECT ParentID, LayerName FROM TriangleDetails, Layers WHERE Layers.rowid = LayerID AND ParentID <> " + wall.Id));
            // A Triangles row holds the corners a, b, c as nine coordinates, then the parent id.
            Assert.Equal("0|0|0|1|0|0|1|1|0|" + box.Id, Mrv.Row(file, "SELECT * FROM Triangles" + where + box.Id));
            Assert.Equal("200|0|0", Mrv.Row(file, "SELECT RVal, GVal, BVal FROM Colors WHERE ColorID = (SELECT ColorID FROM TriangleDetails" + where + box.Id + ")"));
            Assert.Equal("0|0|200", Mrv.Row(file, "SELECT RVal, GVal, BVal FROM Colors WHERE ColorID = (SELECT ColorID FROM TriangleDetails" + where + wall.Id + ")"));
            Assert.Equal("0|0|0|1|1|0", Mrv.Row(file, "SELECT StartX, StartY, StartZ, EndX, EndY, EndZ FROM Lines WHERE EltId = " + box.Id));
            Assert.Equal("100|50|3", Mrv.Row(file, "SELECT StartX, StartY, StartZ FROM Lines WHERE EltId = -3"));
            // Rounding to six places absorbs the error of recovering the centre and radius through
            // √2.
            Assert.Equal("0|0|0|2", Mrv.Row(file, "SELECT ROUND(CenterX, 6), ROUND(CenterY, 6), CenterZ, ROUND(Radius, 6) FROM Arcs WHERE EltId = " + box.Id));
        }

        // A linked model placed twice, turned a quarter turn and moved, with its fittings and a model linked in it.
        [Fact]
        public void LinkedModelsAreExportedThroughTheirTransformsOnce()
        {
            Application app = new Application();
            Document doc = Scene.NewProject(app);
            Document linked = Scene.NewProject(app, "Linked.rvt"), nested = Scene.NewProject(app, "Nested.rvt");
            linked.ActiveView = nested.ActiveView = null;
            Scene.Pipe(linked, new XYZ(0, 0, 0), new XYZ(5, 0, 0), 0.1);
            Scene.Fitting(linked, "Elbow", 5, new XYZ(10, 0, 0), 0.05, new XYZ(-1, 0, 0), new XYZ(0, 1, 0));
            Scene.Fitting(linked, "Valve", 20, new XYZ(20, 0, 0), 0.05, new XYZ(-1, 0, 0), new XYZ(1, 0, 0));
            Scene.Pipe(nested, new XYZ(0, 0, 0), new XYZ(2, 0, 0), 0.1);
            // The arc runs from (2,0) through (0,2) to (0,-2) on the circle of radius 2 about the
            // origin, a sweep of 3π/2 ≈ 4.712389, checked at the end.
            Arc arc = Arc.Create(new XYZ(2, 0, 0), new XYZ(0, -2, 0), new XYZ(0, 2, 0));
            arc.GraphicsStyleId = linked.AddElement(new GraphicsStyle { Name = "Medium Lines" }).Id;
            Generic(linked, "Ring").Geometry.Add(arc);
            // The nested model sits 30 along y inside the linked model, so its pipe has to pass
            // through both transforms.
            linked.AddElement(new RevitLinkInstance { LinkDocument = nested, Transform = Transform.CreateTranslation(new XYZ(0, 30, 0)),
                Category = Category(linked, BuiltInCategory.OST_RvtLinks) });
            // A quarter turn about Z maps (x, y) to (-y, x); setting Origin afterwards adds (100,
            // 0, 0) to every mapped point.
            Transform turned = Transform.CreateRotationAtPoint(XYZ.BasisZ, Math.PI / 2, XYZ.Zero);
            turned.Origin = new XYZ(100, 0, 0);
            // Both instances share the linked document and transform, yet three pipes are expected
            // in total: the host's, the linked one and the nested one, each once.
            for (int i = 0; i < 2; i++)
                doc.AddElement(new RevitLinkInstance { LinkDocument = linked, Transform = turned, Category = Category(doc, BuiltInCategory.OST_RvtLinks) });
            Scene.Pipe(doc, new XYZ(0, 10, 0), new XYZ(5, 10, 0), 0.1);

            string file = Export(doc);

            // Rounding to six places hides rotation error, and adding 0 turns a rounded negative
            // zero into 0 so the joined text matches.
            string ends = "SELECT ROUND(StartX, 6) + 0, ROUND(StartY, 6) + 0, ROUND(EndX, 6) + 0, ROUND(EndY, 6) + 0 FROM Pipes WHERE ";
            Assert.Equal(3L, Convert.ToInt64(Mrv.Scalar(file, "SELECT COUNT(*) FROM Pipes")));
            // The linked pipe (0,0)-(5,0) turns to (0,0)-(0,5) and moves to (100,0)-(100,5).
            Assert.Equal("100|0|100|5", Mrv.Row(file, ends + "StartX > 90"));
            // The nested pipe (0,0)-(2,0) moves to (0,30)-(2,30), turns to (-30,0)-(-30,2) and
            // lands at (70,0)-(70,2).
            Assert.Equal("70|0|70|2", Mrv.Row(file, ends + "StartX BETWEEN 60 AND 80"));
            // The elbow at (10,0) turns to (0,10) and then moves to (100,10).
            Assert.Equal("100|10", Mrv.Row(file, "SELECT ROUND(LocationX, 6) + 0, ROUND(LocationY, 6) + 0 FROM Elbows"));
            // The valve at (20,0) ends at (100,20), and its X basis (1,0,0) turns to (0,1,0).
            Assert.Equal("100|20|0|1", Mrv.Row(file, "SELECT ROUND(LocationX, 6) + 0, ROUND(LocationY, 6) + 0, ROUND(BasisXx, 6) + 0, ROUND(BasisXy, 6) + 0 FROM Valves"));
            // the arc turned with its model: its centre, start direction and normal, and its sweep of three quarters
            Assert.Equal("100|0|0|1|0|0|0|1|4.712389", Mrv.Row(file, "SELECT ROUND(CenterX, 6) + 0, ROUND(CenterY, 6) + 0, ROUND(XDirX, 6) + 0, ROUND(XDirY, 6) + 0, "
                + "ROUND(XDirZ, 6) + 0, ROUND(NormalX, 6) + 0, ROUND(NormalY, 6) + 0, ROUND(NormalZ, 6) + 0, ROUND(Period, 6) FROM Arcs"));
        }
    }
}

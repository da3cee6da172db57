/*
 * Tests that importing an MRV file through the pipe-creation command turns each fitting table's
 * rows, and the pipe outlet rows, into family instances that carry the file's family, type, sizes,
 * manufacturer, colour and contractor data. Each test first records a family folder of placeholder
 * files, which ImportTests.Import then hands to the command. It builds a project and writes the
 * MRV file through Mrv. It then runs the import with scripted dialog answers and reads the
 * resulting elements back. The outlet test also exports the project and queries the exported file.
 */
using System;
using System.IO;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Through LeavesNothing, xUnit disposes each test instance after its test, which deletes
    /// Mrv.Folder and with it every family folder and MRV file the test wrote.
    /// </summary>
    public class ImportFittingTests : LeavesNothing
    {
        // Each fitting kind: a row whose family file is missing is skipped; the next row becomes an instance of its
        // family and type, where the row puts it, with its sizes and data, its colour and the contractor's details,
        // connected to the pipe its Connect1 column names. The family's connector faces the pipe once the family is
        // turned as its kind is (elbows half a turn, pumps a quarter); elbows have a second one; hangers, and a cap of
        // a family without connectors, have none.
        [Theory]
        [InlineData("Elbows", "NomRad1", 2.0, 1, 0)]
        [InlineData("Caps", "Nominal Radius", 2.0, -1, 0)]
        [InlineData("Caps", "Nominal Radius", 2.0, 0, 0)]
        [InlineData("Tees", "Nominal Radius 1", 2.0, -1, 0)]
        [InlineData("FDC", "OutletNomRad", 2.0, -1, 0)]
        [InlineData("Bushing", "Nominal Radius 1", 2.0, -1, 0)]
        [InlineData("Cross", "Nominal Radius 1", 2.0, -1, 0)]
        [InlineData("Flange", "Nominal Radius", 2.0, -1, 0)]
        [InlineData("MechCross", "Ring Width Half", 1.0, -1, 0)]
        [InlineData("MechTee", "Ring Width Half", 1.0, -1, 0)]
        [InlineData("ReducerAdapters", "Nominal Radius 1", 2.0, -1, 0)]
        [InlineData("Saddles", "Ring Width Half", 1.0, -1, 0)]
        [InlineData("Unions", "Nominal Radius 1", 2.0, -1, 0)]
        [InlineData("Valves", "Nominal Radius 1", 2.0, -1, 0)]
        [InlineData("FlowDevice", "Outlet Nominal Radius", 2.0, -1, 0)]
        [InlineData("Hangers", "CrossMemberRad", 2.0, 0, 0)]
        [InlineData("Hoses", "Nominal Radius", 2.0, -1, 0)]
        [InlineData("Nozzles", "Spray Start Radius", 2.0, -1, 0)]
        [InlineData("Strainers", "Strainer Length 1", 2.0, -1, 0)]
        [InlineData("Hydrants", "Hydrant Top Height", 2.0, -1, 0)]
        [InlineData("Pumps", "Run1OffsetZ", 2.0, 0, 1)]
        [InlineData("Couplings", "Nominal Radius", 2.0, -1, 0)]
        public void EachKindOfFitting(string table, string sizeParameter, double inches, double connectorX, double connectorZ)
        {
            // The folder holds Fitting.rfa but not Missing.rfa, which is why the import skips the
            // first row of the table.
            ImportTests.FamilyFolder("Fitting.rfa");
            Document doc = Scene.NewProject();
            // When both connector coordinates are zero (one Caps row and the Hangers row), no
            // family is loaded beforehand and the connection check at the end is skipped.
            // Otherwise a Standard type gets a connector one inch (1/12 ft) from its origin,
            // facing the given way, and elbows get a second one facing +Y.
            if (connectorX != 0 || connectorZ != 0)
                Scene.Family(doc, "Fitting", 0, 0, 1.0 / 12, new[] { new XYZ(connectorX, 0, connectorZ), new XYZ(0, 1, 0) }.Take(table == "Elbows" ? 2 : 1).ToArray());
            // Colour 1 is later found as the material MEP-200_30_30. Pipe 1 runs from (0,0,10) to
            // (10,0,10), so the fitting placed at (10,0,10) sits on its end.
            string file = Mrv.Create(ImportTests.FromCad + "INSERT INTO Colors (ColorID, RVal, GVal, BVal) VALUES (1, 200, 30, 30);"
                + "INSERT INTO ContractorInfo (CompanyName) VALUES ('Acme Fire');" + ImportTests.Pipe(1, 0, 0, 10, 0));
            // Mrv.Insert fills every unnamed column with 2 or 'x', so the Connect columns are set
            // to 0 explicitly to keep this row from naming element 2.
            Mrv.Insert(file, table, "FamilyName", "Missing.rfa", "EltId", 101, "Connect1", 0, "Connect2", 0, "Connect3", 0, "Connect4", 0);
            // The size columns are not named, so they take Mrv.Insert's 2. That is why the
            // expected size is 2 inches, or 1 for the ring-width-half parameters.
            Mrv.Insert(file, table, "FamilyName", "Fitting.rfa", "FamilyTypeName", "T1", "EltId", 100, "ColorID", 1, "Manuf", "Victaulic",
                "LocationX", 10, "LocationY", 0, "LocationZ", 10, "RotationX", 0, "RotationY", 0, "RotationZ", 0,
                "Connect1", 1, "Connect2", 0, "Connect3", 0, "Connect4", 0, "Connect5", 0, "Connect6", 0, "Connect7", 0);

            // Answers(file) picks the file, accepts the insertion point and acknowledges "Import
            // Complete.".
            Assert.Equal(Autodesk.Revit.UI.Result.Succeeded, ImportTests.Import(doc, ImportTests.Answers(file)));

            // Single passes only if the missing-family row produced no instance at all.
            FamilyInstance fitting = doc.Elements.OfType<FamilyInstance>().Single();
            Assert.Equal("Fitting", fitting.Symbol.Family.Name);
            // Only the start of the type name is checked.
            Assert.StartsWith("T1", fitting.Symbol.Name);
            Assert.True(((LocationPoint)fitting.Location).Point.IsAlmostEqualTo(new XYZ(10, 0, 10)));
            // The file's inches are stored in feet: 2 / 12 = 0.1666…, compared to 9 decimal
            // places.
            Assert.Equal(inches / 12, fitting.Symbol.LookupParameter(sizeParameter).AsDouble(), 9);
            Assert.Equal("Victaulic", fitting.Symbol.LookupParameter("Manufacturer").AsString());
            // ColorMat holds the id of a material whose name is built from the red, green and blue
            // values of ColorID 1.
            Assert.Equal("MEP-200_30_30", doc.GetElement(fitting.LookupParameter("ColorMat").AsElementId()).Name);
            Assert.Equal("Acme Fire", fitting.LookupParameter("Contractor Company").AsString());
            if (connectorX != 0 || connectorZ != 0)
                Assert.Same(doc.Elements.OfType<Pipe>().Single(), Scene.ConnectorSet(fitting).Cast<Connector>().SelectMany(c => c.AllRefs.Cast<Connector>()).Single().Owner);
        }

        // Outlets of two families whose types share a name, each taken off the pipe as its own family; the export
        // finds each on its pipe.
        [Fact]
        public void PipeOutletsAreTakenOffTheirPipeAndExportedOnIt()
        {
            // Both families give their types the same name, T1.
            string folder = ImportTests.FamilyFolder("Outlet.rfa", "Other Outlet.rfa");
            foreach (string family in new[] { "Outlet.rfa", "Other Outlet.rfa" })
                File.WriteAllText(Path.Combine(folder, family), "Category: OST_PipeFitting\nPartType: 22\n");
            Document doc = Scene.NewProject();
            string file = Mrv.Create(ImportTests.FromCad + ImportTests.Pipe(1, 0, 0, 10, 0));
            // With no family file behind it, this row must produce nothing.
            Mrv.Insert(file, "PipeOutlets", "FamilyName", "Missing.rfa", "ParentPipeID", 1, "ConnectedEltID", 0, "TakeOffLen", 1);
            // The two outlets sit 30 and 90 along pipe 1 and face +Y.
            foreach (var outlet in new[] { Tuple.Create("Outlet.rfa", 30), Tuple.Create("Other Outlet.rfa", 90) })
                Mrv.Insert(file, "PipeOutlets", "FamilyName", outlet.Item1, "FamilyTypeName", "T1", "ParentPipeID", 1, "ConnectedEltID", 0,
                    "DirectionX", 0, "DirectionY", 1, "DirectionZ", 0, "OffsetLen", outlet.Item2, "OutletRadius", 0.5, "TakeOffLen", 1, "Manuf", "Anvil",
                    "PipeStartX", 0, "PipeStartY", 0, "PipeStartZ", 10, "ReduceEndPreps", 0);

            Assert.Equal(Autodesk.Revit.UI.Result.Succeeded, ImportTests.Import(doc, ImportTests.Answers(file)));

            FamilyInstance[] outlets = doc.Elements.OfType<FamilyInstance>().ToArray();
            // Two instances, one per family, show that the shared type name did not merge them.
            Assert.Equal("Outlet T1|Other Outlet T1", string.Join("|", outlets.Select(o => o.Symbol.Family.Name + " " + o.Symbol.Name)));
            // OutletRadius 0.5 inches becomes 0.5 / 12 feet.
            Assert.Equal(0.5 / 12, outlets[0].Symbol.LookupParameter("Radius").AsDouble(), 9);
            Assert.Equal("Anvil", outlets[0].Symbol.LookupParameter("Manufacturer").AsString());

            string exported = ExportTests.NewFile();
            Assert.Equal(Autodesk.Revit.UI.Result.Succeeded, ExportTests.Export(doc, ExportTests.Answers(exported)));
            Pipe pipe = doc.Elements.OfType<Pipe>().Single();
            // Only the first exported row is read. DirectionY is divided by its absolute value so
            // that only its sign is compared.
            Assert.Equal(pipe.Id + "|0|1|0", Mrv.Row(exported, "SELECT ParentPipeID, ROUND(DirectionX, 6), ROUND(DirectionY / ABS(DirectionY)), ROUND(DirectionZ, 6) FROM PipeOutlets"));
            // Both outlets must name the imported pipe, not only the first row.
            Assert.Equal(2L, Convert.ToInt64(Mrv.Scalar(exported, "SELECT COUNT(*) FROM PipeOutlets WHERE ParentPipeID = " + pipe.Id)));
        }
    }
}

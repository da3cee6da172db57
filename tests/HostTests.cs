/*
 * Runs the host program with the commands "import" and "export", answering the Open, Insertion
 * Point, Import Complete, Save As, Export Options, Layer Names and Export Complete dialogs in that
 * order, and captures the console to check what each command reports. The file written by the
 * export is then queried for its pipe count, the diameters of the pipes joined to the tees, elbow,
 * cap and sprinkler, and the sprinkler's temperature rating.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class HostTests : LeavesNothing
    {
        [Fact]
        public void TheExampleIsImportedThenExported()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            string file = ExportTests.NewFile();
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            int exitCode;
            using (new Dialogs("Open", Dialogs.FileName(Path.Combine(folder, "example.mrv"), "Open"), "Insertion Point", Dialogs.Click("OK"),
                "Import Complete.", Dialogs.Click("OK"), "Save As", Dialogs.FileName(file, "Save"), "Export Options", Dialogs.Click("OK"),
                "Layer Names", Dialogs.Click("OK"), "Export Complete.", Dialogs.Click("OK")))
                exitCode = ImportTests.WithFamilyFolder(null, () => RevitHost.Program.Main(new[] { "import", "export" }));
            // Puts back the console writer saved before the run.
            Console.SetOut(console);

            Assert.Equal(0, exitCode);
            Assert.Contains("import: Succeeded", output.ToString());
            Assert.Contains("Pipes: 3", output.ToString());
            Assert.Contains("export: Succeeded", output.ToString());
            Assert.Equal(3L, Convert.ToInt64(Mrv.Scalar(file, "SELECT COUNT(*) FROM Pipes")));
            // the fittings and the sprinkler, each with the diameters of the pipes it is connected to
            string diameter = "(SELECT ROUND(Diameter * 12, 3) FROM Pipes WHERE EltId = {0})";
            // Each connected id becomes its pipe's rounded diameter, so the row reads 2|2|1|2|2|1
            // across the three tee ends, the elbow, the cap and the sprinkler.
            Assert.Equal("2|2|1|2|2|1", Mrv.Row(file, "SELECT " + string.Join(", ", new[] { "Tees.Connect1", "Tees.Connect2", "Tees.Connect3",
                "Elbows.Connect1", "Caps.Connect1", "Sprinklers.Connect1" }.Select(c => string.Format(diameter, c))) + " FROM Tees, Elbows, Caps, Sprinklers"));
            Assert.Equal(155.0, Convert.ToDouble(Mrv.Scalar(file, "SELECT TempRating FROM Sprinklers")), 6);
        }
    }
}

using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class HostTests
    {
        [Fact]
        public void TheExampleIsImportedThenExported()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            Registry.CurrentUser.CreateSubKey("SOFTWARE\\M.E.P.CAD, Inc.\\MEPToRevit\\2015").DeleteValue("FAMILYFOLDER", false);
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".mrv");
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            int exitCode;
            using (new Dialogs("Open", Dialogs.FileName(Path.Combine(folder, "example.mrv"), "Open"), "Insertion Point", Dialogs.Click("OK"),
                "Import Complete.", Dialogs.Click("OK"), "Save As", Dialogs.FileName(file, "Save"), "Export Options", Dialogs.Click("OK"),
                "Layer Names", Dialogs.Click("OK"), "Export Complete.", Dialogs.Click("OK")))
                exitCode = RevitHost.Program.Main(new[] { "import", "export" });
            Console.SetOut(console);

            Assert.Equal(0, exitCode);
            Assert.Contains("import: Succeeded", output.ToString());
            Assert.Contains("Pipes: 3", output.ToString());
            Assert.Contains("export: Succeeded", output.ToString());
            Assert.Equal(3L, Convert.ToInt64(Mrv.Scalar(file, "SELECT COUNT(*) FROM Pipes")));
            Assert.Equal(Path.Combine(folder, "families"), Registry.CurrentUser.OpenSubKey("SOFTWARE\\M.E.P.CAD, Inc.\\MEPToRevit\\2015").GetValue("FAMILYFOLDER"));
        }
    }
}

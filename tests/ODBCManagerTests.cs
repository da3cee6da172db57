using System;
using System.Collections.Generic;
using BranoRo;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class ODBCManagerTests
    {
        [Fact]
        public void OpensAnMrvFileAndReadsItsVersionAndTables()
        {
            string file = Mrv.Create("INSERT INTO Pipes (StartX, EndX, Diameter, EltId, ColorID) VALUES (1, 11, 0.25, 42, 3);");
            DateTime version;
            ODBCManager db = new ODBCManager(file, out version);

            Assert.True(db.IsInitOk);
            Assert.Equal(new DateTime(2015, 6, 2, 9, 18, 28), version);
            using (var reader = db.odbcCommandPipes.ExecuteReader())
            {
                Assert.True(reader.Read());
                Assert.Equal(42, reader.GetInt32(reader.GetOrdinal("EltId")));
                Assert.Equal(11.0, reader.GetDouble(reader.GetOrdinal("EndX")));
            }
            db.Close();
        }

        [Fact]
        public void RefusesAFileWithoutAVersionTable()
        {
            string file = Mrv.Create("DROP TABLE tblVersion;");
            DateTime version;
            ODBCManager db;
            using (Dialogs dialogs = new Dialogs("tblVersion", Dialogs.Click("OK")))
            {
                db = new ODBCManager(file, out version);
                Assert.Contains("tblVersion", dialogs.Seen[0]);
            }
            Assert.False(db.IsInitOk);
            Assert.Null(db.odbcCommandPipes);
        }

        [Fact]
        public void CurveVerticesCommandReturnsTheVerticesOfOnePipe()
        {
            string file = Mrv.Create("INSERT INTO CurvePipeVertices VALUES (7, 1, 2, 3); INSERT INTO CurvePipeVertices VALUES (8, 9, 9, 9);"
                + "INSERT INTO CurvePipeVertices VALUES (7, 4, 5, 6);");
            DateTime version;
            ODBCManager db = new ODBCManager(file, out version);
            List<double> xs = new List<double>();
            using (var reader = db.GetOdbcCommandCurveVertices("7").ExecuteReader())
                while (reader.Read())
                    xs.Add(reader.GetDouble(reader.GetOrdinal("LocationX")));
            db.Close();

            Assert.Equal(new[] { 1.0, 4.0 }, xs);
        }

        [Fact]
        public void CreationConfigTakesTheFamilyFolderFromTheRegistry()
        {
            const string subKey = "SOFTWARE\\M.E.P.CAD, Inc.\\MEPToRevit\\2015";
            RegistryKey key = Registry.CurrentUser.CreateSubKey(subKey);
            object before = key.GetValue("FAMILYFOLDER");
            key.SetValue("FAMILYFOLDER", "/families/for/test");
            try
            {
                Assert.Equal("/families/for/test", new CreationConfig().sFamilyFolderPath);
            }
            finally
            {
                if (before != null)
                    key.SetValue("FAMILYFOLDER", before);
                else
                    key.DeleteValue("FAMILYFOLDER");
            }
        }
    }
}

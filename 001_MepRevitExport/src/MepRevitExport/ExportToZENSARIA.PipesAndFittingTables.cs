/*
 * Builds ODBC data adapters for the Cross, Tees, Caps, Elbows and tblMEPDBElts tables, and exports
 * each document's pipes to an ODBC database. Each Build method gives its adapter a SELECT and a
 * positional INSERT, both tied to the caller's connection and transaction. It then fills the
 * DataSet, so that its first table has the column layout that new rows are built against.
 * ExportPipes collects pipes per document, opens one transaction and builds the pipe table the
 * same way. It turns each pipe on an exported level into a new row and records any stored code and
 * size data through ExportDBElts. After the commit, the pipe adapter's Update writes the added
 * rows, and a cancel before the commit stops the export with nothing written.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.Odbc;

namespace MepRevitExport
{
    public partial class ExportToZENSARIA : IExternalCommand
    {
        /// <summary>
        /// Sets up the Cross table adapter: SELECT and INSERT both run on Conn inside trans, and
        /// each INSERT parameter reads the DataRow column of the same name. Fill runs last, so on
        /// return crossDataSet.Tables[0] holds the table's current rows and its schema, which
        /// NewRow needs to build a row with these columns.
        /// </summary>
        private void BuildCrossTable(OdbcDataAdapter CrossDataAdapter, OdbcConnection Conn, OdbcTransaction trans, DataSet crossDataSet)
        {
            // The SELECT column list fixes the column order of the filled DataTable, so any code
            // that sets ItemArray on a new row must give its values in exactly this order;
            // reordering these columns would shift every value into the wrong column.
            CrossDataAdapter.SelectCommand = new OdbcCommand("SELECT             LocationX, LocationY, LocationZ, Connect1, Connect2, Connect3, Connect4, EltId, Type, Manuf, Finish, Description, RotationX, RotationY, RotationZ, Size, NominalRadius1, NominalRadius2, NominalRadius3, NominalRadius4, Length1, Length2, Length3, Length4, OutletDir0x, OutletDir0y, OutletDir0z, OutletDir1x, OutletDir1y, OutletDir1z, OutletDir2x, OutletDir2y, OutletDir2z, LayerID, OutletDir3x, OutletDir3y, OutletDir3z, AssemblyCode FROM Cross", Conn, trans);
            // ODBC binds the ? markers by position, not by the @ names, so the Parameters.Add
            // calls below must follow this column list one for one; the 38 columns here match the
            // 38 parameters added.
            CrossDataAdapter.InsertCommand = new OdbcCommand("INSERT INTO Cross (LocationX, LocationY, LocationZ, Connect1, Connect2, Connect3, Connect4, EltId, Type, Manuf, Finish, Description, RotationX, RotationY, RotationZ, Size, NominalRadius1, NominalRadius2, NominalRadius3, NominalRadius4, Length1, Length2, Length3, Length4, OutletDir0x, OutletDir0y, OutletDir0z, OutletDir1x, OutletDir1y, OutletDir1z, OutletDir2x, OutletDir2y, OutletDir2z, LayerID, OutletDir3x, OutletDir3y, OutletDir3z, AssemblyCode) Values ( ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)", Conn, trans);
            // The fourth argument names the DataTable column whose value Update copies into this
            // parameter for each added row.
            CrossDataAdapter.InsertCommand.Parameters.Add("@LocationX", OdbcType.Double, 1, "LocationX");
            CrossDataAdapter.InsertCommand.Parameters.Add("@LocationY", OdbcType.Double, 1, "LocationY");
            CrossDataAdapter.InsertCommand.Parameters.Add("@LocationZ", OdbcType.Double, 1, "LocationZ");
            CrossDataAdapter.InsertCommand.Parameters.Add("@Connect1", OdbcType.Double, 1, "Connect1");
            CrossDataAdapter.InsertCommand.Parameters.Add("@Connect2", OdbcType.Double, 1, "Connect2");
            CrossDataAdapter.InsertCommand.Parameters.Add("@Connect3", OdbcType.Double, 1, "Connect3");
            CrossDataAdapter.InsertCommand.Parameters.Add("@Connect4", OdbcType.Double, 1, "Connect4");
            CrossDataAdapter.InsertCommand.Parameters.Add("@EltId", OdbcType.Int, 1, "EltId");
            CrossDataAdapter.InsertCommand.Parameters.Add("@Type", OdbcType.Char, 255, "Type");
            CrossDataAdapter.InsertCommand.Parameters.Add("@Manuf", OdbcType.Char, 255, "Manuf");
            CrossDataAdapter.InsertCommand.Parameters.Add("@Finish", OdbcType.Char, 255, "Finish");
            CrossDataAdapter.InsertCommand.Parameters.Add("@Description", OdbcType.Char, 255, "Description");
            CrossDataAdapter.InsertCommand.Parameters.Add("@RotationX", OdbcType.Double, 1, "RotationX");
            CrossDataAdapter.InsertCommand.Parameters.Add("@RotationY", OdbcType.Double, 1, "RotationY");
            CrossDataAdapter.InsertCommand.Parameters.Add("@RotationZ", OdbcType.Double, 1, "RotationZ");
            CrossDataAdapter.InsertCommand.Parameters.Add("@Size", OdbcType.Char, 255, "Size");
            CrossDataAdapter.InsertCommand.Parameters.Add("@NominalRadius1", OdbcType.Double, 1, "NominalRadius1");
            CrossDataAdapter.InsertCommand.Parameters.Add("@NominalRadius2", OdbcType.Double, 1, "NominalRadius2");
            CrossDataAdapter.InsertCommand.Parameters.Add("@NominalRadius3", OdbcType.Double, 1, "NominalRadius3");
            CrossDataAdapter.InsertCommand.Parameters.Add("@NominalRadius4", OdbcType.Double, 1, "NominalRadius4");
            CrossDataAdapter.InsertCommand.Parameters.Add("@Length1", OdbcType.Double, 1, "Length1");
            CrossDataAdapter.InsertCommand.Parameters.Add("@Length2", OdbcType.Double, 1, "Length2");
            CrossDataAdapter.InsertCommand.Parameters.Add("@Length3", OdbcType.Double, 1, "Length3");
            CrossDataAdapter.InsertCommand.Parameters.Add("@Length4", OdbcType.Double, 1, "Length4");
            CrossDataAdapter.InsertCommand.Parameters.Add("@OutletDir0x", OdbcType.Double, 1, "OutletDir0x");
            CrossDataAdapter.InsertCommand.Parameters.Add("@OutletDir0y", OdbcType.Double, 1, "OutletDir0y");
            CrossDataAdapter.InsertCommand.Parameters.Add("@OutletDir0z", OdbcType.Double, 1, "OutletDir0z");
            CrossDataAdapter.InsertCommand.Parameters.Add("@OutletDir1x", OdbcType.Double, 1, "OutletDir1x");
            CrossDataAdapter.InsertCommand.Parameters.Add("@OutletDir1y", OdbcType.Double, 1, "OutletDir1y");
            CrossDataAdapter.InsertCommand.Parameters.Add("@OutletDir1z", OdbcType.Double, 1, "OutletDir1z");
            CrossDataAdapter.InsertCommand.Parameters.Add("@OutletDir2x", OdbcType.Double, 1, "OutletDir2x");
            CrossDataAdapter.InsertCommand.Parameters.Add("@OutletDir2y", OdbcType.Double, 1, "OutletDir2y");
            CrossDataAdapter.InsertCommand.Parameters.Add("@OutletDir2z", OdbcType.Double, 1, "OutletDir2z");
            // LayerID sits between the OutletDir2 and OutletDir3 groups because that is where it
            // appears in the INSERT list; moving it after the other outlet directions would
            // misalign every later parameter.
            CrossDataAdapter.InsertCommand.Parameters.Add("@LayerID", OdbcType.Int, 1, "LayerID");
            CrossDataAdapter.InsertCommand.Parameters.Add("@OutletDir3x", OdbcType.Double, 1, "OutletDir3x");
            CrossDataAdapter.InsertCommand.Parameters.Add("@OutletDir3y", OdbcType.Double, 1, "OutletDir3y");
            CrossDataAdapter.InsertCommand.Parameters.Add("@OutletDir3z", OdbcType.Double, 1, "OutletDir3z");
            CrossDataAdapter.InsertCommand.Parameters.Add("@AssemblyCode", OdbcType.Char, 255, "AssemblyCode");
            // Fill marks the rows it loads as unchanged, so a later Update on this DataSet inserts
            // only the rows added after this point.
            CrossDataAdapter.Fill(crossDataSet);
        }

        /// <summary>
        /// Follows the same pattern as the Cross table, for three-way fittings: three connections,
        /// radii and lengths, and three outlet direction vectors, with LayerID just before
        /// AssemblyCode.
        /// </summary>
        private void BuildTeesTable(OdbcDataAdapter TeesDataAdapter, OdbcConnection Conn, OdbcTransaction trans, DataSet teesDataSet)
        {
            // Tees uses the short NomRad names instead of NominalRadius, and the filled table's
            // columns take these names, so each parameter's source column must use the same
            // spelling.
            TeesDataAdapter.SelectCommand = new OdbcCommand("SELECT            LocationX, LocationY, LocationZ, Connect1, Connect2, Connect3, EltId, Type, Manuf, Finish, Description, RotationX, RotationY, RotationZ, Size, NomRad1, NomRad2, NomRad3, Length1, Length2, Length3, OutletDir0x, OutletDir0y, OutletDir0z, OutletDir1x, OutletDir1y, OutletDir1z, OutletDir2x, OutletDir2y, OutletDir2z, LayerID, AssemblyCode FROM Tees", Conn, trans);
            // Has 32 positional markers, one per listed column, bound in order by the 32 calls
            // below.
            TeesDataAdapter.InsertCommand = new OdbcCommand("INSERT INTO Tees (LocationX, LocationY, LocationZ, Connect1, Connect2, Connect3, EltId, Type, Manuf, Finish, Description, RotationX, RotationY, RotationZ, Size, NomRad1, NomRad2, NomRad3, Length1, Length2, Length3, OutletDir0x, OutletDir0y, OutletDir0z, OutletDir1x, OutletDir1y, OutletDir1z, OutletDir2x, OutletDir2y, OutletDir2z, LayerID, AssemblyCode) Values ( ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)", Conn, trans);
            TeesDataAdapter.InsertCommand.Parameters.Add("@LocationX", OdbcType.Double, 1, "LocationX");
            TeesDataAdapter.InsertCommand.Parameters.Add("@LocationY", OdbcType.Double, 1, "LocationY");
            TeesDataAdapter.InsertCommand.Parameters.Add("@LocationZ", OdbcType.Double, 1, "LocationZ");
            TeesDataAdapter.InsertCommand.Parameters.Add("@Connect1", OdbcType.Double, 1, "Connect1");
            TeesDataAdapter.InsertCommand.Parameters.Add("@Connect2", OdbcType.Double, 1, "Connect2");
            TeesDataAdapter.InsertCommand.Parameters.Add("@Connect3", OdbcType.Double, 1, "Connect3");
            TeesDataAdapter.InsertCommand.Parameters.Add("@EltId", OdbcType.Int, 1, "EltId");
            TeesDataAdapter.InsertCommand.Parameters.Add("@Type", OdbcType.Char, 255, "Type");
            TeesDataAdapter.InsertCommand.Parameters.Add("@Manuf", OdbcType.Char, 255, "Manuf");
            TeesDataAdapter.InsertCommand.Parameters.Add("@Finish", OdbcType.Char, 255, "Finish");
            TeesDataAdapter.InsertCommand.Parameters.Add("@Description", OdbcType.Char, 255, "Description");
            TeesDataAdapter.InsertCommand.Parameters.Add("@RotationX", OdbcType.Double, 1, "RotationX");
            TeesDataAdapter.InsertCommand.Parameters.Add("@RotationY", OdbcType.Double, 1, "RotationY");
            TeesDataAdapter.InsertCommand.Parameters.Add("@RotationZ", OdbcType.Double, 1, "RotationZ");
            TeesDataAdapter.InsertCommand.Parameters.Add("@Size", OdbcType.Char, 255, "Size");
            TeesDataAdapter.InsertCommand.Parameters.Add("@NomRad1", OdbcType.Double, 1, "NomRad1");
            TeesDataAdapter.InsertCommand.Parameters.Add("@NomRad2", OdbcType.Double, 1, "NomRad2");
            TeesDataAdapter.InsertCommand.Parameters.Add("@NomRad3", OdbcType.Double, 1, "NomRad3");
            TeesDataAdapter.InsertCommand.Parameters.Add("@Length1", OdbcType.Double, 1, "Length1");
            TeesDataAdapter.InsertCommand.Parameters.Add("@Length2", OdbcType.Double, 1, "Length2");
            TeesDataAdapter.InsertCommand.Parameters.Add("@Length3", OdbcType.Double, 1, "Length3");
            TeesDataAdapter.InsertCommand.Parameters.Add("@OutletDir0x", OdbcType.Double, 1, "OutletDir0x");
            TeesDataAdapter.InsertCommand.Parameters.Add("@OutletDir0y", OdbcType.Double, 1, "OutletDir0y");
            TeesDataAdapter.InsertCommand.Parameters.Add("@OutletDir0z", OdbcType.Double, 1, "OutletDir0z");
            TeesDataAdapter.InsertCommand.Parameters.Add("@OutletDir1x", OdbcType.Double, 1, "OutletDir1x");
            TeesDataAdapter.InsertCommand.Parameters.Add("@OutletDir1y", OdbcType.Double, 1, "OutletDir1y");
            TeesDataAdapter.InsertCommand.Parameters.Add("@OutletDir1z", OdbcType.Double, 1, "OutletDir1z");
            TeesDataAdapter.InsertCommand.Parameters.Add("@OutletDir2x", OdbcType.Double, 1, "OutletDir2x");
            TeesDataAdapter.InsertCommand.Parameters.Add("@OutletDir2y", OdbcType.Double, 1, "OutletDir2y");
            TeesDataAdapter.InsertCommand.Parameters.Add("@OutletDir2z", OdbcType.Double, 1, "OutletDir2z");
            TeesDataAdapter.InsertCommand.Parameters.Add("@LayerID", OdbcType.Int, 1, "LayerID");
            TeesDataAdapter.InsertCommand.Parameters.Add("@AssemblyCode", OdbcType.Char, 255, "AssemblyCode");
            // After Fill, teesDataSet.Tables[0] holds the existing Tees rows and the column layout
            // for new ones.
            TeesDataAdapter.Fill(teesDataSet);
        }

        /// <summary>
        /// Caps have a single connection and no outlet direction vectors. Instead they store a full
        /// local basis: nine values giving the x, y and z components of the BasisX, BasisY and
        /// BasisZ axes, placed after NominalRadius and CapLength.
        /// </summary>
        private void BuildCapsTable(OdbcDataAdapter CapsDataAdapter, OdbcConnection Conn, OdbcTransaction trans, DataSet capsDataSet)
        {
            CapsDataAdapter.SelectCommand = new OdbcCommand("SELECT            LocationX, LocationY, LocationZ, Connect1, EltId, Type, Manuf, Finish, Description, RotationX, RotationY, RotationZ, Size, NominalRadius, CapLength, BasisXx, BasisXy, BasisXz, BasisYx, BasisYy, BasisYz, BasisZx, BasisZy, BasisZz, LayerID, AssemblyCode FROM Caps", Conn, trans);
            // Has 26 columns and 26 markers; the parameter list below runs in the same order and
            // ends with LayerID and AssemblyCode.
            CapsDataAdapter.InsertCommand = new OdbcCommand("INSERT INTO Caps (LocationX, LocationY, LocationZ, Connect1, EltId, Type, Manuf, Finish, Description, RotationX, RotationY, RotationZ, Size, NominalRadius, CapLength, BasisXx, BasisXy, BasisXz, BasisYx, BasisYy, BasisYz, BasisZx, BasisZy, BasisZz, LayerID, AssemblyCode) Values ( ? , ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)", Conn, trans);
            CapsDataAdapter.InsertCommand.Parameters.Add("@LocationX", OdbcType.Double, 1, "LocationX");
            CapsDataAdapter.InsertCommand.Parameters.Add("@LocationY", OdbcType.Double, 1, "LocationY");
            CapsDataAdapter.InsertCommand.Parameters.Add("@LocationZ", OdbcType.Double, 1, "LocationZ");
            CapsDataAdapter.InsertCommand.Parameters.Add("@Connect1", OdbcType.Double, 1, "Connect1");
            CapsDataAdapter.InsertCommand.Parameters.Add("@EltId", OdbcType.Int, 1, "EltId");
            CapsDataAdapter.InsertCommand.Parameters.Add("@Type", OdbcType.Char, 255, "Type");
            CapsDataAdapter.InsertCommand.Parameters.Add("@Manuf", OdbcType.Char, 255, "Manuf");
            CapsDataAdapter.InsertCommand.Parameters.Add("@Finish", OdbcType.Char, 255, "Finish");
            CapsDataAdapter.InsertCommand.Parameters.Add("@Description", OdbcType.Char, 255, "Description");
            CapsDataAdapter.InsertCommand.Parameters.Add("@RotationX", OdbcType.Double, 1, "RotationX");
            CapsDataAdapter.InsertCommand.Parameters.Add("@RotationY", OdbcType.Double, 1, "RotationY");
            CapsDataAdapter.InsertCommand.Parameters.Add("@RotationZ", OdbcType.Double, 1, "RotationZ");
            CapsDataAdapter.InsertCommand.Parameters.Add("@Size", OdbcType.Char, 255, "Size");
            CapsDataAdapter.InsertCommand.Parameters.Add("@NominalRadius", OdbcType.Double, 1, "NominalRadius");
            CapsDataAdapter.InsertCommand.Parameters.Add("@CapLength", OdbcType.Double, 1, "CapLength");
            // The basis components go axis by axis (the X axis, then the Y axis, then the Z axis,
            // each as x, y, z), matching the column order of the INSERT.
            CapsDataAdapter.InsertCommand.Parameters.Add("@BasisXx", OdbcType.Double, 1, "BasisXx");
            CapsDataAdapter.InsertCommand.Parameters.Add("@BasisXy", OdbcType.Double, 1, "BasisXy");
            CapsDataAdapter.InsertCommand.Parameters.Add("@BasisXz", OdbcType.Double, 1, "BasisXz");
            CapsDataAdapter.InsertCommand.Parameters.Add("@BasisYx", OdbcType.Double, 1, "BasisYx");
            CapsDataAdapter.InsertCommand.Parameters.Add("@BasisYy", OdbcType.Double, 1, "BasisYy");
            CapsDataAdapter.InsertCommand.Parameters.Add("@BasisYz", OdbcType.Double, 1, "BasisYz");
            CapsDataAdapter.InsertCommand.Parameters.Add("@BasisZx", OdbcType.Double, 1, "BasisZx");
            CapsDataAdapter.InsertCommand.Parameters.Add("@BasisZy", OdbcType.Double, 1, "BasisZy");
            CapsDataAdapter.InsertCommand.Parameters.Add("@BasisZz", OdbcType.Double, 1, "BasisZz");
            CapsDataAdapter.InsertCommand.Parameters.Add("@LayerID", OdbcType.Int, 1, "LayerID");
            CapsDataAdapter.InsertCommand.Parameters.Add("@AssemblyCode", OdbcType.Char, 255, "AssemblyCode");
            CapsDataAdapter.Fill(capsDataSet);
        }

        /// <summary>
        /// Elbows carry two connections, an Angle column after Description, LengthA and LengthB in
        /// place of numbered lengths, and two outlet direction vectors.
        /// </summary>
        private void BuildElbowTable(OdbcDataAdapter elbowDataAdapter, OdbcConnection Conn, OdbcTransaction trans, DataSet elbowsDataSet)
        {
            elbowDataAdapter.SelectCommand = new OdbcCommand("SELECT              LocationX, LocationY, LocationZ, Connect1, Connect2, EltId, Type, Manuf, Finish, Description, Angle, RotationX, RotationY, RotationZ, Size, NomRad1, NomRad2, LengthA, LengthB, OutletDir0x, OutletDir0y, OutletDir0z, OutletDir1x, OutletDir1y, OutletDir1z, LayerID, AssemblyCode FROM Elbows", Conn, trans);
            // Has 27 columns; Angle comes between Description and RotationX, so its parameter is
            // added at that point in the list below.
            elbowDataAdapter.InsertCommand = new OdbcCommand("INSERT INTO Elbows (LocationX, LocationY, LocationZ, Connect1, Connect2, EltId, Type, Manuf, Finish, Description, Angle, RotationX, RotationY, RotationZ, Size, NomRad1, NomRad2, LengthA, LengthB, OutletDir0x, OutletDir0y, OutletDir0z, OutletDir1x, OutletDir1y, OutletDir1z, LayerID, AssemblyCode) Values ( ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)", Conn, trans);
            elbowDataAdapter.InsertCommand.Parameters.Add("@LocationX", OdbcType.Double, 1, "LocationX");
            elbowDataAdapter.InsertCommand.Parameters.Add("@LocationY", OdbcType.Double, 1, "LocationY");
            elbowDataAdapter.InsertCommand.Parameters.Add("@LocationZ", OdbcType.Double, 1, "LocationZ");
            elbowDataAdapter.InsertCommand.Parameters.Add("@Connect1", OdbcType.Double, 1, "Connect1");
            elbowDataAdapter.InsertCommand.Parameters.Add("@Connect2", OdbcType.Double, 1, "Connect2");
            elbowDataAdapter.InsertCommand.Parameters.Add("@EltId", OdbcType.Int, 1, "EltId");
            elbowDataAdapter.InsertCommand.Parameters.Add("@Type", OdbcType.Char, 255, "Type");
            elbowDataAdapter.InsertCommand.Parameters.Add("@Manuf", OdbcType.Char, 255, "Manuf");
            elbowDataAdapter.InsertCommand.Parameters.Add("@Finish", OdbcType.Char, 255, "Finish");
            elbowDataAdapter.InsertCommand.Parameters.Add("@Description", OdbcType.Char, 255, "Description");
            elbowDataAdapter.InsertCommand.Parameters.Add("@Angle", OdbcType.Double, 1, "Angle");
            elbowDataAdapter.InsertCommand.Parameters.Add("@RotationX", OdbcType.Double, 1, "RotationX");
            elbowDataAdapter.InsertCommand.Parameters.Add("@RotationY", OdbcType.Double, 1, "RotationY");
            elbowDataAdapter.InsertCommand.Parameters.Add("@RotationZ", OdbcType.Double, 1, "RotationZ");
            elbowDataAdapter.InsertCommand.Parameters.Add("@Size", OdbcType.Char, 255, "Size");
            elbowDataAdapter.InsertCommand.Parameters.Add("@NomRad1", OdbcType.Double, 1, "NomRad1");
            elbowDataAdapter.InsertCommand.Parameters.Add("@NomRad2", OdbcType.Double, 1, "NomRad2");
            elbowDataAdapter.InsertCommand.Parameters.Add("@LengthA", OdbcType.Double, 1, "LengthA");
            elbowDataAdapter.InsertCommand.Parameters.Add("@LengthB", OdbcType.Double, 1, "LengthB");
            elbowDataAdapter.InsertCommand.Parameters.Add("@OutletDir0x", OdbcType.Double, 1, "OutletDir0x");
            elbowDataAdapter.InsertCommand.Parameters.Add("@OutletDir0y", OdbcType.Double, 1, "OutletDir0y");
            elbowDataAdapter.InsertCommand.Parameters.Add("@OutletDir0z", OdbcType.Double, 1, "OutletDir0z");
            elbowDataAdapter.InsertCommand.Parameters.Add("@OutletDir1x", OdbcType.Double, 1, "OutletDir1x");
            elbowDataAdapter.InsertCommand.Parameters.Add("@OutletDir1y", OdbcType.Double, 1, "OutletDir1y");
            elbowDataAdapter.InsertCommand.Parameters.Add("@OutletDir1z", OdbcType.Double, 1, "OutletDir1z");
            elbowDataAdapter.InsertCommand.Parameters.Add("@LayerID", OdbcType.Int, 1, "LayerID");
            elbowDataAdapter.InsertCommand.Parameters.Add("@AssemblyCode", OdbcType.Char, 255, "AssemblyCode");
            // Fills elbowsDataSet so that its first table matches the Elbows layout before any
            // elbow rows are created.
            elbowDataAdapter.Fill(elbowsDataSet);
        }

        /// <summary>
        /// Sets up the adapter for the three-integer table that links an element id to a database
        /// code and size; ExportDBElts adds rows to the DataSet filled here.
        /// </summary>
        private void BuildTblMEPDBElts(OdbcDataAdapter tblMEPDBEltsDataAdapter, OdbcConnection Conn, OdbcTransaction trans, DataSet tblMEPDBEltsDataSet)
        {
            tblMEPDBEltsDataAdapter.SelectCommand = new OdbcCommand("SELECT                    EltId, DbCode, DbSize FROM tblMEPDBElts", Conn, trans);
            // Three positional markers are bound in EltId, DbCode, DbSize order, and ExportDBElts
            // builds its ItemArray in that same order.
            tblMEPDBEltsDataAdapter.InsertCommand = new OdbcCommand("INSERT INTO tblMEPDBElts (EltId, DbCode, DbSize) Values ( ?, ?, ?)", Conn, trans);
            tblMEPDBEltsDataAdapter.InsertCommand.Parameters.Add("@EltId", OdbcType.Int, 1, "EltId");
            tblMEPDBEltsDataAdapter.InsertCommand.Parameters.Add("@DbCode", OdbcType.Int, 1, "DbCode");
            tblMEPDBEltsDataAdapter.InsertCommand.Parameters.Add("@DbSize", OdbcType.Int, 1, "DbSize");
            tblMEPDBEltsDataAdapter.Fill(tblMEPDBEltsDataSet);
        }

        /// <summary>
        /// Adds one tblMEPDBElts row for curElt when the element holds extensible-storage data
        /// under the schema from GetDBSchema, and adds nothing otherwise. The DataSet must first be
        /// filled by BuildTblMEPDBElts, because Tables[0] and its three columns come from that
        /// Fill.
        /// </summary>
        private void ExportDBElts(ref DataSet tblMEPDBEltsDataSet,
                Element curElt)
        {
            // With no schema available there is nothing to read, so the method ends without
            // touching the DataSet.
            Schema schema = GetDBSchema();
            if (schema != null)
            {
                // NewRow only creates a detached row with the table's layout; the row joins the
                // table only when Rows.Add runs below, so an element with no stored data leaves
                // the table unchanged.
                DataRow row = tblMEPDBEltsDataSet.Tables[0].NewRow();
                int iID;
                int iDBCode;
                int iDBSize;
                // GetEntity returns an entity object whether or not the element stores data under
                // this schema; the Schema check below is what separates the two cases.
                Entity modelInfo = curElt.GetEntity(schema);
                if (modelInfo.Schema != null)
                {
                    // The field names read here are DBCode and DBSize in upper case, while the
                    // table columns are DbCode and DbSize; values reach the columns by their
                    // position in ItemArray, not by name.
                    iID = modelInfo.Get<int>("EltId");
                    iDBCode = modelInfo.Get<int>("DBCode");
                    iDBSize = modelInfo.Get<int>("DBSize");
                    // The EltId column takes the element's own id from curElt.Id. For example, an
                    // element with id 12345 that stores DBCode 7 and DBSize 50 gives the row
                    // (12345, 7, 50).
                    row.ItemArray = new object[] {
                                                curElt.Id.IntegerValue,
                                                iDBCode,
                                                iDBSize  };

                    tblMEPDBEltsDataSet.Tables[0].Rows.Add(row);
                }
            }
        }

        /// <summary>
        /// Exports every collected pipe to the pipe table and, for each exported pipe, adds its
        /// stored code data to tblMEPDBEltsDataSet. The work runs in two passes: first a collector
        /// is made for each document, then one transaction is opened and each collector is walked.
        /// All documents therefore share one transaction and one pipe DataSet.
        /// </summary>
        private void ExportPipes(OdbcConnection Conn, List<ExportInfoContainer> DocumentsForProcessing, DataSet tblMEPDBEltsDataSet)
        {
            //Collect all piping elements
            if (m_bCancelled)
                return;
            // A document with an active view limits collection to the elements in that view;
            // without an active view, every Pipe in the document is collected.
            foreach (ExportInfoContainer curDoc in DocumentsForProcessing)
            {
                if (curDoc.m_Document.ActiveView != null)
                    curDoc.m_filteredCollector = new FilteredElementCollector(curDoc.m_Document, curDoc.m_Document.ActiveView.Id).OfClass(typeof(Pipe));
                else
                    curDoc.m_filteredCollector = new FilteredElementCollector(curDoc.m_Document).OfClass(typeof(Pipe));


            }
            //start sql transaction
            OdbcTransaction trans = Conn.BeginTransaction();
            // One DataSet and one adapter serve all documents, so rows from every document gather
            // in the same table before a single Update.
            DataSet pipesDataSet = new DataSet();
            OdbcDataAdapter pipesDataAdapter = new OdbcDataAdapter();
            // BuildPipesTable gets the adapter, connection, open transaction and DataSet in the
            // same argument order as the Build methods above. Tables[0] must be ready for NewRow
            // before the loop below.
            BuildPipesTable(pipesDataAdapter, Conn, trans, pipesDataSet);
            foreach (ExportInfoContainer curDoc in DocumentsForProcessing)
            {
                // Union drops duplicates, so ids already in m_ProcessedIDs are not listed twice;
                // the list is replaced by a new one rather than appended to.
                curDoc.m_ProcessedIDs = curDoc.m_ProcessedIDs.Union(curDoc.m_filteredCollector.ToElementIds()).ToList();

                FilteredElementIterator itElements = (FilteredElementIterator)curDoc.m_filteredCollector.GetElementIterator();
                // The loop also checks m_bCancelled on each pass, so a cancel request stops it
                // after the current pipe, and the check after the loop then leaves without
                // committing.
                while (!itElements.IsDone() && m_bCancelled == false)
                {
                    // The collector was built with OfClass(typeof(Pipe)), so the as cast yields a
                    // Pipe for each element it returns.
                    Pipe elem = itElements.Current as Pipe;
                    m_iCur++;
                    // Gives the percentage of m_iTotal handled so far, and skipped pipes count too
                    // because m_iCur rises before the level check. For example, m_iCur 25 of
                    // m_iTotal 200 gives (25/200)*100 = 12.5, which is truncated to 12.
                    m_iProgress = (int)(((double)m_iCur / (double)m_iTotal) * 100);
                    m_sProgress = "Progress: " + m_iProgress.ToString() + "%   Exporting: Pipe, ID: " + elem.Id;
                    SetStatusText(m_revitHandle, m_sProgress);
                    UpdateProgressDialog();
                    // A pipe with no level (InvalidElementId) is always exported, while a pipe on
                    // a level is skipped when IsLevelExported rejects that level's name. MoveNext
                    // must run before continue, or the loop would stay on the same element
                    // forever.
                    if ((elem.LevelId != ElementId.InvalidElementId) && (!IsLevelExported(elem.Document.GetElement(elem.LevelId).Name, null)))
                    {
                        itElements.MoveNext();
                        continue;
                    }
                    DataRow pipeRow = pipesDataSet.Tables[0].NewRow();
                    // GetPipeAsRowItem must return the values in the pipe table's column order; it
                    // also gets the connection and the open transaction.
                    pipeRow.ItemArray = (GetPipeAsRowItem(elem, curDoc, Conn, trans));
                    pipesDataSet.Tables[0].Rows.Add(pipeRow);
                    // Runs once per exported pipe, so a skipped pipe gets no code row either.
                    ExportDBElts(ref tblMEPDBEltsDataSet, elem);
                    itElements.MoveNext();
                }
                // Checked per document after its loop: a cancel leaves at once, so later documents
                // are not walked and nothing gathered so far is written.
                if (m_bCancelled == true)
                {
                    UpdateProgressDialog();
                    // The transaction is disposed without Commit, and since Update is never
                    // reached, no pipe rows are sent to the database.
                    trans.Dispose();
                    return;
                }
                // The collector is released once its document has been fully walked.
                curDoc.m_filteredCollector.Dispose();
            }

            // The percentage is computed again after the last document, for the commit status
            // message.
            m_iProgress = (int)(((double)m_iCur / (double)m_iTotal) * 100);
            m_sProgress = "Progress: " + m_iProgress.ToString() + "%   Committing Pipes...";
            SetStatusText(m_revitHandle, m_sProgress);
            UpdateProgressDialog();

            // Commit ends the transaction that spanned the table setup and the row building for
            // every document.
            trans.Commit();
            trans.Dispose();

            // The flag is checked once more before writing, so a cancel set at any point up to
            // here stops the insert.
            if (!m_bCancelled)
            {
                try
                {
                    // The adapter that performs the write is stored in m_odaCurrentAdaptor before
                    // Update starts.
                    m_odaCurrentAdaptor = pipesDataAdapter;
                    // Update runs the InsertCommand once for each row in the pipe table marked as
                    // added; rows in any other state are not inserted.
                    pipesDataAdapter.Update(pipesDataSet);
                }
                catch (Exception ex)
                {
                    // An error is shown through AutoCloseMessageBox only when no cancel is in
                    // effect; after a cancel, the error is dropped without a message.
                    if (!m_bCancelled)
                        AutoCloseMessageBox(ex.Message);
                }
            }
        }
    }
}

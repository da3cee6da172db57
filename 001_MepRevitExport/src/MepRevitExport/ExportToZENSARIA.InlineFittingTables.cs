/*
 * Sets up ODBC data adapters for five fitting tables: ReducerAdapters, Valves, Unions, Couplings
 * and Flange. Each Build method takes an adapter, an open connection, a transaction and a DataSet
 * supplied by the caller. It gives the adapter a SELECT and a parameterised INSERT for one table,
 * both bound to that connection and transaction, and then calls Fill so the DataSet holds that
 * table's columns and current rows. The connection must already be open with the transaction begun
 * before any of these methods is called. Rows added to the filled table can then be written back
 * through the adapter's InsertCommand.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using System;
using System.Data;
using System.Data.Odbc;

namespace MepRevitExport
{

    public partial class ExportToZENSARIA : IExternalCommand
    {
        /// <summary>
        /// Configures the adapter for the ReducerAdapters table and loads that table into
        /// redadapDataSet. Unlike the other four tables, this one has no nine Basis columns. It
        /// stores two direction triples instead (OutletDir0 and OutletDir1) and names its radii and
        /// lengths NominalRad1/2 and CplLen1/2.
        /// </summary>
        private void BuildRedAdapTable(OdbcDataAdapter RedAdapDataAdapter, OdbcConnection Conn, OdbcTransaction trans, DataSet redadapDataSet)
        {
            // Both commands are built with trans because ODBC refuses to run a command on a
            // connection with a pending local transaction unless the command carries that
            // transaction. The SELECT lists the same columns, in the same order, as the INSERT.
            // Fill builds the DataTable columns from this list, and every SourceColumn below must
            // name one of them.
            RedAdapDataAdapter.SelectCommand = new OdbcCommand("SELECT                       LocationX, LocationY, LocationZ, Connect1, Connect2, EltId, Type, Manuf, Finish, Description, RotationX, RotationY, RotationZ, Size, NominalRad1, NominalRad2, CplLen1, CplLen2, BodyLen, OutletDir0x, OutletDir0y, OutletDir0z, OutletDir1x, OutletDir1y, OutletDir1z, LayerID, AssemblyCode FROM ReducerAdapters",
                                    Conn, trans);
            // ODBC binds parameters by position, not by name, so the Nth "?" takes the Nth
            // parameter added below. The "@..." names are labels only. Inserting, removing or
            // reordering a column means changing this list, the placeholders and the
            // Parameters.Add calls together.
            RedAdapDataAdapter.InsertCommand = new OdbcCommand(
                    "INSERT INTO ReducerAdapters (LocationX, LocationY, LocationZ, Connect1, Connect2, EltId, Type, Manuf, Finish, Description, RotationX, RotationY, RotationZ, Size, NominalRad1, NominalRad2, CplLen1, CplLen2, BodyLen, OutletDir0x, OutletDir0y, OutletDir0z, OutletDir1x, OutletDir1y, OutletDir1z, LayerID, AssemblyCode) Values ( ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)", Conn, trans);
            // The size argument of 1 has no effect for fixed-width types such as Double and Int.
            // The fourth argument is the DataRow column the adapter reads the value from when it
            // runs this insert for an added row.
            RedAdapDataAdapter.InsertCommand.Parameters.Add("@LocationX", OdbcType.Double, 1, "LocationX");
            RedAdapDataAdapter.InsertCommand.Parameters.Add("@LocationY", OdbcType.Double, 1, "LocationY");
            RedAdapDataAdapter.InsertCommand.Parameters.Add("@LocationZ", OdbcType.Double, 1, "LocationZ");
            // Connect1 and Connect2 are bound as Double, not Int, so the column values are sent as
            // floating-point numbers.
            RedAdapDataAdapter.InsertCommand.Parameters.Add("@Connect1", OdbcType.Double, 1, "Connect1");
            RedAdapDataAdapter.InsertCommand.Parameters.Add("@Connect2", OdbcType.Double, 1, "Connect2");
            // EltId is bound as a 32-bit integer, so any value placed in this column must fit in
            // an Int32.
            RedAdapDataAdapter.InsertCommand.Parameters.Add("@EltId", OdbcType.Int, 1, "EltId");
            // Text columns are bound as Char with a declared size of 255, the same for each string
            // field in all five tables.
            RedAdapDataAdapter.InsertCommand.Parameters.Add("@Type", OdbcType.Char, 255, "Type");
            RedAdapDataAdapter.InsertCommand.Parameters.Add("@Manuf", OdbcType.Char, 255, "Manuf");
            RedAdapDataAdapter.InsertCommand.Parameters.Add("@Finish", OdbcType.Char, 255, "Finish");
            RedAdapDataAdapter.InsertCommand.Parameters.Add("@Description", OdbcType.Char, 255, "Description");
            RedAdapDataAdapter.InsertCommand.Parameters.Add("@RotationX", OdbcType.Double, 1, "RotationX");
            RedAdapDataAdapter.InsertCommand.Parameters.Add("@RotationY", OdbcType.Double, 1, "RotationY");
            RedAdapDataAdapter.InsertCommand.Parameters.Add("@RotationZ", OdbcType.Double, 1, "RotationZ");
            RedAdapDataAdapter.InsertCommand.Parameters.Add("@Size", OdbcType.Char, 255, "Size");
            RedAdapDataAdapter.InsertCommand.Parameters.Add("@NominalRad1", OdbcType.Double, 1, "NominalRad1");
            RedAdapDataAdapter.InsertCommand.Parameters.Add("@NominalRad2", OdbcType.Double, 1, "NominalRad2");
            RedAdapDataAdapter.InsertCommand.Parameters.Add("@CplLen1", OdbcType.Double, 1, "CplLen1");
            RedAdapDataAdapter.InsertCommand.Parameters.Add("@CplLen2", OdbcType.Double, 1, "CplLen2");
            RedAdapDataAdapter.InsertCommand.Parameters.Add("@BodyLen", OdbcType.Double, 1, "BodyLen");
            // The OutletDir0 and OutletDir1 columns each take an x, y and z value. They are listed
            // as two consecutive triples, and their order must match the column list above.
            RedAdapDataAdapter.InsertCommand.Parameters.Add("@OutletDir0x", OdbcType.Double, 1, "OutletDir0x");
            RedAdapDataAdapter.InsertCommand.Parameters.Add("@OutletDir0y", OdbcType.Double, 1, "OutletDir0y");
            RedAdapDataAdapter.InsertCommand.Parameters.Add("@OutletDir0z", OdbcType.Double, 1, "OutletDir0z");
            RedAdapDataAdapter.InsertCommand.Parameters.Add("@OutletDir1x", OdbcType.Double, 1, "OutletDir1x");
            RedAdapDataAdapter.InsertCommand.Parameters.Add("@OutletDir1y", OdbcType.Double, 1, "OutletDir1y");
            RedAdapDataAdapter.InsertCommand.Parameters.Add("@OutletDir1z", OdbcType.Double, 1, "OutletDir1z");
            // LayerID is bound as Int, like EltId. AssemblyCode, the last text field, closes the
            // column list in each of the five tables.
            RedAdapDataAdapter.InsertCommand.Parameters.Add("@LayerID", OdbcType.Int, 1, "LayerID");
            RedAdapDataAdapter.InsertCommand.Parameters.Add("@AssemblyCode", OdbcType.Char, 255, "AssemblyCode");

            // Fill runs the SELECT inside the transaction. With no table name given, the result
            // lands in a table named by the adapter's default mapping inside redadapDataSet. If
            // the table is empty, the DataSet still receives the column schema, so the caller can
            // add new rows with the right columns. If the DataSet already holds a matching table,
            // the fetched rows are merged into it rather than replacing it.
            RedAdapDataAdapter.Fill(redadapDataSet);
        }

        /// <summary>
        /// Configures the adapter for the Valves table and fills valveDataSet. It follows the same
        /// sequence as BuildRedAdapTable, but the radius and length columns are named
        /// NominalRadius1/2 and Length1/2. The two outlet-direction triples are replaced by nine
        /// Basis columns.
        /// </summary>
        private void BuildValveTable(OdbcDataAdapter ValveDataAdapter, OdbcConnection Conn, OdbcTransaction trans, DataSet valveDataSet)
        {
            // As in the other tables, the SELECT column order matches the INSERT, so the filled
            // DataTable has a column for every SourceColumn bound below.
            ValveDataAdapter.SelectCommand = new OdbcCommand("SELECT              LocationX, LocationY, LocationZ, Connect1, Connect2, EltId, Type, Manuf, Finish, Description, RotationX, RotationY, RotationZ, Size, NominalRadius1, NominalRadius2, Length1, Length2, BodyLen, BasisXx, BasisXy, BasisXz, BasisYx, BasisYy, BasisYz, BasisZx, BasisZy, BasisZz, LayerID, AssemblyCode FROM Valves",
                                    Conn, trans);
            // The placeholder count must equal the number of parameters added below. With this
            // many columns, one missed "?" shifts every value after it into the wrong column.
            ValveDataAdapter.InsertCommand = new OdbcCommand(
                    "INSERT INTO Valves (LocationX, LocationY, LocationZ, Connect1, Connect2, EltId, Type, Manuf, Finish, Description, RotationX, RotationY, RotationZ, Size, NominalRadius1, NominalRadius2, Length1, Length2, BodyLen, BasisXx, BasisXy, BasisXz, BasisYx, BasisYy, BasisYz, BasisZx, BasisZy, BasisZz, LayerID, AssemblyCode) Values ( ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)", Conn, trans);
            // The parameters are added in exactly the order of the INSERT column list, since ODBC
            // matches them to the "?" marks by position.
            ValveDataAdapter.InsertCommand.Parameters.Add("@LocationX", OdbcType.Double, 1, "LocationX");
            ValveDataAdapter.InsertCommand.Parameters.Add("@LocationY", OdbcType.Double, 1, "LocationY");
            ValveDataAdapter.InsertCommand.Parameters.Add("@LocationZ", OdbcType.Double, 1, "LocationZ");
            ValveDataAdapter.InsertCommand.Parameters.Add("@Connect1", OdbcType.Double, 1, "Connect1");
            ValveDataAdapter.InsertCommand.Parameters.Add("@Connect2", OdbcType.Double, 1, "Connect2");
            ValveDataAdapter.InsertCommand.Parameters.Add("@EltId", OdbcType.Int, 1, "EltId");
            ValveDataAdapter.InsertCommand.Parameters.Add("@Type", OdbcType.Char, 255, "Type");
            ValveDataAdapter.InsertCommand.Parameters.Add("@Manuf", OdbcType.Char, 255, "Manuf");
            ValveDataAdapter.InsertCommand.Parameters.Add("@Finish", OdbcType.Char, 255, "Finish");
            ValveDataAdapter.InsertCommand.Parameters.Add("@Description", OdbcType.Char, 255, "Description");
            ValveDataAdapter.InsertCommand.Parameters.Add("@RotationX", OdbcType.Double, 1, "RotationX");
            ValveDataAdapter.InsertCommand.Parameters.Add("@RotationY", OdbcType.Double, 1, "RotationY");
            ValveDataAdapter.InsertCommand.Parameters.Add("@RotationZ", OdbcType.Double, 1, "RotationZ");
            ValveDataAdapter.InsertCommand.Parameters.Add("@Size", OdbcType.Char, 255, "Size");
            // Valves uses the full names NominalRadius1 and NominalRadius2. The row columns must
            // use these names, not the shorter forms used by other tables.
            ValveDataAdapter.InsertCommand.Parameters.Add("@NominalRadius1", OdbcType.Double, 1, "NominalRadius1");
            ValveDataAdapter.InsertCommand.Parameters.Add("@NominalRadius2", OdbcType.Double, 1, "NominalRadius2");
            ValveDataAdapter.InsertCommand.Parameters.Add("@Length1", OdbcType.Double, 1, "Length1");
            ValveDataAdapter.InsertCommand.Parameters.Add("@Length2", OdbcType.Double, 1, "Length2");
            ValveDataAdapter.InsertCommand.Parameters.Add("@BodyLen", OdbcType.Double, 1, "BodyLen");
            // The nine Basis values are stored as three triples in X, Y, Z order: BasisX
            // components first, then BasisY, then BasisZ.
            ValveDataAdapter.InsertCommand.Parameters.Add("@BasisXx", OdbcType.Double, 1, "BasisXx");
            ValveDataAdapter.InsertCommand.Parameters.Add("@BasisXy", OdbcType.Double, 1, "BasisXy");
            ValveDataAdapter.InsertCommand.Parameters.Add("@BasisXz", OdbcType.Double, 1, "BasisXz");
            ValveDataAdapter.InsertCommand.Parameters.Add("@BasisYx", OdbcType.Double, 1, "BasisYx");
            ValveDataAdapter.InsertCommand.Parameters.Add("@BasisYy", OdbcType.Double, 1, "BasisYy");
            ValveDataAdapter.InsertCommand.Parameters.Add("@BasisYz", OdbcType.Double, 1, "BasisYz");
            ValveDataAdapter.InsertCommand.Parameters.Add("@BasisZx", OdbcType.Double, 1, "BasisZx");
            ValveDataAdapter.InsertCommand.Parameters.Add("@BasisZy", OdbcType.Double, 1, "BasisZy");
            ValveDataAdapter.InsertCommand.Parameters.Add("@BasisZz", OdbcType.Double, 1, "BasisZz");
            ValveDataAdapter.InsertCommand.Parameters.Add("@LayerID", OdbcType.Int, 1, "LayerID");
            ValveDataAdapter.InsertCommand.Parameters.Add("@AssemblyCode", OdbcType.Char, 255, "AssemblyCode");

            // Fill loads the existing Valves rows, or only the schema if the table is empty, into
            // valveDataSet under the shared connection and transaction.
            ValveDataAdapter.Fill(valveDataSet);
        }

        /// <summary>
        /// Configures the adapter for the Unions table and fills unionDataSet. Its column set is
        /// the valve layout with the radii named NomRad1 and NomRad2, plus one extra BodyRad
        /// column, for 31 columns in all.
        /// </summary>
        private void BuildUnionTable(OdbcDataAdapter UnionDataAdapter, OdbcConnection Conn, OdbcTransaction trans, DataSet unionDataSet)
        {
            // BodyRad sits between NomRad2 and Length1 in both the SELECT and the INSERT. Any row
            // added to the filled table must supply it along with the other columns.
            UnionDataAdapter.SelectCommand = new OdbcCommand("SELECT              LocationX, LocationY, LocationZ, Connect1, Connect2, EltId, Type, Manuf, Finish, Description, RotationX, RotationY, RotationZ, Size, NomRad1, NomRad2, BodyRad, Length1, Length2, BodyLen, BasisXx, BasisXy, BasisXz, BasisYx, BasisYy, BasisYz, BasisZx, BasisZy, BasisZz, LayerID, AssemblyCode FROM Unions",
                                    Conn, trans);
            // The placeholder list is one longer than in Valves because of BodyRad. Keeping it in
            // step with the parameters is what keeps every later value in its own column.
            UnionDataAdapter.InsertCommand = new OdbcCommand("INSERT INTO Unions (LocationX, LocationY, LocationZ, Connect1, Connect2, EltId, Type, Manuf, Finish, Description, RotationX, RotationY, RotationZ, Size, NomRad1, NomRad2, BodyRad, Length1, Length2, BodyLen, BasisXx, BasisXy, BasisXz, BasisYx, BasisYy, BasisYz, BasisZx, BasisZy, BasisZz, LayerID, AssemblyCode) Values ( ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)", Conn, trans);
            UnionDataAdapter.InsertCommand.Parameters.Add("@LocationX", OdbcType.Double, 1, "LocationX");
            UnionDataAdapter.InsertCommand.Parameters.Add("@LocationY", OdbcType.Double, 1, "LocationY");
            UnionDataAdapter.InsertCommand.Parameters.Add("@LocationZ", OdbcType.Double, 1, "LocationZ");
            UnionDataAdapter.InsertCommand.Parameters.Add("@Connect1", OdbcType.Double, 1, "Connect1");
            UnionDataAdapter.InsertCommand.Parameters.Add("@Connect2", OdbcType.Double, 1, "Connect2");
            UnionDataAdapter.InsertCommand.Parameters.Add("@EltId", OdbcType.Int, 1, "EltId");
            UnionDataAdapter.InsertCommand.Parameters.Add("@Type", OdbcType.Char, 255, "Type");
            UnionDataAdapter.InsertCommand.Parameters.Add("@Manuf", OdbcType.Char, 255, "Manuf");
            UnionDataAdapter.InsertCommand.Parameters.Add("@Finish", OdbcType.Char, 255, "Finish");
            UnionDataAdapter.InsertCommand.Parameters.Add("@Description", OdbcType.Char, 255, "Description");
            UnionDataAdapter.InsertCommand.Parameters.Add("@RotationX", OdbcType.Double, 1, "RotationX");
            UnionDataAdapter.InsertCommand.Parameters.Add("@RotationY", OdbcType.Double, 1, "RotationY");
            UnionDataAdapter.InsertCommand.Parameters.Add("@RotationZ", OdbcType.Double, 1, "RotationZ");
            UnionDataAdapter.InsertCommand.Parameters.Add("@Size", OdbcType.Char, 255, "Size");
            UnionDataAdapter.InsertCommand.Parameters.Add("@NomRad1", OdbcType.Double, 1, "NomRad1");
            UnionDataAdapter.InsertCommand.Parameters.Add("@NomRad2", OdbcType.Double, 1, "NomRad2");
            // BodyRad is added at the same position it holds in the INSERT column list. Moving
            // this line without moving the column would send the wrong values to the columns that
            // follow it.
            UnionDataAdapter.InsertCommand.Parameters.Add("@BodyRad", OdbcType.Double, 1, "BodyRad");
            UnionDataAdapter.InsertCommand.Parameters.Add("@Length1", OdbcType.Double, 1, "Length1");
            UnionDataAdapter.InsertCommand.Parameters.Add("@Length2", OdbcType.Double, 1, "Length2");
            UnionDataAdapter.InsertCommand.Parameters.Add("@BodyLen", OdbcType.Double, 1, "BodyLen");
            UnionDataAdapter.InsertCommand.Parameters.Add("@BasisXx", OdbcType.Double, 1, "BasisXx");
            UnionDataAdapter.InsertCommand.Parameters.Add("@BasisXy", OdbcType.Double, 1, "BasisXy");
            UnionDataAdapter.InsertCommand.Parameters.Add("@BasisXz", OdbcType.Double, 1, "BasisXz");
            UnionDataAdapter.InsertCommand.Parameters.Add("@BasisYx", OdbcType.Double, 1, "BasisYx");
            UnionDataAdapter.InsertCommand.Parameters.Add("@BasisYy", OdbcType.Double, 1, "BasisYy");
            UnionDataAdapter.InsertCommand.Parameters.Add("@BasisYz", OdbcType.Double, 1, "BasisYz");
            UnionDataAdapter.InsertCommand.Parameters.Add("@BasisZx", OdbcType.Double, 1, "BasisZx");
            UnionDataAdapter.InsertCommand.Parameters.Add("@BasisZy", OdbcType.Double, 1, "BasisZy");
            UnionDataAdapter.InsertCommand.Parameters.Add("@BasisZz", OdbcType.Double, 1, "BasisZz");
            UnionDataAdapter.InsertCommand.Parameters.Add("@LayerID", OdbcType.Int, 1, "LayerID");
            UnionDataAdapter.InsertCommand.Parameters.Add("@AssemblyCode", OdbcType.Char, 255, "AssemblyCode");

            // Fill brings the current Unions rows, or just the column schema, into unionDataSet
            // inside the transaction.
            UnionDataAdapter.Fill(unionDataSet);
        }

        /// <summary>
        /// Configures the adapter for the Couplings table and fills couplingDataSet. Instead of two
        /// radii and two lengths, this table has a single NominalRadius and a CplWidthHalf column,
        /// followed by the nine Basis columns.
        /// </summary>
        private void BuildCouplingTable(OdbcDataAdapter CouplingDataAdapter, OdbcConnection Conn, OdbcTransaction trans, DataSet couplingDataSet)
        {
            // The SELECT and INSERT below list the same columns in the same order. A row's
            // NominalRadius and CplWidthHalf therefore map directly to the matching parameters.
            CouplingDataAdapter.SelectCommand = new OdbcCommand("SELECT                 LocationX, LocationY, LocationZ, Connect1, Connect2, EltId, Type, Manuf, Finish, Description, RotationX, RotationY, RotationZ, Size, NominalRadius, CplWidthHalf, BasisXx, BasisXy, BasisXz, BasisYx, BasisYy, BasisYz, BasisZx, BasisZy, BasisZz, LayerID, AssemblyCode FROM Couplings",
                                    Conn, trans);
            CouplingDataAdapter.InsertCommand = new OdbcCommand(
                    "INSERT INTO Couplings (LocationX, LocationY, LocationZ, Connect1, Connect2, EltId, Type, Manuf, Finish, Description, RotationX, RotationY, RotationZ, Size, NominalRadius, CplWidthHalf, BasisXx, BasisXy, BasisXz, BasisYx, BasisYy, BasisYz, BasisZx, BasisZy, BasisZz, LayerID, AssemblyCode) Values ( ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)", Conn, trans);
            CouplingDataAdapter.InsertCommand.Parameters.Add("@LocationX", OdbcType.Double, 1, "LocationX");
            CouplingDataAdapter.InsertCommand.Parameters.Add("@LocationY", OdbcType.Double, 1, "LocationY");
            CouplingDataAdapter.InsertCommand.Parameters.Add("@LocationZ", OdbcType.Double, 1, "LocationZ");
            CouplingDataAdapter.InsertCommand.Parameters.Add("@Connect1", OdbcType.Double, 1, "Connect1");
            CouplingDataAdapter.InsertCommand.Parameters.Add("@Connect2", OdbcType.Double, 1, "Connect2");
            CouplingDataAdapter.InsertCommand.Parameters.Add("@EltId", OdbcType.Int, 1, "EltId");
            CouplingDataAdapter.InsertCommand.Parameters.Add("@Type", OdbcType.Char, 255, "Type");
            CouplingDataAdapter.InsertCommand.Parameters.Add("@Manuf", OdbcType.Char, 255, "Manuf");
            CouplingDataAdapter.InsertCommand.Parameters.Add("@Finish", OdbcType.Char, 255, "Finish");
            CouplingDataAdapter.InsertCommand.Parameters.Add("@Description", OdbcType.Char, 255, "Description");
            CouplingDataAdapter.InsertCommand.Parameters.Add("@RotationX", OdbcType.Double, 1, "RotationX");
            CouplingDataAdapter.InsertCommand.Parameters.Add("@RotationY", OdbcType.Double, 1, "RotationY");
            CouplingDataAdapter.InsertCommand.Parameters.Add("@RotationZ", OdbcType.Double, 1, "RotationZ");
            CouplingDataAdapter.InsertCommand.Parameters.Add("@Size", OdbcType.Char, 255, "Size");
            CouplingDataAdapter.InsertCommand.Parameters.Add("@NominalRadius", OdbcType.Double, 1, "NominalRadius");
            // CplWidthHalf is bound as Double right after NominalRadius, matching the position of
            // both in the INSERT column list.
            CouplingDataAdapter.InsertCommand.Parameters.Add("@CplWidthHalf", OdbcType.Double, 1, "CplWidthHalf");
            // The Basis triples follow CplWidthHalf here, in the same X, Y, Z order used by Valves
            // and Unions.
            CouplingDataAdapter.InsertCommand.Parameters.Add("@BasisXx", OdbcType.Double, 1, "BasisXx");
            CouplingDataAdapter.InsertCommand.Parameters.Add("@BasisXy", OdbcType.Double, 1, "BasisXy");
            CouplingDataAdapter.InsertCommand.Parameters.Add("@BasisXz", OdbcType.Double, 1, "BasisXz");
            CouplingDataAdapter.InsertCommand.Parameters.Add("@BasisYx", OdbcType.Double, 1, "BasisYx");
            CouplingDataAdapter.InsertCommand.Parameters.Add("@BasisYy", OdbcType.Double, 1, "BasisYy");
            CouplingDataAdapter.InsertCommand.Parameters.Add("@BasisYz", OdbcType.Double, 1, "BasisYz");
            CouplingDataAdapter.InsertCommand.Parameters.Add("@BasisZx", OdbcType.Double, 1, "BasisZx");
            CouplingDataAdapter.InsertCommand.Parameters.Add("@BasisZy", OdbcType.Double, 1, "BasisZy");
            CouplingDataAdapter.InsertCommand.Parameters.Add("@BasisZz", OdbcType.Double, 1, "BasisZz");
            CouplingDataAdapter.InsertCommand.Parameters.Add("@LayerID", OdbcType.Int, 1, "LayerID");
            CouplingDataAdapter.InsertCommand.Parameters.Add("@AssemblyCode", OdbcType.Char, 255, "AssemblyCode");

            // Fill loads the Couplings rows, or their schema when there are none, into
            // couplingDataSet through the transaction-bound SELECT.
            CouplingDataAdapter.Fill(couplingDataSet);

        }

        /// <summary>
        /// Configures the adapter for the Flange table, whose name is singular unlike the other
        /// four, and fills flangeDataSet. After Size, its geometry columns are NominalRadius,
        /// FlangeRadius, Width1 and Width2, followed by the nine Basis columns.
        /// </summary>
        private void BuildFlangeTable(OdbcDataAdapter FlangeDataAdapter, OdbcConnection Conn, OdbcTransaction trans, DataSet flangeDataSet)
        {
            // Both commands point at the table named Flange. A SELECT or INSERT written against
            // "Flanges" would reach a different or missing table.
            FlangeDataAdapter.SelectCommand = new OdbcCommand("SELECT              LocationX, LocationY, LocationZ, Connect1, Connect2, EltId, Type, Manuf, Finish, Description, RotationX, RotationY, RotationZ, Size, NominalRadius, FlangeRadius, Width1, Width2, BasisXx, BasisXy, BasisXz, BasisYx, BasisYy, BasisYz, BasisZx, BasisZy, BasisZz, LayerID, AssemblyCode FROM Flange",
                                    Conn, trans);
            // The column list here must keep FlangeRadius, Width1 and Width2 in the same order as
            // the parameters added below.
            FlangeDataAdapter.InsertCommand = new OdbcCommand("INSERT INTO Flange (LocationX, LocationY, LocationZ, Connect1, Connect2, EltId, Type, Manuf, Finish, Description, RotationX, RotationY, RotationZ, Size, NominalRadius, FlangeRadius, Width1, Width2, BasisXx, BasisXy, BasisXz, BasisYx, BasisYy, BasisYz, BasisZx, BasisZy, BasisZz, LayerID, AssemblyCode) Values ( ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)", Conn, trans);
            FlangeDataAdapter.InsertCommand.Parameters.Add("@LocationX", OdbcType.Double, 1, "LocationX");
            FlangeDataAdapter.InsertCommand.Parameters.Add("@LocationY", OdbcType.Double, 1, "LocationY");
            FlangeDataAdapter.InsertCommand.Parameters.Add("@LocationZ", OdbcType.Double, 1, "LocationZ");
            FlangeDataAdapter.InsertCommand.Parameters.Add("@Connect1", OdbcType.Double, 1, "Connect1");
            FlangeDataAdapter.InsertCommand.Parameters.Add("@Connect2", OdbcType.Double, 1, "Connect2");
            FlangeDataAdapter.InsertCommand.Parameters.Add("@EltId", OdbcType.Int, 1, "EltId");
            FlangeDataAdapter.InsertCommand.Parameters.Add("@Type", OdbcType.Char, 255, "Type");
            FlangeDataAdapter.InsertCommand.Parameters.Add("@Manuf", OdbcType.Char, 255, "Manuf");
            FlangeDataAdapter.InsertCommand.Parameters.Add("@Finish", OdbcType.Char, 255, "Finish");
            FlangeDataAdapter.InsertCommand.Parameters.Add("@Description", OdbcType.Char, 255, "Description");
            FlangeDataAdapter.InsertCommand.Parameters.Add("@RotationX", OdbcType.Double, 1, "RotationX");
            FlangeDataAdapter.InsertCommand.Parameters.Add("@RotationY", OdbcType.Double, 1, "RotationY");
            FlangeDataAdapter.InsertCommand.Parameters.Add("@RotationZ", OdbcType.Double, 1, "RotationZ");
            FlangeDataAdapter.InsertCommand.Parameters.Add("@Size", OdbcType.Char, 255, "Size");
            FlangeDataAdapter.InsertCommand.Parameters.Add("@NominalRadius", OdbcType.Double, 1, "NominalRadius");
            // FlangeRadius, Width1 and Width2 are Double parameters placed between NominalRadius
            // and the Basis columns, as in the INSERT.
            FlangeDataAdapter.InsertCommand.Parameters.Add("@FlangeRadius", OdbcType.Double, 1, "FlangeRadius");
            FlangeDataAdapter.InsertCommand.Parameters.Add("@Width1", OdbcType.Double, 1, "Width1");
            FlangeDataAdapter.InsertCommand.Parameters.Add("@Width2", OdbcType.Double, 1, "Width2");
            FlangeDataAdapter.InsertCommand.Parameters.Add("@BasisXx", OdbcType.Double, 1, "BasisXx");
            FlangeDataAdapter.InsertCommand.Parameters.Add("@BasisXy", OdbcType.Double, 1, "BasisXy");
            FlangeDataAdapter.InsertCommand.Parameters.Add("@BasisXz", OdbcType.Double, 1, "BasisXz");
            FlangeDataAdapter.InsertCommand.Parameters.Add("@BasisYx", OdbcType.Double, 1, "BasisYx");
            FlangeDataAdapter.InsertCommand.Parameters.Add("@BasisYy", OdbcType.Double, 1, "BasisYy");
            FlangeDataAdapter.InsertCommand.Parameters.Add("@BasisYz", OdbcType.Double, 1, "BasisYz");
            FlangeDataAdapter.InsertCommand.Parameters.Add("@BasisZx", OdbcType.Double, 1, "BasisZx");
            FlangeDataAdapter.InsertCommand.Parameters.Add("@BasisZy", OdbcType.Double, 1, "BasisZy");
            FlangeDataAdapter.InsertCommand.Parameters.Add("@BasisZz", OdbcType.Double, 1, "BasisZz");
            FlangeDataAdapter.InsertCommand.Parameters.Add("@LayerID", OdbcType.Int, 1, "LayerID");
            FlangeDataAdapter.InsertCommand.Parameters.Add("@AssemblyCode", OdbcType.Char, 255, "AssemblyCode");

            // Fill loads the Flange rows, or only the schema, into flangeDataSet using the shared
            // connection and transaction, like the other four Build methods.
            FlangeDataAdapter.Fill(flangeDataSet);

        }




    }
}

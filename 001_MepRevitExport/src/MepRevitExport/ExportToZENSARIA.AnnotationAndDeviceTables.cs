/*
 * Prepares ODBC data adapters that read and append rows for seven tables of the export database:
 * column lines, text notes, lines, dimensions, symbol references, strainers and flow devices. Each
 * Build method sets a SELECT whose column list matches its INSERT list, and binds one positional
 * parameter per column to the DataTable column of the same name. It then fills the caller's
 * DataSet with the rows already in that table. Later the caller adds rows to that DataTable and
 * calls Update on the same adapter, which runs the InsertCommand once for each added row. The five
 * methods that take a transaction enlist both of their commands in it, while the ColumnLines and
 * Notes commands take none.
 */
using System;
using System.Drawing;
using System.Data;
using System.Data.Odbc;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;

namespace MepRevitExport
{
    public partial class ExportToZENSARIA : IExternalCommand
    {
        /// <summary>
        /// Neither command is given a transaction, so this must run while Conn has no pending ODBC
        /// transaction. A command on a connection with an open local transaction must carry that
        /// transaction or Fill fails.
        /// </summary>
        private void BuildColumnLineTable(OdbcDataAdapter ColumnLineDataAdapter, OdbcConnection Conn, DataSet columnLineDataSet)
        {
            // Fill runs this query, and its column list sets the DataTable columns that the
            // InsertCommand parameters below map to by SourceColumn name. A column renamed here
            // must also be renamed in the INSERT and in its parameter.
            ColumnLineDataAdapter.SelectCommand = new OdbcCommand(
                "SELECT                  StartX, StartY, StartZ, EndX, EndY, EndZ, EltId, BubbleText, BubbleEnd FROM ColumnLines", Conn);

            // ODBC binds the ? placeholders by position and ignores the @ names, so the parameters
            // must be added in exactly this column order. The ninth ? receives the ninth parameter
            // added, BubbleEnd.
            ColumnLineDataAdapter.InsertCommand = new OdbcCommand(
                "INSERT INTO ColumnLines (StartX, StartY, StartZ, EndX, EndY, EndZ, EltId, BubbleText, BubbleEnd) "
                + "Values ( ?, ?, ?, ?, ?, ?, ?, ?, ?)", Conn);

            // A size of 1 has no effect on Double and Int parameters, whose width is fixed; only
            // the Char parameters use their 255 size. The fourth argument names the DataTable
            // column that Update copies into this parameter for each added row.
            ColumnLineDataAdapter.InsertCommand.Parameters.Add("@StartX", OdbcType.Double, 1, "StartX");
            ColumnLineDataAdapter.InsertCommand.Parameters.Add("@StartY", OdbcType.Double, 1, "StartY");
            ColumnLineDataAdapter.InsertCommand.Parameters.Add("@StartZ", OdbcType.Double, 1, "StartZ");
            ColumnLineDataAdapter.InsertCommand.Parameters.Add("@EndX", OdbcType.Double, 1, "EndX");
            ColumnLineDataAdapter.InsertCommand.Parameters.Add("@EndY", OdbcType.Double, 1, "EndY");
            ColumnLineDataAdapter.InsertCommand.Parameters.Add("@EndZ", OdbcType.Double, 1, "EndZ");
            ColumnLineDataAdapter.InsertCommand.Parameters.Add("@EltId", OdbcType.Int, 1, "EltId");
            ColumnLineDataAdapter.InsertCommand.Parameters.Add("@BubbleText", OdbcType.Char, 255, "BubbleText");
            // OdbcType.TinyInt maps to a .NET Byte, so the BubbleEnd value in each added row must
            // lie in 0 to 255.
            ColumnLineDataAdapter.InsertCommand.Parameters.Add("@BubbleEnd", OdbcType.TinyInt, 1, "BubbleEnd");
            // Fill(DataSet) without a table name creates or reuses the DataSet table named Table
            // and loads the existing ColumnLines rows as Unchanged. A later Update therefore
            // inserts only rows added afterwards. No UpdateCommand or DeleteCommand is set, so
            // rows should only be added, never edited or removed, before Update.
            ColumnLineDataAdapter.Fill(columnLineDataSet);
        }
        /// <summary>
        /// Like BuildColumnLineTable, this assigns no transaction, so the same rule about a pending
        /// transaction on Conn applies.
        /// </summary>
        private void BuildTextNotesTable(OdbcDataAdapter TextDataAdapter, OdbcConnection Conn, DataSet notesDataSet)
        {
            TextDataAdapter.SelectCommand = new OdbcCommand(
                "SELECT             LocationX, LocationY, LocationZ, AnnNote, AnnHeight, VectorX, VectorY, VectorZ, HALIGN, VALIGN, LineCount, TextWidth FROM Notes", Conn);

            // The Notes INSERT has twelve columns and twelve placeholders, and the Parameters.Add
            // calls below follow that order. For example, LineCount is both the eleventh
            // placeholder and the eleventh parameter.
            TextDataAdapter.InsertCommand = new OdbcCommand("INSERT INTO Notes (LocationX, LocationY, LocationZ, AnnNote, AnnHeight, VectorX, VectorY, VectorZ, HALIGN, VALIGN, LineCount, TextWidth) "
                + "VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)", Conn);

            TextDataAdapter.InsertCommand.Parameters.Add("@LocationX", OdbcType.Double, 1, "LocationX");
            TextDataAdapter.InsertCommand.Parameters.Add("@LocationY", OdbcType.Double, 1, "LocationY");
            TextDataAdapter.InsertCommand.Parameters.Add("@LocationZ", OdbcType.Double, 1, "LocationZ");
            TextDataAdapter.InsertCommand.Parameters.Add("@AnnNote", OdbcType.Char, 255, "AnnNote");
            TextDataAdapter.InsertCommand.Parameters.Add("@AnnHeight", OdbcType.Double, 1, "AnnHeight");
            TextDataAdapter.InsertCommand.Parameters.Add("@VectorX", OdbcType.Double, 1, "VectorX");
            TextDataAdapter.InsertCommand.Parameters.Add("@VectorY", OdbcType.Double, 1, "VectorY");
            TextDataAdapter.InsertCommand.Parameters.Add("@VectorZ", OdbcType.Double, 1, "VectorZ");
            // HALIGN and VALIGN are sent as TinyInt, so their row values must fit a Byte (0 to
            // 255).
            TextDataAdapter.InsertCommand.Parameters.Add("@HALIGN", OdbcType.TinyInt, 1, "HALIGN");
            TextDataAdapter.InsertCommand.Parameters.Add("@VALIGN", OdbcType.TinyInt, 1, "VALIGN");
            TextDataAdapter.InsertCommand.Parameters.Add("@LineCount", OdbcType.Int, 1, "LineCount");
            TextDataAdapter.InsertCommand.Parameters.Add("@TextWidth", OdbcType.Double, 1, "TextWidth");
            // This loads the existing Notes rows into the caller's DataSet, and any new note rows
            // added there are written only by a later Update on this adapter.
            TextDataAdapter.Fill(notesDataSet);
        }
        /// <summary>
        /// Both commands carry sprTrans. Execute builds this adapter while its transaction is open
        /// and commits that transaction right after its Build calls.
        /// </summary>
        private void BuildLeaderLineTable(OdbcDataAdapter LeaderLineDataAdapter, OdbcConnection Conn, OdbcTransaction sprTrans, DataSet leaderlinesDataSet)
        {
            LeaderLineDataAdapter.SelectCommand = new OdbcCommand(
                "SELECT                 StartX, StartY, StartZ, EndX, EndY, EndZ, EltId, ColorID FROM Lines",
                Conn, sprTrans);

            // There are eight columns with ColorID last. A new column must be appended in the same
            // position to the SELECT, the INSERT list, the placeholders and the Parameters.Add
            // calls.
            LeaderLineDataAdapter.InsertCommand = new OdbcCommand(
                "INSERT INTO Lines (StartX, StartY, StartZ, EndX, EndY, EndZ, EltId, ColorID) " +
                "Values ( ?, ?, ?, ?, ?, ?, ?, ?)", Conn, sprTrans);

            LeaderLineDataAdapter.InsertCommand.Parameters.Add("@StartX", OdbcType.Double, 1, "StartX");
            LeaderLineDataAdapter.InsertCommand.Parameters.Add("@StartY", OdbcType.Double, 1, "StartY");
            LeaderLineDataAdapter.InsertCommand.Parameters.Add("@StartZ", OdbcType.Double, 1, "StartZ");
            LeaderLineDataAdapter.InsertCommand.Parameters.Add("@EndX", OdbcType.Double, 1, "EndX");
            LeaderLineDataAdapter.InsertCommand.Parameters.Add("@EndY", OdbcType.Double, 1, "EndY");
            LeaderLineDataAdapter.InsertCommand.Parameters.Add("@EndZ", OdbcType.Double, 1, "EndZ");
            LeaderLineDataAdapter.InsertCommand.Parameters.Add("@EltId", OdbcType.Int, 1, "EltId");
            LeaderLineDataAdapter.InsertCommand.Parameters.Add("@ColorID", OdbcType.Int, 1, "ColorID");
            // Fill runs the SELECT inside sprTrans, which ODBC requires while that transaction is
            // pending on Conn.
            LeaderLineDataAdapter.Fill(leaderlinesDataSet);
        }
        /// <summary>
        /// The Dimensions adapter is enlisted in sprTrans the same way as the Lines adapter.
        /// </summary>
        private void BuildDimensionTable(OdbcDataAdapter DimensionDataAdapter, OdbcConnection Conn, OdbcTransaction sprTrans, DataSet dimensionsDataSet)
        {
            DimensionDataAdapter.SelectCommand = new OdbcCommand(
                "SELECT                  StartX, StartY, StartZ, EndX, EndY, EndZ, EltId, LocX, LocY, LocZ, DimType FROM Dimensions",
                Conn, sprTrans);

            // The Start and End points come first, then EltId, then the Loc point and DimType, and
            // the eleven parameters below keep that exact order.
            DimensionDataAdapter.InsertCommand = new OdbcCommand(
                "INSERT INTO Dimensions (StartX, StartY, StartZ, EndX, EndY, EndZ, EltId, LocX, LocY, LocZ, DimType) " +
                "Values ( ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)", Conn, sprTrans);

            DimensionDataAdapter.InsertCommand.Parameters.Add("@StartX", OdbcType.Double, 1, "StartX");
            DimensionDataAdapter.InsertCommand.Parameters.Add("@StartY", OdbcType.Double, 1, "StartY");
            DimensionDataAdapter.InsertCommand.Parameters.Add("@StartZ", OdbcType.Double, 1, "StartZ");
            DimensionDataAdapter.InsertCommand.Parameters.Add("@EndX", OdbcType.Double, 1, "EndX");
            DimensionDataAdapter.InsertCommand.Parameters.Add("@EndY", OdbcType.Double, 1, "EndY");
            DimensionDataAdapter.InsertCommand.Parameters.Add("@EndZ", OdbcType.Double, 1, "EndZ");
            DimensionDataAdapter.InsertCommand.Parameters.Add("@EltId", OdbcType.Int, 1, "EltId");
            DimensionDataAdapter.InsertCommand.Parameters.Add("@LocX", OdbcType.Double, 1, "LocX");
            DimensionDataAdapter.InsertCommand.Parameters.Add("@LocY", OdbcType.Double, 1, "LocY");
            DimensionDataAdapter.InsertCommand.Parameters.Add("@LocZ", OdbcType.Double, 1, "LocZ");
            // DimType is the only text column in Dimensions and is bound as Char with room for 255
            // characters.
            DimensionDataAdapter.InsertCommand.Parameters.Add("@DimType", OdbcType.Char, 255, "DimType");
            DimensionDataAdapter.Fill(dimensionsDataSet);
        }
        /// <summary>
        /// Execute passes this same adapter and its DataSet on to ExportGeometry, so its commands
        /// must stay usable after this method returns.
        /// </summary>
        private void BuildSymbolRefTable(OdbcDataAdapter SymbolRefDataAdapter, OdbcConnection Conn, OdbcTransaction trans, DataSet symbolrefDataSet)
        {
            SymbolRefDataAdapter.SelectCommand = new OdbcCommand(
                "SELECT                 BasisXx, BasisXy, BasisXz, BasisYx, BasisYy, BasisYz, BasisZx, BasisZy, BasisZz, LayerID, ColorID, EltId, ReferenceID, LocationX, LocationY, LocationZ FROM SymbolRef",
                Conn, trans);
            // There are sixteen columns: nine Basis values ordered Xx through Zz, then LayerID,
            // ColorID, EltId, ReferenceID and the three location values. The parameters below
            // follow this order.
            SymbolRefDataAdapter.InsertCommand = new OdbcCommand(
                "INSERT INTO SymbolRef (BasisXx, BasisXy, BasisXz, BasisYx, BasisYy, BasisYz, BasisZx, BasisZy, BasisZz, LayerID, ColorID, EltId, ReferenceID, LocationX, LocationY, LocationZ) " +
                "Values ( ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)", Conn, trans);
            // The Basis parameters are added Xx, Xy, Xz, Yx, through Zz to match the INSERT list.
            // Because ODBC ignores the parameter names, swapping two of these lines would store
            // one component in another component's column without any error.
            SymbolRefDataAdapter.InsertCommand.Parameters.Add("@BasisXx", OdbcType.Double, 1, "BasisXx");
            SymbolRefDataAdapter.InsertCommand.Parameters.Add("@BasisXy", OdbcType.Double, 1, "BasisXy");
            SymbolRefDataAdapter.InsertCommand.Parameters.Add("@BasisXz", OdbcType.Double, 1, "BasisXz");
            SymbolRefDataAdapter.InsertCommand.Parameters.Add("@BasisYx", OdbcType.Double, 1, "BasisYx");
            SymbolRefDataAdapter.InsertCommand.Parameters.Add("@BasisYy", OdbcType.Double, 1, "BasisYy");
            SymbolRefDataAdapter.InsertCommand.Parameters.Add("@BasisYz", OdbcType.Double, 1, "BasisYz");
            SymbolRefDataAdapter.InsertCommand.Parameters.Add("@BasisZx", OdbcType.Double, 1, "BasisZx");
            SymbolRefDataAdapter.InsertCommand.Parameters.Add("@BasisZy", OdbcType.Double, 1, "BasisZy");
            SymbolRefDataAdapter.InsertCommand.Parameters.Add("@BasisZz", OdbcType.Double, 1, "BasisZz");
            SymbolRefDataAdapter.InsertCommand.Parameters.Add("@LayerID", OdbcType.Int, 1, "LayerID");
            SymbolRefDataAdapter.InsertCommand.Parameters.Add("@ColorID", OdbcType.Int, 1, "ColorID");
            SymbolRefDataAdapter.InsertCommand.Parameters.Add("@EltId", OdbcType.Int, 1, "EltId");
            SymbolRefDataAdapter.InsertCommand.Parameters.Add("@ReferenceID", OdbcType.Int, 1, "ReferenceID");
            SymbolRefDataAdapter.InsertCommand.Parameters.Add("@LocationX", OdbcType.Double, 1, "LocationX");
            SymbolRefDataAdapter.InsertCommand.Parameters.Add("@LocationY", OdbcType.Double, 1, "LocationY");
            SymbolRefDataAdapter.InsertCommand.Parameters.Add("@LocationZ", OdbcType.Double, 1, "LocationZ");
            // This loads the existing SymbolRef rows inside trans, so any later Update sends only
            // the rows added afterwards.
            SymbolRefDataAdapter.Fill(symbolrefDataSet);
        }

        /// <summary>
        /// Strainers is the widest table here, at 35 columns, and both of its commands are enlisted
        /// in trans.
        /// </summary>
        private void BuildStrainerTable(OdbcDataAdapter StrainerDataAdapter, OdbcConnection Conn, OdbcTransaction trans, DataSet strainerDataSet)
        {
            StrainerDataAdapter.SelectCommand = new OdbcCommand(
                "SELECT                 LocationX, LocationY, LocationZ, Connect1, Connect2, Connect3, Connect4, EltId, Type, Manuf, Finish, Description, RotationX, RotationY, RotationZ, Size, NominalRadius1, NominalRadius2, NominalRadius3, NominalRadius4, Length1, Length2, Length3, Length4, BasisXx, BasisXy, BasisXz, BasisYx, BasisYy, BasisYz, BasisZx, BasisZy, BasisZz, LayerID, AssemblyCode FROM Strainers",
                Conn, trans);
            // The columns run as follows: location, four Connect values, EltId, four text fields,
            // rotation, Size, four NominalRadius values, four Length values, nine Basis values,
            // LayerID and AssemblyCode. The parameters below must keep that order; for example,
            // EltId is the eighth.
            StrainerDataAdapter.InsertCommand = new OdbcCommand(
                "INSERT INTO Strainers (LocationX, LocationY, LocationZ, Connect1, Connect2, Connect3, Connect4, EltId, Type, Manuf, Finish, Description, RotationX, RotationY, RotationZ, Size, NominalRadius1, NominalRadius2, NominalRadius3, NominalRadius4, Length1, Length2, Length3, Length4, BasisXx, BasisXy, BasisXz, BasisYx, BasisYy, BasisYz, BasisZx, BasisZy, BasisZz, LayerID, AssemblyCode) " +
                "Values ( ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)", Conn, trans);
            StrainerDataAdapter.InsertCommand.Parameters.Add("@LocationX", OdbcType.Double, 1, "LocationX");
            StrainerDataAdapter.InsertCommand.Parameters.Add("@LocationY", OdbcType.Double, 1, "LocationY");
            StrainerDataAdapter.InsertCommand.Parameters.Add("@LocationZ", OdbcType.Double, 1, "LocationZ");
            StrainerDataAdapter.InsertCommand.Parameters.Add("@Connect1", OdbcType.Double, 1, "Connect1");
            StrainerDataAdapter.InsertCommand.Parameters.Add("@Connect2", OdbcType.Double, 1, "Connect2");
            StrainerDataAdapter.InsertCommand.Parameters.Add("@Connect3", OdbcType.Double, 1, "Connect3");
            StrainerDataAdapter.InsertCommand.Parameters.Add("@Connect4", OdbcType.Double, 1, "Connect4");
            StrainerDataAdapter.InsertCommand.Parameters.Add("@EltId", OdbcType.Int, 1, "EltId");
            // Type, Manuf, Finish and Description are Char parameters of size 255, as are Size and
            // AssemblyCode further down.
            StrainerDataAdapter.InsertCommand.Parameters.Add("@Type", OdbcType.Char, 255, "Type");
            StrainerDataAdapter.InsertCommand.Parameters.Add("@Manuf", OdbcType.Char, 255, "Manuf");
            StrainerDataAdapter.InsertCommand.Parameters.Add("@Finish", OdbcType.Char, 255, "Finish");
            StrainerDataAdapter.InsertCommand.Parameters.Add("@Description", OdbcType.Char, 255, "Description");
            StrainerDataAdapter.InsertCommand.Parameters.Add("@RotationX", OdbcType.Double, 1, "RotationX");
            StrainerDataAdapter.InsertCommand.Parameters.Add("@RotationY", OdbcType.Double, 1, "RotationY");
            StrainerDataAdapter.InsertCommand.Parameters.Add("@RotationZ", OdbcType.Double, 1, "RotationZ");
            // Size is bound as text (Char) rather than as a number, here and in FlowDevice.
            StrainerDataAdapter.InsertCommand.Parameters.Add("@Size", OdbcType.Char, 255, "Size");
            StrainerDataAdapter.InsertCommand.Parameters.Add("@NominalRadius1", OdbcType.Double, 1, "NominalRadius1");
            StrainerDataAdapter.InsertCommand.Parameters.Add("@NominalRadius2", OdbcType.Double, 1, "NominalRadius2");
            StrainerDataAdapter.InsertCommand.Parameters.Add("@NominalRadius3", OdbcType.Double, 1, "NominalRadius3");
            StrainerDataAdapter.InsertCommand.Parameters.Add("@NominalRadius4", OdbcType.Double, 1, "NominalRadius4");
            StrainerDataAdapter.InsertCommand.Parameters.Add("@Length1", OdbcType.Double, 1, "Length1");
            StrainerDataAdapter.InsertCommand.Parameters.Add("@Length2", OdbcType.Double, 1, "Length2");
            StrainerDataAdapter.InsertCommand.Parameters.Add("@Length3", OdbcType.Double, 1, "Length3");
            StrainerDataAdapter.InsertCommand.Parameters.Add("@Length4", OdbcType.Double, 1, "Length4");
            StrainerDataAdapter.InsertCommand.Parameters.Add("@BasisXx", OdbcType.Double, 1, "BasisXx");
            StrainerDataAdapter.InsertCommand.Parameters.Add("@BasisXy", OdbcType.Double, 1, "BasisXy");
            StrainerDataAdapter.InsertCommand.Parameters.Add("@BasisXz", OdbcType.Double, 1, "BasisXz");
            StrainerDataAdapter.InsertCommand.Parameters.Add("@BasisYx", OdbcType.Double, 1, "BasisYx");
            StrainerDataAdapter.InsertCommand.Parameters.Add("@BasisYy", OdbcType.Double, 1, "BasisYy");
            StrainerDataAdapter.InsertCommand.Parameters.Add("@BasisYz", OdbcType.Double, 1, "BasisYz");
            StrainerDataAdapter.InsertCommand.Parameters.Add("@BasisZx", OdbcType.Double, 1, "BasisZx");
            StrainerDataAdapter.InsertCommand.Parameters.Add("@BasisZy", OdbcType.Double, 1, "BasisZy");
            StrainerDataAdapter.InsertCommand.Parameters.Add("@BasisZz", OdbcType.Double, 1, "BasisZz");
            StrainerDataAdapter.InsertCommand.Parameters.Add("@LayerID", OdbcType.Int, 1, "LayerID");
            StrainerDataAdapter.InsertCommand.Parameters.Add("@AssemblyCode", OdbcType.Char, 255, "AssemblyCode");
            // This loads the existing Strainers rows within trans into the caller's DataSet, which
            // later receives the rows to be inserted.
            StrainerDataAdapter.Fill(strainerDataSet);
        }

        /// <summary>
        /// Compared with Strainers, FlowDevice has a single Connect value and no Finish column. In
        /// place of the four radius and length values it has RunRadius, RunLength and UboltRad.
        /// </summary>
        private void BuildFlowDevTable(OdbcDataAdapter FlowDevDataAdapter, OdbcConnection Conn, OdbcTransaction trans, DataSet flowdevDataSet)
        {
            FlowDevDataAdapter.SelectCommand = new OdbcCommand(
                "SELECT                  LocationX, LocationY, LocationZ, Connect1, EltId, Type, Manuf, Description, RotationX, RotationY, RotationZ, Size, RunRadius, RunLength, UboltRad, BasisXx, BasisXy, BasisXz, BasisYx, BasisYy, BasisYz, BasisZx, BasisZy, BasisZz, LayerID, AssemblyCode FROM FlowDevice",
                Conn, trans);
            // There are 26 columns. EltId is the fifth, right after Connect1, so it is the fifth
            // parameter added below, unlike Strainers, where it is the eighth.
            FlowDevDataAdapter.InsertCommand = new OdbcCommand(
                "INSERT INTO FlowDevice (LocationX, LocationY, LocationZ, Connect1, EltId, Type, Manuf, Description, RotationX, RotationY, RotationZ, Size, RunRadius, RunLength, UboltRad, BasisXx, BasisXy, BasisXz, BasisYx, BasisYy, BasisYz, BasisZx, BasisZy, BasisZz, LayerID, AssemblyCode) " +
                "Values ( ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)", Conn, trans);
            FlowDevDataAdapter.InsertCommand.Parameters.Add("@LocationX", OdbcType.Double, 1, "LocationX");
            FlowDevDataAdapter.InsertCommand.Parameters.Add("@LocationY", OdbcType.Double, 1, "LocationY");
            FlowDevDataAdapter.InsertCommand.Parameters.Add("@LocationZ", OdbcType.Double, 1, "LocationZ");
            FlowDevDataAdapter.InsertCommand.Parameters.Add("@Connect1", OdbcType.Double, 1, "Connect1");
            FlowDevDataAdapter.InsertCommand.Parameters.Add("@EltId", OdbcType.Int, 1, "EltId");
            FlowDevDataAdapter.InsertCommand.Parameters.Add("@Type", OdbcType.Char, 255, "Type");
            FlowDevDataAdapter.InsertCommand.Parameters.Add("@Manuf", OdbcType.Char, 255, "Manuf");
            FlowDevDataAdapter.InsertCommand.Parameters.Add("@Description", OdbcType.Char, 255, "Description");
            FlowDevDataAdapter.InsertCommand.Parameters.Add("@RotationX", OdbcType.Double, 1, "RotationX");
            FlowDevDataAdapter.InsertCommand.Parameters.Add("@RotationY", OdbcType.Double, 1, "RotationY");
            FlowDevDataAdapter.InsertCommand.Parameters.Add("@RotationZ", OdbcType.Double, 1, "RotationZ");
            FlowDevDataAdapter.InsertCommand.Parameters.Add("@Size", OdbcType.Char, 255, "Size");
            // RunRadius, RunLength and UboltRad sit between Size and the Basis values, both in the
            // INSERT list and in this parameter order.
            FlowDevDataAdapter.InsertCommand.Parameters.Add("@RunRadius", OdbcType.Double, 1, "RunRadius");
            FlowDevDataAdapter.InsertCommand.Parameters.Add("@RunLength", OdbcType.Double, 1, "RunLength");
            FlowDevDataAdapter.InsertCommand.Parameters.Add("@UboltRad", OdbcType.Double, 1, "UboltRad");
            FlowDevDataAdapter.InsertCommand.Parameters.Add("@BasisXx", OdbcType.Double, 1, "BasisXx");
            FlowDevDataAdapter.InsertCommand.Parameters.Add("@BasisXy", OdbcType.Double, 1, "BasisXy");
            FlowDevDataAdapter.InsertCommand.Parameters.Add("@BasisXz", OdbcType.Double, 1, "BasisXz");
            FlowDevDataAdapter.InsertCommand.Parameters.Add("@BasisYx", OdbcType.Double, 1, "BasisYx");
            FlowDevDataAdapter.InsertCommand.Parameters.Add("@BasisYy", OdbcType.Double, 1, "BasisYy");
            FlowDevDataAdapter.InsertCommand.Parameters.Add("@BasisYz", OdbcType.Double, 1, "BasisYz");
            FlowDevDataAdapter.InsertCommand.Parameters.Add("@BasisZx", OdbcType.Double, 1, "BasisZx");
            FlowDevDataAdapter.InsertCommand.Parameters.Add("@BasisZy", OdbcType.Double, 1, "BasisZy");
            FlowDevDataAdapter.InsertCommand.Parameters.Add("@BasisZz", OdbcType.Double, 1, "BasisZz");
            FlowDevDataAdapter.InsertCommand.Parameters.Add("@LayerID", OdbcType.Int, 1, "LayerID");
            FlowDevDataAdapter.InsertCommand.Parameters.Add("@AssemblyCode", OdbcType.Char, 255, "AssemblyCode");
            // This loads the existing FlowDevice rows within trans. Rows the caller adds to this
            // DataTable are written only when Update is later called on this adapter.
            FlowDevDataAdapter.Fill(flowdevDataSet);
        }
    }
}

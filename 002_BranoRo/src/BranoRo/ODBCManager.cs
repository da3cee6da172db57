/*
 * Opens one ODBC connection to an Access database file and prepares a SELECT command for each
 * table, all sharing that connection, for other code to execute. The constructor first reads the
 * newest release date from tblVersion and returns it through its out parameter. That date decides
 * which form of the FlexDropVerts query is used. The table commands are built only when tblVersion
 * has a row, so callers should check IsInitOk before using any command.
 * GetOdbcCommandCurveVertices builds a fresh parameterized query per pipe, and Close shuts the
 * shared connection for every command at once.
 */
using System.Data.Odbc;
using System;

namespace BranoRo
{
    class ODBCManager
    {
        /// <summary>
        /// Stays false unless the connection opened, tblVersion returned a row and every table
        /// command was created and bound; an exception or an empty tblVersion leaves it false.
        /// </summary>
        private bool m_bInitOk;
        /// <summary>
        /// The single connection every command here runs on; Close is the only place it is shut.
        /// </summary>
        private OdbcConnection m_Conn;

        /// <summary>
        /// Each of these public commands selects every column of one table. They are assigned only
        /// after tblVersion yields a row, so they remain null when initialization fails.
        /// </summary>
        public OdbcCommand odbcCommandPipes;
        public OdbcCommand odbcCommandElbows;
        public OdbcCommand odbcCommandSprinklers;
        public OdbcCommand odbcCommandCaps;
        public OdbcCommand odbcCommandTees;
        public OdbcCommand odbcCommandCouplings;
        public OdbcCommand odbcCommandFDC;
        public OdbcCommand odbcCommandBushing;
        public OdbcCommand odbcCommandCross;
        public OdbcCommand odbcCommandFlange;
        public OdbcCommand odbcCommandFlexDrop;
        public OdbcCommand odbcCommandMechCross;
        public OdbcCommand odbcCommandMechTee;
        public OdbcCommand odbcCommandRedAdap;
        public OdbcCommand odbcCommandSaddle;
        public OdbcCommand odbcCommandUnion;
        public OdbcCommand odbcCommandValve;
        public OdbcCommand odbcCommandFlowDev;
        public OdbcCommand odbcCommandHanger;
        public OdbcCommand odbcCommandHose;
        public OdbcCommand odbcCommandNozzle;
        public OdbcCommand odbcCommandStrainer;
        public OdbcCommand odbcCommandHydrant;
        public OdbcCommand odbcCommandPump;
        public OdbcCommand odbcCommandSupply;
        public OdbcCommand odbcCommandSwayBrace;
        public OdbcCommand odbcCommandPipeOutlet;
        public OdbcCommand odbcCommandCurvePipes;
        public OdbcCommand odbcCommandDetSheet;
        public OdbcCommand odbcCommandTotalEnts;
        public OdbcCommand odbcCommandFromZENSARIA;
        public OdbcCommand odbcCommandColors;
        public OdbcCommand odbcCommandNotes;
        public OdbcCommand odbcCommandGrids;
        public OdbcCommand odbcCommandTblVer;
        public OdbcCommand odbcCommandContract;
        public OdbcCommand odbcCommandIsMetric;
        public OdbcCommand odbcCommandTblMEPDBElts;



        /// <summary>
        /// Unlike the other table commands, its query text depends on the release date read from
        /// the database, so it is chosen inside the version check.
        /// </summary>
        public OdbcCommand odbcCommandFlexDropVerts;

        public bool IsInitOk
        {
            get { return m_bInitOk; }
        }



        /// <summary>
        /// Takes the path of the database file and reports the latest release date stored in it.
        /// </summary>
        public ODBCManager( string sDBTarget, out DateTime pDateVersion)
        {
            m_bInitOk = false;
            // Starts the out parameter at the default DateTime so it is set even when the open
            // fails or tblVersion has no rows.
            pDateVersion = new DateTime();
            // The target path is placed as the Dbq value of a connection string for the Access
            // ODBC driver, which accepts both .mdb and .accdb files.
            string  sConnString = "Driver={Microsoft Access Driver (*.mdb, *.accdb)};Dbq=" + sDBTarget + ";Uid=Admin;Pwd=YOUR_DB_PASSWORD;";
            try
            {
                m_Conn = new OdbcConnection(sConnString);
                m_Conn.Open();

                // grab the version from the database
                odbcCommandTblVer = new OdbcCommand("SELECT ReleaseDate FROM tblVersion ORDER BY ReleaseDate DESC");
                odbcCommandTblVer.Connection = m_Conn;
                // Because the query sorts ReleaseDate descending, the first row read is the most
                // recent release.
                OdbcDataReader pReader = odbcCommandTblVer.ExecuteReader();
                if (pReader.Read())
                {
                    pDateVersion = pReader.GetDateTime(0);
                    // VERSION 6.8.1
                    if ( pDateVersion >= new DateTime(2013, 06, 25, 8, 29, 10))
                    {
                        // Databases released on or after the cutoff date in the code get their
                        // flex drop vertices ordered by SortID. Older ones use the plain query
                        // below, whose row order is unspecified.
                        odbcCommandFlexDropVerts = new OdbcCommand("SELECT * FROM FlexDropVerts ORDER BY SortID");
                    }
                    else
                    {
                        odbcCommandFlexDropVerts = new OdbcCommand("SELECT * FROM FlexDropVerts");
                    }

                    odbcCommandPipes = new OdbcCommand("SELECT * FROM Pipes");
                    odbcCommandElbows = new OdbcCommand("SELECT * FROM Elbows");
                    odbcCommandSprinklers = new OdbcCommand("SELECT * FROM Sprinklers");
                    odbcCommandCaps = new OdbcCommand("SELECT * FROM Caps");
                    odbcCommandTees = new OdbcCommand("SELECT * FROM Tees");
                    odbcCommandCouplings = new OdbcCommand("SELECT * FROM Couplings");
                    odbcCommandFDC = new OdbcCommand("SELECT * FROM FDC");
                    odbcCommandBushing = new OdbcCommand("SELECT * FROM Bushing");
                    odbcCommandCross = new OdbcCommand("SELECT * FROM Cross");
                    odbcCommandFlange = new OdbcCommand("SELECT * FROM Flange");
                    odbcCommandFlexDrop = new OdbcCommand("SELECT * FROM FlexDrops");
                    odbcCommandMechCross = new OdbcCommand("SELECT * FROM MechCross");
                    odbcCommandMechTee = new OdbcCommand("SELECT * FROM MechTee");
                    odbcCommandRedAdap = new OdbcCommand("SELECT * FROM ReducerAdapters");
                    odbcCommandSaddle = new OdbcCommand("SELECT * FROM Saddles");
                    odbcCommandUnion = new OdbcCommand("SELECT * FROM Unions");
                    odbcCommandValve = new OdbcCommand("SELECT * FROM Valves");
                    odbcCommandFlowDev = new OdbcCommand("SELECT * FROM FlowDevice");
                    odbcCommandHanger = new OdbcCommand("SELECT * FROM Hangers");
                    odbcCommandHose = new OdbcCommand("SELECT * FROM Hoses");
                    odbcCommandNozzle = new OdbcCommand("SELECT * FROM Nozzles");
                    odbcCommandStrainer = new OdbcCommand("SELECT * FROM Strainers");
                    odbcCommandHydrant = new OdbcCommand("SELECT * FROM Hydrants");
                    odbcCommandPump = new OdbcCommand("SELECT * FROM Pumps");
                    odbcCommandSupply = new OdbcCommand("SELECT * FROM Supplies");
                    odbcCommandSwayBrace = new OdbcCommand("SELECT * FROM SwayBraces");
                    odbcCommandPipeOutlet = new OdbcCommand("SELECT * FROM PipeOutlets");
                    odbcCommandCurvePipes = new OdbcCommand("SELECT * FROM CurvePipes");
                    odbcCommandDetSheet = new OdbcCommand("SELECT * FROM DetailSheetLocs");
                    odbcCommandTotalEnts = new OdbcCommand("SELECT * FROM TotalEntries");
                    odbcCommandFromZENSARIA = new OdbcCommand("SELECT * FROM IsFromZENSARIA");
                    odbcCommandColors = new OdbcCommand("SELECT * FROM Colors");
                    odbcCommandNotes = new OdbcCommand("SELECT * FROM Notes");
                    odbcCommandGrids = new OdbcCommand("SELECT * FROM ColumnLines");
                    odbcCommandTblVer = new OdbcCommand("SELECT ReleaseDate FROM tblVersion ORDER BY ReleaseDate DESC");
                    odbcCommandContract = new OdbcCommand("SELECT * FROM ContractorInfo");
                    odbcCommandIsMetric = new OdbcCommand("SELECT * FROM isMetric");
                    odbcCommandTblMEPDBElts = new OdbcCommand("SELECT * FROM tblMEPDBElts");

                    // Each command must have the open connection attached before it can execute; a
                    // command left without one fails when run.
                    odbcCommandFlexDropVerts.Connection = m_Conn;
                    odbcCommandPipes.Connection = m_Conn;
                    odbcCommandElbows.Connection = m_Conn;
                    odbcCommandSprinklers.Connection = m_Conn;
                    odbcCommandCaps.Connection = m_Conn;
                    odbcCommandTees.Connection = m_Conn;
                    odbcCommandCouplings.Connection = m_Conn;
                    odbcCommandFDC.Connection = m_Conn;
                    odbcCommandBushing.Connection = m_Conn;
                    odbcCommandCross.Connection = m_Conn;
                    odbcCommandFlange.Connection = m_Conn;
                    odbcCommandFlexDrop.Connection = m_Conn;
                    odbcCommandMechCross.Connection = m_Conn;
                    odbcCommandMechTee.Connection = m_Conn;
                    odbcCommandRedAdap.Connection = m_Conn;
                    odbcCommandSaddle.Connection = m_Conn;
                    odbcCommandUnion.Connection = m_Conn;
                    odbcCommandValve.Connection = m_Conn;
                    odbcCommandFlowDev.Connection = m_Conn;
                    odbcCommandHanger.Connection = m_Conn;
                    odbcCommandHose.Connection = m_Conn;
                    odbcCommandNozzle.Connection = m_Conn;
                    odbcCommandStrainer.Connection = m_Conn;
                    odbcCommandHydrant.Connection = m_Conn;
                    odbcCommandPump.Connection = m_Conn;
                    odbcCommandSupply.Connection = m_Conn;
                    odbcCommandSwayBrace.Connection = m_Conn;
                    odbcCommandPipeOutlet.Connection = m_Conn;
                    odbcCommandCurvePipes.Connection = m_Conn;
                    odbcCommandDetSheet.Connection = m_Conn;
                    odbcCommandTotalEnts.Connection = m_Conn;
                    odbcCommandFromZENSARIA.Connection = m_Conn;
                    odbcCommandColors.Connection = m_Conn;
                    odbcCommandNotes.Connection = m_Conn;
                    odbcCommandGrids.Connection = m_Conn;
                    odbcCommandContract.Connection = m_Conn;
                    odbcCommandIsMetric.Connection = m_Conn;
                    odbcCommandTblMEPDBElts.Connection = m_Conn;


                    // Set only after all of the table commands above have their connection
                    // attached, so a true value means they are ready to execute.
                    m_bInitOk = true;
                }
                // Releases the version reader whether or not a row was found, on the path where no
                // exception occurred.
                pReader.Close();
            }
            catch (Exception e)
            {
                // Any exception is shown in a message box and then swallowed, so construction
                // still completes with IsInitOk false.
                System.Windows.Forms.MessageBox.Show(e.Message);
            }
        }

        public OdbcCommand GetOdbcCommandCurveVertices(string sPipeId)
        {
            // ODBC uses positional question-mark markers, so the name passed to AddWithValue below
            // only labels the value; binding follows the order in which parameters are added.
            OdbcCommand pCommand = new OdbcCommand("SELECT * FROM CurvePipeVertices WHERE PipeID = ?");
            pCommand.Connection = m_Conn;
            long iPipeId;
            // A numeric id binds as a long, so "42" becomes 42. Anything that does not parse, such
            // as "P-7", binds as text and leaves the comparison to the database.
            if (long.TryParse(sPipeId, out iPipeId))
                pCommand.Parameters.AddWithValue("PipeID", iPipeId);
            else
                pCommand.Parameters.AddWithValue("PipeID", sPipeId);
            // Unlike the table commands, this one is new on every call and owned by the caller. It
            // runs on the shared connection, so it works only while that connection is open.
            return pCommand;
        }

        // Note I didn't bother adding how we close other commands since we create them once, and
        // expect continual use. They are not closed until the program ends.
        public void Close()
        {
            // Every command here shares this connection, so closing it stops all of them from
            // executing at once; the command objects themselves are left in place.
            m_Conn.Close();
        }
    }
}

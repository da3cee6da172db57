/*
 * Reads pump, hydrant and strainer rows from ODBC commands and places a matching Revit family
 * instance for each row whose FamilyName is not null. Each method follows the same steps per row:
 * it reads the columns and moves the location by the origin offset, then updates the shared
 * progress text. Next it writes the row's values onto the family type inside a sub-transaction,
 * places and orients the instance, and applies contractor data and a colour material. When
 * connecting is enabled, it joins the new instance's free connectors to those of neighbouring
 * elements named by the row's Connect columns. The cancel flag in m_pCreationConfig is checked
 * before starting and before each row, and the progress counters m_iCurrent and m_iTotal are
 * shared across the three methods.
 */
#region Namespaces

#region System

using System;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Windows.Forms;

using System.Data.Odbc;

#endregion // System

#region Revit

using Autodesk.Revit;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

#endregion // Revit

#endregion // Namespaces

namespace BranoRo
{
  ///<summary>Creates MEP elements in the Revit Model from the External database.</summary>
  public partial class CreatePipes : IExternalCommand
  {
    /// <summary>
    /// Creates pump instances from the rows returned by odbcCommandPump. It returns -1 if the
    /// import was already cancelled on entry. Otherwise it returns how many non-null-family rows
    /// were processed, counting rows whose instance could not be placed.
    /// </summary>
    private long CreatePump( OdbcCommand odbcCommandPump, XYZ xyzOriginOffset )
    {
      long lNumCreated = 0;
      // Cancellation is checked before the reader is opened, so a cancelled import never runs the
      // query.
      if( true == m_pCreationConfig.bCancelled )
        return -1;

      // The document's pipe settings supply ConnectorTolerance, the angle limit used later when
      // deciding whether two connectors face each other closely enough to be joined.
      PipeSettings pipeSettings = PipeSettings.GetPipeSettings( m_pDoc );

      // The command is executed once, and the reader walks its rows forward only; it is closed
      // after the loop.
      OdbcDataReader odbcReaderPump = odbcCommandPump.ExecuteReader();

      m_sProgress = "Progress: Starting Pumps";
      SetStatusText( m_pRevitHandle, m_sProgress );
      UpdateProgressDialog();

      // The cancel flag is re-read before every row, so a cancel during the import stops after the
      // current row and returns the count reached so far rather than -1.
      while( odbcReaderPump.Read() && ( false == m_pCreationConfig.bCancelled ) )
      {
        // A row with a null FamilyName is skipped entirely: it is not counted, does not advance
        // m_iCurrent and creates nothing.
        if( false == odbcReaderPump.IsDBNull( odbcReaderPump.GetOrdinal( "FamilyName" ) ) )
        {
          // Only the location is shifted by xyzOriginOffset; the rotation columns below are used
          // as stored. Example: LocationX 10.0 with an offset X of 2.5 places the pump at X 12.5.
          double dLocationX = odbcReaderPump.GetDouble( odbcReaderPump.GetOrdinal( "LocationX" ) ) + xyzOriginOffset.X;
          double dLocationY = odbcReaderPump.GetDouble( odbcReaderPump.GetOrdinal( "LocationY" ) ) + xyzOriginOffset.Y;
          double dLocationZ = odbcReaderPump.GetDouble( odbcReaderPump.GetOrdinal( "LocationZ" ) ) + xyzOriginOffset.Z;
          // EltId is the row's identifier; it keys m_DetSheetLocs and is passed to the placement
          // helper along with the location.
          int iEltId = odbcReaderPump.GetInt32( odbcReaderPump.GetOrdinal( "EltId" ) );
          int iColorId = odbcReaderPump.GetInt32( odbcReaderPump.GetOrdinal( "ColorID" ) );

          // Connect1 and Connect2 hold the ids of neighbouring elements; only values above zero
          // are looked up later, so 0 means no neighbour on that side.
          int iConnect1 = odbcReaderPump.GetInt32( odbcReaderPump.GetOrdinal( "Connect1" ) );
          int iConnect2 = odbcReaderPump.GetInt32( odbcReaderPump.GetOrdinal( "Connect2" ) );

          string sType = odbcReaderPump.GetString( odbcReaderPump.GetOrdinal( "Type" ) );
          string sManuf = odbcReaderPump.GetString( odbcReaderPump.GetOrdinal( "Manuf" ) );
          string sDescription = odbcReaderPump.GetString( odbcReaderPump.GetOrdinal( "Description" ) );
          string sFamilyName = odbcReaderPump.GetString( odbcReaderPump.GetOrdinal( "FamilyName" ) );
          string sTypeName = odbcReaderPump.GetString( odbcReaderPump.GetOrdinal( "FamilyTypeName" ) );
          string sSize = odbcReaderPump.GetString( odbcReaderPump.GetOrdinal( "Size" ) );

          double dRotationX = odbcReaderPump.GetDouble( odbcReaderPump.GetOrdinal( "RotationX" ) );
          double dRotationY = odbcReaderPump.GetDouble( odbcReaderPump.GetOrdinal( "RotationY" ) );
          double dRotationZ = odbcReaderPump.GetDouble( odbcReaderPump.GetOrdinal( "RotationZ" ) );

          double dInletLength = odbcReaderPump.GetDouble( odbcReaderPump.GetOrdinal( "InletLength" ) );
          double dInletRadius = odbcReaderPump.GetDouble( odbcReaderPump.GetOrdinal( "InletRadius" ) );

          double dOutletLength = odbcReaderPump.GetDouble( odbcReaderPump.GetOrdinal( "OutletLength" ) );
          double dOutletRadius = odbcReaderPump.GetDouble( odbcReaderPump.GetOrdinal( "OutletRadius" ) );
          double dOutletEndPrepRadius = odbcReaderPump.GetDouble( odbcReaderPump.GetOrdinal( "OutletEndPrepRad" ) );
          double dOutletEndPrepLength = odbcReaderPump.GetDouble( odbcReaderPump.GetOrdinal( "OutletEndPrepLength" ) );

          double dInletEndPrepRadius = odbcReaderPump.GetDouble( odbcReaderPump.GetOrdinal( "InletEndPrepRad" ) );
          double dInletEndPrepLength = odbcReaderPump.GetDouble( odbcReaderPump.GetOrdinal( "InletEndPrepLength" ) );

          double dRun1OffsetY = odbcReaderPump.GetDouble( odbcReaderPump.GetOrdinal( "Run1OffsetY" ) );
          double dRun1OffsetZ = odbcReaderPump.GetDouble( odbcReaderPump.GetOrdinal( "Run1OffsetZ" ) );

          double dRun2OffsetY = odbcReaderPump.GetDouble( odbcReaderPump.GetOrdinal( "Run2OffsetY" ) );
          double dRun2OffsetZ = odbcReaderPump.GetDouble( odbcReaderPump.GetOrdinal( "Run2OffsetZ" ) );

          double dTubTop = odbcReaderPump.GetDouble( odbcReaderPump.GetOrdinal( "TurbTop" ) );
          double dTubBottom = odbcReaderPump.GetDouble( odbcReaderPump.GetOrdinal( "TurbBottom" ) );
          double dTubAxisEnd = odbcReaderPump.GetDouble( odbcReaderPump.GetOrdinal( "TurbAxisEnd" ) );

          // Cost is always written as 0.0; no cost column is read.
          var dCostPerUnit = 0.0;

          // m_iCurrent is shared by all three methods, so the percentage reflects progress across
          // the whole import, not just pumps. Example: the 3rd row of 8 in total gives 3 / 8 * 100
          // = 37.5.
          this.m_iCurrent++;
          m_iProgress = ( float )this.m_iCurrent / ( float )this.m_iTotal * 100.0f;
          // The "##.##" format shows at most two decimals and drops trailing zeros, so 37.5 is
          // shown as "37.5" and 50 as "50".
          m_sProgress = "Progress: " + m_iProgress.ToString( "##.##", CultureInfo.InvariantCulture ) + "%   Importing: Pump, ID: " + iEltId;
          SetStatusText( m_pRevitHandle, m_sProgress );
          UpdateProgressDialog();

          // Revit only lets a SubTransaction start inside an already open Transaction, so the
          // caller must have one running. This sub-transaction groups the type edits and commits
          // them before the instance is placed.
          using( SubTransaction stMepTxn = new SubTransaction( m_pDoc ) )
          {
            stMepTxn.Start();
            // If no family symbol is found for the family and type names, the type edits are
            // skipped but the empty sub-transaction is still committed and placement is still
            // attempted.
            FamilySymbol familySymbol = GetFamilySymbolAndType( sFamilyName, sTypeName, m_pDoc );
            if( null != familySymbol )
            {
              // These values are written onto the family type, not the instance, so they apply to
              // every instance of that type; when several rows share a type, the last row
              // processed leaves its values on it.
              SetParameterValueString( familySymbol, "Run1OffsetZ", dRun1OffsetZ );
              SetParameterValueString( familySymbol, "Run2OffsetZ", dRun2OffsetZ );

              // Run1Length takes the InletLength column and Run2Length takes the OutletLength
              // column.
              SetParameterValueString( familySymbol, "Run1Length", dInletLength );
              SetParameterValueString( familySymbol, "Run2Length", dOutletLength );

              Parameter pParamLossMethod = familySymbol.LookupParameter( "Loss Method" );
              Parameter pParamUrl = familySymbol.LookupParameter( "URL" );
              Parameter pParamCost = familySymbol.LookupParameter( "Cost" );

              // The null-conditional call writes these text parameters only when the family
              // defines them; a family without one of them is left as it is.
              familySymbol.LookupParameter( "Type" )?.Set( sType );
              familySymbol.LookupParameter( "Size" )?.Set( sSize );
              familySymbol.LookupParameter( "Manufacturer" )?.Set( sManuf );
              familySymbol.LookupParameter( "Description" )?.Set( sDescription );

              var pParamDetSheetLoc = familySymbol.LookupParameter( "Detail Sheet Location" );

              // Loss Method is set to the integer 1 on every pump type that has the parameter.
              if( null != pParamLossMethod )
                pParamLossMethod.Set( 1 );
              if( null != pParamUrl )
                pParamUrl.Set( m_pContractInfo.sUrl );
              if( null != pParamCost )
                pParamCost.Set( dCostPerUnit );
              // The detail sheet location is written only when m_DetSheetLocs has an entry for
              // this EltId. Otherwise the type keeps whatever value it had, possibly from an
              // earlier row of the same type.
              if( null != pParamDetSheetLoc )
              {
                if( m_DetSheetLocs.ContainsKey( iEltId ) ) {
                  pParamDetSheetLoc.Set( m_DetSheetLocs[iEltId] );
                  }
                }
              }
            stMepTxn.Commit();
            }

          // Placement happens after the type sub-transaction has committed, so the instance is
          // created with the updated type values.
          XYZ xyzLocation = new XYZ( dLocationX, dLocationY, dLocationZ );
          // Pumps pass an extra first angle of -π/2 (a quarter turn) to the placement helper,
          // while hydrants and strainers pass 0. The same m_lConnectedEltIds collection is handed
          // to placement and later to connector lookup.
          FamilyInstance instance =
            AddAndOrientFamilyInstance( m_pDoc, "Creating Pump", sFamilyName, sTypeName,
              m_lConnectedEltIds, xyzLocation, iEltId,
              dRotationX, dRotationY, dRotationZ,
              -Math.PI / 2.0, 0, 0 );

          // The counter is incremented before the null check, so a row whose instance could not be
          // placed still counts toward the returned total.
          lNumCreated++;

          if( null != instance )
          {
            // Contractor data is applied only to a placed instance; the instance is passed by ref
            // to SetContractorInfo.
            m_pContractInfo.SetContractorInfo( ref instance );
            ElementId idMaterial;
            // ColorID is mapped to a material through m_ColorsMatMap. An unmapped colour, or a
            // family without a ColorMat parameter, leaves the material unchanged.
            if( m_ColorsMatMap.TryGetValue( iColorId, out idMaterial ) ) {
              Parameter pParamColorMat = instance.LookupParameter( "ColorMat" );
              if( null != pParamColorMat )
                pParamColorMat.Set( idMaterial );
              }
            // Connecting is optional. When bConnectElts is off, the Connect columns are read but
            // never used.
            if( m_pCreationConfig.bConnectElts ) {
              Connector pConnector1 = null;
              Connector pConnector2 = null;
              // Each neighbour connector is looked up near the pump's location through
              // m_lConnectedEltIds; a lookup can yield null, and a null target is skipped below.
              if( iConnect1 > 0 )
                pConnector1 = GetClosestConnectedConnector( ref m_pDoc, ref m_lConnectedEltIds, iConnect1, xyzLocation );
              if( iConnect2 > 0 )
                pConnector2 = GetClosestConnectedConnector( ref m_pDoc, ref m_lConnectedEltIds, iConnect2, xyzLocation );
              // All connections for this instance are made in one sub-transaction, separate from
              // the type edits.
              using( SubTransaction stConnection = new SubTransaction( m_pDoc ) ) {
                stConnection.Start();
                // Each connector on the new instance is tried against target 1 first, then target
                // 2. Once a connector is joined to target 1, its IsConnected check makes it skip
                // target 2.
                foreach( Connector cConnector in GetConnectors( instance ) ) {
                  if( null != pConnector1 && false == cConnector.IsConnected ) {
                    // In strict mode the two connector origins must coincide within FUZZYZERO.
                    // When bStrictConn is off, position is ignored and only the direction test
                    // below decides.
                    if( false == m_pCreationConfig.bStrictConn || cConnector.Origin.IsAlmostEqualTo( pConnector1.Origin, FUZZYZERO ) ) {
                      // Connectors must face each other: the target's Z axis is reversed and
                      // compared with this connector's Z axis. Example: target Z (1,0,0) reversed
                      // is (-1,0,0); a connector pointing (-1,0,0) gives angle 0 and connects, one
                      // pointing (0,1,0) gives π/2 and does not.
                      if( pConnector1.CoordinateSystem.BasisZ.Multiply( -1.0 ).AngleTo( cConnector.CoordinateSystem.BasisZ ) < pipeSettings.ConnectorTolerance ) {
                        cConnector.ConnectTo( pConnector1 );
                        }
                      }
                    }
                  // Same test for the second neighbour, reached only if this connector is still
                  // free after the first.
                  if( null != pConnector2 && false == cConnector.IsConnected ) {
                    if( false == m_pCreationConfig.bStrictConn || cConnector.Origin.IsAlmostEqualTo( pConnector2.Origin, FUZZYZERO ) ) {
                      if( pConnector2.CoordinateSystem.BasisZ.Multiply( -1.0 ).AngleTo( cConnector.CoordinateSystem.BasisZ ) < pipeSettings.ConnectorTolerance ) {
                        cConnector.ConnectTo( pConnector2 );
                        }
                      }
                    }
                  }
                stConnection.Commit();
                }
              }
            }
          }
        }

      // The reader is closed here so the next method can run its own command.
      odbcReaderPump.Close();

      // The count includes only rows with a family name, whether or not placement succeeded.
      return lNumCreated;
      }

    /// <summary>
    /// Creates hydrant instances the same way as pumps, with three possible neighbours instead of
    /// two. It places them with no extra angle and writes a hydrant-specific set of type
    /// parameters.
    /// </summary>
    private long CreateHydrants( OdbcCommand odbcCommandHydrant, XYZ xyzOriginOffset )
    {
      long lNumCreated = 0;
      // Returns -1 without querying if the import is already cancelled.
      if( true == m_pCreationConfig.bCancelled )
        return -1;

      PipeSettings pipeSettings = PipeSettings.GetPipeSettings( m_pDoc );

      OdbcDataReader odbcReaderHydrant = odbcCommandHydrant.ExecuteReader();

      m_sProgress = "Progress: Starting Hydrants";
      SetStatusText( m_pRevitHandle, m_sProgress );
      UpdateProgressDialog();

      while( odbcReaderHydrant.Read() && ( false == m_pCreationConfig.bCancelled ) )
      {
        // Rows with a null FamilyName are skipped without counting or progress.
        if( false == odbcReaderHydrant.IsDBNull( odbcReaderHydrant.GetOrdinal( "FamilyName" ) ) )
        {
          double dLocationX = odbcReaderHydrant.GetDouble( odbcReaderHydrant.GetOrdinal( "LocationX" ) ) + xyzOriginOffset.X;
          double dLocationY = odbcReaderHydrant.GetDouble( odbcReaderHydrant.GetOrdinal( "LocationY" ) ) + xyzOriginOffset.Y;
          double dLocationZ = odbcReaderHydrant.GetDouble( odbcReaderHydrant.GetOrdinal( "LocationZ" ) ) + xyzOriginOffset.Z;
          int iEltId = odbcReaderHydrant.GetInt32( odbcReaderHydrant.GetOrdinal( "EltId" ) );
          int iColorId = odbcReaderHydrant.GetInt32( odbcReaderHydrant.GetOrdinal( "ColorID" ) );

          // Hydrants carry three neighbour ids; each is looked up only when greater than zero.
          int iConnect1 = odbcReaderHydrant.GetInt32( odbcReaderHydrant.GetOrdinal( "Connect1" ) );
          int iConnect2 = odbcReaderHydrant.GetInt32( odbcReaderHydrant.GetOrdinal( "Connect2" ) );
          int iConnect3 = odbcReaderHydrant.GetInt32( odbcReaderHydrant.GetOrdinal( "Connect3" ) );

          string sType = odbcReaderHydrant.GetString( odbcReaderHydrant.GetOrdinal( "Type" ) );
          string sManuf = odbcReaderHydrant.GetString( odbcReaderHydrant.GetOrdinal( "Manuf" ) );
          string sDescription = odbcReaderHydrant.GetString( odbcReaderHydrant.GetOrdinal( "Description" ) );
          string sFamilyName = odbcReaderHydrant.GetString( odbcReaderHydrant.GetOrdinal( "FamilyName" ) );
          string sTypeName = odbcReaderHydrant.GetString( odbcReaderHydrant.GetOrdinal( "FamilyTypeName" ) );
          string sSize = odbcReaderHydrant.GetString( odbcReaderHydrant.GetOrdinal( "Size" ) );

          double dRotationX = odbcReaderHydrant.GetDouble( odbcReaderHydrant.GetOrdinal( "RotationX" ) );
          double dRotationY = odbcReaderHydrant.GetDouble( odbcReaderHydrant.GetOrdinal( "RotationY" ) );
          double dRotationZ = odbcReaderHydrant.GetDouble( odbcReaderHydrant.GetOrdinal( "RotationZ" ) );

          double dTopHeight = odbcReaderHydrant.GetDouble( odbcReaderHydrant.GetOrdinal( "TopHeight" ) );
          double dBottomHeight = odbcReaderHydrant.GetDouble( odbcReaderHydrant.GetOrdinal( "BottomHeight" ) );

          // This value is read from the InletRadius column and written to the Nominal Inlet Radius
          // parameter below.
          double dInletLength = odbcReaderHydrant.GetDouble( odbcReaderHydrant.GetOrdinal( "InletRadius" ) );
          double dOutletLength = odbcReaderHydrant.GetDouble( odbcReaderHydrant.GetOrdinal( "OutletLength" ) );
          double dOutletRadius1 = odbcReaderHydrant.GetDouble( odbcReaderHydrant.GetOrdinal( "Outlet1Radius" ) );
          double dOutletRadius2 = odbcReaderHydrant.GetDouble( odbcReaderHydrant.GetOrdinal( "Outlet2Radius" ) );
          double dBottomFlange = odbcReaderHydrant.GetDouble( odbcReaderHydrant.GetOrdinal( "BottomFlangeRad" ) );
          double dTopFlange = odbcReaderHydrant.GetDouble( odbcReaderHydrant.GetOrdinal( "TopFlangeRad" ) );

          var dCostPerUnit = 0.0;

          this.m_iCurrent++;
          m_iProgress = ( float )this.m_iCurrent / ( float )this.m_iTotal * 100.0f;
          m_sProgress = "Progress: " + m_iProgress.ToString( "##.##", CultureInfo.InvariantCulture ) + "%   Importing: Hydrant, ID: " + iEltId;
          SetStatusText( m_pRevitHandle, m_sProgress );
          UpdateProgressDialog();

          // The location is built before the type edits here, unlike in CreatePump, but it is only
          // used after them.
          XYZ xyzLocation = new XYZ( dLocationX, dLocationY, dLocationZ );
          using( SubTransaction stMepTxn = new SubTransaction( m_pDoc ) )
          {
            stMepTxn.Start();
            FamilySymbol familySymbol = GetFamilySymbolAndType( sFamilyName, sTypeName, m_pDoc );
            // All of these are type parameters, so every hydrant of this family type takes the
            // values of the last row processed for it.
            if( null != familySymbol )
            {
              // Hydrant Top Height // TopHeight
              SetParameterValueString( familySymbol, "Hydrant Top Height", dTopHeight );

              // Hydrant Bottom Height // BottomHeight
              SetParameterValueString( familySymbol, "Hydrant Bottom Height", dBottomHeight );

              // Nominal Inlet Radius // InletRadius
              SetParameterValueString( familySymbol, "Nominal Inlet Radius", dInletLength );

              // Outlet Length // OutletLength
              SetParameterValueString( familySymbol, "Outlet Length", dOutletLength );

              // Nominal Outlet Radius 1 // Outlet1Radius
              SetParameterValueString( familySymbol, "Nominal Outlet Radius 1", dOutletRadius1 );

              // Nominal Outlet Radius 2 // Outlet2Radius
              SetParameterValueString( familySymbol, "Nominal Outlet Radius 2", dOutletRadius2 );

              // Inlet Radius F // BottomFlangeRad
              SetParameterValueString( familySymbol, "Inlet Radius F", dBottomFlange );

              // Inlet Radius F2 // TopFlangeRad
              SetParameterValueString( familySymbol, "Inlet Radius F2", dTopFlange );

              // Text parameters are written only when the family defines them.
              familySymbol.LookupParameter( "Type" )?.Set( sType );
              familySymbol.LookupParameter( "Size" )?.Set( sSize );
              familySymbol.LookupParameter( "Manufacturer" )?.Set( sManuf );
              familySymbol.LookupParameter( "Description" )?.Set( sDescription );

              Parameter pParamUrl = familySymbol.LookupParameter( "URL" );
              Parameter pParamCost = familySymbol.LookupParameter( "Cost" );
              Parameter pParamLossMethod = familySymbol.LookupParameter( "Loss Method" );
              var pParamDetSheetLoc = familySymbol.LookupParameter( "Detail Sheet Location" );

              if( null != pParamUrl )
                pParamUrl.Set( m_pContractInfo.sUrl );
              if( null != pParamCost )
                pParamCost.Set( dCostPerUnit );
              if( null != pParamLossMethod )
                pParamLossMethod.Set( 1 );
              // Detail Sheet Location changes only when this EltId has an entry; otherwise the
              // type's existing value stays.
              if( null != pParamDetSheetLoc )
              {
                if( m_DetSheetLocs.ContainsKey( iEltId ) ) {
                  pParamDetSheetLoc.Set( m_DetSheetLocs[iEltId] );
                  }
                }
              }
            stMepTxn.Commit();
            }

          FamilyInstance instance = default( FamilyInstance );
          // Hydrants are placed with only the row's rotations, with no extra angles.
          instance = AddAndOrientFamilyInstance( m_pDoc, "Creating Hydrant", sFamilyName, sTypeName,
              m_lConnectedEltIds, xyzLocation, iEltId,
              dRotationX, dRotationY, dRotationZ,
              0, 0, 0 );

          // Counted before the null check, as in CreatePump.
          lNumCreated++;
          if( null != instance ) {
            m_pContractInfo.SetContractorInfo( ref instance );
            ElementId idMaterial;
            if( m_ColorsMatMap.TryGetValue( iColorId, out idMaterial ) ) {
              Parameter pParamColorMat = instance.LookupParameter( "ColorMat" );
              if( null != pParamColorMat )
                pParamColorMat.Set( idMaterial );
              }
            // Up to three neighbour connectors are resolved near the hydrant's location, and a
            // null result means that neighbour is ignored.
            if( m_pCreationConfig.bConnectElts ) {
              Connector pConnector1 = null;
              Connector pConnector2 = null;
              Connector pConnector3 = null;
              if( iConnect1 > 0 )
                pConnector1 = GetClosestConnectedConnector( ref m_pDoc, ref m_lConnectedEltIds, iConnect1, xyzLocation );
              if( iConnect2 > 0 )
                pConnector2 = GetClosestConnectedConnector( ref m_pDoc, ref m_lConnectedEltIds, iConnect2, xyzLocation );
              if( iConnect3 > 0 )
                pConnector3 = GetClosestConnectedConnector( ref m_pDoc, ref m_lConnectedEltIds, iConnect3, xyzLocation );
              using( SubTransaction stConnection = new SubTransaction( m_pDoc ) ) {
                stConnection.Start();
                // Targets are tried in order 1, 2, 3 for each connector on the hydrant; a
                // connector joined by an earlier target is skipped for the later ones.
                foreach( Connector cConnector in GetConnectors( instance ) ) {
                  if( null != pConnector1 && false == cConnector.IsConnected ) {
                    if( false == m_pCreationConfig.bStrictConn || cConnector.Origin.IsAlmostEqualTo( pConnector1.Origin, FUZZYZERO ) ) {
                      if( pConnector1.CoordinateSystem.BasisZ.Multiply( -1.0 ).AngleTo( cConnector.CoordinateSystem.BasisZ ) < pipeSettings.ConnectorTolerance ) {
                        cConnector.ConnectTo( pConnector1 );
                        }
                      }
                    }
                  if( null != pConnector2 && false == cConnector.IsConnected ) {
                    if( false == m_pCreationConfig.bStrictConn || cConnector.Origin.IsAlmostEqualTo( pConnector2.Origin, FUZZYZERO ) ) {
                      if( pConnector2.CoordinateSystem.BasisZ.Multiply( -1.0 ).AngleTo( cConnector.CoordinateSystem.BasisZ ) < pipeSettings.ConnectorTolerance ) {
                        cConnector.ConnectTo( pConnector2 );
                        }
                      }
                    }
                  // Third neighbour: same strict-position and facing-direction tests as the first
                  // two.
                  if( null != pConnector3 && false == cConnector.IsConnected ) {
                    if( false == m_pCreationConfig.bStrictConn || cConnector.Origin.IsAlmostEqualTo( pConnector3.Origin, FUZZYZERO ) ) {
                      if( pConnector3.CoordinateSystem.BasisZ.Multiply( -1.0 ).AngleTo( cConnector.CoordinateSystem.BasisZ ) < pipeSettings.ConnectorTolerance ) {
                        cConnector.ConnectTo( pConnector3 );
                        }
                      }
                    }
                  }
                stConnection.Commit();
                }
              }
            }
          }
        }

      // Closing the reader ends this command's result set before the method returns the count.
      odbcReaderHydrant.Close();

      return lNumCreated;
      }

    /// <summary>
    /// Creates strainer instances with up to four neighbours. It writes the largest set of type
    /// parameters, including drain variants fed from the second-connection columns.
    /// </summary>
    private long CreateStrainers( OdbcCommand odbcCommandStrainer, XYZ xyzOriginOffset )
    {
      long lNumCreated = 0;
      // Returns -1 without querying if already cancelled.
      if( true == m_pCreationConfig.bCancelled ) return -1;

      PipeSettings pipeSettings = PipeSettings.GetPipeSettings( m_pDoc );

      OdbcDataReader odbcReaderStrainer = odbcCommandStrainer.ExecuteReader();

      m_sProgress = "Progress: Starting Strainers";
      SetStatusText( m_pRevitHandle, m_sProgress );
      UpdateProgressDialog();

      while( odbcReaderStrainer.Read() && ( false == m_pCreationConfig.bCancelled ) )
      {
        if( false == odbcReaderStrainer.IsDBNull( odbcReaderStrainer.GetOrdinal( "FamilyName" ) ) )
        {
          double dLocationX = odbcReaderStrainer.GetDouble( odbcReaderStrainer.GetOrdinal( "LocationX" ) ) + xyzOriginOffset.X;
          double dLocationY = odbcReaderStrainer.GetDouble( odbcReaderStrainer.GetOrdinal( "LocationY" ) ) + xyzOriginOffset.Y;
          double dLocationZ = odbcReaderStrainer.GetDouble( odbcReaderStrainer.GetOrdinal( "LocationZ" ) ) + xyzOriginOffset.Z;
          int iEltId = odbcReaderStrainer.GetInt32( odbcReaderStrainer.GetOrdinal( "EltId" ) );
          int iColorId = odbcReaderStrainer.GetInt32( odbcReaderStrainer.GetOrdinal( "ColorID" ) );

          int iConnect1 = odbcReaderStrainer.GetInt32( odbcReaderStrainer.GetOrdinal( "Connect1" ) );
          int iConnect2 = odbcReaderStrainer.GetInt32( odbcReaderStrainer.GetOrdinal( "Connect2" ) );
          int iConnect3 = odbcReaderStrainer.GetInt32( odbcReaderStrainer.GetOrdinal( "Connect3" ) );
          // Connect4 is the only connection column checked for null; a null there leaves it at 0,
          // which means no fourth neighbour.
          int iConnect4 = 0;
          if( false == odbcReaderStrainer.IsDBNull( odbcReaderStrainer.GetOrdinal( "Connect4" ) ) )
            iConnect4 = odbcReaderStrainer.GetInt32( odbcReaderStrainer.GetOrdinal( "Connect4" ) );

          string sType = odbcReaderStrainer.GetString( odbcReaderStrainer.GetOrdinal( "Type" ) );
          string sManuf = odbcReaderStrainer.GetString( odbcReaderStrainer.GetOrdinal( "Manuf" ) );
          string sFinish = odbcReaderStrainer.GetString( odbcReaderStrainer.GetOrdinal( "Finish" ) );
          string sDescription = odbcReaderStrainer.GetString( odbcReaderStrainer.GetOrdinal( "Description" ) );
          string sFamilyName = odbcReaderStrainer.GetString( odbcReaderStrainer.GetOrdinal( "FamilyName" ) );
          string sTypeName = odbcReaderStrainer.GetString( odbcReaderStrainer.GetOrdinal( "FamilyTypeName" ) );
          string sSize = odbcReaderStrainer.GetString( odbcReaderStrainer.GetOrdinal( "Size" ) );

          double dRotationX = odbcReaderStrainer.GetDouble( odbcReaderStrainer.GetOrdinal( "RotationX" ) );
          double dRotationY = odbcReaderStrainer.GetDouble( odbcReaderStrainer.GetOrdinal( "RotationY" ) );
          double dRotationZ = odbcReaderStrainer.GetDouble( odbcReaderStrainer.GetOrdinal( "RotationZ" ) );

          // Each connection index has four columns (flange radius, nominal radius, length, flange
          // length), numbered 1 to 4 and written to matching type parameters below.
          double dRadius1F = odbcReaderStrainer.GetDouble( odbcReaderStrainer.GetOrdinal( "Radius1F" ) );
          double dNominalRadius1 = odbcReaderStrainer.GetDouble( odbcReaderStrainer.GetOrdinal( "NominalRadius1" ) );
          double dLength1 = odbcReaderStrainer.GetDouble( odbcReaderStrainer.GetOrdinal( "Length1" ) );
          double dLength1F = odbcReaderStrainer.GetDouble( odbcReaderStrainer.GetOrdinal( "Length1F" ) );

          double dRadius2F = odbcReaderStrainer.GetDouble( odbcReaderStrainer.GetOrdinal( "Radius2F" ) );
          double dNominalRadius2 = odbcReaderStrainer.GetDouble( odbcReaderStrainer.GetOrdinal( "NominalRadius2" ) );
          double dLength2 = odbcReaderStrainer.GetDouble( odbcReaderStrainer.GetOrdinal( "Length2" ) );
          double dLength2F = odbcReaderStrainer.GetDouble( odbcReaderStrainer.GetOrdinal( "Length2F" ) );

          double dRadius3F = odbcReaderStrainer.GetDouble( odbcReaderStrainer.GetOrdinal( "Radius3F" ) );
          double dNominalRadius3 = odbcReaderStrainer.GetDouble( odbcReaderStrainer.GetOrdinal( "NominalRadius3" ) );
          double dLength3 = odbcReaderStrainer.GetDouble( odbcReaderStrainer.GetOrdinal( "Length3" ) );
          double dLength3F = odbcReaderStrainer.GetDouble( odbcReaderStrainer.GetOrdinal( "Length3F" ) );

          double dOutletOffset = odbcReaderStrainer.GetDouble( odbcReaderStrainer.GetOrdinal( "OutletOffset" ) );

          double dRadius4F = odbcReaderStrainer.GetDouble( odbcReaderStrainer.GetOrdinal( "Radius4F" ) );
          double dNominalRadius4 = odbcReaderStrainer.GetDouble( odbcReaderStrainer.GetOrdinal( "NominalRadius4" ) );
          double dLength4 = odbcReaderStrainer.GetDouble( odbcReaderStrainer.GetOrdinal( "Length4" ) );
          double dLength4F = odbcReaderStrainer.GetDouble( odbcReaderStrainer.GetOrdinal( "Length4F" ) );

          var dCostPerUnit = 0.0;

          this.m_iCurrent++;
          m_iProgress = ( float )this.m_iCurrent / ( float )this.m_iTotal * 100.0f;
          m_sProgress = "Progress: " + m_iProgress.ToString( "##.##", CultureInfo.InvariantCulture ) + "%   Importing: Strainer, ID: " + iEltId;
          SetStatusText( m_pRevitHandle, m_sProgress );
          UpdateProgressDialog();

          XYZ xyzLocation = new XYZ( dLocationX, dLocationY, dLocationZ );
          using( SubTransaction stMepTxn = new SubTransaction( m_pDoc ) )
          {
            stMepTxn.Start();
            FamilySymbol familySymbol = GetFamilySymbolAndType( sFamilyName, sTypeName, m_pDoc );
            // Several parameters share one column: Length2F feeds Strainer Length 2F, 2A and Drain
            // Length F; Length2 feeds Strainer Length 2 and Drain Length; NominalRadius2 and
            // Radius2F also feed the drain radius names.
            if( null != familySymbol )
            {
              // Strainer Length 1 // Length1
              SetParameterValueString( familySymbol, "Strainer Length 1", dLength1 );

              // Strainer Length 1F // Length1F
              SetParameterValueString( familySymbol, "Strainer Length 1F", dLength1F );

              // Strainer Length 2 // Length2
              SetParameterValueString( familySymbol, "Strainer Length 2", dLength2 );

              // Strainer Length 2F // Length2F
              SetParameterValueString( familySymbol, "Strainer Length 2F", dLength2F );

              // Strainer Length 2A // Length2F
              SetParameterValueString( familySymbol, "Strainer Length 2A", dLength2F );

              // Drain Length // Length2
              SetParameterValueString( familySymbol, "Drain Length", dLength2 );

              // Drain Length F // Length2F
              SetParameterValueString( familySymbol, "Drain Length F", dLength2F );

              // Strainer Length 3 // Length3
              SetParameterValueString( familySymbol, "Strainer Length 3", dLength3 );

              // Strainer Length 3F // Length3F
              SetParameterValueString( familySymbol, "Strainer Length 3F", dLength3F );

              // Strainer Length 4 // Length4
              SetParameterValueString( familySymbol, "Strainer Length 4", dLength4 );

              // Strainer Length 4F // Length4F
              SetParameterValueString( familySymbol, "Strainer Length 4F", dLength4F );

              // Nominal Radius 1 // NominalRadius1
              SetParameterValueString( familySymbol, "Nominal Radius 1", dNominalRadius1 );

              // Nominal Radius 2 // NominalRadius2
              SetParameterValueString( familySymbol, "Nominal Radius 2", dNominalRadius2 );

              // Nominal Drain Radius // NominalRadius2
              SetParameterValueString( familySymbol, "Nominal Drain Radius", dNominalRadius2 );

              // Nominal Radius 3 // NominalRadius3
              SetParameterValueString( familySymbol, "Nominal Radius 3", dNominalRadius3 );

              // Nominal Radius 4 // NominalRadius4
              SetParameterValueString( familySymbol, "Nominal Radius 4", dNominalRadius4 );

              // Draw Radius 1F // Radius1F
              SetParameterValueString( familySymbol, "Draw Radius 1F", dRadius1F );

              // Draw Radius 2F // Radius2F
              SetParameterValueString( familySymbol, "Draw Radius 2F", dRadius2F );

              // Draw Radius Drain F // Radius2F
              SetParameterValueString( familySymbol, "Draw Radius Drain F", dRadius2F );

              // Draw Radius 3F // Radius3F
              SetParameterValueString( familySymbol, "Draw Radius 3F", dRadius3F );

              // Draw Radius 4F // Radius4F
              SetParameterValueString( familySymbol, "Draw Radius 4F", dRadius4F );

              // Outlet Offset // OutletOffset
              SetParameterValueString( familySymbol, "Outlet Offset", dOutletOffset );

              // Parameter By Name
              Parameter pParamCost = familySymbol.LookupParameter( "Cost" );
              // Cost, Loss Method and Detail Sheet Location are looked up before the text
              // parameters are written, and URL after; the values are set further down.
              Parameter pParamLossMethod = familySymbol.LookupParameter( "Loss Method" );
              Parameter pParamDetSheetLoc = familySymbol.LookupParameter( "Detail Sheet Location" );

              familySymbol.LookupParameter( "Type" )?.Set( sType );
              familySymbol.LookupParameter( "Size" )?.Set( sSize );
              familySymbol.LookupParameter( "Manufacturer" )?.Set( sManuf );
              familySymbol.LookupParameter( "Description" )?.Set( sDescription );

              Parameter pParamUrl = familySymbol.LookupParameter( "URL" );

              if( null != pParamCost )
                pParamCost.Set( dCostPerUnit );
              if( null != pParamLossMethod )
                pParamLossMethod.Set( 1 );
              // The nested if without braces applies only to the ContainsKey check, so the URL
              // write below runs whenever the family has a URL parameter.
              if( null != pParamDetSheetLoc )
                if( m_DetSheetLocs.ContainsKey( iEltId ) ) {
                  pParamDetSheetLoc.Set( m_DetSheetLocs[ iEltId ] );
                  }

              if( null != pParamUrl )
                pParamUrl.Set( m_pContractInfo.sUrl );
              }
            stMepTxn.Commit();
            }

          FamilyInstance instance = default( FamilyInstance );
          // Placed after the type sub-transaction commits, with no extra angles.
          instance = AddAndOrientFamilyInstance( m_pDoc, "Creating Strainer", sFamilyName, sTypeName,
              m_lConnectedEltIds, xyzLocation, iEltId,
              dRotationX, dRotationY, dRotationZ,
              0, 0, 0 );

          // Counted whether or not the instance was created.
          lNumCreated++;
          if( null != instance ) {
            m_pContractInfo.SetContractorInfo( ref instance );
            ElementId idMaterial;
            if( m_ColorsMatMap.TryGetValue( iColorId, out idMaterial ) ) {
              Parameter pParamColorMat = instance.LookupParameter( "ColorMat" );
              if( null != pParamColorMat )
                pParamColorMat.Set( idMaterial );
              }
            if( m_pCreationConfig.bConnectElts ) {
              Connector pConnector1 = null;
              Connector pConnector2 = null;
              Connector pConnector3 = null;
              Connector pConnector4 = null;
              if( iConnect1 > 0 )
                pConnector1 = GetClosestConnectedConnector( ref m_pDoc, ref m_lConnectedEltIds, iConnect1, xyzLocation );
              if( iConnect2 > 0 )
                pConnector2 = GetClosestConnectedConnector( ref m_pDoc, ref m_lConnectedEltIds, iConnect2, xyzLocation );
              if( iConnect3 > 0 )
                pConnector3 = GetClosestConnectedConnector( ref m_pDoc, ref m_lConnectedEltIds, iConnect3, xyzLocation );
              // The fourth neighbour is looked up only when Connect4 held a positive value; a null
              // column gives 0 and is skipped.
              if( iConnect4 > 0 )
                pConnector4 = GetClosestConnectedConnector( ref m_pDoc, ref m_lConnectedEltIds, iConnect4, xyzLocation );
              using( SubTransaction stConnection = new SubTransaction( m_pDoc ) ) {
                stConnection.Start();
                // Each strainer connector is tried against targets 1 to 4 in order, and stops
                // being eligible once it becomes connected.
                foreach( Connector cConnector in GetConnectors( instance ) )
                  {
                  if( null != pConnector1 && false == cConnector.IsConnected )
                    {
                    if( false == m_pCreationConfig.bStrictConn || cConnector.Origin.IsAlmostEqualTo( pConnector1.Origin, FUZZYZERO ) )
                      {
                      if( pConnector1.CoordinateSystem.BasisZ.Multiply( -1.0 ).AngleTo( cConnector.CoordinateSystem.BasisZ ) < pipeSettings.ConnectorTolerance )
                        {
                        cConnector.ConnectTo( pConnector1 );
                        }
                      }
                    }
                  if( null != pConnector2 && false == cConnector.IsConnected )
                    {
                    if( false == m_pCreationConfig.bStrictConn || cConnector.Origin.IsAlmostEqualTo( pConnector2.Origin, FUZZYZERO ) )
                      {
                      if( pConnector2.CoordinateSystem.BasisZ.Multiply( -1.0 ).AngleTo( cConnector.CoordinateSystem.BasisZ ) < pipeSettings.ConnectorTolerance )
                        {
                        cConnector.ConnectTo( pConnector2 );
                        }
                      }
                    }
                  if( null != pConnector3 && false == cConnector.IsConnected )
                    {
                    if( false == m_pCreationConfig.bStrictConn || cConnector.Origin.IsAlmostEqualTo( pConnector3.Origin, FUZZYZERO ) )
                      {
                      if( pConnector3.CoordinateSystem.BasisZ.Multiply( -1.0 ).AngleTo( cConnector.CoordinateSystem.BasisZ ) < pipeSettings.ConnectorTolerance )
                        {
                        cConnector.ConnectTo( pConnector3 );
                        }
                      }
                    }
                  // Fourth neighbour: the same position and facing tests, applied only to
                  // connectors still free after the first three.
                  if( null != pConnector4 && false == cConnector.IsConnected )
                    {
                    if( false == m_pCreationConfig.bStrictConn || cConnector.Origin.IsAlmostEqualTo( pConnector4.Origin, FUZZYZERO ) )
                      {
                      if( pConnector4.CoordinateSystem.BasisZ.Multiply( -1.0 ).AngleTo( cConnector.CoordinateSystem.BasisZ ) < pipeSettings.ConnectorTolerance )
                        {
                        cConnector.ConnectTo( pConnector4 );
                        }
                      }
                    }
                  }
                stConnection.Commit();
                }
              }
            }
          }
        }

      // The reader is closed after the loop ends, whether it ran out of rows or was cancelled.
      odbcReaderStrainer.Close();
      return lNumCreated;
      }
    }
}

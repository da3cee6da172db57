/*
 * Builds elements in the open Revit document from rows read through ODBC: flexible pipes from
 * vertex lists, straight pipes with their materials, schedule types, segments and sizes, water
 * supply family instances, and colour materials. It also switches the user to a 3D view. Each
 * Create method returns -1 if the import is already cancelled. Otherwise it reads its rows until
 * the cancel flag is set, shifts every point by xyzOriginOffset, advances the shared
 * m_iCurrent/m_iTotal progress, and returns how many elements it made. CreateColorMaterials fills
 * m_ColorsMap and m_ColorsMatMap, which CreateDocumentPipes reads to colour pipe materials, so it
 * must run first for pipes to get their colours. Every creator records source EltId to Revit id in
 * m_lConnectedEltIds, and CreateDocumentPipes needs fullTransaction already started because it
 * commits and restarts it for each pipe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.Odbc;
using System.Windows.Forms;

using Autodesk.Revit;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;

namespace BranoRo
{
#region Create Pipes  
	public partial class CreatePipes : IExternalCommand
	{
		//static stuff for creation
		private long CreateCurvePipes( ODBCManager pDb, XYZ xyzOriginOffset, FlexPipeType standardFlexPipeType)
		{
			// Number of flex pipes created and returned, or -1 below when the import was cancelled
			// before this step began.
			long lCount = 0;

			if (m_pCreationConfig.bCancelled == true)
			{
				return -1;
			}

			OdbcDataReader odbcReader = pDb.odbcCommandCurvePipes.ExecuteReader();

			m_sProgress = "Progress: " + "Starting Curve Pipes";
			SetStatusText( m_pRevitHandle, m_sProgress );
			UpdateProgressDialog();

			// The loop also stops when flex import is switched off; with bImportFlex false no row
			// is processed and 0 is returned.
			while( odbcReader.Read() && ( m_pCreationConfig.bCancelled == false ) && ( m_pCreationConfig.bImportFlex == true ) )
			{
				double dStartX = odbcReader.GetDouble( odbcReader.GetOrdinal( "StartX" ) ) + xyzOriginOffset.X;
				double dStartY = odbcReader.GetDouble( odbcReader.GetOrdinal( "StartY" ) ) + xyzOriginOffset.Y;
				double dStartZ = odbcReader.GetDouble( odbcReader.GetOrdinal( "StartZ" ) ) + xyzOriginOffset.Z;

				double dEndX = odbcReader.GetDouble( odbcReader.GetOrdinal( "EndX" ) ) + xyzOriginOffset.X;
				double dEndY = odbcReader.GetDouble( odbcReader.GetOrdinal( "EndY" ) ) + xyzOriginOffset.Y;
				double dEndZ = odbcReader.GetDouble( odbcReader.GetOrdinal( "EndZ" ) ) + xyzOriginOffset.Z;

				// Diameter is treated as inches: it is written below as a value string with an
				// inch mark, and half of it goes to the cap type's radius.
				double dDiameter = odbcReader.GetDouble( odbcReader.GetOrdinal( "Diameter" ) );

				// The source id keys both the detail sheet lookup and the m_lConnectedEltIds map.
				long lEltId = odbcReader.GetInt32( odbcReader.GetOrdinal( "EltId" ) );

				// Null Manuf, Finish, Description and EndPrep values become empty strings;
				// Material names the flex pipe type to find or create.
				string sManufacturer = odbcReader.IsDBNull( odbcReader.GetOrdinal( "Manuf" ) ) ? "" : odbcReader.GetString( odbcReader.GetOrdinal( "Manuf" ) );
				string sMaterial = odbcReader.GetString( odbcReader.GetOrdinal( "Material" ) );

				string sFinish = odbcReader.IsDBNull( odbcReader.GetOrdinal( "Finish" ) ) ? "" : odbcReader.GetString( odbcReader.GetOrdinal( "Finish" ) );
				string sDescription = odbcReader.IsDBNull( odbcReader.GetOrdinal( "Description" ) ) ? "" : odbcReader.GetString( odbcReader.GetOrdinal( "Description" ) );

				string sEndPrep1 = odbcReader.IsDBNull( odbcReader.GetOrdinal( "EndPrep1" ) ) ? "" : odbcReader.GetString( odbcReader.GetOrdinal( "EndPrep1" ) );
				string sEndPrep2 = odbcReader.IsDBNull( odbcReader.GetOrdinal( "EndPrep2" ) ) ? "" : odbcReader.GetString( odbcReader.GetOrdinal( "EndPrep2" ) );

				double outerDiameter = odbcReader.GetDouble( odbcReader.GetOrdinal( "OuterDiameter" ) );
				double innerDiameter = odbcReader.GetDouble( odbcReader.GetOrdinal( "InnerDiameter" ) );

				// The progress counter is shared by all create methods, e.g. m_iCurrent 25 of
				// m_iTotal 200 gives 12.5, shown as "12.5" by the "##.##" invariant format.
				m_iCurrent++;
				m_iProgress = (float)m_iCurrent/(float)m_iTotal*100.0F;

				m_sProgress = String.Format( "Progress: {0}%   Importing: Curve Pipe, ID: {1}", m_iProgress.ToString( "##.##", System.Globalization.CultureInfo.InvariantCulture ), lEltId );

				SetStatusText( m_pRevitHandle, m_sProgress );
				UpdateProgressDialog();

				// Looks for a flex pipe type whose name equals the material, ignoring case. The
				// collector is rebuilt for each row, so a type duplicated for an earlier row is
				// found again instead of being duplicated twice.
				FilteredElementCollector pipeTypeCollector = new FilteredElementCollector( m_pDoc );
				pipeTypeCollector.OfCategory( BuiltInCategory.OST_FlexPipeCurves );
				pipeTypeCollector.OfClass( typeof( ElementType ) );

				FlexPipeType pipeType = null;
				

				foreach( Element e in pipeTypeCollector )
				{
					if( string.Compare( e.Name, sMaterial, true ) == 0 )
					{
						pipeType = e as FlexPipeType;
						break;
					}
				}
				pipeTypeCollector.Dispose();

				using( SubTransaction transSub = new SubTransaction( m_pDoc ) )
				{
					transSub.Start();

					// When no type matches, standardFlexPipeType is copied under the material name
					// inside the sub-transaction, because duplicating changes the document.
					if( pipeType == null )
					{
						pipeType = standardFlexPipeType.Duplicate( sMaterial ) as FlexPipeType;
					}

					// These are type-level parameters written on every row, so pipes that share a
					// material type keep the values of the last row that used it.
					pipeType.LookupParameter( "Manufacturer" ).Set( sManufacturer );
					pipeType.LookupParameter( "Description" ).Set( sDescription );

					// Detail sheet location is set only when the type has that parameter and
					// m_DetSheetLocs has an entry for this EltId.
					Parameter detSheetLocParam = pipeType.LookupParameter("Detail Sheet Location");
					if(detSheetLocParam != null && m_DetSheetLocs.ContainsKey(lEltId))
					{
						detSheetLocParam.Set(m_DetSheetLocs[lEltId]);
					}

					transSub.Commit();
				}

				using ( SubTransaction transSub = new SubTransaction( m_pDoc ) )
				{
					List<XYZ> xyzList = new List<XYZ>();
					// Vertices come from a separate per-element query and are added in the order
					// it returns them. That order becomes the flex pipe's point sequence, so the
					// first and last rows are the pipe ends.
					OdbcDataReader odbcReaderVertices = pDb.GetOdbcCommandCurveVertices( lEltId.ToString() ).ExecuteReader();

					while( odbcReaderVertices.Read() )
					{
						double dX = odbcReaderVertices.GetDouble( odbcReaderVertices.GetOrdinal( "LocationX" ) ) + xyzOriginOffset.X;
						double dY = odbcReaderVertices.GetDouble( odbcReaderVertices.GetOrdinal( "LocationY" ) ) + xyzOriginOffset.Y;
						double dZ = odbcReaderVertices.GetDouble( odbcReaderVertices.GetOrdinal( "LocationZ" ) ) + xyzOriginOffset.Z;

						xyzList.Add( new XYZ( dX, dY, dZ ) );
					}

					odbcReaderVertices.Close();

					// The sub-transaction starts only after the vertex reader is closed, since
					// reading the rows does not change the document.
					transSub.Start();

					FlexPipe pipeElement = m_pDoc.Create.NewFlexPipe( xyzList, pipeType );

					lCount++;

					// Diameter is given as a value string with an inch mark and invariant culture,
					// e.g. 1.5 becomes 1.5" no matter what decimal separator the machine uses.
					pipeElement.get_Parameter( BuiltInParameter.RBS_CURVE_DIAMETER_PARAM ).SetValueString( dDiameter.ToString( System.Globalization.CultureInfo.InvariantCulture ) + "\"" );

					// The generic cap type's Nominal Radius receives half the row diameter, e.g. 2
					// gives 1.
					FamilySymbol capTypeDefault = GetFamilySymbolAndType( "MEP - Cap - Generic.rfa", "Standard", m_pDoc );
					SetParameterValueString( capTypeDefault, "Nominal Radius", dDiameter/2 );

					XYZ xyzEnd = xyzList.Last();
					XYZ xyzStart = xyzList.First();

					// The first mapping wins: if this EltId was already recorded, the earlier
					// Revit id is kept.
					if( m_lConnectedEltIds.ContainsKey( lEltId ) == false )
					{
						m_lConnectedEltIds.Add( lEltId, pipeElement.Id.IntegerValue );
					}

					transSub.Commit();
				}
			}
			odbcReader.Close();

			return lCount;
		}

		private long CreateDocumentPipes( OdbcCommand odbcCommandPipes, Transaction fullTransaction, XYZ xyzOriginOffset, PipeType standardPipeType)
		{
			long lCount = 0;

			if (m_pCreationConfig.bCancelled == true)
			{
				return -1;
			}

			// Keys end with a space because the group text gets a trailing space below. A group
			// found here has its short code written to the pipe's "Pipe Type" parameter; any other
			// group leaves that parameter untouched.
			Dictionary<string, string> sScheduleTypeMap = new Dictionary<string, string>();

			sScheduleTypeMap.Add( "Cross Main ", "CM" );
			sScheduleTypeMap.Add( "Branch Line ", "BL" );
			sScheduleTypeMap.Add( "Riser Nipple ", "RN" );
			sScheduleTypeMap.Add( "Feed Main ", "FM" );
			sScheduleTypeMap.Add( "Arm-Over ", "AO" );
			sScheduleTypeMap.Add( "Sprig ", "SP" );
			sScheduleTypeMap.Add( "Drop ", "DR" );
			sScheduleTypeMap.Add( "Underground ", "UG" );
			sScheduleTypeMap.Add( "Feed Riser ", "FR" );
			sScheduleTypeMap.Add( "Stand Pipe ", "C2" );
			sScheduleTypeMap.Add( "Drain ", "C3" );

			Dictionary<ElementId, long> pipeMatMap = new Dictionary<ElementId, long>();


			m_sProgress = "Progress: " + "Starting Pipes";
			SetStatusText( m_pRevitHandle, m_sProgress );
			UpdateProgressDialog();

			OdbcDataReader odbcReader = odbcCommandPipes.ExecuteReader();

			FilteredElementCollector pipeCollector = new FilteredElementCollector( m_pDoc ).OfCategory( BuiltInCategory.OST_PipeSegments ).OfClass( typeof( PipeSegment ) );

			// Connectors of every pipe created in this call, keyed by origin point, so a later
			// pipe's ends can be joined to earlier pipes that meet it there.
			Dictionary<XYZ, Connector> existingCons = new Dictionary<XYZ, Connector>();

			FilteredElementCollector sizeCollector = new FilteredElementCollector( m_pDoc );
			sizeCollector.OfClass( typeof( PipingSystemType ) );
			// The first piping system type in the document is used as the system for every pipe
			// created here.
			ElementId sysTypeId = sizeCollector.FirstElementId();
			ICollection<MEPSize> sizes = null;

			foreach( Element e in pipeCollector )
			{
				sizes = ( ( Segment )( e as PipeSegment ) ).GetSizes();
			}
			pipeCollector.Dispose();

			// The loop stops at the end of the rows, on cancel, or when pipe import is off; with
			// bImportPipes false the result is 0.
			while( odbcReader.Read() && ( m_pCreationConfig.bCancelled == false ) && ( m_pCreationConfig.bImportPipes == true ) )
			{

				long lEltId = odbcReader.GetInt32( odbcReader.GetOrdinal( "EltId" ) );

				m_iCurrent++;
				m_iProgress = (float)m_iCurrent/(float)m_iTotal*100.0F;

				m_sProgress = String.Format( "Progress: {0}%   Importing: Pipe, ID: {1}", m_iProgress.ToString( "##.##", System.Globalization.CultureInfo.InvariantCulture ), lEltId);

				SetStatusText( m_pRevitHandle, m_sProgress );
				UpdateProgressDialog();

				double dStartX = odbcReader.GetDouble( odbcReader.GetOrdinal( "StartX" ) ) + xyzOriginOffset.X;
				double dStartY = odbcReader.GetDouble( odbcReader.GetOrdinal( "StartY" ) ) + xyzOriginOffset.Y;
				double dStartZ = odbcReader.GetDouble( odbcReader.GetOrdinal( "StartZ" ) ) + xyzOriginOffset.Z;

				double dEndX = odbcReader.GetDouble( odbcReader.GetOrdinal( "EndX" ) ) + xyzOriginOffset.X;
				double dEndY = odbcReader.GetDouble( odbcReader.GetOrdinal( "EndY" ) ) + xyzOriginOffset.Y;
				double dEndZ = odbcReader.GetDouble( odbcReader.GetOrdinal( "EndZ" ) ) + xyzOriginOffset.Z;

				double dDiameter = odbcReader.GetDouble( odbcReader.GetOrdinal( "Diameter" ) );

				long lColorId = odbcReader.GetInt32( odbcReader.GetOrdinal( "ColorID" ) );


				string sManufacturer = "";

				if( odbcReader.IsDBNull( odbcReader.GetOrdinal( "Manuf" ) ) == false )
				{
					sManufacturer = odbcReader.GetString( odbcReader.GetOrdinal( "Manuf" ) );
				}

				// The segment list is loaded by GetAllPipeInfo on the first row that finds it
				// unset, and then reused.
				if( m_pipeSegments == null )
				{
					GetAllPipeInfo(m_pDoc);
				}

				string sPipeTypeGroup = "";
				if( odbcReader.IsDBNull( odbcReader.GetOrdinal( "PipeTypeGroup" ) ) == false )
				{
					sPipeTypeGroup = odbcReader.GetString( odbcReader.GetOrdinal( "PipeTypeGroup" ) );
				}

				// A trailing space lets the group join the type name and match the schedule map
				// keys, e.g. group "Branch Line" with material "Steel" gives type name "MEP Branch
				// Line Steel" and code "BL".
				if (sPipeTypeGroup.Length > 0)
				{
					sPipeTypeGroup += " ";
				}


				string sMaterial = "";
				if( odbcReader.IsDBNull( odbcReader.GetOrdinal( "Material" ) ) == false )
				{
					sMaterial = odbcReader.GetString( odbcReader.GetOrdinal( "Material" ) );
				}

				// A null or empty material becomes "Unknown Part", so the material, schedule type
				// and segment lookups below always have a name.
				if (sMaterial == "")
				{
					sMaterial = "Unknown Part";
				}

				string sPipeType = "MEP " + sPipeTypeGroup + sMaterial;

				string sFinish = "";
				if( odbcReader.IsDBNull( odbcReader.GetOrdinal( "Finish" ) ) == false )
				{
					sFinish = odbcReader.GetString( odbcReader.GetOrdinal( "Finish" ) );
				}
				string sDescription = "";
				if( odbcReader.IsDBNull( odbcReader.GetOrdinal( "Description" ) ) == false )
				{
					sDescription = odbcReader.GetString( odbcReader.GetOrdinal( "Description" ) );
				}

				string sEndPrep1 = "";
				if( odbcReader.IsDBNull( odbcReader.GetOrdinal( "EndPrep1" ) ) == false )
				{
					sEndPrep1 = odbcReader.GetString( odbcReader.GetOrdinal( "EndPrep1" ) );
				}
				string sEndPrep2 = "";
				if( odbcReader.IsDBNull( odbcReader.GetOrdinal( "EndPrep2" ) ) == false )
				{
					sEndPrep2 = odbcReader.GetString( odbcReader.GetOrdinal( "EndPrep2" ) );
				}

				//for pipe styles
				double outerDiameter = 0.0;
				// Both diameters stay 0 when null. Where a size is built they are divided by 12,
				// turning inch values into feet.
				double innerDiameter = 0.0;

				if( odbcReader.IsDBNull( odbcReader.GetOrdinal( "OuterDiameter" ) ) == false )
				{
					outerDiameter = odbcReader.GetDouble( odbcReader.GetOrdinal( "OuterDiameter" ) );
				}

				if( odbcReader.IsDBNull( odbcReader.GetOrdinal( "InnerDiameter" ) ) == false )
				{
					innerDiameter = odbcReader.GetDouble( odbcReader.GetOrdinal( "InnerDiameter" ) );
				}

				//Try to retrieve or create the revit material
				FilteredElementCollector materialCollector = new FilteredElementCollector( m_pDoc ).OfCategory( BuiltInCategory.OST_Materials ).OfClass( typeof( Autodesk.Revit.DB.Material ) );

				// The colour comes from m_ColorsMap, filled by CreateColorMaterials. Without an
				// entry, the first material whose name contains the type name is accepted whatever
				// its colour.
				bool colorFound = false;
				Autodesk.Revit.DB.Color color;
				if( m_ColorsMap.TryGetValue( lColorId, out color ) )
				{
					colorFound = true;
				}

				// Each material whose name contains sPipeType but has another colour raises
				// matCopyCount, which numbers the new copy. For example, blue "MEP Steel" and
				// green "MEP Steel - 1" with a red pipe give a count of 2 and a new material "MEP
				// Steel - 2".
				int matCopyCount = 0;
				Autodesk.Revit.DB.Material revitMaterial = null;
				Autodesk.Revit.DB.Material defaultMaterial = null;
				foreach( Autodesk.Revit.DB.Material mat in materialCollector )
				{
					// This ends as the last material enumerated, or the matching one on break, and
					// serves as the template to copy.
					defaultMaterial = mat;
					if( mat.Name.Contains( sPipeType ) == true )
					{
						if( colorFound == true )
						{
							if( mat.Color.Red == color.Red && mat.Color.Green == color.Green && mat.Color.Blue == color.Blue )
							{
								revitMaterial = mat;
								break;
							}
							else
							{
								matCopyCount++;
							}
						}
						else
						{
							revitMaterial = mat;
							break;
						}
					}
				}
				materialCollector.Dispose();

				// A material is duplicated only when nothing matched and the document has at least
				// one material; a known colour is applied with zero transparency.
				if( revitMaterial == null && defaultMaterial != null )
				{
					if( matCopyCount > 0 )
					{
						revitMaterial = defaultMaterial.Duplicate( sPipeType + " - " + matCopyCount.ToString() );
					}
					else
					{
						revitMaterial = defaultMaterial.Duplicate( sPipeType );
					}

					if( colorFound == true )
					{
						revitMaterial.Color = color;
						revitMaterial.Transparency = 0;
					}
				}

				////end material check and creation

				////Try to find the schedule type name
				FilteredElementCollector scheduleTypeCollector = new FilteredElementCollector( m_pDoc ).
												OfCategory( BuiltInCategory.OST_PipeSchedules ).
												OfClass( typeof( PipeScheduleType ) );

				// The schedule type needs an exact, case-sensitive name match to the material;
				// otherwise the last schedule type enumerated is copied under the material name.
				PipeScheduleType scheduleType = null;
				PipeScheduleType defaultScheduleType = null;


				foreach( PipeScheduleType sched in scheduleTypeCollector )
				{
					defaultScheduleType = sched;
					if( sched.Name.Equals( sMaterial ) )
					{
						scheduleType = sched;
						break;
					}
				}

				scheduleTypeCollector.Dispose();

				if( scheduleType == null && defaultScheduleType != null)
				{
					scheduleType = defaultScheduleType.Duplicate(sMaterial) as PipeScheduleType;
				}

				// Every pipe uses one pipe type with a fixed name, matched ignoring case. It is
				// created once from standardPipeType with its routing rules cleared, and each new
				// segment then adds its own rule to it.
				FilteredElementCollector pipeTypeCollector = new FilteredElementCollector( m_pDoc );
				pipeTypeCollector.OfCategory( BuiltInCategory.OST_PipeCurves );
				pipeTypeCollector.OfClass( typeof( ElementType ) );

				PipeType pipeType = null;
				

				foreach( Element e in pipeTypeCollector )
				{
					if( string.Compare( e.Name, "AutoSPRINK Pipe", true ) == 0 )
					{
						pipeType = e as PipeType;
						break;
					}
				}
				pipeTypeCollector.Dispose();
				//no pipe type, create one
				if( pipeType == null && sMaterial != "" )
				{
					using( SubTransaction transSub = new SubTransaction( m_pDoc ) )
					{
						transSub.Start();
						pipeType = standardPipeType.Duplicate( "AutoSPRINK Pipe" ) as PipeType;

						ClearRoutingPreferenceRules(pipeType);

						transSub.Commit();
					}
					
				}

				//find a pipe segment that has the right name
				PipeSegment seg = null;
				// Takes the first segment whose name contains the schedule type name, so a name
				// that occurs inside another, such as "Steel" in "Stainless Steel", also matches
				// that one's segments.
				foreach( PipeSegment segTemp in m_pipeSegments )
				{
					if( segTemp.Name.Contains( scheduleType.Name ) == true )
					{
						seg = segTemp;
						break;
					}
				}

				//if no segment (pipe schedule type), create one
				if( seg == null)
				{
					sizes = new List<MEPSize>();
					sizes.Add( new MEPSize( dDiameter, innerDiameter/12.0, outerDiameter/12.0, true, true ));
					seg = PipeSegment.Create( m_pDoc, revitMaterial.Id, scheduleType.Id, sizes );
					m_pipeSegments = GetAllPipeSegments(m_pDoc);

					//add routing preferences
					RoutingPreferenceManager rpm = pipeType.RoutingPreferenceManager;
					RoutingPreferenceRuleGroupType group;
					RoutingPreferenceRule rule = ParseRoutingPreferenceRuleFromXML(scheduleType.Name, out group);
					rpm.AddRule(group, rule);

				}

				// Sizes match within 0.00005, e.g. 0.08333 against 0.0833 differ by 0.00003 and
				// count as found. Otherwise this row's size is added to the segment.
				bool sizeFound = false;
				foreach( MEPSize size in seg.GetSizes() )
				{
					if( Math.Abs( size.NominalDiameter - dDiameter ) < .00005 )
					{
						sizeFound = true;
						break;
					}
				}

				if( sizeFound == false )
				{
					seg.AddSize( new MEPSize( dDiameter, innerDiameter/12.0, outerDiameter/12.0, true, true ) );
				}

				XYZ firstPoint = new XYZ( dStartX, dStartY, dStartZ );
				XYZ secondPoint = new XYZ( dEndX, dEndY, dEndZ );

				//only add pipes that are 3/8 of an inch in length or longer
				if( ( firstPoint - secondPoint ).GetLength() > 0.375/12.0 )
				{
					using( SubTransaction transSub = new SubTransaction( m_pDoc ) )
					{
						transSub.Start();

						// Manufacturer and Description go on the shared type, so the last pipe row
						// sets them for all pipes. Without a type, standardPipeType is used as it
						// is.
						if( pipeType != null )
						{
							pipeType.LookupParameter( "Manufacturer" ).Set( sManufacturer );
							pipeType.LookupParameter( "Description" ).Set( sDescription );
						}
						else
						{
							pipeType = standardPipeType;
						}

						ElementId levelId = GetLevelId( m_pDoc );
						Pipe pipe = Pipe.Create( m_pDoc, sysTypeId, pipeType.Id, levelId, firstPoint, secondPoint );

						lCount++;
						Connector connect1 = null;
						Connector connect2 = null;

						// Works out which of the new pipe's connectors sits at the start point and
						// which at the end point by comparing origins.
						foreach( Connector c in pipe.ConnectorManager.Connectors )
						{
							if( c.Origin.IsAlmostEqualTo( firstPoint ) == true )
							{
								connect1 = c;
							}
							else if( c.Origin.IsAlmostEqualTo( secondPoint ) == true )
							{
								connect2 = c;
							}
						}

						Connector matchedConnector1 = null;
						Connector matchedConnector2 = null;

						// An earlier connector matches an end when it sits at the same point and
						// faces the opposite way, meaning its BasisZ is negated, as two pipe ends
						// meeting head to head. The else-if lets one key match at most one end.
						foreach( XYZ key in existingCons.Keys )
						{
							if( matchedConnector1 == null && 
								( connect1.Origin.IsAlmostEqualTo( key ) == true && 
								connect1.CoordinateSystem.BasisZ.IsAlmostEqualTo( -1.0 * existingCons[key].CoordinateSystem.BasisZ ) == true ) )
							{
								matchedConnector1 = existingCons[key];
							}
							else if( matchedConnector2 == null && 
								( connect2.Origin.IsAlmostEqualTo( key ) == true && 
								connect2.CoordinateSystem.BasisZ.IsAlmostEqualTo( -1.0 * existingCons[key].CoordinateSystem.BasisZ ) == true ) )
							{
								matchedConnector2 = existingCons[key];
							}
						}
						foreach( Connector c in pipe.ConnectorManager.Connectors ) //existing connectors are found in keys, new in connectors
						{
							if( matchedConnector1 != null )
							{
								if( c.Origin.IsAlmostEqualTo( firstPoint ) == true )
								{
									matchedConnector1.ConnectTo( c );
								}
							}
							if( matchedConnector2 != null )
							{
								if( c.Origin.IsAlmostEqualTo( secondPoint ) == true )
								{
									matchedConnector2.ConnectTo( c );
								}
							}
						}
						// The new pipe's connectors are recorded only after the matching, so a
						// pipe is never matched against itself.
						foreach( Connector c in pipe.ConnectorManager.Connectors )
						{
							existingCons.Add(c.Origin, c);
						}

						// The group with its trailing space must be a map key for the short code
						// to be written.
						if( sPipeType != null )
						{
							if( sPipeTypeGroup != null )
							{
								if( sScheduleTypeMap.ContainsKey( sPipeTypeGroup ) == true )
								{
									Parameter param = pipe.LookupParameter("Pipe Type" );
									if( param != null )
									{
										param.Set( sScheduleTypeMap[ sPipeTypeGroup ] );
									}
								}
							}
						}
						Parameter detSheetLocParam = pipe.LookupParameter("Detail Sheet Location");
						if(detSheetLocParam != null && m_DetSheetLocs.ContainsKey(lEltId))
						{
							detSheetLocParam.Set(m_DetSheetLocs[lEltId]);
						}

						transSub.Commit();
						// The caller's whole transaction is committed after each pipe so the
						// segment, diameter and curve can be set in a separate named transaction.
						// Both branches start fullTransaction again, so the caller gets it back
						// open.
						fullTransaction.Commit();
						// If the commit removed the pipe, only the transaction is restarted, and
						// the pipe is not recorded in the maps.
						if( pipe.IsValidObject == true )
						{

							using( Transaction defaultMatTrans = new Transaction( m_pDoc, "Set pipe Material" ) )
							{
								defaultMatTrans.Start();

								// When bSuppressErrors is set, warnings raised while committing
								// this transaction go through MEPWarningSwallower.
								if( m_pCreationConfig.bSuppressErrors )
								{
									//Suppress those annoying "pipe overlapping with another pipe" messages
									Autodesk.Revit.DB.FailureHandlingOptions failOpt = defaultMatTrans.GetFailureHandlingOptions();
									failOpt.SetFailuresPreprocessor(new MEPWarningSwallower());
									defaultMatTrans.SetFailureHandlingOptions(failOpt);
								}
							
								// The segment is assigned first, then the diameter; finally the
								// location curve is reset to the row's original endpoints.
								pipe.ParametersMap["Pipe Segment"].Set( seg.Id );
								
								//does this set the locationCurve correctly?
								pipe.get_Parameter( BuiltInParameter.RBS_CURVE_DIAMETER_PARAM ).Set( dDiameter );
								( pipe.Location as LocationCurve ).Curve = Line.CreateBound( firstPoint, secondPoint );
								
								defaultMatTrans.Commit();
							}

							fullTransaction.Start();

							// The warning preprocessor is attached again to the restarted
							// transaction so the commits that follow are handled the same way.
							if( m_pCreationConfig.bSuppressErrors )
							{
								//Suppress those annoying "pipe overlapping with another pipe" messages
								Autodesk.Revit.DB.FailureHandlingOptions failOpt = fullTransaction.GetFailureHandlingOptions();
								failOpt.SetFailuresPreprocessor(new MEPWarningSwallower());
								fullTransaction.SetFailureHandlingOptions(failOpt);
							}

							if( pipeMatMap.ContainsKey( pipe.Id ) == false )
							{
								pipeMatMap.Add( pipe.Id, lColorId );
							}
							// The first mapping wins for a repeated EltId.
							if( m_lConnectedEltIds.ContainsKey( lEltId ) == false )
							{
								m_lConnectedEltIds.Add( lEltId, pipe.Id.IntegerValue );
							}
						}
						else
						{
							fullTransaction.Start();
						}
						
					}
				}
			}
			odbcReader.Close();

			return lCount;
		}

		private long CreateSupplies( OdbcCommand odbcCommandSupply, DateTime DateVersion, XYZ xyzOriginOffset)
		{
			long lCount = 0;

			if (m_pCreationConfig.bCancelled == true)
			{
				return -1;
			}

			OdbcDataReader odbcReader = odbcCommandSupply.ExecuteReader();

			m_sProgress = "Progress: " + "Starting Supplies";
			SetStatusText( m_pRevitHandle, m_sProgress );
			UpdateProgressDialog();

			while( odbcReader.Read() && ( m_pCreationConfig.bCancelled == false ) )
			{
				double dX = odbcReader.GetDouble( odbcReader.GetOrdinal( "LocationX" ) ) + xyzOriginOffset.X;
				double dY = odbcReader.GetDouble( odbcReader.GetOrdinal( "LocationY" ) ) + xyzOriginOffset.Y;
				double dZ = odbcReader.GetDouble( odbcReader.GetOrdinal( "LocationZ" ) ) + xyzOriginOffset.Z;

				long lEltId = odbcReader.GetInt32( odbcReader.GetOrdinal( "EltId" ) );
				long lFKParentId = odbcReader.GetInt32( odbcReader.GetOrdinal( "Connect1" ) ); 

				double staticPressure = 0.0;
				double residualPressure = 0.0;
				double flow = 0.0;
				double outsideHoseFlow = 0.0;
				// Values used when the source is older than the cutoff below: zero pressures and
				// flows, and a radius of 6.
				double marginFittingRadius = 6.0;
				
				//static pressure, residual pressure, flow, outside hose flow, radius to use when generating graph
				//new on May 6: need to check AppVersion date_time to see if we can attempt to get the extra data
				if ( DateVersion >= new DateTime( 2013, 5, 6, 3, 0, 53) )
				{
					staticPressure = odbcReader.GetDouble( odbcReader.GetOrdinal( "StaticPressure" ) );
					residualPressure = odbcReader.GetDouble( odbcReader.GetOrdinal( "ResidualPressure" ) );
					flow = odbcReader.GetDouble( odbcReader.GetOrdinal( "Flow" ) );
					outsideHoseFlow = odbcReader.GetDouble( odbcReader.GetOrdinal( "OutsideHoseFlow" ) );
					marginFittingRadius = odbcReader.GetDouble( odbcReader.GetOrdinal( "Radius" ) );
				}

				m_iCurrent++;
				m_iProgress = (float)m_iCurrent/(float)m_iTotal*100.0F;

				m_sProgress = String.Format( "Progress: {0}%   Importing: Supply, ID: {1}", m_iProgress.ToString( "##.##", System.Globalization.CultureInfo.InvariantCulture ), lEltId );

				SetStatusText( m_pRevitHandle, m_sProgress );
				UpdateProgressDialog();

				XYZ placementXYZ = new XYZ(dX, dY, dZ);

				FamilyInstance supplyA = null;

				// The supply type is looked up for each row. If it is missing, no instance is
				// made, nothing is counted and no parameters are set.
				FamilySymbol supplyType = GetFamilySymbolAndType( "MEP - Supply.rfa", "Standard", m_pDoc );
				if( supplyType != null)
				{
					supplyA = m_pDoc.Create.NewFamilyInstance( placementXYZ, supplyType, StructuralType.NonStructural );
					lCount++;
				}

				if (supplyA != null)
				{
					Parameter paramStaticPressure = supplyA.LookupParameter("Static Pressure");
					Parameter paramResidualPressure = supplyA.LookupParameter("Residual Pressure");
					Parameter paramHoseFlow = supplyA.LookupParameter("Outside Hose Flow");
					Parameter paramFlow = supplyA.LookupParameter("Flow");

					// Values are written as invariant strings with a unit suffix, e.g. 55.5
					// becomes "55.5psi", so the unit comes from the text. Parameters the family
					// lacks are skipped.
					if (paramStaticPressure != null) {paramStaticPressure.SetValueString(staticPressure.ToString(System.Globalization.CultureInfo.InvariantCulture)+"psi");}
					if (paramResidualPressure != null) {paramResidualPressure.SetValueString(residualPressure.ToString(System.Globalization.CultureInfo.InvariantCulture)+"psi");}
					if (paramHoseFlow != null) {paramHoseFlow.SetValueString(outsideHoseFlow.ToString(System.Globalization.CultureInfo.InvariantCulture)+"GPM");}
					if (paramFlow != null) {paramFlow.SetValueString(flow.ToString(System.Globalization.CultureInfo.InvariantCulture)+"GPM");}
					SetParameterValueString( supplyA, "Radius", marginFittingRadius );
					
					// The first mapping wins for a repeated EltId.
					if (m_lConnectedEltIds.ContainsKey(lEltId) == false)
					{
						m_lConnectedEltIds.Add(lEltId, supplyA.Id.IntegerValue);
					}

				}
			}
			odbcReader.Close();

			return lCount;

		}

		private long CreateColorMaterials(OdbcCommand odbcCommandColors)
		{
			long lCount = 0;

			if (m_pCreationConfig.bCancelled == true)
			{
				return -1;
			}

			// The first material in the document is the template copied for every colour material
			// not yet present.
			FilteredElementCollector fec = new FilteredElementCollector(m_pDoc).OfCategory(BuiltInCategory.OST_Materials).OfClass(typeof(Autodesk.Revit.DB.Material));
			Autodesk.Revit.DB.Material defaultMaterial = null;
			foreach (Autodesk.Revit.DB.Element e in fec)
			{
				defaultMaterial = e as Autodesk.Revit.DB.Material;
				break;
			}
			fec.Dispose();

			OdbcDataReader odbcReader = odbcCommandColors.ExecuteReader();

			while (odbcReader.Read())
			{
				long lColorId = odbcReader.GetInt32(odbcReader.GetOrdinal("ColorID"));
				byte rval = odbcReader.GetByte(odbcReader.GetOrdinal("RVal"));
				byte gval = odbcReader.GetByte(odbcReader.GetOrdinal("GVal"));
				byte bval = odbcReader.GetByte(odbcReader.GetOrdinal("BVal"));

				Autodesk.Revit.DB.Color color = new Autodesk.Revit.DB.Color(rval, gval, bval);

				// The name is built from the RGB bytes, e.g. 255, 0, 0 gives "MEP-255_0_0", so two
				// colour ids with the same RGB share one material.
				string colorName = "MEP-" + color.Red + "_" + color.Green + "_" + color.Blue;

				// Reuses a material with the exact name, otherwise duplicates the template. Any
				// exception while doing so skips the row: no map entry is made and it is not
				// counted.
				try //for some reason this monster can cause an unhandled runtime error if this color was already Duplicated in SEED DB!!!
				{
					Autodesk.Revit.DB.Material material = new FilteredElementCollector(m_pDoc).OfClass(typeof(Autodesk.Revit.DB.Material)).FirstOrDefault(e => e.Name == colorName) as Autodesk.Revit.DB.Material ?? defaultMaterial.Duplicate(colorName);
					material.Color = color;
					material.Transparency = 0;

					// A new ColorID is added to both maps; a repeated one is overwritten, so the
					// last row for an id decides its colour and material.
					if (m_ColorsMap.ContainsKey(lColorId) == false && m_ColorsMatMap.ContainsKey(lColorId) == false)
					{
						m_ColorsMatMap.Add(lColorId, material.Id);
						m_ColorsMap.Add(lColorId, color);
					}
					else
					{
						m_ColorsMatMap[lColorId] = material.Id;
						m_ColorsMap[lColorId] = color;
					}
					lCount++;
				}
				catch
				{
					//this color was already dupicated or was in SEED!!!
				}

			}
			// Returns the number of colours whose material was found or created, repeats included.
			odbcReader.Close();

			return lCount;
		}



		/// <summary>
		/// Switches the user to the 3D view from Get3dView; if there is none, nothing changes.
		/// </summary>
		private void SetInitialView(ExternalCommandData commandData)
		{
			Document doc = commandData.Application.ActiveUIDocument.Document;
			View3D view = Get3dView( doc );
			if( view != null )
			{
				// The active view changes before the transaction opens; only the grid bubble
				// parameters are set inside it.
				commandData.Application.ActiveUIDocument.ActiveView = view;

				using( Transaction initViewTransaction = new Transaction( doc ) )
				{
					initViewTransaction.Start( "Change to 3D view" );
					//make grid heads appear only at the end of the grid line
					if( m_pCreationConfig.bSuppressErrors )
					{
						Autodesk.Revit.DB.FailureHandlingOptions failOpt = initViewTransaction.GetFailureHandlingOptions();
						failOpt.SetFailuresPreprocessor(new MEPWarningSwallower());
						initViewTransaction.SetFailureHandlingOptions(failOpt);
					}
					// The grid bubble parameters take these integer values on the chosen view,
					// with warnings swallowed when bSuppressErrors is set.
					view.get_Parameter( BuiltInParameter.VIEW_GRID_BUBBLES_PARAM ).Set( 3 );
					view.get_Parameter( BuiltInParameter.VIEW_GRID_BUBBLE_END_PARAM ).Set( 4 );

					initViewTransaction.Commit();
				}
			}

		}
	}

	#endregion
}

using System;
using System.IO;
using System.Data;
using System.Globalization;
using System.Data.Odbc;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.ApplicationServices;

namespace BranoRo
{
    /// <summary>
    /// External command to create 3d pipes and fittings from the data extracted from the database
    /// </summary>
    public partial class CreatePipes : IExternalCommand
    {
        /// <summary>
        /// Places takeoff fittings on pipes already created by this import and, if configured,
        /// connects them to the element each row names. Returns -1 when cancelled before starting,
        /// otherwise the number of takeoffs created. fullTransaction must be open on entry and is
        /// left open.
        /// </summary>
        private Int64 CreatePipeOutlets(System.Data.Odbc.OdbcCommand odbcCommandPipeOutlet, Transaction fullTransaction, XYZ xyzOriginOffset)
        {
            Int64 iAttempted = 0;
            if (m_pCreationConfig.bCancelled)
            {
                return -1;
            }

            PipeSettings ps = PipeSettings.GetPipeSettings(m_pDoc);

            OdbcDataReader readerCouplings = odbcCommandPipeOutlet.ExecuteReader();

            m_sProgress = "Progress: Starting Pipe Outlets";

            SetStatusText(m_pRevitHandle, m_sProgress);
            UpdateProgressDialog();

            String lastFittingName = "";
            ElementId lastFittingId = ElementId.InvalidElementId;

            while (readerCouplings.Read() && !m_pCreationConfig.bCancelled && m_pCreationConfig.bImportPipes)
            {
                // Rows without a family are skipped before the progress counter moves, so the
                // percentage can finish below 100.
                if (readerCouplings.IsDBNull(readerCouplings.GetOrdinal("FamilyName")))
                {
                    continue;
                }

                Int64 iParentPipeId = readerCouplings.GetInt32(readerCouplings.GetOrdinal("ParentPipeID"));
                Int64 iConnEltId = readerCouplings.GetInt32(readerCouplings.GetOrdinal("ConnectedEltID"));

                Double fDirX = readerCouplings.GetDouble(readerCouplings.GetOrdinal("DirectionX"));
                Double fDirY = readerCouplings.GetDouble(readerCouplings.GetOrdinal("DirectionY"));
                Double fDirZ = readerCouplings.GetDouble(readerCouplings.GetOrdinal("DirectionZ"));

                Double fOffset = readerCouplings.GetDouble(readerCouplings.GetOrdinal("OffsetLen"));
                Double fOutletLen = readerCouplings.GetDouble(readerCouplings.GetOrdinal("OutletLen"));
                Double fOutletRadius = readerCouplings.GetDouble(readerCouplings.GetOrdinal("OutletRadius"));
                Double fTakeoffLen = readerCouplings.GetDouble(readerCouplings.GetOrdinal("TakeOffLen"));

                // A negative takeoff length is skipped as well, also without advancing progress.
                if (fTakeoffLen < 0)
                {
                    continue;
                }

                Double fPipeStartX = readerCouplings.GetDouble(readerCouplings.GetOrdinal("PipeStartX")) + xyzOriginOffset.X;
                Double fPipeStartY = readerCouplings.GetDouble(readerCouplings.GetOrdinal("PipeStartY")) + xyzOriginOffset.Y;
                Double fPipeStartZ = readerCouplings.GetDouble(readerCouplings.GetOrdinal("PipeStartZ")) + xyzOriginOffset.Z;

                String sType = readerCouplings.GetString(readerCouplings.GetOrdinal("Type"));
                String sManuf = readerCouplings.GetString(readerCouplings.GetOrdinal("Manuf"));
                String sEndPrep = readerCouplings.GetString(readerCouplings.GetOrdinal("End Prep"));
                String sDescription = readerCouplings.GetString(readerCouplings.GetOrdinal("Description"));
                String sMadeOn = readerCouplings.GetString(readerCouplings.GetOrdinal("MadeOn"));
                String sSize = readerCouplings.GetString(readerCouplings.GetOrdinal("Size"));
                String sFamilyName = readerCouplings.GetString(readerCouplings.GetOrdinal("FamilyName"));
                String sFamilyTypeName = readerCouplings.GetString(readerCouplings.GetOrdinal("FamilyTypeName"));

                Byte bReduceEndPreps = 0;
                // The ReduceEndPreps column is read only when m_pDateVersion is at or after the
                // cutoff compared here. Older data keeps 0, which means full-size end preps.
                if (m_pDateVersion >= new DateTime(2013, 6, 10, 9, 41, 30))
                {
                    bReduceEndPreps = readerCouplings.GetByte(readerCouplings.GetOrdinal("ReduceEndPreps"));
                }

                // Example: outlet radius 0.5 gives end prep radius 0.85 and length 0.75. With
                // ReduceEndPreps = 1 these become 0.65 and 0.03125.
                Double fEndPrepRadius = fOutletRadius * 1.7;
                Double fEndPrepLength = 0.75d; //Make a reasonable assumption
                if (bReduceEndPreps == 1)
                {
                    fEndPrepRadius = fOutletRadius * 1.3;
                    fEndPrepLength = 0.03125d;
                }

                //Update Progress
                m_iCurrent++;
                // For example, 37 of 80 items gives 46.25, shown as "46.25%".
                m_iProgress = ((float)m_iCurrent / (float)m_iTotal) * 100;
                m_sProgress = "Progress: " + m_iProgress.ToString("##.##", CultureInfo.InvariantCulture) + "%" + "   Importing: Pipe Outlet, Parent ID: " + iParentPipeId;

                SetStatusText(m_pRevitHandle, m_sProgress);
                UpdateProgressDialog();

                Pipe eltPipe = null;
                Int64 iPipeId = 0;
                Int64 iConnEltRevitId = 0;
                // TryGetValue leaves 0 when the parent pipe was never created. The check before
                // the parent pipe lookup then skips the row after its family has been set up.
                m_lConnectedEltIds.TryGetValue(iParentPipeId, out iPipeId);
                // An ID of 0 or less means the database row names no connected element.
                if (iConnEltId > 0)
                    m_lConnectedEltIds.TryGetValue(iConnEltId, out iConnEltRevitId);

                XYZ xyzOffsetPipeStartLocation = new XYZ(fPipeStartX, fPipeStartY, fPipeStartZ);

                FamilySymbol fsEndPrep = null;
                using (SubTransaction familyTransaction = new SubTransaction(m_pDoc))
                {
                    familyTransaction.Start();

                    // Values are written to the family symbol, so every instance already placed
                    // with this type takes on this row's values too.
                    fsEndPrep = GetFamilySymbolAndType(sFamilyName, sFamilyTypeName, m_pDoc);

                    if (fsEndPrep != null)
                    {
                        //Radius
                        SetParameterValueString(fsEndPrep, "Radius", fOutletRadius);
                        SetParameterValueString(fsEndPrep, "OutletLength", fOutletLen);
                        SetParameterValueString(fsEndPrep, "Takeoff Length", fTakeoffLen);
                        SetParameterValueString(fsEndPrep, "EndPrepLen", fEndPrepLength);
                        SetParameterValueString(fsEndPrep, "EndPrepRad", fEndPrepRadius);

                        fsEndPrep.LookupParameter("Type")?.Set(sType);
                        fsEndPrep.LookupParameter("Size")?.Set(sSize);
                        fsEndPrep.LookupParameter("Made-On")?.Set(sMadeOn);
                        fsEndPrep.LookupParameter("End Prep")?.Set(sEndPrep);
                        fsEndPrep.LookupParameter("Manufacturer")?.Set(sManuf);
                        fsEndPrep.LookupParameter("Description")?.Set(sDescription);

                        Parameter pURL = fsEndPrep.LookupParameter("URL");
                        Parameter pLossMethod = fsEndPrep.LookupParameter("Loss Method");

                        if (pURL != null)
                        {
                            pURL.Set(this.m_pContractInfo.sUrl);
                        }

                        if (pLossMethod != null)
                        {
                            pLossMethod.Set(1);
                        }
                    }

                    try
                    {
                        familyTransaction.Commit();//This is to reset the connection
                    }
                    catch (Autodesk.Revit.Exceptions.InternalException)
                    {
                        //this intermittent error where the connection is still closed even though it is commited?
                    }
                }

                // The symbol subtransaction has already been committed, so a row whose family is
                // missing still ends with the document consistent.
                if (fsEndPrep == null)
                    continue;       // the family file is not in the family folder

                Element eltPipeParent = null;

                if (iPipeId != 0 && iPipeId != ElementId.InvalidElementId.IntegerValue)
                {
                    ElementId eltParentPipeId = new ElementId((Int32)iPipeId);
                    Element pPipeTemp = m_pDoc.GetElement(eltParentPipeId);
                    if (pPipeTemp != null)
                    {
                        eltPipe = pPipeTemp as Pipe;

                        // The pipe type's routing preferences decide which family
                        // NewTakeoffFitting places. They are rebuilt only when the junction type
                        // is not Tap or this row needs a different fitting than the last rule
                        // added. Consecutive rows with the same fitting reuse the rule already in
                        // place.
                        if (((PipeType)eltPipe.PipeType).RoutingPreferenceManager.PreferredJunctionType != PreferredJunctionType.Tap || lastFittingId != fsEndPrep.Id)
                        {
                            //Try and commit the old one hopefully it works now! 

                            try
                            {
                                // A Transaction cannot be started while another is open on the
                                // same document, so the caller's transaction is committed first.
                                // Everything placed so far becomes permanent at this point and is
                                // no longer undone by a later rollback.
                                fullTransaction.Commit();
                                if (!eltPipe.IsValidObject)
                                {
                                    // If the commit's failure processing removed the parent pipe,
                                    // the row is skipped. fullTransaction is restarted first
                                    // because every other path through the row also leaves it
                                    // open.
                                    fullTransaction.Start();
                                    continue;
                                }
                            }
                            catch (Autodesk.Revit.Exceptions.InternalException)
                            {
                                //this intermittent error where somehow the scope is closed by this function?
                            }
                            //Break the old subtransaction and create a new subtransaction for performance of the below command
                            using (Transaction settingTransaction = new Transaction(m_pDoc, "Set up route preference"))
                            {
                                settingTransaction.Start();
                                if (m_pCreationConfig.bSuppressErrors)
                                {
                                    FailureHandlingOptions failOpt = settingTransaction.GetFailureHandlingOptions();
                                    failOpt = settingTransaction.GetFailureHandlingOptions();
                                    failOpt.SetFailuresPreprocessor(new MEPWarningSwallower());
                                    settingTransaction.SetFailureHandlingOptions(failOpt);
                                }
                                ((PipeType)eltPipe.PipeType).RoutingPreferenceManager.PreferredJunctionType = PreferredJunctionType.Tap;
                                RoutingPreferenceRule rule = new RoutingPreferenceRule(fsEndPrep.Id, fsEndPrep.Name);
                                PrimarySizeCriterion sizeCriterion = PrimarySizeCriterion.All();
                                rule.AddCriterion(sizeCriterion);
                                ((PipeType)eltPipe.PipeType).RoutingPreferenceManager.AddRule(RoutingPreferenceRuleGroupType.Junctions, rule, 0);
                                // These hold the fitting at the front of the junction rules. The
                                // test above compares against lastFittingId, and the lookup after
                                // the symbol swap matches lastFittingName.
                                lastFittingName = fsEndPrep.Name;
                                lastFittingId = fsEndPrep.Id;

                                try
                                {
                                    settingTransaction.Commit();
                                }
                                catch (Autodesk.Revit.Exceptions.InternalException)
                                {
                                    //this intermittent error where somehow the scope is closed by this function?
                                }
                            }
                            //restart the old transaction
                            fullTransaction.Start(); 
                            // The failure preprocessor is attached again to the restarted
                            // transaction so that later commits in this import also swallow MEP
                            // warnings.
                            if (m_pCreationConfig.bSuppressErrors)
                            {
                                FailureHandlingOptions failOpt = fullTransaction.GetFailureHandlingOptions();
                                failOpt = fullTransaction.GetFailureHandlingOptions();
                                failOpt.SetFailuresPreprocessor(new MEPWarningSwallower());
                                fullTransaction.SetFailureHandlingOptions(failOpt);
                            }
                        }


                        if (iConnEltRevitId > 0)
                        {
                            ElementId eltIdTemp = new ElementId((Int32)iConnEltRevitId);
                            eltPipeParent = m_pDoc.GetElement(eltIdTemp);
                        }

                        XYZ xyzDirection = new XYZ(fDirX, fDirY, fDirZ);
                        xyzDirection = xyzDirection.Normalize();

                        //Set up the Location Point
                        XYZ xyzClosestPoint = null;
                        XYZ xyzLastPoint = null;

                        Double fClosestDist = Double.MaxValue;

                        if (eltPipe != null)
                        {
                            // With the usual two end connectors, xyzClosestPoint ends as the end
                            // nearest the recorded pipe start and xyzLastPoint as the other end,
                            // whichever order they are visited in.
                            foreach (Connector c in eltPipe.ConnectorManager.Connectors)
                            {
                                Double fDist = c.Origin.DistanceTo(xyzOffsetPipeStartLocation);
                                if (fDist < fClosestDist)
                                {
                                    fClosestDist = fDist;
                                    if (xyzClosestPoint != null)
                                    {
                                        xyzLastPoint = xyzClosestPoint;
                                    }
                                    xyzClosestPoint = c.Origin;
                                }
                                else
                                {
                                    xyzLastPoint = c.Origin;
                                }
                            }
                        }

                        // Unit vector from the near end toward the far end, used to measure the
                        // outlet offset along the pipe.
                        XYZ xyzOriginDirection = xyzLastPoint - xyzClosestPoint;
                        xyzOriginDirection = xyzOriginDirection.Normalize();

                        // fOffset is divided by 12 before being added to the foot-based model
                        // coordinates. For example, an offset of 18 places the outlet 1.5 along
                        // the pipe from its near end.
                        XYZ xyzOffsetLocation = xyzClosestPoint + (xyzOriginDirection * (fOffset / 12));

                        XYZ xyzOffsetLocationStart = xyzOffsetLocation;
                        // The temporary pipe runs from the outlet point along the outlet direction
                        // for outlet length plus takeoff length. No division by 12 is applied to
                        // these two values.
                        XYZ xyzOffsetLocationEnd = xyzOffsetLocationStart + (xyzDirection * (fOutletLen + fTakeoffLen));

                        //Create the Endfitting
                        FamilyInstance eltPrep = null;
                        Pipe tempPipeCreation = null;
                        Connector eltRevitClosestConnector = null;

                        using (SubTransaction placementSubTransaction = new SubTransaction(m_pDoc))
                        {
                            placementSubTransaction.Start();

                            XYZ xyzClosestPointRef = null;

                            //create a temporary pipe in free space so that location placement is simpler
                            FilteredElementCollector fec = new FilteredElementCollector(m_pDoc);
                            // Any piping system type will do. The temporary pipe only gives
                            // NewTakeoffFitting a connector at the right place and is deleted
                            // before commit.
                            fec.OfClass(typeof(PipingSystemType));
                            ElementId pipingSystemType = fec.FirstElementId();
                            ElementId level = GetLevelId(m_pDoc);
                            tempPipeCreation = Pipe.Create(m_pDoc, pipingSystemType, eltPipe.PipeType.Id, level, xyzOffsetLocationStart, xyzOffsetLocationEnd);
                            // SetValueString parses display units, so the diameter is sent with an
                            // inch mark. For example, radius 0.375 becomes "0.75\"".
                            // InvariantCulture keeps the decimal point a dot.
                            tempPipeCreation.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).SetValueString((fOutletRadius * 2).ToString(CultureInfo.InvariantCulture) + "\"");

                            Connector closestPoint = null;
                            Double fTempClosestDist = Double.MaxValue;
                            // The start connector sits exactly on xyzOffsetLocation, so it is the
                            // one picked here. It is the point where the takeoff is placed.
                            foreach (Connector c in tempPipeCreation.ConnectorManager.Connectors)
                            {
                                Double fDist = c.Origin.DistanceTo(xyzOffsetLocation);
                                if (fDist < fTempClosestDist)
                                {
                                    fTempClosestDist = fDist;
                                    closestPoint = c;
                                }
                            }

                            try
                            {
                                eltRevitClosestConnector = closestPoint;
                                // The takeoff attaches to eltPipe where the temporary pipe's start
                                // connector lies. The family comes from the junction rule set
                                // above. iAttempted counts only calls that return without
                                // throwing.
                                eltPrep = m_pDoc.Create.NewTakeoffFitting(closestPoint, eltPipe);
                                iAttempted++;
                            }
                            catch (Exception)
                            {
                                //Occasional Exceptions thrown here when creating replicate pipes creating overlapping families
                            }

                            //reset the connector so that the ConnectTo for loop will work.
                            if (eltPrep != null)
                            {
                                foreach (Connector c in this.GetConnectors(eltPrep))
                                {
                                    if (c.IsConnectedTo(closestPoint))
                                    {
                                        // The outlet connector is freed from the temporary pipe.
                                        // This lets the pipe be deleted and lets the connection
                                        // loop below pick up the connector, since it skips any
                                        // connector that is already connected.
                                        c.DisconnectFrom(closestPoint);
                                    }
                                }

                            }

                            if (eltPrep != null)
                            {
                                //do contract information
                                this.m_pContractInfo.SetContractorInfo(ref eltPrep);

                                //Color Material ID
                                Parameter pColorMatId = eltPrep.LookupParameter("ColorMat");

                                ElementId segmentMatId = ElementId.InvalidElementId;
                                // The pipe material parameter holds a PipeSegment ID. ColorMat
                                // takes that segment's material.
                                Parameter pPipeMatId = eltPipe.get_Parameter(BuiltInParameter.RBS_PIPE_MATERIAL_PARAM);
                                if (pPipeMatId != null)
                                {
                                    PipeSegment pPipeSeg = (PipeSegment)m_pDoc.GetElement(pPipeMatId.AsElementId());
                                    if (pPipeSeg != null)
                                    {
                                        segmentMatId = pPipeSeg.MaterialId;
                                    }
                                }

                                if (segmentMatId != ElementId.InvalidElementId && pColorMatId != null)
                                {
                                    Material mColorMat = (Material)m_pDoc.GetElement(segmentMatId);
                                    pColorMatId.Set(segmentMatId);
                                }

                                //begin match current loaded family with same name.
                                bool bUpdated = false;

                                // The filter is built around the takeoff's insertion point with a
                                // tolerance of 10, before the symbol swap below.
                                BoundingBoxContainsPointFilter filterPointBox = new BoundingBoxContainsPointFilter(((LocationPoint)eltPrep.Location).Point, 10);
                                // Routing preferences may place a different type than the one
                                // requested for this row. The instance is then switched to the
                                // requested symbol.
                                if (eltPrep.Symbol.Id != fsEndPrep.Id)
                                {
                                    eltPrep.Symbol = fsEndPrep;
                                    bUpdated = true;
                                }

                                // After a swap, eltPrep is replaced by the first family instance
                                // near that point whose type name equals lastFittingName. ColorMat
                                // is then set on that instance rather than on the one just
                                // created.
                                if (bUpdated)
                                {
                                    FilteredElementCollector cols = new FilteredElementCollector(m_pDoc).WherePasses(filterPointBox).OfClass(typeof(FamilyInstance));

                                    foreach (FamilyInstance plistFamilyInst in cols)
                                    {
                                        if (plistFamilyInst.Symbol.Name.Equals(lastFittingName))
                                        {
                                            eltPrep = plistFamilyInst;

                                            pColorMatId = eltPrep.LookupParameter("ColorMat");

                                            if (segmentMatId != ElementId.InvalidElementId && pColorMatId != null)
                                            {
                                                Material mColorMat = (Material)m_pDoc.GetElement(segmentMatId);
                                                pColorMatId.Set(segmentMatId);
                                            }
                                            break;
                                        }
                                    }
                                }
                                //end lookup

                                //Set up the parameters
                                try
                                {
                                    SetParameterValueString(eltPrep, "Takeoff Length", fTakeoffLen);
                                    SetParameterValueString(eltPrep, "EndPrepLen", fEndPrepLength);
                                    SetParameterValueString(eltPrep, "EndPrepRad", fEndPrepRadius);
                                }
                                catch
                                {
                                    // Leaving the using block without Commit makes Dispose roll
                                    // the subtransaction back. The takeoff and the temporary pipe
                                    // are discarded, but iAttempted already counts this row.
                                    continue;
                                }

                                //Find closest connector
                                if (m_pCreationConfig.bConnectElts)
                                {
                                    if (eltPipeParent != null)
                                    {
                                        Connector closestConnector = null;
                                        Connector closestConnectorRef = null;
                                        Double fConnClosestDist = Double.MaxValue;
                                        ConnectorSet connectors = null;
                                        Pipe pPipeParent = eltPipeParent as Pipe;
                                        FamilyInstance eltFamilyParent = eltPipeParent as FamilyInstance;
                                        bool bCouplingFitting = false;
                                        if (pPipeParent != null)
                                        {
                                            connectors = pPipeParent.ConnectorManager.Connectors;
                                        }
                                        else if (eltFamilyParent != null)
                                        {
                                            // Parents are treated as couplings by their type name
                                            // alone.
                                            if (eltFamilyParent.Symbol.Name.Contains("Coupling"))
                                            {
                                                bCouplingFitting = true;
                                            }
                                            connectors = GetConnectors(eltFamilyParent);
                                        }

                                        foreach (Connector c in connectors)
                                        {
                                            XYZ workingPt = c.Origin;
                                            // Here xyzClosestPointRef only acts as a flag: once
                                            // set, it turns on the alignment test below. It is set
                                            // only for parents with more than one connector.
                                            if (xyzClosestPointRef == null && connectors.Size > 1)
                                                xyzClosestPointRef = workingPt;
                                            Double fDist = workingPt.DistanceTo(xyzOffsetLocation);

                                            // The nearest unconnected connector becomes the
                                            // target. A connector that is connected, or farther
                                            // away, is kept in closestConnectorRef, and the last
                                            // such connector visited wins.
                                            if (fDist < fConnClosestDist && !c.IsConnected)
                                            {
                                                fConnClosestDist = fDist;
                                                closestConnector = c;
                                            }
                                            else if (connectors.Size > 1)
                                            {
                                                closestConnectorRef = c;
                                                xyzClosestPointRef = workingPt;
                                            }
                                        }
                                        eltRevitClosestConnector = closestConnector;
                                        foreach (Connector c2 in GetConnectors(eltPrep))
                                        {
                                            if (c2.IsConnected || eltRevitClosestConnector == null)
                                                continue;

                                            if (xyzClosestPointRef != null)
                                            {
                                                XYZ xyzDirFitting = c2.Origin - eltRevitClosestConnector.Origin;
                                                // 0.0625 / 4 = 0.015625. The lateral test runs only
                                                // when the outlet is farther than this from the
                                                // target. It skips the outlet connector if its
                                                // offset from the outlet's own axis through the
                                                // target is larger than the same amount.
                                                if (xyzDirFitting.GetLength() > 0.0625d / 4.0d)
                                                {
                                                    XYZ xyzBaseDir = c2.CoordinateSystem.BasisZ.Normalize();
                                                    Double fDotProd = xyzDirFitting.DotProduct(xyzBaseDir);
                                                    XYZ projPipe = eltRevitClosestConnector.Origin + (xyzBaseDir * fDotProd);
                                                    Double fDistBetweenPts = (projPipe - c2.Origin).GetLength();
                                                    if (fDistBetweenPts > 0.0625d / 4.0d)
                                                    {
                                                        //overlaps coupling if pipes are close enough!
                                                        continue;
                                                    }
                                                }
                                            }
                                            
                                            XYZ xyzPointDifference = c2.Origin - eltRevitClosestConnector.Origin;

                                            // Connector BasisZ points out of its element, so two
                                            // mating connectors face opposite ways. An fAngle near
                                            // 0 means the outlet and the target face each other.
                                            Double fAngle = (((c2.CoordinateSystem.BasisZ) * -1).AngleTo(eltRevitClosestConnector.CoordinateSystem.BasisZ));
                                            Double fAngleDirToClose = xyzPointDifference.AngleTo(eltRevitClosestConnector.CoordinateSystem.BasisZ);
                                            Double fTolerance = .25;

                                            // The outlet must lie along the target's outward axis,
                                            // within 0.015 radians of it.
                                            if (fAngleDirToClose < 0.015)
                                            {
                                                // With strict connection off, distance is not
                                                // checked. With it on, the outlet must be within
                                                // 0.25 of the target. Coupling parents skip the
                                                // distance check either way.
                                                if (!m_pCreationConfig.bStrictConn || (c2.Origin.IsAlmostEqualTo(eltRevitClosestConnector.Origin, fTolerance)) || bCouplingFitting)
                                                {
                                                    try
                                                    {
                                                        if (fAngle < ps.ConnectorTolerance)
                                                        {
                                                            if (bCouplingFitting)
                                                            {
                                                                // When the coupling's other side is already
                                                                // connected, every connection on that side is moved
                                                                // onto the outlet connector. This takes the coupling
                                                                // out of the chain at that end.
                                                                if (closestConnectorRef.IsValidObject && closestConnectorRef.IsConnected)
                                                                {
                                                                    foreach (Connector c3 in closestConnectorRef.AllRefs)
                                                                    {
                                                                        if (c3.IsValidObject && closestConnectorRef.IsConnectedTo(c3))
                                                                        {
                                                                            closestConnectorRef.DisconnectFrom(c3);
                                                                            if (c3.IsValidObject && c2.IsValidObject)
                                                                                c2.ConnectTo(c3);
                                                                        }
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    c2.ConnectTo(eltRevitClosestConnector);
                                                                }
                                                            }
                                                            else
                                                            {
                                                                c2.ConnectTo(eltRevitClosestConnector);
                                                            }
                                                        }
                                                    }
                                                    catch (NullReferenceException)
                                                    {
                                                        //Might fail this is OK - connector might have become null randomly
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            //Delete the old Pipe
                            if (tempPipeCreation != null)
                            {
                                // Deleting the temporary pipe inside the same subtransaction
                                // leaves only the takeoff when it commits.
                                m_pDoc.Delete(tempPipeCreation.Id);
                            }
                            
                            try
                            {
                                placementSubTransaction.Commit();
                            }
                            catch (Autodesk.Revit.Exceptions.InternalException)
                            {
                                //this intermittent error where somehow the scope is closed by this function?
                            }
                        }
                    }
                }
            }

            readerCouplings.Close();

            return iAttempted;
        }

        /// <summary>
        /// Places one coupling per row, switches it to the requested type, rotates it into place
        /// and, if configured, connects it to up to two neighbours. Returns -1 when cancelled
        /// before starting, otherwise the number of instances placed.
        /// </summary>
        private Int64 CreateCouplings(OdbcCommand odbcCommandCouplings, XYZ xyzOriginOffset)
        {
            Int64 iAttempted = 0;
            if (m_pCreationConfig.bCancelled)
            {
                return -1;
            }

            PipeSettings ps = PipeSettings.GetPipeSettings(m_pDoc);

            OdbcDataReader readerCouplings = odbcCommandCouplings.ExecuteReader();

            m_sProgress = "Progress: Starting Couplings";

            SetStatusText(m_pRevitHandle, m_sProgress);
            UpdateProgressDialog();

            while (readerCouplings.Read() && !m_pCreationConfig.bCancelled)
            {
                if (readerCouplings.IsDBNull(readerCouplings.GetOrdinal("FamilyName")))
                {
                    continue;
                }
                Double fLocX = readerCouplings.GetDouble(readerCouplings.GetOrdinal("LocationX")) + xyzOriginOffset.X;
                Double fLocY = readerCouplings.GetDouble(readerCouplings.GetOrdinal("LocationY")) + xyzOriginOffset.Y;
                Double fLocZ = readerCouplings.GetDouble(readerCouplings.GetOrdinal("LocationZ")) + xyzOriginOffset.Z;
                Int64 iConnectedElt1 = readerCouplings.GetInt32(readerCouplings.GetOrdinal("Connect1"));
                Int64 iConnectedElt2 = readerCouplings.GetInt32(readerCouplings.GetOrdinal("Connect2"));
                Double fNominalRadius = readerCouplings.GetDouble(readerCouplings.GetOrdinal("NominalRadius"));
                Int64 iEltId = readerCouplings.GetInt32(readerCouplings.GetOrdinal("EltId"));
                Int64 iColorId = readerCouplings.GetInt32(readerCouplings.GetOrdinal("ColorID"));
                String sType = readerCouplings.GetString(readerCouplings.GetOrdinal("Type"));
                String sManuf = readerCouplings.GetString(readerCouplings.GetOrdinal("Manuf"));
                String sFinish = readerCouplings.GetString(readerCouplings.GetOrdinal("Finish"));
                String sDescription = readerCouplings.GetString(readerCouplings.GetOrdinal("Description"));
                String sFamilyName = readerCouplings.GetString(readerCouplings.GetOrdinal("FamilyName"));
                String sFamilyTypeName = readerCouplings.GetString(readerCouplings.GetOrdinal("FamilyTypeName"));
                String sSize = readerCouplings.GetString(readerCouplings.GetOrdinal("Size"));
                Double fRotX = readerCouplings.GetDouble(readerCouplings.GetOrdinal("RotationX"));
                Double fRotY = readerCouplings.GetDouble(readerCouplings.GetOrdinal("RotationY"));
                Double fRotZ = readerCouplings.GetDouble(readerCouplings.GetOrdinal("RotationZ"));
                Double fWidthHalf = readerCouplings.GetDouble(readerCouplings.GetOrdinal("CplWidthHalf"));
                Double fCost = 0;

                //Update Progress
                m_iCurrent += 1;
                m_iProgress = ((float)m_iCurrent / (float)m_iTotal) * 100;
                m_sProgress = "Progress: " + m_iProgress.ToString("##.##", CultureInfo.InvariantCulture) + "%" + "   Importing: Coupling, ID: " + iEltId;

                SetStatusText(m_pRevitHandle, m_sProgress);
                UpdateProgressDialog();

                XYZ xyzPoint = new XYZ(fLocX, fLocY, fLocZ);
                using (SubTransaction subTransaction = new SubTransaction(m_pDoc))
                {
                    subTransaction.Start();
                    // The family must have a "Standard" type. The instance is placed with it and
                    // switched to the requested type after placement.
                    FamilySymbol fsCouplings = GetFamilySymbolAndType(sFamilyName, "Standard", m_pDoc);
                    if (fsCouplings != null)
                    {
                        //Create the desired copy of the pipe
                        FamilySymbol fsSymbol = GetFamilySymbolAndType(sFamilyName, sFamilyTypeName, m_pDoc);
                        //Radius
                        SetParameterValueString(fsSymbol, "Nominal Radius", fNominalRadius);
                        //Dimension
                        Double fWidth = fWidthHalf * 2; //Double the width because it is a radius
                        SetParameterValueString(fsSymbol, "Cpl Width", fWidth);

                        fsSymbol.LookupParameter("Type")?.Set(sType);
                        fsSymbol.LookupParameter("Size")?.Set(sSize);
                        fsSymbol.LookupParameter("Manufacturer")?.Set(sManuf);
                        fsSymbol.LookupParameter("Description")?.Set(sDescription);

                        Parameter pURL = fsSymbol.LookupParameter("URL");
                        Parameter pCost = fsSymbol.LookupParameter("Cost");
                        Parameter paramLossMethod = fsSymbol.LookupParameter("Loss Method");
                        Parameter paramDetailSheetLoc = fsSymbol.LookupParameter("Detail Sheet Location");

                        if (pURL != null)
                        {
                            pURL.Set(this.m_pContractInfo.sUrl);
                        }

                        // fCost is always 0 here.
                        if (pCost != null)
                        {
                            pCost.Set(fCost);
                        }

                        if (paramLossMethod != null)
                        {
                            paramLossMethod.Set(1);
                        }

                        if (paramDetailSheetLoc != null)
                        {
                            if (m_DetSheetLocs.ContainsKey(iEltId))
                            {
                                paramDetailSheetLoc.Set(m_DetSheetLocs[iEltId]);
                            }
                        }

                        FamilyInstance fiCouplings = m_pDoc.Create.NewFamilyInstance(xyzPoint, fsCouplings, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);

                        fiCouplings.Symbol = fsSymbol;

                        iAttempted++;

                        //Do the rotations
                        fiCouplings.Location.Rotate(Line.CreateBound(xyzPoint, xyzPoint + new XYZ(0, 0, 1)), fRotZ);
                        // The Z rotation above runs first, then Y, then X, each about a global
                        // axis through the insertion point. Rotations do not commute, so this
                        // order must match how the angles were recorded. Angles are in radians.
                        fiCouplings.Location.Rotate(Line.CreateBound(xyzPoint, xyzPoint + new XYZ(0, 1, 0)), fRotY);
                        fiCouplings.Location.Rotate(Line.CreateBound(xyzPoint, xyzPoint + new XYZ(1, 0, 0)), fRotX);

                        //do contract information
                        this.m_pContractInfo.SetContractorInfo(ref fiCouplings);

                        ElementId idTemp;
                        // A colour ID with no mapped material leaves ColorMat as the type sets it.
                        if (this.m_ColorsMatMap.TryGetValue(iColorId, out idTemp))
                        {
                            Parameter pColorId = fiCouplings.LookupParameter("ColorMat");

                            if (pColorId != null)
                            {
                                pColorId.Set(idTemp);
                            }
                        }

                        if (m_pCreationConfig.bConnectElts)
                        {
                            Connector eltConnected0 = null;
                            Connector eltConnected1 = null;

                            // 0 or less means that side of the coupling has no neighbour.
                            if (iConnectedElt1 > 0)
                            {
                                eltConnected0 = GetClosestConnectedConnector(ref m_pDoc, ref m_lConnectedEltIds, iConnectedElt1, xyzPoint);
                            }

                            if (iConnectedElt2 > 0)
                            {
                                eltConnected1 = GetClosestConnectedConnector(ref m_pDoc, ref m_lConnectedEltIds, iConnectedElt2, xyzPoint);
                            }

                            ConnectorSet set = GetConnectors(fiCouplings);
                            // Each coupling connector is offered neighbour 0 first, then neighbour
                            // 1. Once one connects, IsConnected stops the second. With strict mode
                            // off, only the facing angle decides which coupling connector takes a
                            // neighbour.
                            foreach (Connector c in set)
                            {
                                if (eltConnected0 != null)
                                {
                                    if (!c.IsConnected)
                                    {
                                        if (!m_pCreationConfig.bStrictConn || (eltConnected0.Origin.IsAlmostEqualTo(c.Origin, FUZZYZERO)))
                                        {
                                            // Mating connectors face opposite ways, so the
                                            // neighbour's axis is reversed before comparing it
                                            // with the pipe settings' angle tolerance.
                                            if ((((eltConnected0.CoordinateSystem.BasisZ) * -1).AngleTo(c.CoordinateSystem.BasisZ)) < ps.ConnectorTolerance)
                                            {
                                                c.ConnectTo(eltConnected0);
                                            }
                                        }
                                    }
                                }

                                if (eltConnected1 != null)
                                {
                                    if (!c.IsConnected)
                                    {
                                        if (!m_pCreationConfig.bStrictConn || (eltConnected1.Origin.IsAlmostEqualTo(c.Origin, FUZZYZERO)))
                                        {
                                            if ((((eltConnected1.CoordinateSystem.BasisZ) * -1).AngleTo(c.CoordinateSystem.BasisZ)) < ps.ConnectorTolerance)
                                            {
                                                c.ConnectTo(eltConnected1);
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        //Allow connections to later couplings
                        if (!m_lConnectedEltIds.ContainsKey(iEltId))
                        {
                            // Couplings register here under their database ID, so later couplings
                            // and pipe outlets can find them. If an ID repeats, the first instance
                            // keeps the mapping.
                            m_lConnectedEltIds.Add(iEltId, fiCouplings.Id.IntegerValue);
                        }
                    }
                    subTransaction.Commit();
                }
            }

            readerCouplings.Close();

            return iAttempted;
        }
    }
}

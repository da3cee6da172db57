-- The MRV format: every table and column that the export writes and the import reads.
-- The build makes RDataDist.mrv, the template the export copies, from this text (sqlite3).
-- Types follow the readers: DOUBLE is read with GetDouble, INTEGER with GetInt32, TINYINT UNSIGNED (Access's Byte) with GetByte,
-- VARCHAR with GetString, DATETIME with GetDateTime.
CREATE TABLE tblVersion (ReleaseDate DATETIME);
INSERT INTO tblVersion VALUES ('2015-06-02 09:18:28');
CREATE TABLE IsFromZENSARIA (IsFromZENSARIA INTEGER);
CREATE TABLE TotalEntries (Total INTEGER);
CREATE TABLE DetailSheetLocs (EltId INTEGER, Location VARCHAR(255));
CREATE TABLE ContractorInfo (CompanyName VARCHAR(255), Address1 VARCHAR(255), Address2 VARCHAR(255), Address3 VARCHAR(255),
  ContractorName VARCHAR(255), Title VARCHAR(255), Phone VARCHAR(255), Extension VARCHAR(255), FAX VARCHAR(255), Email VARCHAR(255), URL VARCHAR(255));
CREATE TABLE isMetric (isDrawingMetric TINYINT UNSIGNED);
CREATE TABLE tblMEPDBElts (EltId INTEGER, DbCode INTEGER, DbSize INTEGER);
CREATE TABLE Layers (LayerName VARCHAR(255));
CREATE TABLE Colors (ColorID INTEGER PRIMARY KEY, RVal TINYINT UNSIGNED, GVal TINYINT UNSIGNED, BVal TINYINT UNSIGNED, Transparent TINYINT UNSIGNED);
CREATE TABLE Pipes (StartX DOUBLE, StartY DOUBLE, StartZ DOUBLE, EndX DOUBLE, EndY DOUBLE, EndZ DOUBLE, Diameter DOUBLE, EltId INTEGER,
  ColorID INTEGER, Manuf VARCHAR(255), Material VARCHAR(255), Finish VARCHAR(255), Description VARCHAR(255), EndPrep1 VARCHAR(255),
  EndPrep2 VARCHAR(255), PipeClass VARCHAR(255), LayerID INTEGER, PipeTypeGroup VARCHAR(255), AssemblyCode VARCHAR(255),
  OuterDiameter DOUBLE, InnerDiameter DOUBLE);
CREATE TABLE CurvePipes (StartX DOUBLE, StartY DOUBLE, StartZ DOUBLE, EndX DOUBLE, EndY DOUBLE, EndZ DOUBLE, Diameter DOUBLE, EltId INTEGER,
  Manuf VARCHAR(255), Material VARCHAR(255), Finish VARCHAR(255), Description VARCHAR(255), EndPrep1 VARCHAR(255), EndPrep2 VARCHAR(255),
  OuterDiameter DOUBLE, InnerDiameter DOUBLE);
CREATE TABLE CurvePipeVertices (PipeID INTEGER, LocationX DOUBLE, LocationY DOUBLE, LocationZ DOUBLE);
CREATE TABLE Supplies (LocationX DOUBLE, LocationY DOUBLE, LocationZ DOUBLE, EltId INTEGER, Connect1 INTEGER, StaticPressure DOUBLE,
  ResidualPressure DOUBLE, Flow DOUBLE, OutsideHoseFlow DOUBLE, Radius DOUBLE);
CREATE TABLE Sprinklers (LocationX DOUBLE, LocationY DOUBLE, LocationZ DOUBLE, Connect1 INTEGER, EltId INTEGER, FamilyName VARCHAR(255),
  FamilyTypeName VARCHAR(255), Type VARCHAR(255), Manuf VARCHAR(255), Finish VARCHAR(255), Description VARCHAR(255), RotationX DOUBLE,
  RotationY DOUBLE, RotationZ DOUBLE, Size VARCHAR(255), Radius DOUBLE, SymRadius DOUBLE, TotalLength DOUBLE, SINNumber VARCHAR(255),
  PartNo VARCHAR(255), NodeID INTEGER, KFactor DOUBLE, OrificeSize DOUBLE, TempRating DOUBLE, Response VARCHAR(255), Coverage VARCHAR(255),
  PressureClass VARCHAR(255), Symbol INTEGER, BasisXx DOUBLE, BasisXy DOUBLE, BasisXz DOUBLE, BasisYx DOUBLE, BasisYy DOUBLE, BasisYz DOUBLE,
  BasisZx DOUBLE, BasisZy DOUBLE, BasisZz DOUBLE, LayerID INTEGER, AssemblyCode VARCHAR(255));
CREATE TABLE Elbows (LocationX DOUBLE, LocationY DOUBLE, LocationZ DOUBLE, Connect1 INTEGER, Connect2 INTEGER, EltId INTEGER, ColorID INTEGER,
  FamilyName VARCHAR(255), FamilyTypeName VARCHAR(255), Type VARCHAR(255), Manuf VARCHAR(255), Finish VARCHAR(255), Description VARCHAR(255),
  Angle DOUBLE, RotationX DOUBLE, RotationY DOUBLE, RotationZ DOUBLE, Size VARCHAR(255), NomRad1 DOUBLE, NomRad2 DOUBLE, LengthA DOUBLE,
  LengthB DOUBLE, EndPrepDepth1 DOUBLE, EndPrepDepth2 DOUBLE, EndPrepRad1 DOUBLE, EndPrepRad2 DOUBLE, OutletDir0x DOUBLE, OutletDir0y DOUBLE,
  OutletDir0z DOUBLE, OutletDir1x DOUBLE, OutletDir1y DOUBLE, OutletDir1z DOUBLE, LayerID INTEGER, AssemblyCode VARCHAR(255));
CREATE TABLE Caps (LocationX DOUBLE, LocationY DOUBLE, LocationZ DOUBLE, Connect1 INTEGER, EltId INTEGER, ColorID INTEGER,
  FamilyName VARCHAR(255), FamilyTypeName VARCHAR(255), Type VARCHAR(255), Manuf VARCHAR(255), Finish VARCHAR(255), Description VARCHAR(255),
  RotationX DOUBLE, RotationY DOUBLE, RotationZ DOUBLE, Size VARCHAR(255), NominalRadius DOUBLE, CapLength DOUBLE, BasisXx DOUBLE,
  BasisXy DOUBLE, BasisXz DOUBLE, BasisYx DOUBLE, BasisYy DOUBLE, BasisYz DOUBLE, BasisZx DOUBLE, BasisZy DOUBLE, BasisZz DOUBLE,
  LayerID INTEGER, AssemblyCode VARCHAR(255));
CREATE TABLE Tees (LocationX DOUBLE, LocationY DOUBLE, LocationZ DOUBLE, Connect1 INTEGER, Connect2 INTEGER, Connect3 INTEGER, EltId INTEGER,
  ColorID INTEGER, FamilyName VARCHAR(255), FamilyTypeName VARCHAR(255), Type VARCHAR(255), Manuf VARCHAR(255), Finish VARCHAR(255),
  Description VARCHAR(255), RotationX DOUBLE, RotationY DOUBLE, RotationZ DOUBLE, Size VARCHAR(255), NomRad1 DOUBLE, NomRad2 DOUBLE,
  NomRad3 DOUBLE, Length1 DOUBLE, Length2 DOUBLE, Length3 DOUBLE, EndPrepDepth1 DOUBLE, EndPrepDepth2 DOUBLE, EndPrepDepth3 DOUBLE,
  EndPrepRad1 DOUBLE, EndPrepRad2 DOUBLE, EndPrepRad3 DOUBLE, OutletDir0x DOUBLE, OutletDir0y DOUBLE, OutletDir0z DOUBLE, OutletDir1x DOUBLE,
  OutletDir1y DOUBLE, OutletDir1z DOUBLE, OutletDir2x DOUBLE, OutletDir2y DOUBLE, OutletDir2z DOUBLE, LayerID INTEGER, AssemblyCode VARCHAR(255));
CREATE TABLE Cross (LocationX DOUBLE, LocationY DOUBLE, LocationZ DOUBLE, Connect1 INTEGER, Connect2 INTEGER, Connect3 INTEGER,
  Connect4 INTEGER, EltId INTEGER, ColorID INTEGER, FamilyName VARCHAR(255), FamilyTypeName VARCHAR(255), Type VARCHAR(255),
  Manuf VARCHAR(255), Finish VARCHAR(255), Description VARCHAR(255), RotationX DOUBLE, RotationY DOUBLE, RotationZ DOUBLE, Size VARCHAR(255),
  NominalRadius1 DOUBLE, NominalRadius2 DOUBLE, NominalRadius3 DOUBLE, NominalRadius4 DOUBLE, Length1 DOUBLE, Length2 DOUBLE, Length3 DOUBLE,
  Length4 DOUBLE, EndPrepDepth1 DOUBLE, EndPrepDepth2 DOUBLE, EndPrepDepth3 DOUBLE, EndPrepDepth4 DOUBLE, EndPrepRad1 DOUBLE,
  EndPrepRad2 DOUBLE, EndPrepRad3 DOUBLE, EndPrepRad4 DOUBLE, OutletDir0x DOUBLE, OutletDir0y DOUBLE, OutletDir0z DOUBLE, OutletDir1x DOUBLE,
  OutletDir1y DOUBLE, OutletDir1z DOUBLE, OutletDir2x DOUBLE, OutletDir2y DOUBLE, OutletDir2z DOUBLE, OutletDir3x DOUBLE, OutletDir3y DOUBLE,
  OutletDir3z DOUBLE, LayerID INTEGER, AssemblyCode VARCHAR(255));
CREATE TABLE FDC (LocationX DOUBLE, LocationY DOUBLE, LocationZ DOUBLE, Connect1 INTEGER, Connect2 INTEGER, Connect3 INTEGER,
  Connect4 INTEGER, Connect5 INTEGER, Connect6 INTEGER, Connect7 INTEGER, EltId INTEGER, ColorID INTEGER, FamilyName VARCHAR(255),
  FamilyTypeName VARCHAR(255), Type VARCHAR(255), Manuf VARCHAR(255), Finish VARCHAR(255), Description VARCHAR(255), RotationX DOUBLE,
  RotationY DOUBLE, RotationZ DOUBLE, Size VARCHAR(255), OutletNomRad DOUBLE, OutletLength DOUBLE, NominalInletRadius DOUBLE,
  Inlet1Length DOUBLE, Inlet2Length DOUBLE, Inlet3Length DOUBLE, InletFlushLen1 DOUBLE, InletFlushLen2 DOUBLE, InletFlushLen3 DOUBLE,
  InletFlushLenA DOUBLE);
CREATE TABLE Bushing (LocationX DOUBLE, LocationY DOUBLE, LocationZ DOUBLE, Connect1 INTEGER, Connect2 INTEGER, EltId INTEGER,
  ColorID INTEGER, FamilyName VARCHAR(255), FamilyTypeName VARCHAR(255), Type VARCHAR(255), Manuf VARCHAR(255), Finish VARCHAR(255),
  Description VARCHAR(255), RotationX DOUBLE, RotationY DOUBLE, RotationZ DOUBLE, Size VARCHAR(255), Length1 DOUBLE, Length2 DOUBLE,
  Radius1 DOUBLE, Radius2 DOUBLE);
CREATE TABLE Flange (LocationX DOUBLE, LocationY DOUBLE, LocationZ DOUBLE, Connect1 INTEGER, Connect2 INTEGER, EltId INTEGER,
  ColorID INTEGER, FamilyName VARCHAR(255), FamilyTypeName VARCHAR(255), Type VARCHAR(255), Manuf VARCHAR(255), Finish VARCHAR(255),
  Description VARCHAR(255), RotationX DOUBLE, RotationY DOUBLE, RotationZ DOUBLE, Size VARCHAR(255), NominalRadius DOUBLE,
  FlangeRadius DOUBLE, Width1 DOUBLE, Width2 DOUBLE, BasisXx DOUBLE, BasisXy DOUBLE, BasisXz DOUBLE, BasisYx DOUBLE, BasisYy DOUBLE,
  BasisYz DOUBLE, BasisZx DOUBLE, BasisZy DOUBLE, BasisZz DOUBLE, LayerID INTEGER, AssemblyCode VARCHAR(255));
CREATE TABLE FlexDrops (EltId INTEGER, Connect1 INTEGER, Connect2 INTEGER, Description VARCHAR(255), InRadius DOUBLE, OutRadius DOUBLE);
CREATE TABLE FlexDropVerts (ParentID INTEGER, SortID INTEGER, LocX DOUBLE, LocY DOUBLE, LocZ DOUBLE);
CREATE TABLE MechCross (LocationX DOUBLE, LocationY DOUBLE, LocationZ DOUBLE, Connect1 INTEGER, Connect2 INTEGER, Connect3 INTEGER,
  Connect4 INTEGER, EltId INTEGER, ColorID INTEGER, FamilyName VARCHAR(255), FamilyTypeName VARCHAR(255), Type VARCHAR(255),
  Manuf VARCHAR(255), Finish VARCHAR(255), Description VARCHAR(255), RotationX DOUBLE, RotationY DOUBLE, RotationZ DOUBLE, Size VARCHAR(255),
  RingThickness DOUBLE, RingRadius DOUBLE, Outlet1Len DOUBLE, Outlet2Len DOUBLE, NominalRad1 DOUBLE, NominalRad2 DOUBLE);
CREATE TABLE MechTee (LocationX DOUBLE, LocationY DOUBLE, LocationZ DOUBLE, Connect1 INTEGER, Connect2 INTEGER, EltId INTEGER,
  ColorID INTEGER, FamilyName VARCHAR(255), FamilyTypeName VARCHAR(255), Type VARCHAR(255), Manuf VARCHAR(255), Finish VARCHAR(255),
  Description VARCHAR(255), RotationX DOUBLE, RotationY DOUBLE, RotationZ DOUBLE, Size VARCHAR(255), RingThickness DOUBLE,
  RingRadius DOUBLE, Outlet1Len DOUBLE, NominalRad1 DOUBLE);
CREATE TABLE Saddles (LocationX DOUBLE, LocationY DOUBLE, LocationZ DOUBLE, Connect1 INTEGER, Connect2 INTEGER, EltId INTEGER,
  ColorID INTEGER, FamilyName VARCHAR(255), FamilyTypeName VARCHAR(255), Type VARCHAR(255), Manuf VARCHAR(255), Finish VARCHAR(255),
  Description VARCHAR(255), RotationX DOUBLE, RotationY DOUBLE, RotationZ DOUBLE, Size VARCHAR(255), RingThickness DOUBLE,
  RingRadius DOUBLE, Outlet1Len DOUBLE, NominalRad1 DOUBLE);
CREATE TABLE ReducerAdapters (LocationX DOUBLE, LocationY DOUBLE, LocationZ DOUBLE, Connect1 INTEGER, Connect2 INTEGER, EltId INTEGER,
  ColorID INTEGER, FamilyName VARCHAR(255), FamilyTypeName VARCHAR(255), Type VARCHAR(255), Manuf VARCHAR(255), Finish VARCHAR(255),
  Description VARCHAR(255), RotationX DOUBLE, RotationY DOUBLE, RotationZ DOUBLE, Size VARCHAR(255), NominalRad1 DOUBLE, NominalRad2 DOUBLE,
  CplLen1 DOUBLE, CplLen2 DOUBLE, BodyLen DOUBLE, OutletDir0x DOUBLE, OutletDir0y DOUBLE, OutletDir0z DOUBLE, OutletDir1x DOUBLE,
  OutletDir1y DOUBLE, OutletDir1z DOUBLE, LayerID INTEGER, AssemblyCode VARCHAR(255));
CREATE TABLE Unions (LocationX DOUBLE, LocationY DOUBLE, LocationZ DOUBLE, Connect1 INTEGER, Connect2 INTEGER, EltId INTEGER,
  ColorID INTEGER, FamilyName VARCHAR(255), FamilyTypeName VARCHAR(255), Type VARCHAR(255), Manuf VARCHAR(255), Finish VARCHAR(255),
  Description VARCHAR(255), RotationX DOUBLE, RotationY DOUBLE, RotationZ DOUBLE, Size VARCHAR(255), NomRad1 DOUBLE, NomRad2 DOUBLE,
  BodyRad DOUBLE, Length1 DOUBLE, Length2 DOUBLE, BodyLen DOUBLE, BasisXx DOUBLE, BasisXy DOUBLE, BasisXz DOUBLE, BasisYx DOUBLE,
  BasisYy DOUBLE, BasisYz DOUBLE, BasisZx DOUBLE, BasisZy DOUBLE, BasisZz DOUBLE, LayerID INTEGER, AssemblyCode VARCHAR(255));
CREATE TABLE Valves (LocationX DOUBLE, LocationY DOUBLE, LocationZ DOUBLE, Connect1 INTEGER, Connect2 INTEGER, EltId INTEGER,
  ColorID INTEGER, FamilyName VARCHAR(255), FamilyTypeName VARCHAR(255), Type VARCHAR(255), Manuf VARCHAR(255), Finish VARCHAR(255),
  Description VARCHAR(255), RotationX DOUBLE, RotationY DOUBLE, RotationZ DOUBLE, Size VARCHAR(255), NominalRadius1 DOUBLE,
  NominalRadius2 DOUBLE, Length1 DOUBLE, Length2 DOUBLE, BodyLen DOUBLE, BasisXx DOUBLE, BasisXy DOUBLE, BasisXz DOUBLE, BasisYx DOUBLE,
  BasisYy DOUBLE, BasisYz DOUBLE, BasisZx DOUBLE, BasisZy DOUBLE, BasisZz DOUBLE, LayerID INTEGER, AssemblyCode VARCHAR(255));
CREATE TABLE Couplings (LocationX DOUBLE, LocationY DOUBLE, LocationZ DOUBLE, Connect1 INTEGER, Connect2 INTEGER, EltId INTEGER,
  ColorID INTEGER, FamilyName VARCHAR(255), FamilyTypeName VARCHAR(255), Type VARCHAR(255), Manuf VARCHAR(255), Finish VARCHAR(255),
  Description VARCHAR(255), RotationX DOUBLE, RotationY DOUBLE, RotationZ DOUBLE, Size VARCHAR(255), NominalRadius DOUBLE,
  CplWidthHalf DOUBLE, BasisXx DOUBLE, BasisXy DOUBLE, BasisXz DOUBLE, BasisYx DOUBLE, BasisYy DOUBLE, BasisYz DOUBLE, BasisZx DOUBLE,
  BasisZy DOUBLE, BasisZz DOUBLE, LayerID INTEGER, AssemblyCode VARCHAR(255));
CREATE TABLE FlowDevice (LocationX DOUBLE, LocationY DOUBLE, LocationZ DOUBLE, Connect1 INTEGER, EltId INTEGER, ColorID INTEGER,
  FamilyName VARCHAR(255), FamilyTypeName VARCHAR(255), Type VARCHAR(255), Manuf VARCHAR(255), Description VARCHAR(255), RotationX DOUBLE,
  RotationY DOUBLE, RotationZ DOUBLE, Size VARCHAR(255), RunRadius DOUBLE, RunLength DOUBLE, UboltRad DOUBLE, BasisXx DOUBLE, BasisXy DOUBLE,
  BasisXz DOUBLE, BasisYx DOUBLE, BasisYy DOUBLE, BasisYz DOUBLE, BasisZx DOUBLE, BasisZy DOUBLE, BasisZz DOUBLE, LayerID INTEGER,
  AssemblyCode VARCHAR(255));
CREATE TABLE Hangers (LocationX DOUBLE, LocationY DOUBLE, LocationZ DOUBLE, EltId INTEGER, ColorID INTEGER, FamilyName VARCHAR(255),
  FamilyTypeName VARCHAR(255), Type VARCHAR(255), Manuf VARCHAR(255), Description VARCHAR(255), RotationX DOUBLE, RotationY DOUBLE,
  RotationZ DOUBLE, Size VARCHAR(255), CrossMemberCenLen DOUBLE, CrossMemberRad DOUBLE, RodLen DOUBLE, RodRad DOUBLE, RingRad DOUBLE,
  FastenerLen DOUBLE, FastenerRad DOUBLE, FastenerHorizOffset DOUBLE);
CREATE TABLE Hoses (LocationX DOUBLE, LocationY DOUBLE, LocationZ DOUBLE, Connect1 INTEGER, EltId INTEGER, ColorID INTEGER,
  FamilyName VARCHAR(255), FamilyTypeName VARCHAR(255), Type VARCHAR(255), Manuf VARCHAR(255), Finish VARCHAR(255), Description VARCHAR(255),
  RotationX DOUBLE, RotationY DOUBLE, RotationZ DOUBLE, Size VARCHAR(255), PressureType VARCHAR(255), NominalRadius DOUBLE,
  Run2Radius DOUBLE, Length1 DOUBLE, Length2 DOUBLE, Run2Offset DOUBLE);
CREATE TABLE Nozzles (LocationX DOUBLE, LocationY DOUBLE, LocationZ DOUBLE, Connect1 INTEGER, EltId INTEGER, ColorID INTEGER,
  FamilyName VARCHAR(255), FamilyTypeName VARCHAR(255), Type VARCHAR(255), Manuf VARCHAR(255), Description VARCHAR(255), RotationX DOUBLE,
  RotationY DOUBLE, RotationZ DOUBLE, Size VARCHAR(255), SprayStartRad DOUBLE, SprayEndRad DOUBLE, NominalRad DOUBLE, Length1 DOUBLE,
  Length2 DOUBLE);
CREATE TABLE Strainers (LocationX DOUBLE, LocationY DOUBLE, LocationZ DOUBLE, Connect1 INTEGER, Connect2 INTEGER, Connect3 INTEGER,
  Connect4 INTEGER, EltId INTEGER, ColorID INTEGER, FamilyName VARCHAR(255), FamilyTypeName VARCHAR(255), Type VARCHAR(255),
  Manuf VARCHAR(255), Finish VARCHAR(255), Description VARCHAR(255), RotationX DOUBLE, RotationY DOUBLE, RotationZ DOUBLE, Size VARCHAR(255),
  Radius1F DOUBLE, Radius2F DOUBLE, Radius3F DOUBLE, Radius4F DOUBLE, NominalRadius1 DOUBLE, NominalRadius2 DOUBLE, NominalRadius3 DOUBLE,
  NominalRadius4 DOUBLE, Length1 DOUBLE, Length2 DOUBLE, Length3 DOUBLE, Length4 DOUBLE, Length1F DOUBLE, Length2F DOUBLE, Length3F DOUBLE,
  Length4F DOUBLE, OutletOffset DOUBLE, BasisXx DOUBLE, BasisXy DOUBLE, BasisXz DOUBLE, BasisYx DOUBLE, BasisYy DOUBLE, BasisYz DOUBLE,
  BasisZx DOUBLE, BasisZy DOUBLE, BasisZz DOUBLE, LayerID INTEGER, AssemblyCode VARCHAR(255));
CREATE TABLE Hydrants (LocationX DOUBLE, LocationY DOUBLE, LocationZ DOUBLE, Connect1 INTEGER, Connect2 INTEGER, Connect3 INTEGER,
  EltId INTEGER, ColorID INTEGER, FamilyName VARCHAR(255), FamilyTypeName VARCHAR(255), Type VARCHAR(255), Manuf VARCHAR(255),
  Description VARCHAR(255), RotationX DOUBLE, RotationY DOUBLE, RotationZ DOUBLE, Size VARCHAR(255), TopHeight DOUBLE, BottomHeight DOUBLE,
  InletRadius DOUBLE, OutletLength DOUBLE, Outlet1Radius DOUBLE, Outlet2Radius DOUBLE, BottomFlangeRad DOUBLE, TopFlangeRad DOUBLE);
CREATE TABLE Pumps (LocationX DOUBLE, LocationY DOUBLE, LocationZ DOUBLE, Connect1 INTEGER, Connect2 INTEGER, EltId INTEGER,
  ColorID INTEGER, FamilyName VARCHAR(255), FamilyTypeName VARCHAR(255), Type VARCHAR(255), Manuf VARCHAR(255), Description VARCHAR(255),
  RotationX DOUBLE, RotationY DOUBLE, RotationZ DOUBLE, Size VARCHAR(255), InletLength DOUBLE, InletRadius DOUBLE, OutletLength DOUBLE,
  OutletRadius DOUBLE, OutletEndPrepRad DOUBLE, OutletEndPrepLength DOUBLE, InletEndPrepRad DOUBLE, InletEndPrepLength DOUBLE,
  Run1OffsetY DOUBLE, Run1OffsetZ DOUBLE, Run2OffsetY DOUBLE, Run2OffsetZ DOUBLE, TurbTop DOUBLE, TurbBottom DOUBLE, TurbAxisEnd DOUBLE);
CREATE TABLE PipeOutlets (FamilyName VARCHAR(255), ParentPipeID INTEGER, ConnectedEltID INTEGER, DirectionX DOUBLE, DirectionY DOUBLE,
  DirectionZ DOUBLE, OffsetLen DOUBLE, OutletLen DOUBLE, OutletRadius DOUBLE, TakeOffLen DOUBLE, PipeStartX DOUBLE, PipeStartY DOUBLE,
  PipeStartZ DOUBLE, Type VARCHAR(255), Manuf VARCHAR(255), [End Prep] VARCHAR(255), Description VARCHAR(255), MadeOn VARCHAR(255),
  Size VARCHAR(255), FamilyTypeName VARCHAR(255), SubCat VARCHAR(255), OutletAngle DOUBLE, ReduceEndPreps TINYINT UNSIGNED);
CREATE TABLE SwayBraces (StartX DOUBLE, StartY DOUBLE, StartZ DOUBLE, EndX DOUBLE, EndY DOUBLE, EndZ DOUBLE, Size DOUBLE, ClampSize DOUBLE,
  ColorID INTEGER, EltId INTEGER, Label VARCHAR(255), Orientation VARCHAR(255));
CREATE TABLE Notes (LocationX DOUBLE, LocationY DOUBLE, LocationZ DOUBLE, AnnNote VARCHAR(255), AnnHeight DOUBLE, VectorX DOUBLE,
  VectorY DOUBLE, VectorZ DOUBLE, HALIGN TINYINT UNSIGNED, VALIGN TINYINT UNSIGNED, LineCount INTEGER, TextWidth DOUBLE, ColorID INTEGER);
CREATE TABLE ColumnLines (StartX DOUBLE, StartY DOUBLE, StartZ DOUBLE, EndX DOUBLE, EndY DOUBLE, EndZ DOUBLE, EltId INTEGER,
  BubbleText VARCHAR(255), BubbleEnd TINYINT UNSIGNED);
CREATE TABLE Dimensions (StartX DOUBLE, StartY DOUBLE, StartZ DOUBLE, EndX DOUBLE, EndY DOUBLE, EndZ DOUBLE, EltId INTEGER, LocX DOUBLE,
  LocY DOUBLE, LocZ DOUBLE, DimType VARCHAR(255));
CREATE TABLE Lines (StartX DOUBLE, StartY DOUBLE, StartZ DOUBLE, EndX DOUBLE, EndY DOUBLE, EndZ DOUBLE, EltId INTEGER, ColorID INTEGER);
CREATE TABLE Arcs (CenterX DOUBLE, CenterY DOUBLE, CenterZ DOUBLE, XDirX DOUBLE, XDirY DOUBLE, XDirZ DOUBLE, NormalX DOUBLE, NormalY DOUBLE,
  NormalZ DOUBLE, Period DOUBLE, Radius DOUBLE, EltId INTEGER, ColorID INTEGER);
CREATE TABLE SymbolRef (BasisXx DOUBLE, BasisXy DOUBLE, BasisXz DOUBLE, BasisYx DOUBLE, BasisYy DOUBLE, BasisYz DOUBLE, BasisZx DOUBLE,
  BasisZy DOUBLE, BasisZz DOUBLE, LayerID INTEGER, ColorID INTEGER, EltId INTEGER, ReferenceID INTEGER, LocationX DOUBLE, LocationY DOUBLE,
  LocationZ DOUBLE);
CREATE TABLE TriangleDetails (ParentID INTEGER, ColorID INTEGER, LayerID INTEGER, SymName VARCHAR(255));
CREATE TABLE Triangles (Tri0X DOUBLE, Tri0Y DOUBLE, Tri0Z DOUBLE, Tri1X DOUBLE, Tri1Y DOUBLE, Tri1Z DOUBLE, Tri2X DOUBLE, Tri2Y DOUBLE,
  Tri2Z DOUBLE, ParentID INTEGER);
CREATE TABLE TrianglesBin (Data BLOB);
-- The layer of each fitting kind, shown and edited in the export's layer names dialog.
CREATE TABLE Settings (ID INTEGER PRIMARY KEY, VarName VARCHAR(255), VarValue VARCHAR(255));
INSERT INTO Settings (VarName, VarValue) VALUES ('LayerElbow', 'Elbows'), ('LayerCap', 'Caps'), ('LayerTee', 'Tees'),
  ('LayerCross', 'Crosses'), ('LayerFlange', 'Flanges'), ('LayerUnion', 'Unions'), ('LayerValve', 'Valves'),
  ('LayerTransition', 'Transitions'), ('LayerSensor', 'Sensors');

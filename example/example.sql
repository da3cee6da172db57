-- The example MRV file for the host: a small sprinkler system as the CAD program writes it.
INSERT INTO IsFromZENSARIA VALUES (1);
INSERT INTO TotalEntries VALUES (9);
INSERT INTO Colors (ColorID, RVal, GVal, BVal) VALUES (1, 200, 30, 30);
INSERT INTO Pipes (StartX, StartY, StartZ, EndX, EndY, EndZ, Diameter, EltId, ColorID, Manuf, Material, PipeTypeGroup, Description)
  VALUES (0, 0, 10, 19.75, 0, 10, 0.1666667, 1, 1, 'Allied', 'Steel', 'Cross Main', 'Schedule 10'),
         (20.25, 0, 10, 39.75, 0, 10, 0.1666667, 2, 1, 'Allied', 'Steel', 'Cross Main', 'Schedule 10'),
         (20, 0, 9.75, 20, 0, 9, 0.0833333, 3, 1, 'Allied', 'Steel', 'Branch Line', 'Schedule 40');
INSERT INTO Tees (LocationX, LocationY, LocationZ, Connect1, Connect2, Connect3, EltId, ColorID, FamilyName, FamilyTypeName, Type, Manuf, Finish,
  Description, RotationX, RotationY, RotationZ, Size, NomRad1, NomRad2, NomRad3, Length1, Length2, Length3, EndPrepDepth1, EndPrepDepth2,
  EndPrepDepth3, EndPrepRad1, EndPrepRad2, EndPrepRad3)
  VALUES (20, 0, 10, 1, 2, 3, 4, 1, 'MEP - Tee - Grooved.rfa', '2x2x1', 'Tee', 'Victaulic', 'Painted', 'Grooved tee', -1.5707963, 0, 0, '2x2x1',
  1, 1, 0.5, 3, 3, 3, 0.6, 0.6, 0.6, 1.1, 1.1, 0.6);
INSERT INTO Elbows (LocationX, LocationY, LocationZ, Connect1, Connect2, EltId, ColorID, FamilyName, FamilyTypeName, Type, Manuf, Finish,
  Description, Angle, RotationX, RotationY, RotationZ, Size, NomRad1, NomRad2, LengthA, LengthB, EndPrepDepth1, EndPrepDepth2, EndPrepRad1, EndPrepRad2)
  VALUES (40, 0, 10, 2, 0, 5, 1, 'MEP - Elbow - Grooved.rfa', '2in 90', 'Elbow', 'Victaulic', 'Painted', 'Grooved elbow', 90, 0, 0, 0, '2',
  1, 1, 3.25, 3.25, 0.6, 0.6, 1.1, 1.1);
INSERT INTO Sprinklers (LocationX, LocationY, LocationZ, Connect1, EltId, FamilyName, FamilyTypeName, Type, Manuf, Finish, Description, RotationX,
  RotationY, RotationZ, Size, Radius, SymRadius, TotalLength, SINNumber, PartNo, NodeID, KFactor, OrificeSize, TempRating, Response, Coverage,
  PressureClass, Symbol) VALUES (20, 0, 8, 3, 6, 'MEP - Pendent Sprinkler.rfa', 'K5.6', 'Pendent', 'Tyco', 'Chrome', 'TY-B', 0, 0, 0, '1/2',
  0.25, 0.5, 3, 'TY315', 'P-1', 1, 5.6, 0.5, 155, 'Quick', 'Standard', '175', 2);
INSERT INTO Caps (LocationX, LocationY, LocationZ, Connect1, EltId, ColorID, FamilyName, FamilyTypeName, Type, Manuf, Finish, Description,
  RotationX, RotationY, RotationZ, Size, NominalRadius, CapLength)
  VALUES (-0.125, 0, 10, 1, 8, 1, 'MEP - Cap - Generic.rfa', '2in', 'Cap', 'Victaulic', 'Painted', 'Grooved cap', 0, 0, 0, '2', 1, 1.5);
INSERT INTO Notes VALUES (10, 2, 10, 'CROSS MAIN', 0.125, 1, 0, 0, 0, 1, 1, 10, 1);
INSERT INTO ColumnLines VALUES (-5, -5, 0, -5, 25, 0, 7, 'A', 3);

-- AcaDbXMgd data source (MariaDB): the drawings registered in it, the mapping of property-set
-- properties to value columns ("data link!table!column"), and one sample value table.
CREATE TABLE AcaDbDrawings (
  ID INT AUTO_INCREMENT PRIMARY KEY,
  DwgName VARCHAR(255) NOT NULL
);

-- DecimalCode: 1 writes real values with full decimals, 0 as a whole number and quarters (with
-- UseFormat 1). UseFormat: 1 writes values as DecimalCode says.
CREATE TABLE AcaDbMapping (
  ID INT AUTO_INCREMENT PRIMARY KEY,
  PropertySetName VARCHAR(255) NOT NULL,
  PropertyName LONGTEXT,
  DataLink LONGTEXT,
  DecimalCode INT NOT NULL DEFAULT 1,
  UseFormat INT NOT NULL DEFAULT 1
);

CREATE TABLE DoorValues (
  ID INT AUTO_INCREMENT PRIMARY KEY,
  Handle VARCHAR(16) NOT NULL,
  DwgName VARCHAR(255) NOT NULL,
  Label VARCHAR(255),
  Width DOUBLE,
  Count INT,
  Fire VARCHAR(5),
  Area DOUBLE,
  Material VARCHAR(255),
  Scale DOUBLE
);

INSERT INTO AcaDbMapping (PropertySetName, PropertyName, DataLink) VALUES
  ('DoorData', 'Label', 'AcaDb!DoorValues!Label'),
  ('DoorData', 'Width', 'AcaDb!DoorValues!Width'),
  ('DoorData', 'Count', 'AcaDb!DoorValues!Count'),
  ('DoorData', 'Fire', 'AcaDb!DoorValues!Fire'),
  ('DoorData', 'Area', 'AcaDb!DoorValues!Area'),
  ('DoorStyle', 'Material', 'AcaDb!DoorValues!Material'),
  ('DoorStyle', 'Scale', 'AcaDb!DoorValues!Scale');

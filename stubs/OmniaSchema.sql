-- Tables of the Omnia database that the SwarmAdapter DAOs use, for the SQLite stand-in.
CREATE TABLE IF NOT EXISTS SubSystems (
    SubSystemID INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    ExternalID TEXT,
    GUID TEXT NOT NULL DEFAULT (lower(hex(randomblob(16)))),
    Address TEXT,
    Visible INTEGER NOT NULL DEFAULT 1,
    Deleted INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS DetectionUnits (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    GUID TEXT NOT NULL DEFAULT (lower(hex(randomblob(16)))),
    SubSystemID INTEGER NOT NULL REFERENCES SubSystems(SubSystemID),
    ParameterId INTEGER,
    Description TEXT,
    ExternalId TEXT NOT NULL,
    ExternalCode TEXT,
    DeviceType TEXT,
    WGS84Latitude REAL,
    WGS84Longitude REAL
);
CREATE TABLE IF NOT EXISTS Detectors (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    GUID TEXT NOT NULL DEFAULT (lower(hex(randomblob(16)))),
    SubSystemID INTEGER NOT NULL REFERENCES SubSystems(SubSystemID),
    DetectionUnitId INTEGER NOT NULL REFERENCES DetectionUnits(Id),
    ProgressId INTEGER,
    AreaId INTEGER,
    Description TEXT,
    ExternalId TEXT NOT NULL,
    ExternalCode TEXT,
    DeviceType TEXT
);
CREATE TABLE IF NOT EXISTS CD_Parameters (
    ParameterID INTEGER NOT NULL,
    SubSystemID INTEGER NOT NULL REFERENCES SubSystems(SubSystemID),
    Name TEXT,
    measuramentUnit TEXT,
    DefaultResolution INTEGER,
    CurrentResolution INTEGER,
    PRIMARY KEY (ParameterID, SubSystemID)
);
CREATE TABLE IF NOT EXISTS CD_Classes (
    ClassID INTEGER PRIMARY KEY AUTOINCREMENT,
    ParameterID INTEGER NOT NULL,
    Description TEXT NOT NULL,
    ProgressID INTEGER NOT NULL,
    MinValue INTEGER NOT NULL DEFAULT -1,
    MaxValue INTEGER NOT NULL DEFAULT -1,
    GUID TEXT NOT NULL DEFAULT (lower(hex(randomblob(16))))
);
CREATE TABLE IF NOT EXISTS CD_Detectors (
    DetectorID INTEGER NOT NULL REFERENCES Detectors(Id),
    ParameterID INTEGER NOT NULL,
    PRIMARY KEY (DetectorID, ParameterID)
);

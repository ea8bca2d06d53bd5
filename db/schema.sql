-- The tables and columns the toner task processor reads and writes.

CREATE TABLE tblPreferences (
    intServiceBillingTaxGroup int
);

CREATE TABLE tblPreferencesService (
    lDefaultRequestTypeID int,
    lDefaultPriorityID int
);

CREATE TABLE tblServiceTaskType (
    lngServiceTaskTypeID int PRIMARY KEY,
    strServiceCode nvarchar(10)
);

CREATE TABLE tblServiceRequestNextNumber (
    NextServiceNumber varchar(7)
);

CREATE TABLE tblBillTo (
    BillToID nvarchar(50),
    CustomerID nvarchar(50)
);

CREATE TABLE tblServiceEquipment (
    lngSEID int IDENTITY(1,1) PRIMARY KEY,
    strCustomerID nvarchar(50),
    strSerialNumber nvarchar(50),
    strUnitID nvarchar(50),
    strLabourRateID nvarchar(50),
    strTravelRateID nvarchar(50),
    intLabourIncludedFlag int,
    intTravelIncludedFlag int
);

CREATE TABLE tblServiceRequest (
    lngServiceRequestID int IDENTITY(1,1) PRIMARY KEY,
    strServiceRequestID nvarchar(50),
    strShipTo nvarchar(50),
    strBillTo nvarchar(50),
    lngServiceRequestTypeID int,
    dtmServiceRequestStartDate datetime,
    dblServiceRequestStartTime float,
    memDescription ntext
);

CREATE TABLE tblServiceTask (
    lngServiceTaskID int IDENTITY(1,1) PRIMARY KEY,
    strServiceTaskNumber nvarchar(50),
    lngServiceRequestID int,
    lngSEID int,
    lngServiceTaskTypeID int,
    lngPriorityID int,
    dtmServiceTaskCreatedDate datetime,
    dblServiceTaskCreatedTime float,
    dtmServiceTaskScheduledDate datetime,
    dblServiceTaskScheduledTime float,
    memDescription ntext,
    intTaxGroupTypeID int,
    strLabourRateID nvarchar(50),
    strTravelRateID nvarchar(50),
    intLabourIncludedFlag int,
    intTravelIncludedFlag int,
    lngCurrencyID int,
    sCreatedUser nvarchar(50),
    dtmServiceTaskClosedDate datetime,
    dblServiceTaskClosedTime float,
    sClosedUser nvarchar(50)
);

CREATE TABLE tblServiceTaskPartsUsed (
    lngServiceTaskPartsUsedID int IDENTITY(1,1) PRIMARY KEY,
    lngTaskID int,
    strItemNumber nvarchar(50),
    strDescription nvarchar(255),
    dblQuantity float,
    dblAvgCost float,
    dblAvgRetail float,
    dblPriceConverted float
);

CREATE TABLE tblServiceTaskPartsUsedDetail (
    lngLineNumber int,
    strWarehouseID nvarchar(50),
    dblQuantity float,
    dblCost float,
    dblPrice float,
    dblPriceConverted float
);

CREATE TABLE tblInventory (
    ItemNumber nvarchar(50) PRIMARY KEY,
    Description nvarchar(255),
    Cost float,
    Retail float,
    dblQIS float
);

CREATE TABLE tblInventoryStockProf (
    KeyID int PRIMARY KEY,
    ItemNumber nvarchar(50),
    WarehouseID nvarchar(50),
    QuantityInStock float
);

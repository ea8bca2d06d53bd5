-- Example rows for the README's run: one customer with three printers and stock of three items.
INSERT INTO tblPreferences (intServiceBillingTaxGroup) VALUES (1);
INSERT INTO tblPreferencesService (lDefaultRequestTypeID, lDefaultPriorityID) VALUES (1, 2);
INSERT INTO tblServiceTaskType (lngServiceTaskTypeID, strServiceCode) VALUES (2, 'CD2'), (4, 'CD4');
INSERT INTO tblServiceRequestNextNumber (NextServiceNumber) VALUES ('0001234');
INSERT INTO tblBillTo (BillToID, CustomerID) VALUES ('B100', 'C100');
INSERT INTO tblServiceEquipment (strCustomerID, strSerialNumber, strUnitID, strLabourRateID, strTravelRateID, intLabourIncludedFlag, intTravelIncludedFlag)
    VALUES ('C100', 'SN1001', 'U1', 'LAB1', 'TRV1', 1, 0), ('C100', 'SN1002', 'U2', 'LAB1', 'TRV1', 1, 0), ('C100', 'SN1003', 'U3', 'LAB2', 'TRV2', 0, 1);
INSERT INTO tblInventory (ItemNumber, Description, Cost, Retail, dblQIS)
    VALUES ('TONER-BK', 'Black toner', 40, 65, 10), ('WASTE-BOX', 'Waste toner box', 8, 15, 5), ('TONER-CY', 'Cyan toner', 45, 70, 1);
INSERT INTO tblInventoryStockProf (KeyID, ItemNumber, WarehouseID, QuantityInStock)
    VALUES (1, 'TONER-BK', 'MAIN', 10), (2, 'WASTE-BOX', 'MAIN', 5), (3, 'TONER-CY', 'MAIN', 1);

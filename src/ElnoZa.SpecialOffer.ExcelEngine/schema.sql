-- The tables and columns that SpecialOfferTemplate reads and writes.
CREATE TABLE SalesTerritory (Name varchar(50) NOT NULL);

CREATE TABLE Employee (
    EmployeeID int PRIMARY KEY,
    FirstName varchar(50) NOT NULL,
    MiddleName varchar(50),
    LastName varchar(50) NOT NULL,
    Title varchar(50)
);

CREATE TABLE ProductCategory (ProductCategoryID int PRIMARY KEY, Name varchar(50) NOT NULL);

CREATE TABLE specialOffer (
    SpecialOfferID serial PRIMARY KEY,
    Description varchar(255) NOT NULL,
    DiscountPct numeric(10, 4) NOT NULL,
    Type varchar(50) NOT NULL,
    Category varchar(50),
    StartDate timestamp NOT NULL,
    EndDate timestamp NOT NULL,
    MinQty int NOT NULL,
    MaxQty int,
    Status smallint NOT NULL
);

CREATE TABLE dictionary (
    dictID int NOT NULL,
    dictType varchar(50) NOT NULL,
    dictValue varchar(100) NOT NULL,
    PRIMARY KEY (dictType, dictID)
);

-- The statuses that LoadActionStatus writes, with the ids of its column AD.
INSERT INTO dictionary (dictID, dictType, dictValue) VALUES
    (0, 'ActionStatus', 'Not started'),
    (1, 'ActionStatus', 'On going'),
    (2, 'ActionStatus', 'Expired');

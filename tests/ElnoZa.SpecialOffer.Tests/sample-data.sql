-- Sample rows for the tests and the README's try; loading it again starts over.
DELETE FROM SalesTerritory;
DELETE FROM Employee;
DELETE FROM ProductCategory;
DELETE FROM specialOffer;
DELETE FROM dictionary WHERE dictType = 'PromotionType';

INSERT INTO SalesTerritory (Name) VALUES ('North'), ('South');

INSERT INTO Employee (EmployeeID, FirstName, MiddleName, LastName, Title) VALUES
    (101, 'Anna', 'Maria', 'Berg', 'Sales Representative'),
    (102, 'Li', 'Kai', 'Wong', 'Sales Representative'),
    (103, 'Sam', 'John', 'Hill', 'Sales Manager');

INSERT INTO ProductCategory (ProductCategoryID, Name) VALUES (1, 'Bikes'), (2, 'Clothing');

INSERT INTO dictionary (dictID, dictType, dictValue) VALUES
    (10, 'PromotionType', 'Volume Discount'),
    (11, 'PromotionType', 'Seasonal Discount');

INSERT INTO specialOffer (Description, DiscountPct, Type, Category, StartDate, EndDate, MinQty, MaxQty, Status) VALUES
    ('Spring volume', 0.05, 'Volume Discount', 'Bikes', '2026-03-01', '2026-03-31', 10, 50, 2),
    ('Summer volume', 0.08, 'Volume Discount', 'Bikes', '2026-06-01', '2026-06-30', 20, 80, 2),
    ('Winter sale', 0.10, 'Seasonal Discount', 'Clothing', '2026-12-01', '2026-12-31', 1, 20, 1);

-- Beispiel-Seed für den JtlSqlServer-Stand-in: die Druckerzuordnung der JTL-Wawi (Versand).
-- Das Schema [Shipping] ist eine angehängte In-Memory-Datenbank gleichen Namens.
ATTACH DATABASE ':memory:' AS Shipping;

CREATE TABLE Shipping.tShippingPrinterConfiguration (
    kShippingPrinterConfiguration INTEGER PRIMARY KEY,
    cDruckerName TEXT NOT NULL,
    cRechnername TEXT NOT NULL,
    kBenutzer INTEGER NOT NULL,
    kPrintDocumentType INTEGER NOT NULL
);

INSERT INTO Shipping.tShippingPrinterConfiguration (cDruckerName, cRechnername, kBenutzer, kPrintDocumentType) VALUES
    ('Zebra Versand 1', 'LAGER-PC1', 1, 1),
    ('Rechnungsdrucker Büro', 'LAGER-PC1', 1, 2),
    ('Zebra Versand 2', 'LAGER-PC2', 2, 1),
    ('Brother QL Packtisch', 'PACKTISCH', 3, 1);

-- Seed of the SQL Server stand-in: the POS (Obsaren) tables that QRmenuService reads but never creates, with sample POS data (not a real shop).
-- Left out on purpose, because QRmenuService adds them itself when missing: DeskTable.QRurl/QRCartVersion/QRCartUpdateTime,
-- HoldHeader/SalesHeader Domicilio* columns, HoldDetail.KitchenTaskCreated, PrintGroupPrinter.Copies/PaperType/PrintMode.

CREATE TABLE dbo.ShopInfo(
    ShopID INT NOT NULL CONSTRAINT PK_ShopInfo PRIMARY KEY,
    StoreName NVARCHAR(200) NULL,
    StoreName2 NVARCHAR(200) NULL,
    CIF NVARCHAR(50) NULL,
    Address NVARCHAR(300) NULL,
    PostCode NVARCHAR(20) NULL,
    City NVARCHAR(100) NULL,
    Province NVARCHAR(100) NULL,
    Phone NVARCHAR(50) NULL,
    Email NVARCHAR(150) NULL,
    FooterQuotation NVARCHAR(1000) NULL,
    CurrencySymbol NVARCHAR(10) NULL,
    Logo VARBINARY(MAX) NULL
);

CREATE TABLE dbo.Users(
    UserID INT NOT NULL CONSTRAINT PK_Users PRIMARY KEY,
    LoginName NVARCHAR(50) NULL,
    FullName NVARCHAR(100) NULL,
    PasswordHash NVARCHAR(200) NULL,
    IsActive BIT NULL
);

CREATE TABLE dbo.Zona(
    ZonaID INT NOT NULL CONSTRAINT PK_Zona PRIMARY KEY,
    ZonaName NVARCHAR(100) NULL,
    PriceLevel INT NULL,
    Enabled BIT NULL,
    SortOrder INT NULL
);

CREATE TABLE dbo.DeskTable(
    DeskID INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_DeskTable PRIMARY KEY,
    ZonaID INT NULL,
    ZonaName NVARCHAR(100) NULL,
    DeskNo NVARCHAR(50) NULL,
    Status INT NULL,
    OpenTime DATETIME NULL,
    Enabled BIT NULL,
    SortOrder INT NULL,
    IsDomicilioTemp BIT NULL,
    IsRealtimeTemp BIT NULL,
    CurrentHoldID INT NULL,
    CurrentHoldNo NVARCHAR(50) NULL,
    GuestCount INT NULL,
    DomicilioCustomerID INT NULL,
    DomicilioAddressID INT NULL,
    CreateTime DATETIME NULL,
    UpdateTime DATETIME NULL
);

CREATE TABLE dbo.HoldHeader(
    HoldID INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_HoldHeader PRIMARY KEY,
    HoldNo NVARCHAR(50) NULL,
    StoreID INT NULL,
    UserID INT NULL,
    HoldDateTime DATETIME NULL,
    Subtotal DECIMAL(18,2) NULL,
    DiscountRate DECIMAL(18,2) NULL,
    DiscountAmount DECIMAL(18,2) NULL,
    TaxTotal DECIMAL(18,2) NULL,
    GrandTotal DECIMAL(18,2) NULL,
    Status INT NULL,
    Remark NVARCHAR(500) NULL,
    ClientID INT NULL,
    DeskID INT NULL,
    DeskName NVARCHAR(50) NULL,
    ZonaID INT NULL,
    ZonaName NVARCHAR(100) NULL,
    GuestCount INT NULL,
    OpenTime DATETIME NULL,
    LastAddTime DATETIME NULL,
    OrderStatus INT NULL
);

CREATE TABLE dbo.HoldDetail(
    HoldDetailID INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_HoldDetail PRIMARY KEY,
    HoldID INT NULL,
    OrderNo INT NULL,
    ProductID INT NULL,
    ProductName NVARCHAR(200) NULL,
    ProductName2 NVARCHAR(200) NULL,
    SplitNo INT NULL,
    Qty DECIMAL(18,3) NULL,
    UnitPrice DECIMAL(18,2) NULL,
    DiscountRate DECIMAL(18,2) NULL,
    TaxRate DECIMAL(18,2) NULL,
    LineSubtotal DECIMAL(18,2) NULL,
    LineTax DECIMAL(18,2) NULL,
    LineTotal DECIMAL(18,2) NULL,
    IsSentToKitchen BIT NULL,
    IsPrepared BIT NULL,
    ItemRemark NVARCHAR(500) NULL,
    isprint INT NULL,
    ordertime DATETIME NULL,
    printer NVARCHAR(100) NULL,
    camarero NVARCHAR(100) NULL,
    ReturnTime DATETIME NULL,
    ReqRate DECIMAL(18,4) NULL,
    LineaReq DECIMAL(18,2) NULL,
    CostPrice DECIMAL(18,4) NULL,
    CondimentText NVARCHAR(500) NULL,
    IsComboMain BIT NULL,
    ComboParentDetailID INT NULL,
    ComboGroupName NVARCHAR(100) NULL,
    ComboExtraPrice DECIMAL(18,2) NULL
);

CREATE TABLE dbo.HoldSplit(
    HoldID INT NOT NULL,
    SplitNo INT NOT NULL,
    IsPaid BIT NULL
);

CREATE TABLE dbo.Articuloclase(
    ClaseID INT NOT NULL CONSTRAINT PK_Articuloclase PRIMARY KEY,
    ClaseName NVARCHAR(100) NULL,
    Activo BIT NULL,
    Orden INT NULL
);

CREATE TABLE dbo.Articulo(
    ProductID INT NOT NULL CONSTRAINT PK_Articulo PRIMARY KEY,
    UserCode NVARCHAR(50) NULL,
    ProductName NVARCHAR(200) NULL,
    Name2 NVARCHAR(200) NULL,
    Remark NVARCHAR(500) NULL,
    UnitPrice DECIMAL(18,2) NULL,
    UnitPrice2 DECIMAL(18,2) NULL,
    UnitPrice3 DECIMAL(18,2) NULL,
    UnitPrice4 DECIMAL(18,2) NULL,
    UnitPrice5 DECIMAL(18,2) NULL,
    UnitPrice6 DECIMAL(18,2) NULL,
    UnitPrice7 DECIMAL(18,2) NULL,
    UnitPrice8 DECIMAL(18,2) NULL,
    DomicilioPrice DECIMAL(18,2) NULL,
    Tax DECIMAL(18,2) NULL,
    CategoryID INT NULL,
    PrintGroupID INT NULL,
    RequireRemark BIT NULL,
    IsCombo BIT NULL,
    Image VARBINARY(MAX) NULL,
    CondimentCategory NVARCHAR(100) NULL,
    AllergenIDs NVARCHAR(100) NULL,
    ShowInWebShop BIT NULL
);

CREATE TABLE dbo.ArticuloAllergen(
    AllergenID INT NOT NULL CONSTRAINT PK_ArticuloAllergen PRIMARY KEY,
    AllergenName NVARCHAR(100) NULL,
    Icon VARBINARY(MAX) NULL
);

CREATE TABLE dbo.ComboGroup(
    ID INT NOT NULL CONSTRAINT PK_ComboGroup PRIMARY KEY,
    ComboProductID INT NULL,
    GroupName NVARCHAR(100) NULL,
    MinSelect INT NULL,
    MaxSelect INT NULL,
    SortNo INT NULL,
    Enabled BIT NULL
);

CREATE TABLE dbo.ComboItem(
    ID INT NOT NULL CONSTRAINT PK_ComboItem PRIMARY KEY,
    ComboGroupID INT NULL,
    ProductID INT NULL,
    ExtraPrice DECIMAL(18,2) NULL,
    SortNo INT NULL,
    Enabled BIT NULL
);

CREATE TABLE dbo.CondimentCategory(
    CategoryID INT NOT NULL CONSTRAINT PK_CondimentCategory PRIMARY KEY,
    Name NVARCHAR(100) NULL,
    Sort INT NULL
);

CREATE TABLE dbo.CondimentItem(
    ItemID INT NOT NULL CONSTRAINT PK_CondimentItem PRIMARY KEY,
    CategoryID INT NULL,
    Name NVARCHAR(100) NULL,
    Amount DECIMAL(18,2) NULL,
    Sort INT NULL
);

CREATE TABLE dbo.PrintGroup(
    PrintGroupID INT NOT NULL CONSTRAINT PK_PrintGroup PRIMARY KEY,
    GroupName NVARCHAR(100) NULL
);

CREATE TABLE dbo.PrintGroupPrinter(
    ID INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_PrintGroupPrinter PRIMARY KEY,
    PrintGroupID INT NULL,
    PrinterName NVARCHAR(200) NULL
);

CREATE TABLE dbo.Printtask(
    ID INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_Printtask PRIMARY KEY,
    Data NVARCHAR(MAX) NULL,
    [Time] DATETIME NULL
);

CREATE TABLE dbo.Printsetting(
    ID INT NOT NULL CONSTRAINT PK_Printsetting PRIMARY KEY,
    PrintName2 BIT NULL,
    PrintZeroPriceItems BIT NULL,
    PrintTaxRatePerLine BIT NULL,
    ProductListFontSize DECIMAL(10,2) NULL
);

CREATE TABLE dbo.SalesHeader(
    SalesID INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_SalesHeader PRIMARY KEY,
    HoldID INT NULL,
    GrandTotal DECIMAL(18,2) NULL,
    SalesDateTime DATETIME NULL
);

CREATE TABLE dbo.SalesDetail(
    DetailID INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_SalesDetail PRIMARY KEY,
    SalesID INT NULL,
    ProductID INT NULL,
    ProductName NVARCHAR(200) NULL,
    ProductName2 NVARCHAR(200) NULL,
    Qty DECIMAL(18,3) NULL,
    UnitPrice DECIMAL(18,2) NULL,
    LineTotal DECIMAL(18,2) NULL,
    CondimentText NVARCHAR(500) NULL
);

-- Same columns as QRmenuService's own CREATE TABLE (EnsureDomicilioSchemaTx) plus DeliveryFee; the POS back office fills it.
CREATE TABLE dbo.DomicilioAddressZone(
    ZoneID INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_DomicilioAddressZone PRIMARY KEY,
    ZoneName NVARCHAR(100) NOT NULL,
    PostCode NVARCHAR(20) NULL,
    Remark NVARCHAR(200) NULL,
    SortNo INT NOT NULL CONSTRAINT DF_DomicilioAddressZone_SortNo DEFAULT(0),
    IsActive BIT NOT NULL CONSTRAINT DF_DomicilioAddressZone_IsActive DEFAULT(1),
    CreateTime DATETIME NOT NULL CONSTRAINT DF_DomicilioAddressZone_CreateTime DEFAULT(GETDATE()),
    UpdateTime DATETIME NULL,
    DeliveryFee DECIMAL(18,2) NOT NULL CONSTRAINT DF_DomicilioAddressZone_DeliveryFee DEFAULT(0)
);

-- Sample data (HoldHeader, HoldDetail, HoldSplit, SalesHeader, SalesDetail and Printtask start empty).

INSERT INTO dbo.ShopInfo(ShopID, StoreName, StoreName2, CIF, Address, PostCode, City, Province, Phone, Email, FooterQuotation, CurrencySymbol, Logo)
VALUES(1, N'Restaurante Demo', N'演示餐厅', N'B00000000', N'Calle Ejemplo 1', N'28001', N'Madrid', N'Madrid', N'910 000 000', N'demo@example.com', N'Gracias por su visita', N'€', NULL);

INSERT INTO dbo.Users(UserID, LoginName, FullName, PasswordHash, IsActive)
VALUES(1, N'admin', N'Administrador', N'1234', 1),
      (2, N'camarero', N'Camarero', N'1234', 1),
      (3, N'antiguo', N'Antiguo empleado', N'0000', 0);

INSERT INTO dbo.Zona(ZonaID, ZonaName, PriceLevel, Enabled, SortOrder)
VALUES(1, N'Salon', 1, 1, 1),
      (2, N'Terraza', 2, 1, 2);

INSERT INTO dbo.DeskTable(ZonaID, ZonaName, DeskNo, Status, OpenTime, Enabled, SortOrder, IsDomicilioTemp, IsRealtimeTemp, CurrentHoldID, CurrentHoldNo, GuestCount, DomicilioCustomerID, DomicilioAddressID, CreateTime, UpdateTime)
VALUES(1, N'Salon', N'1', 0, NULL, 1, 1, 0, 0, NULL, NULL, 0, NULL, NULL, GETDATE(), GETDATE()),
      (1, N'Salon', N'2', 0, NULL, 1, 2, 0, 0, NULL, NULL, 0, NULL, NULL, GETDATE(), GETDATE()),
      (1, N'Salon', N'3', 0, NULL, 1, 3, 0, 0, NULL, NULL, 0, NULL, NULL, GETDATE(), GETDATE()),
      (1, N'Salon', N'4', 0, NULL, 1, 4, 0, 0, NULL, NULL, 0, NULL, NULL, GETDATE(), GETDATE()),
      (2, N'Terraza', N'T1', 0, NULL, 1, 1, 0, 0, NULL, NULL, 0, NULL, NULL, GETDATE(), GETDATE()),
      (2, N'Terraza', N'T2', 0, NULL, 1, 2, 0, 0, NULL, NULL, 0, NULL, NULL, GETDATE(), GETDATE());

INSERT INTO dbo.Articuloclase(ClaseID, ClaseName, Activo, Orden)
VALUES(1, N'Entrantes', 1, 1),
      (2, N'Principales', 1, 2),
      (3, N'Bebidas', 1, 3),
      (4, N'Menus', 1, 4),
      (5, N'Postres', 1, 5);

INSERT INTO dbo.PrintGroup(PrintGroupID, GroupName)
VALUES(1, N'Cocina'),
      (2, N'Barra');

INSERT INTO dbo.PrintGroupPrinter(PrintGroupID, PrinterName)
VALUES(1, N'Cocina-1'),
      (1, N'Cocina-2'),
      (2, N'Barra-1');

INSERT INTO dbo.ArticuloAllergen(AllergenID, AllergenName, Icon)
VALUES(1, N'Gluten', NULL), (2, N'Crustáceos', NULL), (3, N'Huevos', NULL), (4, N'Pescado', NULL),
      (5, N'Cacahuetes', NULL), (6, N'Soja', NULL), (7, N'Lácteos', NULL), (8, N'Frutos de cáscara', NULL),
      (9, N'Apio', NULL), (10, N'Mostaza', NULL), (11, N'Sésamo', NULL), (12, N'Sulfitos', NULL),
      (13, N'Altramuces', NULL), (14, N'Moluscos', NULL);

INSERT INTO dbo.CondimentCategory(CategoryID, Name, Sort)
VALUES(1, N'Picante', 1),
      (2, N'Extras', 2);

INSERT INTO dbo.CondimentItem(ItemID, CategoryID, Name, Amount, Sort)
VALUES(1, 1, N'Sin picante', 0.00, 1),
      (2, 1, N'Muy picante', 0.00, 2),
      (3, 2, N'Extra de salsa', 0.50, 1),
      (4, 2, N'Sin cebolla', 0.00, 2);

-- UnitPrice3..UnitPrice8 stay NULL (read as 0: the base UnitPrice applies); DomicilioPrice 0 means "use UnitPrice".
INSERT INTO dbo.Articulo(ProductID, UserCode, ProductName, Name2, Remark, UnitPrice, UnitPrice2, DomicilioPrice, Tax, CategoryID, PrintGroupID, RequireRemark, IsCombo, Image, CondimentCategory, AllergenIDs, ShowInWebShop)
VALUES(1, N'1', N'Rollitos de primavera', N'春卷', N'4 unidades', 4.50, 5.00, 4.80, 10.00, 1, 1, 0, 0, NULL, N'', N'1,6', 1),
      (2, N'2', N'Empanadillas', N'煎饺', N'', 5.50, 6.00, 0.00, 10.00, 1, 1, 0, 0, NULL, N'', N'1,3', 1),
      (3, N'3', N'Pan', N'面包', N'', 0.00, 0.00, 0.00, 10.00, 1, 1, 0, 0, NULL, N'', N'1', 1),
      (4, N'10', N'Arroz tres delicias', N'扬州炒饭', N'', 6.00, 6.50, 6.50, 10.00, 2, 1, 0, 0, NULL, N'1', N'3', 1),
      (5, N'11', N'Pollo al limón', N'柠檬鸡', N'', 8.50, 0.00, 0.00, 10.00, 2, 1, 1, 0, NULL, N'1,2', N'1,3,6', 1),
      (6, N'A1', N'Coca-Cola', N'可乐', N'', 2.20, 2.50, 0.00, 10.00, 3, 2, 0, 0, NULL, N'', N'', 1),
      (7, N'A2', N'Cerveza', N'啤酒', N'', 2.50, 3.00, 2.80, 21.00, 3, 2, 0, 0, NULL, N'', N'1', 1),
      (8, N'A3', N'Agua mineral', N'矿泉水', N'', 1.50, 1.80, 0.00, 10.00, 3, NULL, 0, 0, NULL, N'', N'', 1),
      (9, N'20', N'Menú del día', N'每日套餐', N'Plato principal a elegir', 12.00, 13.50, 12.00, 10.00, 4, 1, 0, 1, NULL, N'', N'', 1),
      (10, N'30', N'Helado frito', N'炸冰淇淋', N'', 4.00, 4.50, 0.00, 10.00, 5, 1, 0, 0, NULL, N'', N'1,3,7', 0);

INSERT INTO dbo.ComboGroup(ID, ComboProductID, GroupName, MinSelect, MaxSelect, SortNo, Enabled)
VALUES(1, 9, N'Plato principal', 1, 1, 1, 1);

INSERT INTO dbo.ComboItem(ID, ComboGroupID, ProductID, ExtraPrice, SortNo, Enabled)
VALUES(1, 1, 4, 0.00, 1, 1),
      (2, 1, 5, 1.50, 2, 1),
      (3, 1, 2, 0.00, 3, 1);

INSERT INTO dbo.Printsetting(ID, PrintName2, PrintZeroPriceItems, PrintTaxRatePerLine, ProductListFontSize)
VALUES(1, 1, 1, 0, 11.00);

INSERT INTO dbo.DomicilioAddressZone(ZoneName, PostCode, Remark, SortNo, IsActive, CreateTime, UpdateTime, DeliveryFee)
VALUES(N'Centro', N'28001', NULL, 1, 1, GETDATE(), NULL, 2.50),
      (N'Chamberí', N'28010', NULL, 2, 1, GETDATE(), NULL, 3.00),
      (N'Retiro', N'28009', N'Pedido mínimo 20 €', 3, 1, GETDATE(), NULL, 3.00),
      (N'Vallecas', N'28031', N'Sin reparto por ahora', 4, 0, GETDATE(), NULL, 4.00);

-- Schema of the generic model (GenericModel.ssdl) and of the web store's Stores table, with the
-- rows every job needs: the base generic types and the invariant culture. T-SQL (SQL Server 2008).

CREATE TABLE [dbo].[Stores] (
    [StoreId] uniqueidentifier NOT NULL,
    CONSTRAINT [PK_Stores] PRIMARY KEY ([StoreId])
);

CREATE TABLE [dbo].[Cultures] (
    [CultureId] int NOT NULL,
    [LanguageId] int NULL,
    [CountryId] int NULL,
    [ShortName] nvarchar(50) NULL,
    [ParentCultureId] int NULL,
    CONSTRAINT [PK_Cultures] PRIMARY KEY ([CultureId])
);

CREATE TABLE [dbo].[CultureLocalizeds] (
    [CultureId] int NOT NULL,
    [CultureId1] int NOT NULL,
    [Name] nvarchar(200) NULL,
    CONSTRAINT [PK_CultureLocalizeds] PRIMARY KEY ([CultureId], [CultureId1])
);

CREATE TABLE [dbo].[GenericTypes] (
    [GenericTypeId] uniqueidentifier NOT NULL,
    [Code] nvarchar(200) NOT NULL,
    [IsBaseType] bit NOT NULL,
    [IsEnum] bit NOT NULL,
    [StoreId] uniqueidentifier NULL,
    CONSTRAINT [PK_GenericTypes] PRIMARY KEY ([GenericTypeId])
);

CREATE TABLE [dbo].[GenericTypeLocalizeds] (
    [GenericTypeId] uniqueidentifier NOT NULL,
    [CultureId] int NOT NULL,
    [Name] nvarchar(200) NULL,
    [Description] nvarchar(max) NULL,
    CONSTRAINT [PK_GenericTypeLocalizeds] PRIMARY KEY ([GenericTypeId], [CultureId])
);

CREATE TABLE [dbo].[GenericAttributes] (
    [GenericAttributeId] uniqueidentifier NOT NULL,
    [GenericTypeId] uniqueidentifier NOT NULL,
    [Code] nvarchar(200) NOT NULL,
    [IsCollection] bit NOT NULL,
    [IsRequired] bit NOT NULL,
    [Order] int NULL,
    [MinItemsInCollection] int NULL,
    [MaxItemsInCollection] int NULL,
    [AttributeTypeId] uniqueidentifier NOT NULL,
    CONSTRAINT [PK_GenericAttributes] PRIMARY KEY ([GenericAttributeId])
);

CREATE TABLE [dbo].[GenericAttributeLocalizeds] (
    [GenericAttributeId] uniqueidentifier NOT NULL,
    [CultureId] int NOT NULL,
    [Name] nvarchar(200) NULL,
    [Description] nvarchar(max) NULL,
    CONSTRAINT [PK_GenericAttributeLocalizeds] PRIMARY KEY ([GenericAttributeId], [CultureId])
);

CREATE TABLE [dbo].[GenericEnumValues] (
    [GenericEnumValueId] uniqueidentifier NOT NULL,
    [GenericTypeId] uniqueidentifier NOT NULL,
    [Code] nvarchar(200) NOT NULL,
    [Value] bigint NOT NULL,
    CONSTRAINT [PK_GenericEnumValues] PRIMARY KEY ([GenericEnumValueId])
);

CREATE TABLE [dbo].[GenericEnumValueLocalizeds] (
    [GenericEnumValueId] uniqueidentifier NOT NULL,
    [CultureId] int NOT NULL,
    [Name] nvarchar(200) NULL,
    [Description] nvarchar(max) NULL,
    CONSTRAINT [PK_GenericEnumValueLocalizeds] PRIMARY KEY ([GenericEnumValueId], [CultureId])
);

CREATE TABLE [dbo].[GenericTypeInstances] (
    [GenericTypeInstanceId] uniqueidentifier NOT NULL,
    [GenericTypeId] uniqueidentifier NOT NULL,
    [CreationDate] datetime NOT NULL,
    [LastModificationDate] datetime NOT NULL,
    CONSTRAINT [PK_GenericTypeInstances] PRIMARY KEY ([GenericTypeInstanceId])
);

CREATE TABLE [dbo].[GenericAttributeValues] (
    [GenericAttributeValueId] uniqueidentifier NOT NULL,
    [GenericAttributeId] uniqueidentifier NOT NULL,
    [GenericTypeInstanceId] uniqueidentifier NOT NULL,
    [IntValue] int NULL,
    [DecimalValue] decimal(18, 4) NULL,
    [DateTimeValue] datetime NULL,
    [BitValue] bit NULL,
    [GenericEnumValueIdValue] uniqueidentifier NULL,
    [StringValue] nvarchar(max) NULL,
    [GenericTypeInstanceIdValue] uniqueidentifier NULL,
    [UniqueIdentifierValue] uniqueidentifier NULL,
    [CultureId] int NOT NULL,
    CONSTRAINT [PK_GenericAttributeValues] PRIMARY KEY ([GenericAttributeValueId])
);

CREATE TABLE [dbo].[GenericExternalObjectTypes] (
    [GenericExternalObjectTypeId] uniqueidentifier NOT NULL,
    [Code] nvarchar(200) NOT NULL,
    CONSTRAINT [PK_GenericExternalObjectTypes] PRIMARY KEY ([GenericExternalObjectTypeId])
);

ALTER TABLE [dbo].[Cultures] ADD CONSTRAINT [FK_Cultures_Cultures] FOREIGN KEY ([ParentCultureId]) REFERENCES [dbo].[Cultures] ([CultureId]);
ALTER TABLE [dbo].[CultureLocalizeds] ADD CONSTRAINT [FK_CultureLocalizeds_Cultures] FOREIGN KEY ([CultureId]) REFERENCES [dbo].[Cultures] ([CultureId]);
ALTER TABLE [dbo].[CultureLocalizeds] ADD CONSTRAINT [FK_CultureLocalizeds_Cultures1] FOREIGN KEY ([CultureId1]) REFERENCES [dbo].[Cultures] ([CultureId]);
ALTER TABLE [dbo].[GenericAttributeLocalizeds] ADD CONSTRAINT [FK_GenericAttributeLocalizeds_Cultures] FOREIGN KEY ([CultureId]) REFERENCES [dbo].[Cultures] ([CultureId]);
ALTER TABLE [dbo].[GenericAttributeValues] ADD CONSTRAINT [FK_GenericAttributeValues_Cultures] FOREIGN KEY ([CultureId]) REFERENCES [dbo].[Cultures] ([CultureId]);
ALTER TABLE [dbo].[GenericEnumValueLocalizeds] ADD CONSTRAINT [FK_GenericEnumValueLocalizeds_Cultures] FOREIGN KEY ([CultureId]) REFERENCES [dbo].[Cultures] ([CultureId]);
ALTER TABLE [dbo].[GenericTypeLocalizeds] ADD CONSTRAINT [FK_GenericTypeLocalizeds_Cultures] FOREIGN KEY ([CultureId]) REFERENCES [dbo].[Cultures] ([CultureId]);
ALTER TABLE [dbo].[GenericTypeLocalizeds] ADD CONSTRAINT [FK_GenericTypeLocalizeds_GenericTypes] FOREIGN KEY ([GenericTypeId]) REFERENCES [dbo].[GenericTypes] ([GenericTypeId]);
ALTER TABLE [dbo].[GenericAttributes] ADD CONSTRAINT [FK_GenericAttributes_GenericTypes] FOREIGN KEY ([GenericTypeId]) REFERENCES [dbo].[GenericTypes] ([GenericTypeId]);
ALTER TABLE [dbo].[GenericAttributes] ADD CONSTRAINT [FK_GenericAttributes_AttributeTypes] FOREIGN KEY ([AttributeTypeId]) REFERENCES [dbo].[GenericTypes] ([GenericTypeId]);
ALTER TABLE [dbo].[GenericTypeInstances] ADD CONSTRAINT [FK_GenericTypeInstances_GenericTypes] FOREIGN KEY ([GenericTypeId]) REFERENCES [dbo].[GenericTypes] ([GenericTypeId]);
ALTER TABLE [dbo].[GenericAttributeValues] ADD CONSTRAINT [FK_GenericAttributeValues_GenericAttributes] FOREIGN KEY ([GenericAttributeId]) REFERENCES [dbo].[GenericAttributes] ([GenericAttributeId]);
ALTER TABLE [dbo].[GenericAttributeValues] ADD CONSTRAINT [FK_GenericAttributeValues_Instances] FOREIGN KEY ([GenericTypeInstanceId]) REFERENCES [dbo].[GenericTypeInstances] ([GenericTypeInstanceId]);
ALTER TABLE [dbo].[GenericAttributeValues] ADD CONSTRAINT [FK_GenericAttributeValues_AssociatedInstances] FOREIGN KEY ([GenericTypeInstanceIdValue]) REFERENCES [dbo].[GenericTypeInstances] ([GenericTypeInstanceId]);
ALTER TABLE [dbo].[GenericAttributeValues] ADD CONSTRAINT [FK_GenericAttributeValues_GenericEnumValues] FOREIGN KEY ([GenericEnumValueIdValue]) REFERENCES [dbo].[GenericEnumValues] ([GenericEnumValueId]);

INSERT [dbo].[Cultures] ([CultureId], [ShortName]) VALUES (127, N'iv');
INSERT [dbo].[GenericTypes] ([GenericTypeId], [Code], [IsBaseType], [IsEnum], [StoreId]) VALUES (N'00000000-0000-0000-0000-000000000001', N'string', CAST(1 AS bit), CAST(0 AS bit), NULL);
INSERT [dbo].[GenericTypes] ([GenericTypeId], [Code], [IsBaseType], [IsEnum], [StoreId]) VALUES (N'00000000-0000-0000-0000-000000000002', N'int', CAST(1 AS bit), CAST(0 AS bit), NULL);
INSERT [dbo].[GenericTypes] ([GenericTypeId], [Code], [IsBaseType], [IsEnum], [StoreId]) VALUES (N'00000000-0000-0000-0000-000000000003', N'decimal', CAST(1 AS bit), CAST(0 AS bit), NULL);
INSERT [dbo].[GenericTypes] ([GenericTypeId], [Code], [IsBaseType], [IsEnum], [StoreId]) VALUES (N'00000000-0000-0000-0000-000000000004', N'boolean', CAST(1 AS bit), CAST(0 AS bit), NULL);
INSERT [dbo].[GenericTypes] ([GenericTypeId], [Code], [IsBaseType], [IsEnum], [StoreId]) VALUES (N'00000000-0000-0000-0000-000000000005', N'datetime', CAST(1 AS bit), CAST(0 AS bit), NULL);
INSERT [dbo].[GenericTypes] ([GenericTypeId], [Code], [IsBaseType], [IsEnum], [StoreId]) VALUES (N'00000000-0000-0000-0000-000000000006', N'guid', CAST(1 AS bit), CAST(0 AS bit), NULL);

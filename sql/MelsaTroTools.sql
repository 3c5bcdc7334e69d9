-- MelsaTro Tools database: the tables and procedure that the Tools repositories and modules use.
-- T-SQL for SQL Server, in GO-separated batches. Each column is typed for the reader call that
-- reads it (GetInt32 int, GetBoolean bit, GetDecimal decimal, GetString nvarchar, GetDateTime
-- datetime, byte[] varbinary(max)).
CREATE SCHEMA [Core];
GO
CREATE SCHEMA [Negocio];
GO
CREATE SCHEMA [Tax];
GO

-- GlobalConfigRepository: settings of each application (Tools is IdApp 8).
CREATE TABLE [Core].[App.Config] (
    [IdApp] int NOT NULL,
    [KeySetting] nvarchar(100) NOT NULL,
    [Value] nvarchar(max) NULL,
    [Section] nvarchar(100) NULL
);
GO

-- AppLogRepository: application log.
CREATE TABLE [Core].[App.Log] (
    [IdApp] int NOT NULL,
    [EventID] int NOT NULL,
    [EventType] nvarchar(50) NOT NULL,
    [EntryDate] datetime NOT NULL,
    [Message] nvarchar(4000) NOT NULL,
    [HostName] nvarchar(128) NULL,
    [Account] nvarchar(256) NULL,
    [Data] varbinary(max) NULL
);
GO

-- UneRepository: business units (condominiums) and their configuration.
CREATE TABLE [Negocio].[UNE] (
    [IdUNE] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [IdContactoPropietario] int NULL,
    [Nombre] nvarchar(200) NOT NULL,
    [Siglas] nvarchar(20) NULL,
    [EsCondominio] bit NOT NULL DEFAULT 0,
    [PorAlicuota] decimal(18, 4) NULL,
    [PorDimension] decimal(18, 4) NULL,
    [Activo] bit NOT NULL DEFAULT 0,
    [_Hide] bit NOT NULL DEFAULT 0
);
GO

CREATE TABLE [Negocio].[UNE.Config] (
    [IdUNE] int NOT NULL,
    [AplicaTax] bit NULL,
    [InicioFactura] int NULL,
    [InicioCompra] int NULL,
    [InicioEgreso] int NULL,
    [InicioIngreso] int NULL,
    [InicioPresupuesto] int NULL,
    [InicioNomina] int NULL,
    [InicioRecibo] int NULL,
    [InicioNotaCredito] int NULL,
    [InicioNotaDebito] int NULL,
    [ReferenciaUnicaFacturas] bit NULL,
    [ReferenciaUnicaCompras] bit NULL,
    [ReferenciaUnicaEgresos] bit NULL,
    [ReferenciaUnicaIngresos] bit NULL,
    [ReferenciaUnicaPresupuestos] bit NULL,
    [ReferenciaUnicaNomina] bit NULL,
    [ReferenciaUnicaRecibo] bit NULL,
    [Logo] varbinary(max) NULL,
    [CuentaActivos] int NULL,
    [CuentaPasivos] int NULL,
    [CuentaCapital] int NULL,
    [CuentaIngresos] int NULL,
    [CuentaEgresos] int NULL,
    [IngresosDscto] bit NULL,
    [IngresosIVA] bit NULL,
    [IngresosPorDistribuir] bit NULL,
    [IngresoPorAlicuota] decimal(18, 4) NULL,
    [EtiquetaIngresoPorAlicuota] nvarchar(200) NULL,
    [IngresoPorDimension] decimal(18, 4) NULL,
    [EtiquetaIngresoPorDimension] nvarchar(200) NULL,
    [IngresoAlquileres] decimal(18, 4) NULL,
    [EtiquetaIngresoAlquileres] nvarchar(200) NULL,
    [IngresoEstacionamiento] decimal(18, 4) NULL,
    [EtiquetaIngresoEstacionamiento] nvarchar(200) NULL,
    [_IngresoCuotaExtra] bit NULL,
    [_EtiquetaIngresoCuotaExtra] nvarchar(200) NULL,
    [GastosDscto] bit NULL,
    [GastosIVA] bit NULL,
    [RetencionISLR] bit NULL,
    [GastosPorDistribuir] bit NULL,
    [TopeAjusteSaldoDocumentos] decimal(18, 4) NULL,
    [CirculanteAjusteSaldo] bit NULL,
    [InteresesMora] decimal(18, 4) NULL,
    [InteresesMoraPorct] decimal(18, 4) NULL,
    [InteresesIdPlanCta] int NULL,
    [GastosCobranza] decimal(18, 4) NULL,
    [GastosCobranzaPorct] decimal(18, 4) NULL,
    [GastosCobranzaDesde] int NULL,
    [GastosIdPlanCta] int NULL,
    [PorPagarProveedores] bit NULL,
    [PorPagarEmpleados] bit NULL,
    [CuentaAnticipos] int NULL,
    [ChequesDevueltos] bit NULL,
    [GastosPagadosAdelantado] bit NULL,
    [CreditosCobranza] bit NULL,
    [UsarBaseInteresesParaCobranza] bit NULL,
    [RedondearAEnterosCalculoCondominio] bit NULL,
    [DetallarCondominio] bit NULL,
    [NivelDetalle] int NULL,
    [Oficio] nvarchar(200) NULL,
    [UsarCreditos] bit NULL,
    [AvisosNotasAlPie] nvarchar(max) NULL,
    [RecibosNotasAlPie] nvarchar(max) NULL,
    [NotasCondominioPorAlicuota] bit NULL,
    [NotasCondominioPorDimension] bit NULL,
    [WebSite] nvarchar(256) NULL,
    [TransitoriaDEBE] int NULL,
    [TransitoriaHABER] int NULL,
    [Autonomo] bit NULL,
    [FondosSeparados] bit NULL,
    [IdContratoTC] int NULL,
    [TransitoriaTC] int NULL,
    [IgnorarMultialicuota] bit NULL,
    [LPHAporteEmpleado] decimal(18, 4) NULL,
    [LPHAporteEmpleador] decimal(18, 4) NULL,
    [SSOAporteEmpleado] decimal(18, 4) NULL,
    [SSOAporteEmpleador] decimal(18, 4) NULL,
    [_CreadoPor] nvarchar(128) NULL,
    [_ModificadoPor] nvarchar(128) NULL,
    [_FechaCreado] datetime NULL,
    [_FechaModificado] datetime NULL,
    [IngresoEstacionamientoVisitantes] decimal(18, 4) NULL,
    [EtiquetaIngresoEstacionamientoVisitantes] nvarchar(200) NULL,
    [_ExcluirIngresosCondominioCalc] bit NULL,
    [_FreezeUpDays] int NULL,
    [_AutoFreezeUpFromEmission] bit NULL,
    [_AutoFreezeUpPeriod] int NULL,
    [_MultiCurrencyModuleEnable] bit NULL,
    [_MultiCurrencyModelVersion] int NULL,
    [_FixPenaltyBalanceExcludeTags] bit NULL,
    [_ExchangeDifferentialAccountPlan] int NULL,
    [_IdPlanCtaForFixPenaltyBalance] int NULL,
    [_FiscalFormEnable] bit NULL,
    [_PreventNegativeExchange] bit NULL,
    [_TopeAjusteSaldoDocumentos_BAK] decimal(18, 4) NULL,
    [_MultiCurrencyStartUpDate] datetime NULL,
    [_MultiCurrencyPivotInitDate] datetime NULL,
    [_IsParkingExpenseAllow] bit NULL,
    [_IdPlanCtaExpenseEstacionamiento] int NULL,
    [_IdPlanCtaIncomeEstacionamiento] int NULL,
    [_HideCreditsOnCondosPreview] bit NULL
);
GO

-- E-mail addresses of each unit by recipient group: Owners, Tenants, Parking, CommonAreas.
CREATE TABLE [Negocio].[UNE.Email] (
    [IdUNE] int NOT NULL,
    [Type] nvarchar(20) NOT NULL,
    [Email] nvarchar(256) NOT NULL
);
GO

-- IslrImportRepository: ISLR payroll withholdings imported from XML.
CREATE TABLE [Tax].[Withholding.Statement.Manual.Payroll] (
    [RifRetenido] nvarchar(50) NOT NULL,
    [NumeroFactura] nvarchar(50) NOT NULL,
    [NumeroControl] nvarchar(50) NOT NULL,
    [FechaOperacion] smalldatetime NOT NULL,
    [CodigoConcepto] nvarchar(50) NOT NULL,
    [MontoOperacion] money NOT NULL,
    [PorcentajeRetencion] float NOT NULL,
    [IdDocumento] int NULL,
    [_MontoOperacion_BAK] money NULL
);
GO

-- EmailClientView: recipients of a unit for one group, or of every group for AllCommunity.
CREATE PROCEDURE [dbo].[usp_GetEmailRecipients]
    @Type nvarchar(20),
    @IdUNE int
AS
    SELECT [Email]
    FROM [Negocio].[UNE.Email]
    WHERE [IdUNE] = @IdUNE AND (@Type = 'AllCommunity' OR [Type] = @Type);
GO

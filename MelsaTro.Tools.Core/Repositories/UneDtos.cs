/*
 * Two plain data holders with no logic. UneDto carries every setting of one record, grouped by the
 * wizard step that edits it, plus audit fields. UneListItemDto carries only the id, name and
 * abbreviation for listings. Most properties are nullable, so null (not set) stays distinct from
 * false or zero.
 */
using System;

namespace MelsaTro.Tools.Core.Repositories;

/// <summary>
/// DTO para pasos 1-9 del wizard
/// </summary>
public sealed class UneDto
{
    /// <summary>
    /// The only non-nullable key here. An unassigned instance reads 0. It has the same name and
    /// type as UneListItemDto.IdUNE.
    /// </summary>
    public int IdUNE { get; set; }
    /// <summary>
    /// Nullable, so a record can have no owner contact at all, which differs from an id of 0.
    /// </summary>
    public int? IdContactoPropietario { get; set; }

    // Paso 1: Matriz Una
    public string? Nombre { get; set; }
    public string? Siglas { get; set; }
    /// <summary>
    /// EsCondominio, Activo and Hide are plain bool, unlike most flags here. They default to false
    /// and cannot express "not set"; a new instance is inactive and not hidden until assigned.
    /// </summary>
    public bool EsCondominio { get; set; }
    public decimal? PorAlicuota { get; set; }
    public decimal? PorDimension { get; set; }
    public bool Activo { get; set; }
    public bool Hide { get; set; }
    public bool? AplicaTax { get; set; }
    /// <summary>
    /// Each Inicio* number is a separate property per document type. Seven of them pair by suffix
    /// with a ReferenciaUnica* flag. InicioNotaCredito and InicioNotaDebito have no matching flag.
    /// </summary>
    public int? InicioFactura { get; set; }
    public int? InicioCompra { get; set; }
    public int? InicioEgreso { get; set; }
    public int? InicioIngreso { get; set; }
    public int? InicioPresupuesto { get; set; }
    public int? InicioNomina { get; set; }
    public int? InicioRecibo { get; set; }
    public int? InicioNotaCredito { get; set; }
    public int? InicioNotaDebito { get; set; }
    public bool? ReferenciaUnicaFacturas { get; set; }
    public bool? ReferenciaUnicaCompras { get; set; }
    public bool? ReferenciaUnicaEgresos { get; set; }
    public bool? ReferenciaUnicaIngresos { get; set; }
    public bool? ReferenciaUnicaPresupuestos { get; set; }
    public bool? ReferenciaUnicaNomina { get; set; }
    public bool? ReferenciaUnicaRecibo { get; set; }
    /// <summary>
    /// The setter stores the array reference itself. Changing the bytes after assignment changes
    /// what this object holds. Null means no logo.
    /// </summary>
    public byte[]? Logo { get; set; }

    // Paso 2: Plan Contable
    public int? CuentaActivos { get; set; }
    public int? CuentaPasivos { get; set; }
    public int? CuentaCapital { get; set; }
    public int? CuentaIngresos { get; set; }
    public int? CuentaEgresos { get; set; }

    // Paso 3: Ingresos
    public bool? IngresosDscto { get; set; }
    public bool? IngresosIVA { get; set; }
    public bool? IngresosPorDistribuir { get; set; }
    /// <summary>
    /// Each Ingreso* amount has its own Etiqueta* label in a separate property. Nothing links the
    /// two, so an amount can be set while its label is null, or the reverse.
    /// </summary>
    public decimal? IngresoPorAlicuota { get; set; }
    public string? EtiquetaIngresoPorAlicuota { get; set; }
    public decimal? IngresoPorDimension { get; set; }
    public string? EtiquetaIngresoPorDimension { get; set; }
    public decimal? IngresoAlquileres { get; set; }
    public string? EtiquetaIngresoAlquileres { get; set; }
    public decimal? IngresoEstacionamiento { get; set; }
    public string? EtiquetaIngresoEstacionamiento { get; set; }
    /// <summary>
    /// Unlike the neighbouring income entries, this one is a bool? rather than an amount, though it
    /// still has a label.
    /// </summary>
    public bool? IngresoCuotaExtra { get; set; }
    public string? EtiquetaIngresoCuotaExtra { get; set; }

    // Paso 4: Gastos
    public bool? GastosDscto { get; set; }
    public bool? GastosIVA { get; set; }
    public bool? RetencionISLR { get; set; }
    public bool? GastosPorDistribuir { get; set; }

    // Paso 5: Cuentas por Cobrar
    public decimal? TopeAjusteSaldoDocumentos { get; set; }
    public bool? CirculanteAjusteSaldo { get; set; }
    /// <summary>
    /// The fixed amount and the percentage for late interest are independent nullable values.
    /// Nothing here stops both from being set, and the same holds for GastosCobranza and
    /// GastosCobranzaPorct.
    /// </summary>
    public decimal? InteresesMora { get; set; }
    public decimal? InteresesMoraPorct { get; set; }
    public int? InteresesIdPlanCta { get; set; }
    public decimal? GastosCobranza { get; set; }
    public decimal? GastosCobranzaPorct { get; set; }
    public int? GastosCobranzaDesde { get; set; }
    public int? GastosIdPlanCta { get; set; }

    // Paso 6: Cuentas por Pagar
    public bool? PorPagarProveedores { get; set; }
    public bool? PorPagarEmpleados { get; set; }
    public int? CuentaAnticipos { get; set; }
    public bool? ChequesDevueltos { get; set; }

    // Paso 7: Efectivo
    public bool? GastosPagadosAdelantado { get; set; }
    public bool? CreditosCobranza { get; set; }
    public bool? UsarBaseInteresesParaCobranza { get; set; }
    public bool? RedondearAEnterosCalculoCondominio { get; set; }
    public bool? DetallarCondominio { get; set; }
    public int? NivelDetalle { get; set; }

    // Paso 8: Formatos de Impresión
    public string? Oficio { get; set; }
    public bool? UsarCreditos { get; set; }
    public string? AvisosNotasAlPie { get; set; }
    public string? RecibosNotasAlPie { get; set; }
    public bool? NotasCondominioPorAlicuota { get; set; }
    public bool? NotasCondominioPorDimension { get; set; }
    public string? WebSite { get; set; }

    // Paso 9: Opcional/Avanzado
    public int? TransitoriaDEBE { get; set; }
    public int? TransitoriaHABER { get; set; }
    public bool? Autonomo { get; set; }
    public bool? FondosSeparados { get; set; }
    public int? IdContratoTC { get; set; }
    public int? TransitoriaTC { get; set; }
    public bool? IgnorarMultialicuota { get; set; }
    public decimal? LPHAporteEmpleado { get; set; }
    public decimal? LPHAporteEmpleador { get; set; }
    public decimal? SSOAporteEmpleado { get; set; }
    public decimal? SSOAporteEmpleador { get; set; }
    /// <summary>
    /// This amount-and-label pair follows the step 3 income pattern but is grouped under step 9.
    /// </summary>
    public decimal? IngresoEstacionamientoVisitantes { get; set; }
    public string? EtiquetaIngresoEstacionamientoVisitantes { get; set; }
    public bool? ExcluirIngresosCondominioCalc { get; set; }
    public int? FreezeUpDays { get; set; }
    public bool? AutoFreezeUpFromEmission { get; set; }
    public int? AutoFreezeUpPeriod { get; set; }
    public bool? MultiCurrencyModuleEnable { get; set; }
    public int? MultiCurrencyModelVersion { get; set; }
    public bool? FixPenaltyBalanceExcludeTags { get; set; }
    public int? ExchangeDifferentialAccountPlan { get; set; }
    public int? IdPlanCtaForFixPenaltyBalance { get; set; }
    public bool? FiscalFormEnable { get; set; }
    public bool? PreventNegativeExchange { get; set; }
    /// <summary>
    /// A plain DateTime? holds no time zone beyond its Kind, so whoever sets these two dates
    /// decides how they are read.
    /// </summary>
    public DateTime? MultiCurrencyStartUpDate { get; set; }
    public DateTime? MultiCurrencyPivotInitDate { get; set; }
    public bool? IsParkingExpenseAllow { get; set; }
    public int? IdPlanCtaExpenseEstacionamiento { get; set; }
    public int? IdPlanCtaIncomeEstacionamiento { get; set; }
    public bool? HideCreditsOnCondosPreview { get; set; }

    // Auditoría
    public string? _CreadoPor { get; set; }
    public string? _ModificadoPor { get; set; }
    public DateTime? _FechaCreado { get; set; }
    public DateTime? _FechaModificado { get; set; }

    // Campo deprecado (para migraciones)
    public decimal? _TopeAjusteSaldoDocumentos_BAK { get; set; }
}

/// <summary>
/// DTO ligero para listados
/// </summary>
public sealed class UneListItemDto
{
    /// <summary>
    /// Holds three of UneDto's properties with identical names and types, so a list row can be
    /// filled from a full record one to one.
    /// </summary>
    public int IdUNE { get; set; }
    public string? Nombre { get; set; }
    public string? Siglas { get; set; }
}

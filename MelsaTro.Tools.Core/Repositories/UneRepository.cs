/*
 * Reads UNE rows from SQL Server and turns each row into a DTO, either alone or joined by IdUNE to
 * its [UNE.Config] row. The two full-record queries return the same 110 columns in the same order.
 * MapFromReader reads those columns purely by position, so both SELECT lists and the mapper must
 * always change together. Each public method opens its own connection from CreateConnection, runs
 * one text command and copies rows into new objects. Reader, command and connection are then
 * disposed before the caller gets the result. Every query filters on Activo = 1 and _Hide = 0, so
 * inactive or hidden units are never returned.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;

using MelsaTro.Tools.Core.Infrastructure;

namespace MelsaTro.Tools.Core.Repositories
{
    /// <summary>
    /// Repositorio de UNE.
    /// </summary>
    public static class UneRepository
    {
        /// <summary>
        /// Single source of connections for the methods here. Each caller opens the connection
        /// itself with OpenAsync, so RepositoryBase.CreateConnection has to hand back a connection
        /// that is not open yet, or OpenAsync throws.
        /// </summary>
        private static SqlConnection CreateConnection()
        {
            return RepositoryBase.CreateConnection();
        }

        /// <summary>
        /// Mapea una fila del SqlDataReader a UneDto.
        /// </summary>
        private static UneDto MapFromReader(SqlDataReader reader)
        {
            // Maps by ordinal, not by column name: ordinal N must be the Nth column of the SELECT,
            // e.g. 26 is [cfg].[Logo] and 109 is [cfg].[_HideCreditsOnCondosPreview]. Inserting a
            // column anywhere but the end shifts every later field, so typed getters either throw
            // or store the wrong value. Nullable columns become null through IsDBNull, but
            // EsCondominio, Activo and Hide (ordinals 4, 7, 8) turn DBNull into false. A row with
            // DBNull at 4 and at 9 therefore yields EsCondominio false but AplicaTax null. IdUNE
            // at ordinal 0 has no DBNull check, so a null there makes GetInt32 throw.
            return new UneDto
            {
                IdUNE = reader.GetInt32(0),
                IdContactoPropietario = reader.IsDBNull(1) ? null : reader.GetInt32(1),
                Nombre = reader.IsDBNull(2) ? null : reader.GetString(2),
                Siglas = reader.IsDBNull(3) ? null : reader.GetString(3),
                EsCondominio = !reader.IsDBNull(4) && reader.GetBoolean(4),
                PorAlicuota = reader.IsDBNull(5) ? null : reader.GetDecimal(5),
                PorDimension = reader.IsDBNull(6) ? null : reader.GetDecimal(6),
                Activo = !reader.IsDBNull(7) && reader.GetBoolean(7),
                Hide = !reader.IsDBNull(8) && reader.GetBoolean(8),
                AplicaTax = reader.IsDBNull(9) ? null : reader.GetBoolean(9),
                InicioFactura = reader.IsDBNull(10) ? null : reader.GetInt32(10),
                InicioCompra = reader.IsDBNull(11) ? null : reader.GetInt32(11),
                InicioEgreso = reader.IsDBNull(12) ? null : reader.GetInt32(12),
                InicioIngreso = reader.IsDBNull(13) ? null : reader.GetInt32(13),
                InicioPresupuesto = reader.IsDBNull(14) ? null : reader.GetInt32(14),
                InicioNomina = reader.IsDBNull(15) ? null : reader.GetInt32(15),
                InicioRecibo = reader.IsDBNull(16) ? null : reader.GetInt32(16),
                InicioNotaCredito = reader.IsDBNull(17) ? null : reader.GetInt32(17),
                InicioNotaDebito = reader.IsDBNull(18) ? null : reader.GetInt32(18),
                ReferenciaUnicaFacturas = reader.IsDBNull(19) ? null : reader.GetBoolean(19),
                ReferenciaUnicaCompras = reader.IsDBNull(20) ? null : reader.GetBoolean(20),
                ReferenciaUnicaEgresos = reader.IsDBNull(21) ? null : reader.GetBoolean(21),
                ReferenciaUnicaIngresos = reader.IsDBNull(22) ? null : reader.GetBoolean(22),
                ReferenciaUnicaPresupuestos = reader.IsDBNull(23) ? null : reader.GetBoolean(23),
                ReferenciaUnicaNomina = reader.IsDBNull(24) ? null : reader.GetBoolean(24),
                ReferenciaUnicaRecibo = reader.IsDBNull(25) ? null : reader.GetBoolean(25),
                Logo = reader.IsDBNull(26) ? null : (byte[])reader[26],
                CuentaActivos = reader.IsDBNull(27) ? null : reader.GetInt32(27),
                CuentaPasivos = reader.IsDBNull(28) ? null : reader.GetInt32(28),
                CuentaCapital = reader.IsDBNull(29) ? null : reader.GetInt32(29),
                CuentaIngresos = reader.IsDBNull(30) ? null : reader.GetInt32(30),
                CuentaEgresos = reader.IsDBNull(31) ? null : reader.GetInt32(31),
                IngresosDscto = reader.IsDBNull(32) ? null : reader.GetBoolean(32),
                IngresosIVA = reader.IsDBNull(33) ? null : reader.GetBoolean(33),
                IngresosPorDistribuir = reader.IsDBNull(34) ? null : reader.GetBoolean(34),
                IngresoPorAlicuota = reader.IsDBNull(35) ? null : reader.GetDecimal(35),
                EtiquetaIngresoPorAlicuota = reader.IsDBNull(36) ? null : reader.GetString(36),
                IngresoPorDimension = reader.IsDBNull(37) ? null : reader.GetDecimal(37),
                EtiquetaIngresoPorDimension = reader.IsDBNull(38) ? null : reader.GetString(38),
                IngresoAlquileres = reader.IsDBNull(39) ? null : reader.GetDecimal(39),
                EtiquetaIngresoAlquileres = reader.IsDBNull(40) ? null : reader.GetString(40),
                IngresoEstacionamiento = reader.IsDBNull(41) ? null : reader.GetDecimal(41),
                EtiquetaIngresoEstacionamiento = reader.IsDBNull(42) ? null : reader.GetString(42),
                IngresoCuotaExtra = reader.IsDBNull(43) ? null : reader.GetBoolean(43),
                EtiquetaIngresoCuotaExtra = reader.IsDBNull(44) ? null : reader.GetString(44),
                GastosDscto = reader.IsDBNull(45) ? null : reader.GetBoolean(45),
                GastosIVA = reader.IsDBNull(46) ? null : reader.GetBoolean(46),
                RetencionISLR = reader.IsDBNull(47) ? null : reader.GetBoolean(47),
                GastosPorDistribuir = reader.IsDBNull(48) ? null : reader.GetBoolean(48),
                TopeAjusteSaldoDocumentos = reader.IsDBNull(49) ? null : reader.GetDecimal(49),
                CirculanteAjusteSaldo = reader.IsDBNull(50) ? null : reader.GetBoolean(50),
                InteresesMora = reader.IsDBNull(51) ? null : reader.GetDecimal(51),
                InteresesMoraPorct = reader.IsDBNull(52) ? null : reader.GetDecimal(52),
                InteresesIdPlanCta = reader.IsDBNull(53) ? null : reader.GetInt32(53),
                GastosCobranza = reader.IsDBNull(54) ? null : reader.GetDecimal(54),
                GastosCobranzaPorct = reader.IsDBNull(55) ? null : reader.GetDecimal(55),
                GastosCobranzaDesde = reader.IsDBNull(56) ? null : reader.GetInt32(56),
                GastosIdPlanCta = reader.IsDBNull(57) ? null : reader.GetInt32(57),
                PorPagarProveedores = reader.IsDBNull(58) ? null : reader.GetBoolean(58),
                PorPagarEmpleados = reader.IsDBNull(59) ? null : reader.GetBoolean(59),
                CuentaAnticipos = reader.IsDBNull(60) ? null : reader.GetInt32(60),
                ChequesDevueltos = reader.IsDBNull(61) ? null : reader.GetBoolean(61),
                GastosPagadosAdelantado = reader.IsDBNull(62) ? null : reader.GetBoolean(62),
                CreditosCobranza = reader.IsDBNull(63) ? null : reader.GetBoolean(63),
                UsarBaseInteresesParaCobranza = reader.IsDBNull(64) ? null : reader.GetBoolean(64),
                RedondearAEnterosCalculoCondominio = reader.IsDBNull(65) ? null : reader.GetBoolean(65),
                DetallarCondominio = reader.IsDBNull(66) ? null : reader.GetBoolean(66),
                NivelDetalle = reader.IsDBNull(67) ? null : reader.GetInt32(67),
                Oficio = reader.IsDBNull(68) ? null : reader.GetString(68),
                UsarCreditos = reader.IsDBNull(69) ? null : reader.GetBoolean(69),
                AvisosNotasAlPie = reader.IsDBNull(70) ? null : reader.GetString(70),
                RecibosNotasAlPie = reader.IsDBNull(71) ? null : reader.GetString(71),
                NotasCondominioPorAlicuota = reader.IsDBNull(72) ? null : reader.GetBoolean(72),
                NotasCondominioPorDimension = reader.IsDBNull(73) ? null : reader.GetBoolean(73),
                WebSite = reader.IsDBNull(74) ? null : reader.GetString(74),
                TransitoriaDEBE = reader.IsDBNull(75) ? null : reader.GetInt32(75),
                TransitoriaHABER = reader.IsDBNull(76) ? null : reader.GetInt32(76),
                Autonomo = reader.IsDBNull(77) ? null : reader.GetBoolean(77),
                FondosSeparados = reader.IsDBNull(78) ? null : reader.GetBoolean(78),
                IdContratoTC = reader.IsDBNull(79) ? null : reader.GetInt32(79),
                TransitoriaTC = reader.IsDBNull(80) ? null : reader.GetInt32(80),
                IgnorarMultialicuota = reader.IsDBNull(81) ? null : reader.GetBoolean(81),
                LPHAporteEmpleado = reader.IsDBNull(82) ? null : reader.GetDecimal(82),
                LPHAporteEmpleador = reader.IsDBNull(83) ? null : reader.GetDecimal(83),
                SSOAporteEmpleado = reader.IsDBNull(84) ? null : reader.GetDecimal(84),
                SSOAporteEmpleador = reader.IsDBNull(85) ? null : reader.GetDecimal(85),
                _CreadoPor = reader.IsDBNull(86) ? null : reader.GetString(86),
                _ModificadoPor = reader.IsDBNull(87) ? null : reader.GetString(87),
                _FechaCreado = reader.IsDBNull(88) ? null : reader.GetDateTime(88),
                _FechaModificado = reader.IsDBNull(89) ? null : reader.GetDateTime(89),
                IngresoEstacionamientoVisitantes = reader.IsDBNull(90) ? null : reader.GetDecimal(90),
                EtiquetaIngresoEstacionamientoVisitantes = reader.IsDBNull(91) ? null : reader.GetString(91),
                ExcluirIngresosCondominioCalc = reader.IsDBNull(92) ? null : reader.GetBoolean(92),
                FreezeUpDays = reader.IsDBNull(93) ? null : reader.GetInt32(93),
                AutoFreezeUpFromEmission = reader.IsDBNull(94) ? null : reader.GetBoolean(94),
                AutoFreezeUpPeriod = reader.IsDBNull(95) ? null : reader.GetInt32(95),
                MultiCurrencyModuleEnable = reader.IsDBNull(96) ? null : reader.GetBoolean(96),
                MultiCurrencyModelVersion = reader.IsDBNull(97) ? null : reader.GetInt32(97),
                FixPenaltyBalanceExcludeTags = reader.IsDBNull(98) ? null : reader.GetBoolean(98),
                ExchangeDifferentialAccountPlan = reader.IsDBNull(99) ? null : reader.GetInt32(99),
                IdPlanCtaForFixPenaltyBalance = reader.IsDBNull(100) ? null : reader.GetInt32(100),
                FiscalFormEnable = reader.IsDBNull(101) ? null : reader.GetBoolean(101),
                PreventNegativeExchange = reader.IsDBNull(102) ? null : reader.GetBoolean(102),
                _TopeAjusteSaldoDocumentos_BAK = reader.IsDBNull(103) ? null : reader.GetDecimal(103),
                MultiCurrencyStartUpDate = reader.IsDBNull(104) ? null : reader.GetDateTime(104),
                MultiCurrencyPivotInitDate = reader.IsDBNull(105) ? null : reader.GetDateTime(105),
                IsParkingExpenseAllow = reader.IsDBNull(106) ? null : reader.GetBoolean(106),
                IdPlanCtaExpenseEstacionamiento = reader.IsDBNull(107) ? null : reader.GetInt32(107),
                IdPlanCtaIncomeEstacionamiento = reader.IsDBNull(108) ? null : reader.GetInt32(108),
                HideCreditsOnCondosPreview = reader.IsDBNull(109) ? null : reader.GetBoolean(109),
            };
        }

        /// <summary>
        /// Obtiene todas las UNEs activas y visibles.
        /// </summary>
        public static async Task<List<UneDto>> GetAllAsync(CancellationToken cancellationToken = default)
        {
            // Created before the query runs, so a result set with no rows returns an empty list
            // rather than null.
            var results = new List<UneDto>();

            // Columns 0 to 8 come from [Negocio].[UNE] and 9 to 109 from [UNE.Config]. Some
            // columns map to properties without their underscore, e.g. [_Hide] to Hide and
            // [_FreezeUpDays] to FreezeUpDays. The INNER JOIN drops any unit that has no
            // configuration row, and a unit with two configuration rows would appear twice in the
            // list. There is no ORDER BY, so row order is whatever the server returns. Because of
            // the WHERE clause, every returned DTO has Activo true and Hide false.
            const string sql = @"SELECT [u].[IdUNE],
       [u].[IdContactoPropietario],
       [u].[Nombre],
       [u].[Siglas],
       [u].[EsCondominio],
       [u].[PorAlicuota],
       [u].[PorDimension],
       [u].[Activo],
       [u].[_Hide],
       [cfg].[AplicaTax],
       [cfg].[InicioFactura],
       [cfg].[InicioCompra],
       [cfg].[InicioEgreso],
       [cfg].[InicioIngreso],
       [cfg].[InicioPresupuesto],
       [cfg].[InicioNomina],
       [cfg].[InicioRecibo],
       [cfg].[InicioNotaCredito],
       [cfg].[InicioNotaDebito],
       [cfg].[ReferenciaUnicaFacturas],
       [cfg].[ReferenciaUnicaCompras],
       [cfg].[ReferenciaUnicaEgresos],
       [cfg].[ReferenciaUnicaIngresos],
       [cfg].[ReferenciaUnicaPresupuestos],
       [cfg].[ReferenciaUnicaNomina],
       [cfg].[ReferenciaUnicaRecibo],
       [cfg].[Logo],
       [cfg].[CuentaActivos],
       [cfg].[CuentaPasivos],
       [cfg].[CuentaCapital],
       [cfg].[CuentaIngresos],
       [cfg].[CuentaEgresos],
       [cfg].[IngresosDscto],
       [cfg].[IngresosIVA],
       [cfg].[IngresosPorDistribuir],
       [cfg].[IngresoPorAlicuota],
       [cfg].[EtiquetaIngresoPorAlicuota],
       [cfg].[IngresoPorDimension],
       [cfg].[EtiquetaIngresoPorDimension],
       [cfg].[IngresoAlquileres],
       [cfg].[EtiquetaIngresoAlquileres],
       [cfg].[IngresoEstacionamiento],
       [cfg].[EtiquetaIngresoEstacionamiento],
       [cfg].[_IngresoCuotaExtra],
       [cfg].[_EtiquetaIngresoCuotaExtra],
       [cfg].[GastosDscto],
       [cfg].[GastosIVA],
       [cfg].[RetencionISLR],
       [cfg].[GastosPorDistribuir],
       [cfg].[TopeAjusteSaldoDocumentos],
       [cfg].[CirculanteAjusteSaldo],
       [cfg].[InteresesMora],
       [cfg].[InteresesMoraPorct],
       [cfg].[InteresesIdPlanCta],
       [cfg].[GastosCobranza],
       [cfg].[GastosCobranzaPorct],
       [cfg].[GastosCobranzaDesde],
       [cfg].[GastosIdPlanCta],
       [cfg].[PorPagarProveedores],
       [cfg].[PorPagarEmpleados],
       [cfg].[CuentaAnticipos],
       [cfg].[ChequesDevueltos],
       [cfg].[GastosPagadosAdelantado],
       [cfg].[CreditosCobranza],
       [cfg].[UsarBaseInteresesParaCobranza],
       [cfg].[RedondearAEnterosCalculoCondominio],
       [cfg].[DetallarCondominio],
       [cfg].[NivelDetalle],
       [cfg].[Oficio],
       [cfg].[UsarCreditos],
       [cfg].[AvisosNotasAlPie],
       [cfg].[RecibosNotasAlPie],
       [cfg].[NotasCondominioPorAlicuota],
       [cfg].[NotasCondominioPorDimension],
       [cfg].[WebSite],
       [cfg].[TransitoriaDEBE],
       [cfg].[TransitoriaHABER],
       [cfg].[Autonomo],
       [cfg].[FondosSeparados],
       [cfg].[IdContratoTC],
       [cfg].[TransitoriaTC],
       [cfg].[IgnorarMultialicuota],
       [cfg].[LPHAporteEmpleado],
       [cfg].[LPHAporteEmpleador],
       [cfg].[SSOAporteEmpleado],
       [cfg].[SSOAporteEmpleador],
       [cfg].[_CreadoPor],
       [cfg].[_ModificadoPor],
       [cfg].[_FechaCreado],
       [cfg].[_FechaModificado],
       [cfg].[IngresoEstacionamientoVisitantes],
       [cfg].[EtiquetaIngresoEstacionamientoVisitantes],
       [cfg].[_ExcluirIngresosCondominioCalc],
       [cfg].[_FreezeUpDays],
       [cfg].[_AutoFreezeUpFromEmission],
       [cfg].[_AutoFreezeUpPeriod],
       [cfg].[_MultiCurrencyModuleEnable],
       [cfg].[_MultiCurrencyModelVersion],
       [cfg].[_FixPenaltyBalanceExcludeTags],
       [cfg].[_ExchangeDifferentialAccountPlan],
       [cfg].[_IdPlanCtaForFixPenaltyBalance],
       [cfg].[_FiscalFormEnable],
       [cfg].[_PreventNegativeExchange],
       [cfg].[_TopeAjusteSaldoDocumentos_BAK],
       [cfg].[_MultiCurrencyStartUpDate],
       [cfg].[_MultiCurrencyPivotInitDate],
       [cfg].[_IsParkingExpenseAllow],
       [cfg].[_IdPlanCtaExpenseEstacionamiento],
       [cfg].[_IdPlanCtaIncomeEstacionamiento],
       [cfg].[_HideCreditsOnCondosPreview]
  FROM [Negocio].[UNE] [u]
      INNER JOIN [Negocio].[UNE.Config] [cfg] ON [cfg].[IdUNE] = [u].[IdUNE]
 WHERE [u].[Activo] = 1 AND [u].[_Hide] = 0;";

            // await using disposes the connection asynchronously, both on the normal return inside
            // the block and when an exception or cancellation escapes; the inner command and
            // reader are disposed before it.
            await using (var connection = CreateConnection())
            {
                // The same token goes to OpenAsync, ExecuteReaderAsync and every ReadAsync, so a
                // cancelled call stops at whichever of these awaits is running. The partly filled
                // list is then dropped, because it is only returned at the end.
                // ConfigureAwait(false) lets each continuation resume without the caller's
                // synchronization context.
                await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

                await using (var command = connection.CreateCommand())
                {
                    // The statement takes no parameters, so setting the text is all the command
                    // needs before it runs.
                    command.CommandType = CommandType.Text;
                    command.CommandText = sql;

                    await using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                    {
                        // The reader is forward-only, so each row must be mapped while it is
                        // current; after the next ReadAsync its values can no longer be read. One
                        // DTO is added per joined row.
                        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                        {
                            // MapFromReader expects exactly the column order of the SELECT above;
                            // any reordering there must be mirrored in the mapper.
                            results.Add(MapFromReader(reader));
                        }
                        // Returning from inside the nested blocks is fine: the list is complete,
                        // and the reader, command and connection scopes all close before the
                        // returned task finishes.
                        return results;
                    }
                }
            }
        }

        /// <summary>
        /// Obtiene una UNE por Id.
        /// </summary>
        public static async Task<UneDto?> GetByIdAsync(int id, CancellationToken cancellationToken = default)
        {
            // Same column list and order as in GetAllAsync, so MapFromReader applies unchanged.
            // The extra @IdUNE predicate narrows the result to one unit. An id that exists but is
            // inactive, hidden or lacks a configuration row is filtered out exactly like an
            // unknown id.
            const string sql = @"SELECT [u].[IdUNE],
       [u].[IdContactoPropietario],
       [u].[Nombre],
       [u].[Siglas],
       [u].[EsCondominio],
       [u].[PorAlicuota],
       [u].[PorDimension],
       [u].[Activo],
       [u].[_Hide],
       [cfg].[AplicaTax],
       [cfg].[InicioFactura],
       [cfg].[InicioCompra],
       [cfg].[InicioEgreso],
       [cfg].[InicioIngreso],
       [cfg].[InicioPresupuesto],
       [cfg].[InicioNomina],
       [cfg].[InicioRecibo],
       [cfg].[InicioNotaCredito],
       [cfg].[InicioNotaDebito],
       [cfg].[ReferenciaUnicaFacturas],
       [cfg].[ReferenciaUnicaCompras],
       [cfg].[ReferenciaUnicaEgresos],
       [cfg].[ReferenciaUnicaIngresos],
       [cfg].[ReferenciaUnicaPresupuestos],
       [cfg].[ReferenciaUnicaNomina],
       [cfg].[ReferenciaUnicaRecibo],
       [cfg].[Logo],
       [cfg].[CuentaActivos],
       [cfg].[CuentaPasivos],
       [cfg].[CuentaCapital],
       [cfg].[CuentaIngresos],
       [cfg].[CuentaEgresos],
       [cfg].[IngresosDscto],
       [cfg].[IngresosIVA],
       [cfg].[IngresosPorDistribuir],
       [cfg].[IngresoPorAlicuota],
       [cfg].[EtiquetaIngresoPorAlicuota],
       [cfg].[IngresoPorDimension],
       [cfg].[EtiquetaIngresoPorDimension],
       [cfg].[IngresoAlquileres],
       [cfg].[EtiquetaIngresoAlquileres],
       [cfg].[IngresoEstacionamiento],
       [cfg].[EtiquetaIngresoEstacionamiento],
       [cfg].[_IngresoCuotaExtra],
       [cfg].[_EtiquetaIngresoCuotaExtra],
       [cfg].[GastosDscto],
       [cfg].[GastosIVA],
       [cfg].[RetencionISLR],
       [cfg].[GastosPorDistribuir],
       [cfg].[TopeAjusteSaldoDocumentos],
       [cfg].[CirculanteAjusteSaldo],
       [cfg].[InteresesMora],
       [cfg].[InteresesMoraPorct],
       [cfg].[InteresesIdPlanCta],
       [cfg].[GastosCobranza],
       [cfg].[GastosCobranzaPorct],
       [cfg].[GastosCobranzaDesde],
       [cfg].[GastosIdPlanCta],
       [cfg].[PorPagarProveedores],
       [cfg].[PorPagarEmpleados],
       [cfg].[CuentaAnticipos],
       [cfg].[ChequesDevueltos],
       [cfg].[GastosPagadosAdelantado],
       [cfg].[CreditosCobranza],
       [cfg].[UsarBaseInteresesParaCobranza],
       [cfg].[RedondearAEnterosCalculoCondominio],
       [cfg].[DetallarCondominio],
       [cfg].[NivelDetalle],
       [cfg].[Oficio],
       [cfg].[UsarCreditos],
       [cfg].[AvisosNotasAlPie],
       [cfg].[RecibosNotasAlPie],
       [cfg].[NotasCondominioPorAlicuota],
       [cfg].[NotasCondominioPorDimension],
       [cfg].[WebSite],
       [cfg].[TransitoriaDEBE],
       [cfg].[TransitoriaHABER],
       [cfg].[Autonomo],
       [cfg].[FondosSeparados],
       [cfg].[IdContratoTC],
       [cfg].[TransitoriaTC],
       [cfg].[IgnorarMultialicuota],
       [cfg].[LPHAporteEmpleado],
       [cfg].[LPHAporteEmpleador],
       [cfg].[SSOAporteEmpleado],
       [cfg].[SSOAporteEmpleador],
       [cfg].[_CreadoPor],
       [cfg].[_ModificadoPor],
       [cfg].[_FechaCreado],
       [cfg].[_FechaModificado],
       [cfg].[IngresoEstacionamientoVisitantes],
       [cfg].[EtiquetaIngresoEstacionamientoVisitantes],
       [cfg].[_ExcluirIngresosCondominioCalc],
       [cfg].[_FreezeUpDays],
       [cfg].[_AutoFreezeUpFromEmission],
       [cfg].[_AutoFreezeUpPeriod],
       [cfg].[_MultiCurrencyModuleEnable],
       [cfg].[_MultiCurrencyModelVersion],
       [cfg].[_FixPenaltyBalanceExcludeTags],
       [cfg].[_ExchangeDifferentialAccountPlan],
       [cfg].[_IdPlanCtaForFixPenaltyBalance],
       [cfg].[_FiscalFormEnable],
       [cfg].[_PreventNegativeExchange],
       [cfg].[_TopeAjusteSaldoDocumentos_BAK],
       [cfg].[_MultiCurrencyStartUpDate],
       [cfg].[_MultiCurrencyPivotInitDate],
       [cfg].[_IsParkingExpenseAllow],
       [cfg].[_IdPlanCtaExpenseEstacionamiento],
       [cfg].[_IdPlanCtaIncomeEstacionamiento],
       [cfg].[_HideCreditsOnCondosPreview]
  FROM [Negocio].[UNE] [u]
      INNER JOIN [Negocio].[UNE.Config] [cfg] ON [cfg].[IdUNE] = [u].[IdUNE]
 WHERE [u].[IdUNE] = @IdUNE AND [u].[Activo] = 1 AND [u].[_Hide] = 0;";

            // Opens a new connection for this one lookup; it is disposed on every exit path,
            // including the early return of a mapped row.
            await using (var connection = CreateConnection())
            {
                await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

                await using (var command = connection.CreateCommand())
                {
                    command.CommandType = CommandType.Text;
                    command.CommandText = sql;
                    // AddWithValue takes the SQL type from the CLR int, so the id is sent as an
                    // int parameter rather than spliced into the statement text.
                    command.Parameters.AddWithValue("@IdUNE", id);

                    await using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                    {
                        // Only one ReadAsync is made. If the join produced several rows for the
                        // id, only the first is mapped and the rest are ignored. Without ORDER BY,
                        // which row comes first is not fixed.
                        if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                        {
                            // The row is mapped while the reader is still open; the DTO owns plain
                            // values, so it remains valid after the reader is disposed.
                            return MapFromReader(reader);
                        }
                        // Null covers every kind of miss: unknown id, inactive unit, hidden unit
                        // or missing configuration row. Callers cannot tell these cases apart from
                        // the result.
                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// Obtiene un listado de UNEs activas: Id, Nombre, Siglas.
        /// </summary>
        public static async Task<List<UneListItemDto>> GetListAsync(CancellationToken cancellationToken = default)
        {
            // Allocated up front so an empty table, or one with only inactive or hidden units,
            // returns an empty list.
            var results = new List<UneListItemDto>();

            // Unlike the other two queries, this one reads [Negocio].[UNE] alone without the join.
            // A unit that lacks a configuration row therefore appears in this list, yet
            // GetByIdAsync returns null for its id. Rows are sorted by Nombre, and in SQL Server's
            // ascending order NULL names come first.
            const string sql = @"SELECT [IdUNE], [Nombre], [Siglas]
FROM [Negocio].[UNE]
WHERE [Activo] = 1 AND [_Hide] = 0
ORDER BY [Nombre];";

            // Each call uses its own connection, opened and disposed around a single query, just
            // like the two methods above.
            await using (var connection = CreateConnection())
            {
                // A cancelled token aborts here, before the query is sent.
                await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

                await using (var command = connection.CreateCommand())
                {
                    command.CommandType = CommandType.Text;
                    command.CommandText = sql;

                    // The reader yields three columns per row, matching the short SELECT rather
                    // than the 110-column layout used by MapFromReader.
                    await using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                    {
                        // One list item is created per row, in the server's Nombre order, so the
                        // list keeps that sort.
                        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                        {
                            // Ordinals 0 to 2 follow the three-column SELECT, independent of
                            // MapFromReader. IdUNE is read without a DBNull check, as in the
                            // mapper, while a null Nombre or Siglas stays null.
                            results.Add(new UneListItemDto
                            {
                                IdUNE = reader.GetInt32(0),
                                Nombre = reader.IsDBNull(1) ? null : reader.GetString(1),
                                Siglas = reader.IsDBNull(2) ? null : reader.GetString(2),
                            });
                        }
                        // The list is handed back already sorted, and the reader, command and
                        // connection are disposed as the scopes unwind.
                        return results;
                    }
                }
            }
        }
    }
}

/*
 * Replaces the whole contents of the payroll withholding table with a batch of retention rows
 * inside one SQL transaction. BulkInsertAsync takes the connection string from
 * GlobalConfigRepository, opens a connection and deletes every existing row. It then runs a single
 * parameterized INSERT command once per row, parsing each row's raw date, amount and percentage
 * strings again. Any failure, including a bad value in one row, also rolls back the delete, so the
 * table is either fully replaced or left as it was.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Threading.Tasks;
using MelsaTro.Tools.Core.Configuration;

namespace MelsaTro.Tools.Modules.Taxes.Islr
{
    public sealed class IslrImportRepository
    {
        /// <summary>
        /// Bracketed so the dots inside the table name are not read as schema separators.
        /// </summary>
        private const string TableName = "[Tax].[Withholding.Statement.Manual.Payroll]";

        /// <summary>
        /// Returns how many rows were inserted; an empty sequence still clears the table and
        /// commits, returning 0.
        /// </summary>
        public async Task<int> BulkInsertAsync(IEnumerable<IslrRetentionRow> rows)
        {
            var connectionString = GlobalConfigRepository.ConnectionString;
            if (string.IsNullOrWhiteSpace(connectionString))
                throw new InvalidOperationException("Connection string is not configured.");

            using var conn = new SqlConnection(connectionString);
            await conn.OpenAsync().ConfigureAwait(false);

            using var tx = conn.BeginTransaction();
            try
            {
                using (var clearCmd = conn.CreateCommand())
                {
                    clearCmd.Transaction = tx;
                    clearCmd.CommandType = CommandType.Text;
                    // Runs inside tx, so the deletion only becomes permanent when the inserts that
                    // follow are committed with it.
                    clearCmd.CommandText = $"DELETE FROM {TableName}";
                    await clearCmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }

                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = @$"INSERT INTO {TableName}
(RifRetenido, NumeroFactura, NumeroControl, FechaOperacion, CodigoConcepto, MontoOperacion, PorcentajeRetencion, IdDocumento, _MontoOperacion_BAK)
VALUES (@RifRetenido, @NumeroFactura, @NumeroControl, @FechaOperacion, @CodigoConcepto, @MontoOperacion, @PorcentajeRetencion, NULL, NULL)";

                // Declared once with fixed types and sizes; the loop only reassigns their values
                // before each execution.
                cmd.Parameters.Add(new SqlParameter("@RifRetenido", SqlDbType.NVarChar, 50));
                cmd.Parameters.Add(new SqlParameter("@NumeroFactura", SqlDbType.NVarChar, 50));
                cmd.Parameters.Add(new SqlParameter("@NumeroControl", SqlDbType.NVarChar, 50));
                cmd.Parameters.Add(new SqlParameter("@FechaOperacion", SqlDbType.SmallDateTime));
                cmd.Parameters.Add(new SqlParameter("@CodigoConcepto", SqlDbType.NVarChar, 50));
                cmd.Parameters.Add(new SqlParameter("@MontoOperacion", SqlDbType.Money));
                cmd.Parameters.Add(new SqlParameter("@PorcentajeRetencion", SqlDbType.Float));

                int count = 0;
                foreach (var row in rows)
                {
                    // The raw strings are parsed with the same formats and culture IslrXmlParser
                    // uses, so rows it marked valid pass here; a failure throws into the catch
                    // below, naming the row's LineNumber.
                    if (!DateTime.TryParseExact(row.FechaOperacionRaw, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var fecha))
                        throw new InvalidOperationException($"FechaOperacion inválida en fila {row.LineNumber}");

                    if (!decimal.TryParse(row.MontoOperacionRaw, NumberStyles.Number, CultureInfo.InvariantCulture, out var monto))
                        throw new InvalidOperationException($"MontoOperacion inválido en fila {row.LineNumber}");

                    if (!double.TryParse(row.PorcentajeRetencionRaw, NumberStyles.Number, CultureInfo.InvariantCulture, out var porcentaje))
                        throw new InvalidOperationException($"PorcentajeRetencion inválido en fila {row.LineNumber}");

                    cmd.Parameters["@RifRetenido"].Value = row.RifRetenido;
                    cmd.Parameters["@NumeroFactura"].Value = row.NumeroFactura;
                    cmd.Parameters["@NumeroControl"].Value = row.NumeroControl;
                    cmd.Parameters["@FechaOperacion"].Value = fecha;
                    cmd.Parameters["@CodigoConcepto"].Value = row.CodigoConcepto;
                    cmd.Parameters["@MontoOperacion"].Value = monto;
                    cmd.Parameters["@PorcentajeRetencion"].Value = porcentaje;

                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                    count++;
                }

                tx.Commit();
                return count;
            }
            catch
            {
                // Undoes the DELETE as well as any inserts already run, then rethrows the original
                // exception to the caller.
                tx.Rollback();
                throw;
            }
        }
    }
}

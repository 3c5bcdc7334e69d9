/*
 * Reads retention records from an XML file and splits them into rows ready for import and rows
 * with validation errors. IslrRetentionRow carries each record's fields as raw strings. Once
 * checked, it also holds the parsed amount and percentage, or an Error text. Parse first collects
 * every DetalleRetencion child of the root, numbered in document order, then checks each one and
 * copies it into either the valid or the invalid list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace MelsaTro.Tools.Modules.Taxes.Islr
{
    /// <summary>
    /// Immutable through init-only properties; raw strings default to empty rather than null, so
    /// missing and blank values are validated alike.
    /// </summary>
    public sealed class IslrRetentionRow
    {
        public string RifRetenido { get; init; } = string.Empty;
        public string NumeroFactura { get; init; } = string.Empty;
        public string NumeroControl { get; init; } = string.Empty;
        public string FechaOperacionRaw { get; init; } = string.Empty;
        public string CodigoConcepto { get; init; } = string.Empty;
        public string MontoOperacionRaw { get; init; } = string.Empty;
        public string PorcentajeRetencionRaw { get; init; } = string.Empty;

        public decimal? MontoOperacion { get; init; }
        public double? PorcentajeRetencion { get; init; }
        /// <summary>
        /// Position among the DetalleRetencion elements, starting at 1, not a line of the XML text.
        /// </summary>
        public int? LineNumber { get; init; }
        /// <summary>
        /// Set only on invalid rows: every failed check joined with "; ", for example "RifRetenido
        /// vacío; FechaOperacion inválida".
        /// </summary>
        public string? Error { get; init; }
    }

    public static class IslrXmlParser
    {
        /// <summary>
        /// Exceptions from XDocument.Load for a missing file or malformed XML are not caught here
        /// and reach the caller.
        /// </summary>
        public static (IReadOnlyList<IslrRetentionRow> valid, IReadOnlyList<IslrRetentionRow> invalid) Parse(string xmlPath)
        {
            var xdoc = XDocument.Load(xmlPath);
            var rows = new List<IslrRetentionRow>();
            var lineNumber = 0;

            // A document without a root yields no rows; elements with other names, or nested
            // deeper, are ignored.
            foreach (var node in xdoc.Root?.Elements("DetalleRetencion") ?? Enumerable.Empty<XElement>())
            {
                lineNumber++;

                // A missing child element casts to null and becomes an empty string, which the
                // checks below then report.
                var row = new IslrRetentionRow
                {
                    RifRetenido = (string?)node.Element("RifRetenido") ?? string.Empty,
                    NumeroFactura = (string?)node.Element("NumeroFactura") ?? string.Empty,
                    NumeroControl = (string?)node.Element("NumeroControl") ?? string.Empty,
                    FechaOperacionRaw = (string?)node.Element("FechaOperacion") ?? string.Empty,
                    CodigoConcepto = (string?)node.Element("CodigoConcepto") ?? string.Empty,
                    MontoOperacionRaw = (string?)node.Element("MontoOperacion") ?? string.Empty,
                    PorcentajeRetencionRaw = (string?)node.Element("PorcentajeRetencion") ?? string.Empty,
                    LineNumber = lineNumber
                };

                rows.Add(row);
            }

            var valid = new List<IslrRetentionRow>();
            var invalid = new List<IslrRetentionRow>();

            foreach (var row in rows)
            {
                var errors = new List<string>();

                if (string.IsNullOrWhiteSpace(row.RifRetenido)) errors.Add("RifRetenido vacío");
                if (string.IsNullOrWhiteSpace(row.NumeroFactura)) errors.Add("NumeroFactura vacío");
                if (string.IsNullOrWhiteSpace(row.NumeroControl)) errors.Add("NumeroControl vacío");
                if (string.IsNullOrWhiteSpace(row.CodigoConcepto)) errors.Add("CodigoConcepto vacío");

                decimal monto = 0m;
                double porcentaje = 0.0;
                DateTime fecha;

                // Needs two-digit day and month and a four-digit year separated by slashes; the
                // parsed date is only checked, never stored in the row.
                if (!DateTime.TryParseExact(row.FechaOperacionRaw, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out fecha))
                    errors.Add("FechaOperacion inválida");

                // Invariant culture with NumberStyles.Number takes a point as the decimal
                // separator and commas as group separators, so "1,234.50" gives 1234.50, while
                // "1.234,50" fails.
                if (!decimal.TryParse(row.MontoOperacionRaw, NumberStyles.Number, CultureInfo.InvariantCulture, out monto))
                    errors.Add("MontoOperacion inválido");

                if (!double.TryParse(row.PorcentajeRetencionRaw, NumberStyles.Number, CultureInfo.InvariantCulture, out porcentaje))
                    errors.Add("PorcentajeRetencion inválido");

                // Every check has already run, so one row can collect several errors; rows are
                // rebuilt rather than changed because their properties are init-only.
                if (errors.Count == 0)
                {
                    valid.Add(new IslrRetentionRow
                    {
                        RifRetenido = row.RifRetenido,
                        NumeroFactura = row.NumeroFactura,
                        NumeroControl = row.NumeroControl,
                        FechaOperacionRaw = row.FechaOperacionRaw,
                        CodigoConcepto = row.CodigoConcepto,
                        MontoOperacionRaw = row.MontoOperacionRaw,
                        PorcentajeRetencionRaw = row.PorcentajeRetencionRaw,
                        MontoOperacion = monto,
                        PorcentajeRetencion = porcentaje,
                        LineNumber = row.LineNumber
                    });
                }
                else
                {
                    invalid.Add(new IslrRetentionRow
                    {
                        RifRetenido = row.RifRetenido,
                        NumeroFactura = row.NumeroFactura,
                        NumeroControl = row.NumeroControl,
                        FechaOperacionRaw = row.FechaOperacionRaw,
                        CodigoConcepto = row.CodigoConcepto,
                        MontoOperacionRaw = row.MontoOperacionRaw,
                        PorcentajeRetencionRaw = row.PorcentajeRetencionRaw,
                        LineNumber = row.LineNumber,
                        Error = string.Join("; ", errors)
                    });
                }
            }

            return (valid, invalid);
        }
    }
}

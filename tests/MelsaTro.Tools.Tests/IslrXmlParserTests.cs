/*
 * Writes a two-record XML file to a temporary path and parses it. It then checks that good and bad
 * records come back in separate lists, with their record numbers and every error found.
 */
using System.IO;
using MelsaTro.Tools.Modules.Taxes.Islr;
using Xunit;

namespace MelsaTro.Tools.Tests;

public class IslrXmlParserTests
{
    [Fact]
    public void Parse_SplitsValidRowsFromInvalidOnesAndListsEveryError()
    {
        var path = Path.GetTempFileName();
        // The first record is valid, including a thousands comma in the amount. The second has a
        // blank RIF, a date without leading zeros, a non-numeric amount and no PorcentajeRetencion
        // element.
        File.WriteAllText(path, """
            <RelacionRetencionesISLR>
              <DetalleRetencion>
                <RifRetenido>V123456789</RifRetenido>
                <NumeroFactura>0001</NumeroFactura>
                <NumeroControl>00-0001</NumeroControl>
                <FechaOperacion>05/03/2024</FechaOperacion>
                <CodigoConcepto>001</CodigoConcepto>
                <MontoOperacion>1,234.50</MontoOperacion>
                <PorcentajeRetencion>3.5</PorcentajeRetencion>
              </DetalleRetencion>
              <DetalleRetencion>
                <RifRetenido> </RifRetenido>
                <NumeroFactura>0002</NumeroFactura>
                <NumeroControl>00-0002</NumeroControl>
                <FechaOperacion>5/3/2024</FechaOperacion>
                <CodigoConcepto>001</CodigoConcepto>
                <MontoOperacion>abc</MontoOperacion>
              </DetalleRetencion>
            </RelacionRetencionesISLR>
            """);
        try
        {
            var (valid, invalid) = IslrXmlParser.Parse(path);

            var row = Assert.Single(valid);
            Assert.Equal(1234.50m, row.MontoOperacion);
            Assert.Equal(3.5, row.PorcentajeRetencion);
            // LineNumber counts records from 1, not lines of the file.
            Assert.Equal(1, row.LineNumber);

            var bad = Assert.Single(invalid);
            Assert.Equal(2, bad.LineNumber);
            // Errors are joined with "; " in field order, and the amount that failed to parse is
            // left null.
            Assert.Equal("RifRetenido vacío; FechaOperacion inválida; MontoOperacion inválido; PorcentajeRetencion inválido", bad.Error);
            Assert.Null(bad.MontoOperacion);
        }
        finally
        {
            File.Delete(path);
        }
    }
}

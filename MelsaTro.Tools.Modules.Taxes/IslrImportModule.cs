/*
 * Registers the ISLR payroll import as a Taxes utility module; each CreateView call returns a new
 * IslrImportView.
 */
using MelsaTro.Tools.Core;
using MelsaTro.Tools.Modules.Taxes.Views;

namespace MelsaTro.Tools.Modules.Taxes
{
    public sealed class IslrImportModule : IUtilityModule
    {
        public string Id => "TaxesIslrImport";
        public string Name => "ISLR - Nómina";
        public string Description => "Importa retenciones ISLR desde archivo XML.";
        public UtilityCategory Category => UtilityCategory.Taxes;
        public int Order => 10;

        public object CreateView() => new IslrImportView();
    }
}

/*
 * Drives the import screen: the user picks or types an XML path, and the view parses it into valid
 * and invalid rows. It previews the valid rows, lists the errors, and sends the valid rows to
 * IslrImportRepository. The two row lists are state shared by the load and import handlers: a load
 * replaces them, and an import reads the valid list as last loaded. The import button is enabled
 * only after a load that produced at least one valid row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using MelsaTro.Tools.Modules.Taxes.Islr;

namespace MelsaTro.Tools.Modules.Taxes.Views
{
    /// <summary>
    /// Lógica de interacción para IslrImportView.xaml
    /// </summary>
    public partial class IslrImportView : UserControl
    {
        private readonly IslrImportRepository _repository = new();
        /// <summary>
        /// Start empty so an import before any load stops at the count check.
        /// </summary>
        private IReadOnlyList<IslrRetentionRow> _validRows = Array.Empty<IslrRetentionRow>();
        private IReadOnlyList<IslrRetentionRow> _invalidRows = Array.Empty<IslrRetentionRow>();

        public IslrImportView()
        {
            InitializeComponent();
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Archivos XML (*.xml)|*.xml|Todos los archivos (*.*)|*.*",
                Title = "Seleccionar archivo XML de retenciones ISLR"
            };

            if (dialog.ShowDialog() == true)
            {
                FilePathTextBox.Text = dialog.FileName;
                // Reuses the load handler so choosing a file previews it at once.
                LoadButton_Click(sender, e);
            }
        }

        private async void LoadButton_Click(object sender, RoutedEventArgs e)
        {
            var path = FilePathTextBox.Text;
            // Checked before touching the UI, so a bad path keeps the previous preview and row
            // lists.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                MessageBox.Show("Debe seleccionar un archivo XML válido.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // Clears the previous result first, so a failed parse leaves an empty preview and
                // a disabled import button instead of stale rows.
                ImportButton.IsEnabled = false;
                PreviewDataGrid.ItemsSource = null;
                ErrorsTextBox.Clear();
                StatusLabel.Text = "Estado:";
                ValidCountTextBlock.Text = string.Empty;
                InvalidCountTextBlock.Text = string.Empty;

                // Parsing runs on the thread pool to keep the window responsive; the fields are
                // assigned there and read back inside the Dispatcher call.
                await Task.Run(() =>
                {
                    var (validRows, invalidRows) = IslrXmlParser.Parse(path);
                    _validRows = validRows;
                    _invalidRows = invalidRows;
                }).ConfigureAwait(false);

                await Dispatcher.InvokeAsync(() =>
                {
                    PreviewDataGrid.ItemsSource = _validRows;
                    ValidCountTextBlock.Text = _validRows.Count.ToString();
                    InvalidCountTextBlock.Text = _invalidRows.Count.ToString();

                    if (_invalidRows.Count > 0)
                    {
                        StatusLabel.Text = "Errores:";
                        var sb = new StringBuilder();
                        foreach (var invalid in _invalidRows)
                        {
                            // LineNumber is the record's position among the file's elements, which
                            // lets the user find the record to correct.
                            sb.AppendLine($"Línea {invalid.LineNumber}: {invalid.Error}");
                        }

                        ErrorsTextBox.Text = sb.ToString();
                    }
                    else
                    {
                        StatusLabel.Text = "Estado:";
                        ErrorsTextBox.Text = "Archivo cargado sin errores de estructura. Listo para importar.";
                    }

                    ImportButton.IsEnabled = _validRows.Count > 0;
                });
            }
            catch (Exception ex)
            {
                // This catch may run off the UI thread, so the dialog is shown through the
                // Dispatcher.
                await Dispatcher.InvokeAsync(() =>
                    MessageBox.Show($"Error leyendo XML: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error));
            }
        }

        private async void ImportButton_Click(object sender, RoutedEventArgs e)
        {
            if (_validRows.Count == 0)
            {
                MessageBox.Show("No hay filas validas para importar.", "Informacion", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                ImportButton.IsEnabled = false;
                // BulkInsertAsync deletes the table's existing rows before inserting, so the table
                // ends up holding only this file's valid rows.
                var inserted = await _repository.BulkInsertAsync(_validRows).ConfigureAwait(false);

                await Dispatcher.InvokeAsync(() =>
                {
                    MessageBox.Show($"Importacion completada. Filas insertadas: {inserted}.", "Informacion", MessageBoxButton.OK, MessageBoxImage.Information);
                    StatusLabel.Text = "Estado:";
                    ErrorsTextBox.Text = $"Importacion completada correctamente. Filas insertadas: {inserted}.";
                    // _validRows is kept after a successful import, so pressing Import again
                    // replaces the table with the same rows.
                    ImportButton.IsEnabled = _validRows.Count > 0;
                });
            }
            catch (Exception ex)
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    MessageBox.Show($"Error importando datos: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    StatusLabel.Text = "Errores:";
                    ErrorsTextBox.Text = ex.Message;
                    // The repository rolls back on failure, so the rows stay importable and the
                    // button is re-enabled for another attempt.
                    ImportButton.IsEnabled = _validRows.Count > 0;
                });
            }
        }
    }
}

/*
 * Modal signature editor: it loads non-blank content into SignatureEditor, and OK stores the
 * editor's XAML in SignatureContent and closes with a true result. If OK is never clicked,
 * SignatureContent stays null.
 */
using System.Windows;

namespace MelsaTro.Tools.Modules.Email.Views
{
    public partial class SimpleSignatureWindow : Window
    {
        public string SignatureContent { get; private set; }

        public SimpleSignatureWindow(string initialContent)
        {
            InitializeComponent();

            if (!string.IsNullOrWhiteSpace(initialContent))
            {
                SignatureEditor.SetXaml(initialContent);
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            SignatureContent = SignatureEditor.GetXaml();
            DialogResult = true;
        }
    }
}

/*
 * Lets the user list, create, edit and delete email sender profiles for the business unit
 * currently selected in the shared HostContext, and reloads the grid whenever that unit changes.
 * Loaded subscribes to the unit-change event and Unloaded removes it. Every reload reads the unit,
 * fetches profiles from the repository and updates the grid and form on the dispatcher. Selecting
 * a row copies that profile into the form and into _currentProfile, which Save reads for the
 * signature it keeps and which the signature dialog replaces with an edited copy. Save and Delete
 * write through the repository and then reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MelsaTro.Tools.Core.Infrastructure;

namespace MelsaTro.Tools.Modules.Email.Views
{
    public partial class EmailSenderProfilesView : UserControl
    {
        /// <summary>
        /// Created by the view itself, so each instance of this view has its own repository object.
        /// </summary>
        private readonly IEmailSenderProfileRepository _repository = new EmailSenderProfileRepository();
        /// <summary>
        /// Replaced as a whole on each reload and bound as the grid's ItemsSource; nothing here
        /// changes it in place.
        /// </summary>
        private List<EmailSenderProfile> _currentProfiles = new List<EmailSenderProfile>();
        /// <summary>
        /// The profile last loaded into the form, or null after ClearForm. SaveButton_Click takes
        /// the signature from it, and EditSignatureButton_Click swaps it for a copy that holds the
        /// edited signature.
        /// </summary>
        private EmailSenderProfile _currentProfile;

        public EmailSenderProfilesView()
        {
            InitializeComponent();

            Loaded += EmailSenderProfilesView_Loaded;
            Unloaded += EmailSenderProfilesView_Unloaded;
        }

        private void EmailSenderProfilesView_Unloaded(object sender, RoutedEventArgs e)
        {
            // Removes the subscription so the shared HostContext does not keep this view alive
            // after unload; Loaded adds it again.
            HostContext.Instance.CurrentUneChanged -= HostContext_CurrentUneChanged;
        }

        private async void EmailSenderProfilesView_Loaded(object sender, RoutedEventArgs e)
        {
            // Paired with the removal in Unloaded, so a view that is unloaded and then loaded
            // again holds one subscription, not two.
            HostContext.Instance.CurrentUneChanged += HostContext_CurrentUneChanged;
            await ReloadShowingErrorsAsync();
        }

        private async void HostContext_CurrentUneChanged(object sender, EventArgs e)
        {
            // The business-unit change can be raised off the UI thread, so the reload runs through
            // the dispatcher, which also shows its errors.
            await Dispatcher.InvokeAsync(ReloadShowingErrorsAsync).Task.ConfigureAwait(false);
        }

        /// <summary>
        /// Called on the UI thread; without ConfigureAwait(false) the catch runs there too.
        /// </summary>
        private async Task ReloadShowingErrorsAsync()
        {
            try
            {
                await ReloadAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error cargando perfiles: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async Task ReloadAsync()
        {
            // Unit id and name are read once, before the await, so the label and the fetched list
            // describe the same unit. A null id means no unit and is shown as Global.
            var uneId = HostContext.Instance.CurrentUneId;
            var uneName = HostContext.Instance.CurrentUneName;

            // ConfigureAwait(false) lets the rest of this method run on a pool thread, so every
            // control update below goes through the dispatcher.
            var profiles = await _repository.GetProfilesAsync(uneId).ConfigureAwait(false);
            var list = profiles.ToList();

            await Dispatcher.InvokeAsync(() =>
            {
                // For example, a unit named Ventas with id 3 is shown as "Ventas (Id=3)".
                CurrentUneTextBlock.Text = uneId.HasValue
                    ? $"{uneName} (Id={uneId.Value})"
                    : "Global";

                _currentProfiles = list;
                ProfilesDataGrid.ItemsSource = _currentProfiles;
                ProfilesDataGrid.Items.Refresh();

                if (_currentProfiles.Count > 0)
                {
                    // Selecting the first row normally raises SelectionChanged, which loads that
                    // profile into the form and resets _currentProfile. An empty list clears the
                    // form instead, so no stale profile is left behind for Save.
                    ProfilesDataGrid.SelectedIndex = 0;
                }
                else
                {
                    ClearForm();
                }
            });
        }

        private void ProfilesDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Rows that are not profiles are ignored, and so is a cleared (null) selection, so the
            // form keeps its last content.
            if (ProfilesDataGrid.SelectedItem is EmailSenderProfile profile)
            {
                LoadProfileToForm(profile);
            }
        }

        private void LoadProfileToForm(EmailSenderProfile profile)
        {
            _currentProfile = profile;

            IdTextBox.Text = profile.Id;
            DisplayNameTextBox.Text = profile.DisplayName;
            FromAddressTextBox.Text = profile.FromAddress;
            // A null display name is shown as empty text, and SaveButton_Click turns empty text
            // back into null.
            FromDisplayNameTextBox.Text = profile.FromDisplayName ?? string.Empty;
            IsDefaultCheckBox.IsChecked = profile.IsDefault;
            IsActiveCheckBox.IsChecked = profile.IsActive;
            // A profile without a unit id is global, so this box is checked only when UneId is
            // null.
            IsGlobalCheckBox.IsChecked = !profile.UneId.HasValue;

            SignatureSummaryTextBlock.Text = string.IsNullOrWhiteSpace(profile.SignatureContent)
                ? "(Sin firma)"
                : "Firma definida";
        }

        private void ClearForm()
        {
            _currentProfile = null;
            IdTextBox.Text = string.Empty;
            DisplayNameTextBox.Text = string.Empty;
            FromAddressTextBox.Text = string.Empty;
            FromDisplayNameTextBox.Text = string.Empty;
            IsDefaultCheckBox.IsChecked = false;
            // A new form starts active, not default, and tied to the current unit rather than
            // global.
            IsActiveCheckBox.IsChecked = true;
            IsGlobalCheckBox.IsChecked = false;
            SignatureSummaryTextBlock.Text = string.Empty;
        }

        private void NewButton_Click(object sender, RoutedEventArgs e)
        {
            ClearForm();
            // Leaving Id blank makes Save generate a new id, so a new profile needs only a name
            // and an address.
            IdTextBox.Focus();
        }

        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var uneId = HostContext.Instance.CurrentUneId;
                // Each text field is trimmed before validation, and a null field is treated as
                // empty.
                var id = (IdTextBox.Text ?? string.Empty).Trim();
                var displayName = (DisplayNameTextBox.Text ?? string.Empty).Trim();
                var fromAddress = (FromAddressTextBox.Text ?? string.Empty).Trim();
                var fromDisplayName = (FromDisplayNameTextBox.Text ?? string.Empty).Trim();
                var isDefault = IsDefaultCheckBox.IsChecked == true;
                // An indeterminate (null) active box counts as active, while the default and
                // global boxes need a clear check.
                var isActive = IsActiveCheckBox.IsChecked != false;
                var isGlobal = IsGlobalCheckBox.IsChecked == true;

                // Name and From address are required; Id and From display name may be blank.
                if (string.IsNullOrWhiteSpace(displayName))
                {
                    MessageBox.Show("El nombre visible es obligatorio.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (string.IsNullOrWhiteSpace(fromAddress))
                {
                    MessageBox.Show("El correo (From) es obligatorio.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Preservar firma existente
                var existingSignature = _currentProfile?.SignatureContent;

                // A blank Id gets a new GUID in "N" format, 32 hex digits without hyphens, and a
                // typed Id is kept as entered. UneId is null for a global profile; otherwise it is
                // the current unit id, which is itself null when no unit is selected.
                var profile = new EmailSenderProfile
                {
                    Id = string.IsNullOrWhiteSpace(id) ? Guid.NewGuid().ToString("N") : id,
                    DisplayName = displayName,
                    FromAddress = fromAddress,
                    FromDisplayName = string.IsNullOrWhiteSpace(fromDisplayName) ? null : fromDisplayName,
                    SignatureContent = existingSignature,
                    IsDefault = isDefault,
                    IsActive = isActive,
                    UneId = isGlobal ? null : uneId
                };

                await _repository.SaveAsync(profile);
                // The reload rebuilds the grid and selects its first row, so the form then shows
                // that row and not necessarily the profile just saved.
                await ReloadAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error guardando perfil: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // Acts on the grid's selected row, not on _currentProfile, so after New clears the
            // form the highlighted row is still the one deleted.
            if (!(ProfilesDataGrid.SelectedItem is EmailSenderProfile profile))
                return;

            // The confirmation comes before the try, so answering No leaves without touching the
            // repository.
            if (MessageBox.Show($"¿Seguro que desea eliminar el perfil '{profile.DisplayName}'?",
                    "Confirmar", MessageBoxButton.YesNo, MessageBoxImage.Question)
                != MessageBoxResult.Yes)
                return;

            try
            {
                await _repository.DeleteAsync(profile.Id);
                await ReloadAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error eliminando perfil: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void EditSignatureButton_Click(object sender, RoutedEventArgs e)
        {
            // The dialog opens with the current signature, or with empty text when no profile is
            // loaded.
            var window = new SimpleSignatureWindow(_currentProfile?.SignatureContent ?? string.Empty);
            window.Owner = Window.GetWindow(this);

            if (window.ShowDialog() == true)
            {
                // A null result from the dialog is stored as an empty string.
                var newSignature = window.SignatureContent ?? string.Empty;
                // Actualizar el perfil actual en memoria
                if (_currentProfile != null)
                {
                    // A new copy is built instead of changing the object, so the profile held in
                    // the grid list keeps its old signature. The new one reaches the repository
                    // only when Save reads _currentProfile.
                    _currentProfile = new EmailSenderProfile
                    {
                        Id = _currentProfile.Id,
                        DisplayName = _currentProfile.DisplayName,
                        FromAddress = _currentProfile.FromAddress,
                        FromDisplayName = _currentProfile.FromDisplayName,
                        SignatureContent = newSignature,
                        IsDefault = _currentProfile.IsDefault,
                        IsActive = _currentProfile.IsActive,
                        UneId = _currentProfile.UneId
                    };
                }
                else
                {
                    // With no profile loaded, this placeholder holds only the signature, so a
                    // later Save of a new profile keeps it; every other field comes from the form.
                    _currentProfile = new EmailSenderProfile { SignatureContent = newSignature };
                }
                SignatureSummaryTextBlock.Text = string.IsNullOrWhiteSpace(newSignature)
                    ? "(Sin firma)"
                    : "Firma definida";
            }
        }
    }
}

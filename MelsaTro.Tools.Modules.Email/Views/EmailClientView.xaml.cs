/*
 * Lets a user write an HTML email and send it over SMTP, one message per recipient, using settings
 * from the TOOLS.EMAIL config section. Recipients are either typed by hand or fetched by group
 * from a stored procedure for the current HostContext UNE. On Loaded the view reads SMTP config,
 * then loads sender profiles. A UNE change reloads profiles and then rebuilds the recipient list.
 * Send checks config, recipients, subject and body, asks for confirmation and sends each address
 * separately, logging to a local file and AppLogRepository. The fields filled by LoadConfigAsync
 * and ApplySenderProfile are what SendButton_Click later reads.
 */
using System.Net.Mail;
using MelsaTro.Tools.Core.Infrastructure;
using MelsaTro.Tools.Core.Configuration;
using MelsaTro.Tools.Core.Logging;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MelsaTro.Tools.Modules.Email.Views
{
    public partial class EmailClientView : UserControl
    {
        // Configuration section name
        private const string Section = "TOOLS.EMAIL";
        /// <summary>
        /// Event id that AppendLogAsync uses when a caller passes 0.
        /// </summary>
        private const int EventIdBase = 8000;
        /// <summary>
        /// SMTP settings from LoadConfigAsync; they keep these defaults until it runs, so sending
        /// before Loaded fails the port check.
        /// </summary>
        private string _server = string.Empty;
        private int _port = 0;
        private string _user = string.Empty;
        /// <summary>
        /// Used only when _requiresAuth is true; a blank value then aborts the send.
        /// </summary>
        private string _passwordFromConfig = string.Empty;
        private bool _useSsl = false;
        private bool _requiresAuth = false;
        /// <summary>
        /// Active sender address and name, taken from the applied profile or, when the UNE has no
        /// profiles, from the config copies below.
        /// </summary>
        private string _fromAddressText = string.Empty;
        private string? _fromDisplayName;
        /// <summary>
        /// Config values kept apart so LoadSenderProfilesAsync can restore them after a profile has
        /// overwritten the active fields.
        /// </summary>
        private string _configFromAddress = string.Empty;
        private string? _configFromDisplayName;
        /// <summary>
        /// Replaced only by a positive SmtpBatchSize value, so Chunk never gets zero or a negative
        /// size from here.
        /// </summary>
        private int _batchSize = 100;
        /// <summary>
        /// Null until a file is picked; whether it exists is checked again for each message.
        /// </summary>
        private string? _attachmentPath;
        /// <summary>
        /// Set by ApplySenderProfile and cleared when the current UNE has no profiles.
        /// </summary>
        private EmailSenderProfile? _currentSenderProfile;
        private readonly IEmailSenderProfileRepository _senderProfileRepository = new EmailSenderProfileRepository();
        /// <summary>
        /// Replaced as a whole on each profile load and bound as the combo box ItemsSource.
        /// </summary>
        private List<EmailSenderProfile> _senderProfiles = new();
        // Groups behind a manual list that a UNE change built; null when the user made the list.
        private List<RecipientGroup>? _manualListGroups;

        public EmailClientView()
        {
            InitializeComponent();
            // Subscribing to HostContext in Loaded pairs with the removal in Unloaded, so a view
            // that is loaded again is not subscribed twice.
            Loaded += EmailClientView_Loaded;
            Unloaded += EmailClientView_Unloaded;
        }

        private void EmailClientView_Unloaded(object? sender, RoutedEventArgs e)
        {
            // Detaches from the HostContext singleton, which would otherwise keep this view
            // referenced; Loaded attaches it again.
            HostContext.Instance.CurrentUneChanged -= HostContext_CurrentUneChanged;
        }

        private void HostContext_CurrentUneChanged(object? sender, EventArgs e)
        {
            // The reload is queued on the dispatcher because the handlers touch UI controls;
            // profiles load before recipients, and a failed profile load still reloads them.
            Dispatcher.InvokeAsync(async () =>
            {
                // Any profile error is shown to the user but does not stop the recipient reload
                // below.
                try
                {
                    await LoadSenderProfilesAsync();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error cargando perfiles de remitente: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                // Errors inside the reload are caught and logged there, so nothing escapes this
                // async lambda.
                await ReloadRecipientsIfNeeded();
            });
        }

        /// <summary>
        /// Rebuilds the recipient list for the newly selected UNE from the ticked groups and turns
        /// it into a manual list, so the later send uses this snapshot instead of querying again.
        /// A later UNE change rebuilds it from the same groups.
        /// </summary>
        private async Task ReloadRecipientsIfNeeded()
        {
            try
            {
                // If manual recipients flag is set by the user, skip automatic reload
                if (ManualRecipientsCheckBox.IsChecked == true && _manualListGroups == null) return;

                // When _manualListGroups is set this is the same list object, so any group added
                // below is also added to the stored list.
                var options = _manualListGroups ?? new List<RecipientGroup>();
                if (OwnersCheckBox.IsChecked == true) options.Add(RecipientGroup.Owners);
                if (TenantsCheckBox.IsChecked == true) options.Add(RecipientGroup.Tenants);
                if (ParkingCheckBox.IsChecked == true) options.Add(RecipientGroup.Parking);
                if (CommonAreasCheckBox.IsChecked == true) options.Add(RecipientGroup.CommonAreas);
                if (AllCommunityCheckBox.IsChecked == true) options.Add(RecipientGroup.AllCommunity);

                // For example, with no ticked groups and no stored groups, the text box keeps
                // whatever it held.
                if (options.Count == 0) return; // nothing to reload

                var recipients = new List<string>();
                foreach (var g in options)
                {
                    // Groups are queried one after another. An exception from any group ends the
                    // reload in the catch below, leaving the text box unchanged.
                    var emails = await FetchEmailsForGroupAsync(g.ToString()).ConfigureAwait(false);
                    recipients.AddRange(emails);
                }

                var previewUnique = string.Join("; ", recipients.Distinct(StringComparer.OrdinalIgnoreCase));

                // Update UI on dispatcher
                await Dispatcher.InvokeAsync(() =>
                {
                    ManualRecipientsTextBox.Text = previewUnique;
                    ManualRecipientsTextBox.Visibility = Visibility.Visible;
                    // mark resulting list as consolidated -> flip checkbox to manual
                    ManualRecipientsCheckBox.IsChecked = true;
                    _manualListGroups = options;
                });
            }
            catch (Exception ex)
            {
                await AppendLogAsync("Error reloading recipients on UNE change: " + ex.Message, "Error", 8020).ConfigureAwait(false);
            }
        }


        /// <summary>
        /// Handles errors from both loads here, because an async void handler has no caller that
        /// could observe them.
        /// </summary>
        private async void EmailClientView_Loaded(object? sender, RoutedEventArgs e)
        {
            // Subscribe to HostContext changes so we can react when UNE changes
            HostContext.Instance.CurrentUneChanged += HostContext_CurrentUneChanged;
            try
            {
                 // Config loads first so _configFromAddress is set before LoadSenderProfilesAsync
                 // may fall back to it. A config failure skips the profile load.
                 await LoadConfigAsync();
                await LoadSenderProfilesAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error cargando configuración SMTP: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async Task LoadConfigAsync()
        {
            // Each key is read in turn from the same section. A missing server becomes empty and
            // is rejected at send time.
            _server = await GlobalConfigRepository.GetValueAsync("SmtpServer", Section) ?? string.Empty;
            // A missing port falls back to "587". A non-numeric value makes TryParse below set
            // _port to 0, which SendButton_Click refuses.
            var portValue = await GlobalConfigRepository.GetValueAsync("SmtpPort", Section) ?? "587";
            _user = await GlobalConfigRepository.GetValueAsync("SmtpUser", Section) ?? string.Empty;
            // Fills both the active sender and its config copy.
            _fromAddressText = _configFromAddress = await GlobalConfigRepository.GetValueAsync("SmtpFrom", Section) ?? string.Empty;
            _fromDisplayName = _configFromDisplayName = await GlobalConfigRepository.GetValueAsync("SmtpFromDisplayName", Section);
            int.TryParse(portValue, out _port);

            var useSsl = await GlobalConfigRepository.GetValueAsync("SmtpUseSsl", Section);
            var requiresAuth = await GlobalConfigRepository.GetValueAsync("SmtpRequiresAuth", Section);
            var pwd = await GlobalConfigRepository.GetValueAsync("SmtpPwd", Section);
            // Only the text "True", in any letter case, turns SSL or auth on. Missing or other
            // values mean false.
            _useSsl = string.Equals(useSsl, "True", StringComparison.OrdinalIgnoreCase);
            _requiresAuth = string.Equals(requiresAuth, "True", StringComparison.OrdinalIgnoreCase);
            _passwordFromConfig = pwd ?? string.Empty;
            // load batch size from config
            var batchValue = await GlobalConfigRepository.GetValueAsync("SmtpBatchSize", Section);
            // Values such as "0", "-5" or "abc" keep the current _batchSize.
            if (!string.IsNullOrWhiteSpace(batchValue) && int.TryParse(batchValue, out var bs) && bs > 0)
            {
                _batchSize = bs;
            }
        }

        private async Task LoadSenderProfilesAsync()
        {
            var idUne = HostContext.Instance.CurrentUneId;
            // The await may resume off the UI thread, which is why the control updates below go
            // through the dispatcher.
            var profiles = (await _senderProfileRepository.GetProfilesAsync(idUne).ConfigureAwait(false)).ToList();
            _senderProfiles = profiles;

            await Dispatcher.InvokeAsync(() =>
            {
                SenderProfilesComboBox.ItemsSource = _senderProfiles;
                // The default profile is preferred, else the first. For example, [A, B(default)]
                // picks B, and [A, B] picks A.
                var selected = _senderProfiles.FirstOrDefault(p => p.IsDefault) ?? _senderProfiles.FirstOrDefault();
                if (selected != null)
                {
                    SenderProfilesComboBox.SelectedItem = selected;
                    ApplySenderProfile(selected);
                }
                else
                {
                    // With no profiles, the sender falls back to the SmtpFrom and display name
                    // values read from config.
                    _currentSenderProfile = null;
                    SenderProfilesComboBox.SelectedItem = null;
                    _fromAddressText = _configFromAddress;
                    _fromDisplayName = _configFromDisplayName;
                    if (!string.IsNullOrWhiteSpace(_fromAddressText))
                    {
                        // Shows "Name <address>" when a display name exists, else just the
                        // address.
                        FromTextBlock.Text = string.IsNullOrWhiteSpace(_fromDisplayName)
                            ? _fromAddressText
                            : _fromDisplayName + " <" + _fromAddressText + ">";
                    }
                    else
                    {
                        FromTextBlock.Text = string.Empty;
                    }
                }
            });
        }

        private void ApplySenderProfile(EmailSenderProfile profile)
        {
            _currentSenderProfile = profile;
            // These two fields are what SendButton_Click builds the From address from.
            _fromAddressText = profile.FromAddress;
            _fromDisplayName = profile.FromDisplayName;

            if (!string.IsNullOrWhiteSpace(profile.FromDisplayName))
            {
                FromTextBlock.Text = profile.FromDisplayName + " <" + profile.FromAddress + ">";
            }
            else
            {
                FromTextBlock.Text = profile.FromAddress;
            }

            // The signature is inserted only into an empty body, so switching profiles never
            // overwrites text the user has typed.
            if (string.IsNullOrWhiteSpace(BodyEditor.GetPlainText()) &&
                !string.IsNullOrWhiteSpace(profile.SignatureContent))
            {
                BodyEditor.SetXaml(profile.SignatureContent);
            }
        }

        private void SenderProfilesComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SenderProfilesComboBox.SelectedItem is EmailSenderProfile profile)
            {
                ApplySenderProfile(profile);
            }
        }

        private void BrowseAttachmentButton_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Title = "Seleccionar archivo adjunto" };
            if (dlg.ShowDialog() == true)
            {
                // Only the full path is kept; the text block shows just the file name.
                _attachmentPath = dlg.FileName;
                AttachmentTextBlock.Text = Path.GetFileName(dlg.FileName);
            }
        }

        private async void SendButton_Click(object sender, RoutedEventArgs e)
        {
            // Both buttons stay disabled for the whole run. The finally block enables them again
            // on every return path, including the early validation returns.
            SendButton.IsEnabled = false;
            BrowseAttachmentButton.IsEnabled = false;

            try
            {
                // Config is checked in this order: port, then server, then sender address. The
                // first failure stops the send before any recipient lookup.
                if (_port <= 0)
                {
                    MessageBox.Show("Configuración SMTP inválida (puerto).", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                if (string.IsNullOrWhiteSpace(_server))
                {
                    MessageBox.Show("Configuración SMTP inválida (servidor).", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                if (string.IsNullOrWhiteSpace(_fromAddressText))
                {
                    MessageBox.Show("Debe seleccionar un perfil de remitente válido o configurar SmtpFrom.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Already trimmed and deduped by GetRecipientsAsync; group lookups may throw into
                // the outer catch.
                var recipients = await GetRecipientsAsync();
                MailAddress? fromAddress;
                if (recipients.Count == 0)
                {
                    MessageBox.Show("Debe seleccionar al menos un grupo de destinatarios o especificar correos manualmente.", "Sin destinatarios", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Validate recipient addresses and separate invalid ones
                var invalid = new List<string>();
                var validRecipients = new List<string>();
                foreach (var r in recipients)
                {
                    try
                    {
                        var mailTest = new MailAddress(r);
                        validRecipients.Add(mailTest.Address);
                    }
                    catch
                    {
                        invalid.Add(r);
                    }
                }

                // A single invalid address aborts the whole send before anything is sent, listing
                // every bad entry.
                if (invalid.Count > 0)
                {
                    var invalidForUser = new StringBuilder();
                    invalidForUser.AppendLine("Se encontraron direcciones de correo inválidas:");
                    foreach (var iv in invalid) invalidForUser.AppendLine(" - " + iv);
                    invalidForUser.AppendLine();
                    invalidForUser.AppendLine("Corrija o elimine estas direcciones antes de enviar.");
                    MessageBox.Show(invalidForUser.ToString(), "Direcciones inválidas", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Validate subject and body presence
                var subject = SubjectTextBox.Text ?? string.Empty;
                if (string.IsNullOrWhiteSpace(subject))
                {
                    MessageBox.Show("El asunto no puede estar vacío.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // The body is checked as plain text even though it is sent as HTML, so a body with
                // only formatting counts as empty.
                if (string.IsNullOrWhiteSpace(BodyEditor.GetPlainText()))
                {
                    MessageBox.Show("El cuerpo del correo no puede estar vacío.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Build confirmation summary and ask the user
                string groupSummary;
                // Manual mode wins, then All community; otherwise the ticked checkbox labels are
                // joined.
                if (ManualRecipientsCheckBox.IsChecked == true)
                {
                    groupSummary = $"Especificado manualmente ({validRecipients.Count} direcciones)";
                }
                else if (AllCommunityCheckBox.IsChecked == true)
                {
                    groupSummary = "Toda la comunidad";
                }
                else
                {
                    var opts = new List<string>();
                    if (OwnersCheckBox.IsChecked == true) opts.Add(OwnersCheckBox.Content.ToString()!);
                    if (TenantsCheckBox.IsChecked == true) opts.Add(TenantsCheckBox.Content.ToString()!);
                    if (ParkingCheckBox.IsChecked == true) opts.Add(ParkingCheckBox.Content.ToString()!);
                    if (CommonAreasCheckBox.IsChecked == true) opts.Add(CommonAreasCheckBox.Content.ToString()!);
                    groupSummary = opts.Count == 0 ? "(sin selección específica)" : string.Join(", ", opts);
                }

                var confirmMsg = new StringBuilder();
                confirmMsg.AppendLine("Resumen de envío:");
                confirmMsg.AppendLine($"Asunto: {subject}");
                confirmMsg.AppendLine($"Seleccion: {groupSummary}");
                confirmMsg.AppendLine($"Total destinatarios: {validRecipients.Count}");
                confirmMsg.AppendLine($"Adjunto: {(string.IsNullOrEmpty(_attachmentPath) ? "(ninguno)" : Path.GetFileName(_attachmentPath))}");
                confirmMsg.AppendLine();
                confirmMsg.AppendLine("¿Desea continuar con el envío?");

                var res = MessageBox.Show(confirmMsg.ToString(), "Confirmar envío", MessageBoxButton.YesNo, MessageBoxImage.Question);
                // Any answer other than Yes cancels, with event 8099 logged.
                if (res != MessageBoxResult.Yes)
                {
                    await AppendLogAsync("Send cancelled by user via confirmation dialog", "Information", 8099);
                    return;
                }

                // Built only after confirmation. A malformed sender address throws here and is
                // reported by the outer catch.
                fromAddress = string.IsNullOrWhiteSpace(_fromDisplayName)
                    ? new MailAddress(_fromAddressText)
                    : new MailAddress(_fromAddressText, _fromDisplayName);
                recipients = validRecipients;

                // prepare batches
                var batches = Chunk(recipients, _batchSize).ToList();

                // Start detailed logging about the send operation
                await AppendLogAsync($"Attempt send | Subject: {subject} | TotalRecipients: {recipients.Count} | Batches: {batches.Count} | BatchSize: {_batchSize} | Attachment: {(_attachmentPath != null ? Path.GetFileName(_attachmentPath) : "none")} | From: {_fromAddressText} | User: {_user}", "Information", 8001);

                // One client is reused for every message and disposed when the run ends.
                using (var client = new SmtpClient(_server, _port))
                {
                    client.EnableSsl = _useSsl;

                    // prepare HTML from editor
                    var bodyHtml = BodyEditor.GetHtml();

                    // Credentials if required
                    if (_requiresAuth)
                    {
                        // use pwd from config
                        string? pass = !string.IsNullOrWhiteSpace(_passwordFromConfig) ? _passwordFromConfig : null;
                        if (!string.IsNullOrWhiteSpace(pass))
                            client.Credentials = new NetworkCredential(_user, pass);
                        else
                        {
                            MessageBox.Show("La configuración SMTP requiere autenticación pero no hay contraseña disponible.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            await AppendLogAsync("Abort send: missing SMTP password in configuration", "Error", 8002);
                            return;
                        }
                    }

                    // send batches
                    int batchIndex = 0;
                    int failed = 0;
                    // A failure on one address is logged and counted; the loop moves on to the next
                    // address, and the final message box tells how many failed.
                    foreach (var batch in batches)
                    {
                        batchIndex++;
                        foreach (var email in batch)
                        {
                            try
                            {
                                // A new message per address means recipients never see each other.
                                // Disposing the message releases its attachment file.
                                using (var message = new MailMessage())
                                {
                                    message.From = fromAddress;
                                    message.To.Add(email);
                                    message.Subject = subject;
                                    message.Body = bodyHtml;
                                    message.IsBodyHtml = true;

                                    // Checked per message, so if the file disappears mid-run,
                                    // later messages go out without it.
                                    if (!string.IsNullOrEmpty(_attachmentPath) && File.Exists(_attachmentPath))
                                    {
                                        message.Attachments.Add(new Attachment(_attachmentPath));
                                    }

                                    await AppendLogAsync($"Sending batch {batchIndex}/{batches.Count} to {email}", "Information", 8003);
                                    await client.SendMailAsync(message);
                                    await AppendLogAsync($"Mail to {email} sent successfully (batch {batchIndex})", "Information", 8004);
                                }
                            }
                            catch (Exception sendEx)
                            {
                                // A failure on one address is counted here, and the loop continues
                                // with the next address.
                                failed++;
                                await AppendLogAsync($"Mail to {email} failed (batch {batchIndex}): {sendEx}", "Error", 8005);
                                // continue with next address
                            }
                        }
                    }

                    // For example, 3 failures among 50 recipients report "3 de 50".
                    MessageBox.Show(failed == 0
                        ? "Proceso de envío finalizado. Revisa el log para detalles."
                        : $"Proceso de envío finalizado con {failed} de {recipients.Count} envíos fallidos. Revisa el log para detalles.",
                        "Información", MessageBoxButton.OK, MessageBoxImage.Information);
                    await AppendLogAsync("Send process completed", "Information", 8006);
                }
            }
            catch (Exception ex)
            {
                // Catches errors outside the per-address loop, such as lookup, sender or client
                // setup failures.
                MessageBox.Show("Error enviando correo: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                await AppendLogAsync($"Send failed: {ex}", "Error", 8007);
            }
            finally
            {
                SendButton.IsEnabled = true;
                BrowseAttachmentButton.IsEnabled = true;
            }
        }

        private void ManualRecipientsCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // when manual recipients selected, allow typing manual list and disable group checkboxes
            OwnersCheckBox.IsChecked = false;
            TenantsCheckBox.IsChecked = false;
            ParkingCheckBox.IsChecked = false;
            CommonAreasCheckBox.IsChecked = false;
            AllCommunityCheckBox.IsChecked = false;

            OwnersCheckBox.IsEnabled = false;
            TenantsCheckBox.IsEnabled = false;
            ParkingCheckBox.IsEnabled = false;
            CommonAreasCheckBox.IsEnabled = false;
            AllCommunityCheckBox.IsEnabled = false;

            ManualRecipientsTextBox.Visibility = Visibility.Visible;
        }

        private void ManualRecipientsCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            // Clearing the stored groups means the next UNE change rebuilds only from ticked
            // boxes. Those are re-enabled but not re-ticked.
            _manualListGroups = null;
            OwnersCheckBox.IsEnabled = true;
            TenantsCheckBox.IsEnabled = true;
            ParkingCheckBox.IsEnabled = true;
            CommonAreasCheckBox.IsEnabled = true;
            AllCommunityCheckBox.IsEnabled = true;

            ManualRecipientsTextBox.Visibility = Visibility.Collapsed;
        }

        private void AllCommunityCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // when all community selected => clear the individual groups
            OwnersCheckBox.IsChecked = false;
            TenantsCheckBox.IsChecked = false;
            ParkingCheckBox.IsChecked = false;
            CommonAreasCheckBox.IsChecked = false;
        }

        private void AllCommunityCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            // when unchecked, do nothing (user may choose other groups)
        }

        private void GroupCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // if a group is checked, ensure 'All community' is not checked
            if (AllCommunityCheckBox.IsChecked == true)
            {
                // Unticking All community here does not untick the group that was just ticked.
                AllCommunityCheckBox.IsChecked = false;
            }
        }

        private void GroupCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
        }

        private async Task<List<string>> GetRecipientsAsync()
        {
            var recipients = new List<string>();

            // The manual list replaces group lookup entirely, even if group boxes are somehow
            // ticked.
            if (ManualRecipientsCheckBox.IsChecked == true)
            {
                var list = (ManualRecipientsTextBox.Text ?? string.Empty).Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => p.Trim())
                    .Where(p => !string.IsNullOrWhiteSpace(p));
                recipients.AddRange(list);
            }
            else
            {
                // Determine which groups are selected
                var options = new List<RecipientGroup>();
                if (OwnersCheckBox.IsChecked == true) options.Add(RecipientGroup.Owners);
                if (TenantsCheckBox.IsChecked == true) options.Add(RecipientGroup.Tenants);
                if (ParkingCheckBox.IsChecked == true) options.Add(RecipientGroup.Parking);
                if (CommonAreasCheckBox.IsChecked == true) options.Add(RecipientGroup.CommonAreas);
                if (AllCommunityCheckBox.IsChecked == true) options.Add(RecipientGroup.AllCommunity);

                foreach (var g in options)
                {
                    // Groups are queried in sequence. An exception propagates to SendButton_Click
                    // and ends the send.
                    var emails = await FetchEmailsForGroupAsync(g.ToString()).ConfigureAwait(false);
                    recipients.AddRange(emails);
                }
            }

            // Normalize, dedupe, remove empties, return list
            return recipients
                .Select(e => e.Trim())
                .Where(e => !string.IsNullOrWhiteSpace(e))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private async Task<IEnumerable<string>> FetchEmailsForGroupAsync(string groupType)
        {
            var results = new List<string>();
            // The config read is outside the try, so its errors reach the caller without being
            // logged here. A missing value falls back to usp_GetEmailRecipients.
            var spNameValue = await GlobalConfigRepository.GetValueAsync("SmtpRecipientsStoredProcedure", Section);
            var spName = spNameValue ?? "usp_GetEmailRecipients";
            try
            {
                var cs = GlobalConfigRepository.ConnectionString;
                // A blank connection string gives an empty result with a warning rather than an
                // exception, so that group simply adds no recipients.
                if (string.IsNullOrWhiteSpace(cs))
                {
                    await AppendLogAsync("FetchEmailsForGroupAsync: connection string is not configured.", "Warning", 8011).ConfigureAwait(false);
                    return Array.Empty<string>();
                }
                await using var conn = new SqlConnection(cs);
                await conn.OpenAsync().ConfigureAwait(false);
                await using var cmd = conn.CreateCommand();
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = spName;

                // The group name arrives as the enum member name, e.g. "Owners" or "AllCommunity".
                cmd.Parameters.AddWithValue("@Type", groupType);

                // Always use the current host UNE (single-UNE per application instance)
                var idUne = HostContext.Instance.CurrentUneId;
                // With no current UNE, the procedure receives DBNull for @IdUNE.
                if (idUne != null)
                    cmd.Parameters.AddWithValue("@IdUNE", idUne.Value);
                else
                    cmd.Parameters.AddWithValue("@IdUNE", DBNull.Value);

                await using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                while (await reader.ReadAsync().ConfigureAwait(false))
                {
                    // first column holds the email address(es)
                    if (!reader.IsDBNull(0))
                    {
                        // Only column 0 is read; NULL and blank cells are skipped.
                        var val = reader.GetString(0);
                        if (!string.IsNullOrWhiteSpace(val))
                            results.Add(val);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and rethrown, so the caller never takes part of the list for all
                // of it.
                await AppendLogAsync("Error fetching recipients for type " + groupType + ": " + ex.Message, "Error", 8010).ConfigureAwait(false);
                throw;
            }

            // Normalize: split by separators, trim, dedupe case-insensitively
            return results
                .SelectMany(r => r.Split(new[] { ';', ',', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
                .Select(s => s.Trim())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Writes to two sinks, each in its own try, so a failure in one still lets the other run
        /// and no logging error reaches the caller.
        /// </summary>
        private static async Task AppendLogAsync(string text, string level = "Information", int eventId = 0)
        {
            // Best-effort file log first (write immediately), then DB log attempt.
            try
            {
                // The log folder under the user's ApplicationData is created on every call, which
                // does nothing when it already exists.
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MelsaTro.Tools", "Logs");
                Directory.CreateDirectory(folder);
                var logPath = Path.Combine(folder, "email.log");
                // Timestamps use local time.
                var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] {text}{Environment.NewLine}";
                await File.AppendAllTextAsync(logPath, line).ConfigureAwait(false);
            }
            catch { /* ignore file logging errors */ }

            try
            {
                // A caller passing 0 gets event 8000. Level defaults to Information when blank.
                var evt = eventId == 0 ? EventIdBase : eventId; // default event id
                var lvl = string.IsNullOrWhiteSpace(level) ? "Information" : level;
                await AppLogRepository.WriteAsync(evt, lvl, text).ConfigureAwait(false);
            }
            catch { /* ignore DB logging errors */ }
        }

        // Enum recipient grouping used to keep semantics explicit
        private enum RecipientGroup
        {
            Owners,
            Tenants,
            Parking,
            CommonAreas,
            AllCommunity
        }

        /// <summary>
        /// A lazy iterator: batches are built as the caller enumerates. A size of zero or less
        /// yields no batches at all.
        /// </summary>
        private static IEnumerable<List<T>> Chunk<T>(IEnumerable<T> source, int size)
        {
            if (size <= 0) yield break;
            var list = new List<T>(size);
            foreach (var item in source)
            {
                list.Add(item);
                if (list.Count == size)
                {
                    yield return list;
                    // A fresh list follows each yield so a batch already handed out is not changed
                    // by later items.
                    list = new List<T>(size);
                }
            }
            // The last, shorter batch is returned when the count isn't a multiple of size, e.g. 50
            // of 250 at size 100.
            if (list.Count > 0) yield return list;
        }
    }
}

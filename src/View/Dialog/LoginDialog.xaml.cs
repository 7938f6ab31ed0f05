/*
 * A WPF sign-in window that moves through three views: choosing a provider, waiting on Google
 * OAuth, and entering a phone number. The auth service does the actual sign-in and then reports
 * through NeedsPhone whether a phone number is still required. If it is, the dialog lists
 * countries, preselects one from the machine's region, and enables submit only when the digit
 * count matches that country's expected length. One CancellationTokenSource is shared by the
 * Google flow and the cancel and close buttons, so either button aborts a pending authorization.
 * IsLoginSuccessful and a true DialogResult are set only through CompleteSuccessfulLogin.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using WinMemoryCleaner.UltimateAdmin;
using WinMemoryCleaner.UltimateAdmin.Models;


namespace WinMemoryCleaner.View.Dialog
{
    public partial class LoginDialog : Window
    {
        private readonly IAuthService _authService;
        /// <summary>
        /// Null until the first Google attempt, which is why the button handlers cancel it through
        /// a null-conditional call.
        /// </summary>
        private CancellationTokenSource? _loginCts;
        private CountryDto? _selectedCountry;

        public bool IsLoginSuccessful { get; private set; } = false;

        /// <summary>
        /// Country cache filled on Loaded. It stays empty if that preload fails, and the phone view
        /// fetches it again.
        /// </summary>
        private List<CountryDto> _allCountries = new();

        public LoginDialog(IAuthService authService)
        {
            InitializeComponent();
            _authService = authService;

            // Countries are loaded once the window loads, because the constructor cannot await the
            // async service call.
            Loaded += LoginDialog_Loaded;
        }

        private async void LoginDialog_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // A failure here is swallowed and the list stays empty.
                // SwitchToPhoneVerificationViewAsync retries the fetch when it sees an empty list.
                _allCountries = await _authService.GetActiveCountriesAsync();
            }
            catch { /* Ignore preload error */ }

            ViewProviderSelect.Visibility = Visibility.Visible;
            ViewGoogleSigningIn.Visibility = Visibility.Collapsed;
            ViewPhoneVerification.Visibility = Visibility.Collapsed;
        }

        private async void BtnGoogle_Click(object sender, RoutedEventArgs e)
        {
            await StartGoogleLoginAsync();
        }

        private async Task StartGoogleLoginAsync()
        {
            // A fresh source for each attempt, so a token cancelled on an earlier attempt cannot
            // abort a retry.
            _loginCts = new CancellationTokenSource();
            ViewProviderSelect.Visibility = Visibility.Collapsed;
            ViewGoogleSigningIn.Visibility = Visibility.Visible;
            ViewPhoneVerification.Visibility = Visibility.Collapsed;
            BtnCloseDialog.Visibility = Visibility.Visible;
            TxtGoogleStatus.Text = "Waiting for Google authorization...";

            try
            {
                bool success = await _authService.LoginWithOAuthAsync("google", _loginCts.Token);
                if (success)
                {
                    await HandlePostAuthAsync();
                }
                else
                {
                    // A false result after cancellation means a cancel or close button already
                    // closed the dialog, so no error is shown.
                    if (!_loginCts.IsCancellationRequested)
                    {
                        ShowProviderSelectView("Authentication could not be completed. Please try again.");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Reached when the token is cancelled while the OAuth call is pending. The dialog
                // then closes as not signed in.
                DialogResult = false;
                Close();
            }
            catch (Exception ex)
            {
                ShowProviderSelectView($"Sign-in error: {ex.Message}");
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            _loginCts?.Cancel();
            DialogResult = false;
            Close();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            _loginCts?.Cancel();
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// A null or empty message leaves TxtGeneralStatus untouched, so any earlier message stays
        /// visible.
        /// </summary>
        private void ShowProviderSelectView(string? message = null)
        {
            ViewGoogleSigningIn.Visibility = Visibility.Collapsed;
            ViewPhoneVerification.Visibility = Visibility.Collapsed;
            ViewProviderSelect.Visibility = Visibility.Visible;
            BtnCloseDialog.Visibility = Visibility.Visible;

            if (!string.IsNullOrEmpty(message))
            {
                TxtGeneralStatus.Text = message;
                TxtGeneralStatus.Visibility = Visibility.Visible;
            }
        }

        private async Task HandlePostAuthAsync()
        {
            // Read only after a successful OAuth login. When it is true the dialog stays open
            // until a phone update succeeds.
            if (_authService.NeedsPhone)
            {
                await SwitchToPhoneVerificationViewAsync();
            }
            else
            {
                CompleteSuccessfulLogin();
            }
        }

        private async Task SwitchToPhoneVerificationViewAsync()
        {
            ViewProviderSelect.Visibility = Visibility.Collapsed;
            ViewGoogleSigningIn.Visibility = Visibility.Collapsed;
            ViewPhoneVerification.Visibility = Visibility.Visible;
            // Hiding the close button keeps the user in the phone step rather than backing out of
            // it.
            BtnCloseDialog.Visibility = Visibility.Collapsed;

            if (_allCountries == null || _allCountries.Count == 0)
            {
                _allCountries = await _authService.GetActiveCountriesAsync();
            }
            ListCountries.ItemsSource = _allCountries;

            // The fallback "IN" is used only if reading the current region throws.
            string detectedIso = "IN";
            try { detectedIso = RegionInfo.CurrentRegion.TwoLetterISORegionName; } catch { }

            // Selection order is a region short-name match, then dial code 91, then the first
            // country. With an empty list nothing is selected, and ValidatePhoneInput and submit
            // both return early.
            var countryToSelect = _allCountries.FirstOrDefault(c => string.Equals(c.Shortname, detectedIso, StringComparison.OrdinalIgnoreCase))
                                 ?? _allCountries.FirstOrDefault(c => c.Phonecode == 91)
                                 ?? _allCountries.FirstOrDefault();

            if (countryToSelect != null)
            {
                SelectCountry(countryToSelect);
            }

            TxtPhoneInput.Focus();
        }

        private void SelectCountry(CountryDto country)
        {
            _selectedCountry = country;

            TxtSelectedCode.Text = $"{country.Shortname} (+{country.Phonecode})";

            try
            {
                // Without a FlagUrl, the image address is built from the lowercased short name.
                string flagUrl = !string.IsNullOrEmpty(country.FlagUrl) ? country.FlagUrl : $"https://flagcdn.com/w40/{country.Shortname.ToLowerInvariant()}.png";
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(flagUrl, UriKind.Absolute);
                // Errors such as a malformed URI are swallowed, leaving the previous flag image in
                // place.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                ImgSelectedFlag.Source = bitmap;
            }
            catch { }

            // A PhoneLength of zero or less falls back to 10. For example, PhoneLength 8 caps
            // typing at 8 characters and shows "Required: exactly 8 digits".
            int expectedLength = country.PhoneLength > 0 ? country.PhoneLength : 10;
            TxtPhoneInput.MaxLength = expectedLength;
            TxtPhoneRequirement.Text = $"Required: exactly {expectedLength} digits";

            // Validation runs again because text already typed may not match the new country's
            // length.
            ValidatePhoneInput();
        }

        private void BtnCountrySelector_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the search text also fires TextChanged, which resets the list; the
            // ItemsSource assignment below does the same explicitly.
            PopupCountry.IsOpen = !PopupCountry.IsOpen;
            if (PopupCountry.IsOpen)
            {
                TxtCountrySearch.Text = "";
                ListCountries.ItemsSource = _allCountries;
                TxtCountrySearch.Focus();
            }
        }

        private void TxtCountrySearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The query is matched case-insensitively as a substring of the name, the short name
            // or the dial code digits, so "9" matches codes 91 and 49.
            string query = TxtCountrySearch.Text.Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(query))
            {
                ListCountries.ItemsSource = _allCountries;
                return;
            }

            var filtered = _allCountries.Where(c =>
                c.Name.ToLowerInvariant().Contains(query) ||
                c.Shortname.ToLowerInvariant().Contains(query) ||
                c.Phonecode.ToString().Contains(query)).ToList();

            ListCountries.ItemsSource = filtered;
        }

        private void ListCountries_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The pattern check skips events where SelectedItem is null, such as when a new
            // ItemsSource clears the selection.
            if (ListCountries.SelectedItem is CountryDto selectedCountry)
            {
                SelectCountry(selectedCountry);
                PopupCountry.IsOpen = false;
                TxtPhoneInput.Focus();
            }
        }

        private void TxtPhoneInput_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Blocks typed characters that are not digits. Pasted text bypasses this, so
            // validation strips non-digits before counting.
            e.Handled = !Regex.IsMatch(e.Text, "^[0-9]+$");
        }

        private void TxtPhoneInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            ValidatePhoneInput();
        }

        private void ValidatePhoneInput()
        {
            if (_selectedCountry == null) return;

            string digitsOnly = Regex.Replace(TxtPhoneInput.Text ?? "", @"[^\d]", "");
            int expectedLength = _selectedCountry.PhoneLength > 0 ? _selectedCountry.PhoneLength : 10;

            // The counter reports digits only, e.g. "7 / 10 digits".
            TxtPhoneCounter.Text = $"{digitsOnly.Length} / {expectedLength} digits";
            if (digitsOnly.Length == expectedLength)
            {
                BtnSubmitPhone.IsEnabled = true;
                TxtPhoneError.Visibility = Visibility.Collapsed;
                TxtPhoneCounter.Foreground = new SolidColorBrush(Color.FromRgb(56, 189, 248)); // sky blue
            }
            else
            {
                // An existing error message is not hidden here; it clears only once the length
                // matches.
                BtnSubmitPhone.IsEnabled = false;
                TxtPhoneCounter.Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)); // slate gray
            }
        }

        private async void BtnSubmitPhone_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedCountry == null) return;

            // The same length rule is checked again at submit. On a mismatch it shows an error and
            // the service is not called.
            string digitsOnly = Regex.Replace(TxtPhoneInput.Text ?? "", @"[^\d]", "");
            int expectedLength = _selectedCountry.PhoneLength > 0 ? _selectedCountry.PhoneLength : 10;

            if (digitsOnly.Length != expectedLength)
            {
                TxtPhoneError.Text = $"Please enter exactly {expectedLength} digits for {_selectedCountry.Name}.";
                TxtPhoneError.Visibility = Visibility.Visible;
                return;
            }

            // The button stays disabled while the call runs, to block a repeat submit. Only the
            // failure paths re-enable it, because success closes the window.
            BtnSubmitPhone.IsEnabled = false;
            BtnSubmitPhone.Content = "Verifying Mobile Number...";
            TxtPhoneError.Visibility = Visibility.Collapsed;

            try
            {
                // Holds only "+" and the dial code, e.g. Phonecode 91 gives "+91". The local
                // digits and the short name are passed separately.
                string fullPhone = $"+{_selectedCountry.Phonecode}";
                bool success = await _authService.UpdatePhoneAsync(digitsOnly, fullPhone, _selectedCountry.Shortname);

                if (success)
                {
                    CompleteSuccessfulLogin();
                }
                else
                {
                    TxtPhoneError.Text = "Failed to update phone number. Please verify and try again.";
                    TxtPhoneError.Visibility = Visibility.Visible;
                    BtnSubmitPhone.IsEnabled = true;
                    BtnSubmitPhone.Content = "Complete Registration & Sign In";
                }
            }
            catch (Exception ex)
            {
                TxtPhoneError.Text = $"Error: {ex.Message}";
                TxtPhoneError.Visibility = Visibility.Visible;
                BtnSubmitPhone.IsEnabled = true;
                BtnSubmitPhone.Content = "Complete Registration & Sign In";
            }
        }

        private void CompleteSuccessfulLogin()
        {
            // The flag is set before DialogResult, so a caller reading it after the dialog returns
            // sees true.
            IsLoginSuccessful = true;
            DialogResult = true;
            Close();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // Shell execute opens the link's URI with the system default handler. If it
                // throws, the error is ignored and e.Handled stays false.
                Process.Start(new ProcessStartInfo
                {
                    FileName = e.Uri?.AbsoluteUri,
                    UseShellExecute = true
                });
                e.Handled = true;
            }
            catch { }
        }
    }
}

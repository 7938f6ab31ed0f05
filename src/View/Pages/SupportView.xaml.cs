/*
 * Shows a signed-in user's support tickets and lets them sign in, open new tickets and reply to
 * existing ones. An auth service and a support service are resolved from the container, and the
 * view switches between logged-out and logged-in panels whenever the load event or an auth-state
 * change fires. LoadTicketsAsync is the single refresh path: sign-in, the refresh button, ticket
 * creation and replies all end in it. The ticket list's selection sets _selectedTicket, which
 * fills the detail pane and is the target of replies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using WinMemoryCleaner.DependencyInjection;
using WinMemoryCleaner.UltimateAdmin;
using WinMemoryCleaner.UltimateAdmin.Models;
using WinMemoryCleaner.View.Dialog;

namespace WinMemoryCleaner
{
    public partial class SupportView : UserControl
    {
        /// <summary>
        /// Either service may come back null from the container; a missing auth service leaves the
        /// view logged out, since IsAuthenticated falls back to false.
        /// </summary>
        private readonly IAuthService? _authService;
        private readonly ISupportService? _supportService;
        /// <summary>
        /// Replaced wholesale by each load and bound directly as the list's ItemsSource.
        /// </summary>
        private List<TicketDto> _tickets = new List<TicketDto>();
        /// <summary>
        /// Kept in step with the list's selection; load reads it to decide whether to auto-select,
        /// and reply reads it for the target ticket.
        /// </summary>
        private TicketDto? _selectedTicket;

        public SupportView()
        {
            InitializeComponent();
            _authService = Container.Resolve<IAuthService>();
            _supportService = Container.Resolve<ISupportService>();

            if (_authService != null)
            {
                _authService.AuthStateChanged += OnAuthStateChanged;
            }

            Loaded += SupportView_Loaded;
        }

        private void SupportView_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateViewState();
            // The returned task is discarded; failures of the fetch are handled inside
            // LoadTicketsAsync itself.
            if (_authService?.IsAuthenticated == true)
            {
                _ = LoadTicketsAsync();
            }
        }

        private void OnAuthStateChanged(bool isAuthenticated)
        {
            // WPF controls may only be touched on their dispatcher thread, and the service may
            // raise this event from another thread, so the work is posted there.
            Dispatcher.InvokeAsync(() =>
            {
                UpdateViewState();
                if (isAuthenticated)
                {
                    _ = LoadTicketsAsync();
                }
            });
        }

        public void UpdateViewState()
        {
            // Exactly one of the two containers is visible at a time, chosen from this flag.
            bool isAuth = _authService?.IsAuthenticated ?? false;
            if (LoggedOutContainer != null)
                LoggedOutContainer.Visibility = isAuth ? Visibility.Collapsed : Visibility.Visible;
            if (LoggedInContainer != null)
                LoggedInContainer.Visibility = isAuth ? Visibility.Visible : Visibility.Collapsed;
        }

        private async Task LoadTicketsAsync()
        {
            // Without a support service nothing is loaded and the panels are left as they are.
            if (_supportService == null) return;
            try
            {
                var tickets = await _supportService.GetTicketsAsync();
                _tickets = tickets;
                if (ListTickets != null) ListTickets.ItemsSource = _tickets;

                if (TxtTicketCount != null)
                {
                    TxtTicketCount.Text = $"Your Tickets ({_tickets.Count})";
                }

                if (_tickets.Count > 0)
                {
                    if (TicketsEmptyStateContainer != null) TicketsEmptyStateContainer.Visibility = Visibility.Collapsed;
                    if (TicketsLayoutContainer != null) TicketsLayoutContainer.Visibility = Visibility.Visible;
                    
                    // Selecting the first ticket raises SelectionChanged, which fills the detail
                    // pane; an existing selection is left untouched.
                    if (_selectedTicket == null && ListTickets != null)
                    {
                        ListTickets.SelectedIndex = 0;
                    }
                }
                else
                {
                    if (TicketsLayoutContainer != null) TicketsLayoutContainer.Visibility = Visibility.Collapsed;
                    if (TicketsEmptyStateContainer != null) TicketsEmptyStateContainer.Visibility = Visibility.Visible;
                }
            }
            catch
            {
                // Any exception from the fetch shows the empty state plus an error box rather than
                // leaving stale tickets visible.
                if (TicketsLayoutContainer != null) TicketsLayoutContainer.Visibility = Visibility.Collapsed;
                if (TicketsEmptyStateContainer != null) TicketsEmptyStateContainer.Visibility = Visibility.Visible;
                MessageBox.Show("Failed to load your support tickets. Please check your network connection and try again.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void BtnRefreshTickets_Click(object sender, RoutedEventArgs e)
        {
            await LoadTicketsAsync();
        }

        private void BtnPromptSignIn_Click(object sender, RoutedEventArgs e)
        {
            var loginDialog = new LoginDialog(_authService);
            
            bool? result;
            // Inside MainWindow the dialog goes through its blurred modal helper; in any other
            // host it is shown as an ordinary owned dialog.
            if (Window.GetWindow(this) is MainWindow mw)
            {
                result = mw.ShowModalWithBlur(loginDialog);
            }
            else
            {
                loginDialog.Owner = Window.GetWindow(this);
                result = loginDialog.ShowDialog();
            }

            // Only a confirmed sign-in refreshes the view; a cancelled or closed dialog leaves it
            // unchanged.
            if (result == true)
            {
                UpdateViewState();
                _ = LoadTicketsAsync();
            }
        }

        private void BtnNewTicket_Click(object sender, RoutedEventArgs e)
        {
            // The form is reset each time it opens: empty text, the first category item and the
            // second priority item.
            if (TxtNewSubject != null) TxtNewSubject.Text = string.Empty;
            if (TxtNewMessage != null) TxtNewMessage.Text = string.Empty;
            if (ComboNewCategory != null) ComboNewCategory.SelectedIndex = 0;
            if (ComboNewPriority != null) ComboNewPriority.SelectedIndex = 1;

            if (ModalNewTicketOverlay != null)
            {
                ModalNewTicketOverlay.Visibility = Visibility.Visible;
            }
            if (TxtNewSubject != null) TxtNewSubject.Focus();
        }

        private void BtnCancelNewTicket_Click(object sender, RoutedEventArgs e)
        {
            if (ModalNewTicketOverlay != null)
            {
                ModalNewTicketOverlay.Visibility = Visibility.Collapsed;
            }
        }

        private async void BtnSubmitTicket_Click(object sender, RoutedEventArgs e)
        {
            string subject = TxtNewSubject?.Text.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(subject))
            {
                MessageBox.Show("Please enter a ticket subject.", "Ticket Subject Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                if (TxtNewSubject != null) TxtNewSubject.Focus();
                return;
            }

            string message = TxtNewMessage?.Text.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(message))
            {
                MessageBox.Show("Please enter details in the message field.", "Ticket Message Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                if (TxtNewMessage != null) TxtNewMessage.Focus();
                return;
            }

            // With no selected item, or with content that is not a string, category falls back to
            // "General" and priority to "medium". Priority is lowercased, so an item reading
            // "High" is sent as "high".
            string category = (ComboNewCategory?.SelectedItem as ComboBoxItem)?.Content as string ?? "General";
            string priority = ((ComboNewPriority?.SelectedItem as ComboBoxItem)?.Content as string)?.ToLowerInvariant() ?? "medium";

            // The button stays disabled while the request runs, so a second click cannot submit
            // the same ticket twice; the finally block re-enables it even if the call throws.
            if (BtnSubmitTicket != null) BtnSubmitTicket.IsEnabled = false;
            try
            {
                var ticket = await _supportService!.CreateTicketAsync(subject, message, category, priority);

                // A null result counts as failure: the overlay stays open with the user's text
                // kept so they can retry.
                if (ticket != null)
                {
                    if (ModalNewTicketOverlay != null) ModalNewTicketOverlay.Visibility = Visibility.Collapsed;
                    await LoadTicketsAsync();
                }
                else
                {
                    MessageBox.Show("Failed to create support ticket. Please check your network connection and try again.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            finally
            {
                if (BtnSubmitTicket != null) BtnSubmitTicket.IsEnabled = true;
            }
        }

        private void ListTickets_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Anything other than a TicketDto, including no selection, is treated as nothing
            // selected and shows the placeholder panel.
            _selectedTicket = ListTickets?.SelectedItem as TicketDto;
            if (_selectedTicket != null)
            {
                if (PanelNoTicketSelected != null) PanelNoTicketSelected.Visibility = Visibility.Collapsed;
                if (PanelChatView != null) PanelChatView.Visibility = Visibility.Visible;

                if (TxtDetailSubject != null) TxtDetailSubject.Text = _selectedTicket.Subject;
                // For example, ticket number 123 with status open reads "Ticket: 123 • Status:
                // open".
                if (TxtDetailTicketNum != null) TxtDetailTicketNum.Text = "Ticket: " + _selectedTicket.TicketNumber + " • Status: " + _selectedTicket.Status;
                
                if (ListMessages != null)
                {
                    // The message list binds straight to the selected ticket's Messages
                    // collection.
                    ListMessages.ItemsSource = _selectedTicket.Messages;
                }
            }
            else
            {
                if (PanelChatView != null) PanelChatView.Visibility = Visibility.Collapsed;
                if (PanelNoTicketSelected != null) PanelNoTicketSelected.Visibility = Visibility.Visible;
            }
        }

        private async void BtnSendReply_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedTicket == null) return;

            string replyText = TxtReply?.Text.Trim() ?? string.Empty;
            // A blank reply is dropped silently, unlike ticket submission, which warns.
            if (string.IsNullOrEmpty(replyText)) return;

            // The Id is captured before the await because the selection, and so _selectedTicket,
            // can change while the request is pending.
            var ticketId = _selectedTicket.Id;
            // The box is cleared right away so the reply looks sent; the failure branch puts it
            // back.
            if (TxtReply != null) TxtReply.Text = string.Empty;
            var updatedTicket = await _supportService!.SendMessageAsync(ticketId, replyText);
            if (updatedTicket != null)
            {
                // The reload swaps in a new ticket list, so the matching ticket is found again by
                // Id rather than by the old reference, then reselected to show the updated
                // conversation.
                await LoadTicketsAsync();
                // Reselect ticket
                var same = _tickets.FirstOrDefault(t => t.Id == ticketId);
                if (same != null && ListTickets != null)
                {
                    ListTickets.SelectedItem = same;
                }
            }
            else
            {
                // Give the unsent reply back unless something new was typed meanwhile.
                if (TxtReply != null && string.IsNullOrEmpty(TxtReply.Text)) TxtReply.Text = replyText;
                MessageBox.Show("Failed to send your reply. Please check your network connection and try again.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}

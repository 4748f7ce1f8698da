using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Input;
using LorleNia.Windows.Localization;
using SelroTro.Domain.Storage;
using SelroTro.Domain.Telemetry;

namespace LorleNia.Windows.Shell;

/// <summary>
/// State behind the settings "Send feedback" section: an open editor, an in-flight
/// send, success, or a failed send that can be retried or routed through the
/// mail client.
/// </summary>
public sealed class FeedbackViewModel : ObservableObject
{
    private readonly Func<string, string, Task> _send;
    private readonly Action<string> _openUrl;

    /// <summary>
    /// Invalidates late completions: Open() resets every field and the phase, so an
    /// in-flight send from the previous session must not report into the new one.
    /// </summary>
    private int _generation;

    public FeedbackViewModel(IKeyValueStore store)
        : this(CreateRealSend(store), DefaultOpenUrl)
    {
    }

    private FeedbackViewModel(Func<string, string, Task> send, Action<string> openUrl)
    {
        _send = send;
        _openUrl = openUrl;
        // RelayCommand re-queries CanExecute on requery suggestions, which NotifyAvailability
        // raises.
        SendCommand = new RelayCommand(async () => await SendAsync(), () => CanSend);
        OpenMailFallbackCommand = new RelayCommand(OpenMailFallback, () => CanOpenMailFallback);
    }

    /// <summary>
    /// The real pipeline, backed by FeedbackSender.
    /// </summary>
    private static Func<string, string, Task> CreateRealSend(IKeyValueStore store)
    {
        var sender = new FeedbackSender(store, AppVersionInfo.Current, httpClient: null, channel: "public");
        // ConfigureAwait(true) resumes on the UI thread, since the caller then sets bound
        // properties.
        return async (message, contact) => await sender.SendAsync(message, contact).ConfigureAwait(true);
    }

    private static void DefaultOpenUrl(string url)
    {
        try
        {
            // UseShellExecute is required for the shell to hand a mailto URI to the default mail
            // client.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception)
        {
        }
    }

    private bool _isOpen;
    public bool IsOpen
    {
        get => _isOpen;
        set
        {
            if (SetProperty(ref _isOpen, value))
                NotifyAvailability();
        }
    }

    private string _message = "";
    public string Message
    {
        get => _message;
        set
        {
            if (SetProperty(ref _message, value))
            {
                OnPropertyChanged(nameof(CanSend));
                OnPropertyChanged(nameof(CounterText));
            }
        }
    }

    /// <summary>
    /// Counts text elements of the trimmed message, so an emoji built from several code units
    /// counts as one, against a limit of 4000.
    /// </summary>
    public string CounterText => LorleNia.Windows.Localization.TExtension.Translate(
        "{0}/{1}", FeedbackSender.TextElementCount(Message.Trim()), FeedbackSender.MaxMessage);

    private string _contact = "";
    public string Contact
    {
        get => _contact;
        set => SetProperty(ref _contact, value);
    }

    private FeedbackPhase _phase = FeedbackPhase.Editing;
    public FeedbackPhase Phase
    {
        get => _phase;
        private set
        {
            if (SetProperty(ref _phase, value))
            {
                OnPropertyChanged(nameof(ShowEditor));
                OnPropertyChanged(nameof(IsSending));
                OnPropertyChanged(nameof(SendLabel));
                NotifyAvailability();
            }
        }
    }

    public bool IsSending => Phase == FeedbackPhase.Sending;
    public string SendLabel => Phase == FeedbackPhase.Failed ? LorleNia.Windows.Localization.TExtension.Translate("Retry") : LorleNia.Windows.Localization.TExtension.Translate("Send");

    private void NotifyAvailability()
    {
        OnPropertyChanged(nameof(CanSend));
        OnPropertyChanged(nameof(CanOpenMailFallback));
        CommandManager.InvalidateRequerySuggested();
    }

    public bool ShowEditor => Phase != FeedbackPhase.Sent;

    /// <summary>
    /// Whitespace-only messages cannot be sent; Failed allows a retry as well as Editing.
    /// </summary>
    public bool CanSend => IsOpen
                           && Phase is FeedbackPhase.Editing or FeedbackPhase.Failed
                           && Message.Trim().Length > 0;

    public bool CanOpenMailFallback => IsOpen && Phase == FeedbackPhase.Failed;

    public RelayCommand SendCommand { get; }
    public RelayCommand OpenMailFallbackCommand { get; }

    public void Open()
    {
        // Bumped first so a send still awaiting from the previous session sees a mismatch and
        // drops its result.
        _generation++;
        Message = "";
        Contact = "";
        Phase = FeedbackPhase.Editing;
        IsOpen = true;
    }

    /// <summary>Invalidates any in-flight send.</summary>
    public void Close()
    {
        _generation++;
        IsOpen = false;
    }

    private void OpenMailFallback()
    {
        if (!CanOpenMailFallback)
            return;

        // Deliberately does not close the editor or touch the text: the message
        // stays readable while the mail client is open.
        _openUrl(MailFallbackUri);
    }

    private async Task SendAsync()
    {
        if (!CanSend)
            return;

        // Captured before the await; the text is snapshotted so edits during the send do not
        // change what was sent.
        int generation = _generation;
        string message = Message;
        string contact = Contact;
        Phase = FeedbackPhase.Sending;

        FeedbackPhase next;
        try
        {
            // Any exception, including network failure, is caught below and becomes Failed.
            await _send(message, contact).ConfigureAwait(true);
            next = FeedbackPhase.Sent;
        }
        catch
        {
            // A failed send offers the retry and the mail fallback.
            next = FeedbackPhase.Failed;
        }

        // After Open or Close the stale result is discarded and the phase stays as those reset it.
        if (generation != _generation)
            return;

        Phase = next;
    }

    /// <summary>
    /// mailto target for the fallback path: URL-escapes the typed text into the
    /// query, so a newline or quote mark cannot break out of the URI.
    /// </summary>
    public string MailFallbackUri
    {
        get
        {
            // Trimmed to match the counter and CanSend; EscapeDataString encodes ampersands too,
            // so the body cannot add query fields.
            string body = Uri.EscapeDataString(Message.Trim());
            string subject = Uri.EscapeDataString(LorleNia.Windows.Localization.TExtension.Translate("LorleNia Feedback"));
            return "mailto:feedback@support.example?subject=" + subject + "&body=" + body;
        }
    }
}

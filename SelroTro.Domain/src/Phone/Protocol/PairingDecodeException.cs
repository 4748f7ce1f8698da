/*
 * Reports why a pairing code could not be decoded, carrying the error kind, the field involved
 * when there is one, and a version number. The exception message is built from kind and field
 * alone, and the constructor passes that text to the base Exception.
 */
namespace SelroTro.Domain.Phone.Protocol {
    using System;

    public sealed class PairingDecodeException : Exception {
        /// <summary>
        /// Field and version are optional; version is kept only as a property and never reaches the
        /// message.
        /// </summary>
        public PairingDecodeException(PairingDecodeErrorKind kind, string field = null, long version = 0)
            : base(Describe(kind, field)) { Kind = kind; Field = field; Version = version; }

        public PairingDecodeErrorKind Kind { get; }
        public string Field { get; }
        public long Version { get; }

        /// <summary>
        /// This is static because a base-constructor argument cannot use instance members. Only
        /// DuplicateField and MissingField put the field into the text, so a null field there shows
        /// as empty quotes. Any kind without its own arm falls to the implausible-expiry text.
        /// </summary>
        static string Describe(PairingDecodeErrorKind kind, string field) => kind switch {
            PairingDecodeErrorKind.NotPairingCode => "This isn't a Rift Draft pairing code.",
            PairingDecodeErrorKind.DuplicateField => $"The pairing code repeats field “{field}”.",
            PairingDecodeErrorKind.MissingField => $"The pairing code is incomplete (missing “{field}”).",
            PairingDecodeErrorKind.UnsupportedVersion => "This pairing code uses an incompatible connection protocol. Use compatible iPhone and desktop apps, then show a new pairing code on your computer and scan it.",
            PairingDecodeErrorKind.InvalidHostID => "The pairing code has an invalid host identity.",
            PairingDecodeErrorKind.InvalidHostName => "The pairing code has an invalid computer name.",
            PairingDecodeErrorKind.InvalidAddress => "The pairing code has an invalid network address.",
            PairingDecodeErrorKind.InvalidPort => "The pairing code has an invalid port.",
            PairingDecodeErrorKind.InvalidPin => "The pairing code has an invalid certificate fingerprint.",
            PairingDecodeErrorKind.InvalidPairingID => "The pairing code has an invalid pairing ID.",
            PairingDecodeErrorKind.InvalidSecret => "The pairing code's secret has the wrong length.",
            PairingDecodeErrorKind.LowEntropySecret => "The pairing code's secret is not random enough.",
            PairingDecodeErrorKind.Expired => "This pairing code has expired. Show a new one on your computer.",
            _ => "This pairing code claims an implausible expiry."
        };
    }
}

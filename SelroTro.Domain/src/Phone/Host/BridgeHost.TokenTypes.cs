/*
 * Defines the private data that BridgeHost keeps for each issued token. Two immutable records
 * capture the draft or ready-check state a token is bound to. TokenRecord ties the token to its
 * kind, optional session, device, account, generation and context, plus an expiry in milliseconds.
 * Only the expiry and the revoked flag can change after construction.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using SelroTro.Domain.Phone.Protocol;

namespace SelroTro.Domain.Phone.Host;

public sealed partial class BridgeHost
{
    /// <summary>
    /// The action fields are nullable, so a draft context can be recorded without a current action.
    /// </summary>
    private sealed record DraftContext(
        string AccountKey,
        string Generation,
        long GameID,
        long LocalCellID,
        string ContextID,
        string DraftID,
        long? ActionID,
        ActionType? ActionType,
        long? ActionChampionID);

    /// <summary>
    /// GameID is nullable, so a ready check can be captured before any game ID is known.
    /// </summary>
    private sealed record ReadyCheckContext(
        string AccountKey,
        string Generation,
        string LifecycleID,
        string CheckID,
        long? GameID);

    private sealed class TokenRecord
    {
        public TokenRecord(
            string token,
            TokenKind kind,
            string? sessionID,
            string deviceID,
            string accountKey,
            string generation,
            string contextID,
            long expiresAtMs,
            DraftContext? draft = null,
            ReadyCheckContext? check = null)
        {
            // Draft and Check default to null, so a token may carry either context, both or
            // neither.
            Draft = draft;
            Check = check;
            Token = token;
            Kind = kind;
            SessionID = sessionID;
            DeviceID = deviceID;
            AccountKey = accountKey;
            Generation = generation;
            ContextID = contextID;
            ExpiresAtMs = expiresAtMs;
        }

        public DraftContext? Draft { get; }
        public ReadyCheckContext? Check { get; }
        public string Token { get; }
        public TokenKind Kind { get; }
        public string? SessionID { get; }
        public string DeviceID { get; }
        public string AccountKey { get; }
        public string Generation { get; }
        public string ContextID { get; }
        /// <summary>
        /// Settable, so an existing record's lifetime can be moved without building a new one.
        /// </summary>
        public long ExpiresAtMs { get; set; }
        /// <summary>
        /// Starts false on construction; the setter is the only way to mark a token revoked.
        /// </summary>
        public bool Revoked { get; set; }
    }
}

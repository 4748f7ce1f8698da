/*
 * Pairs an account's stable identifier with the name shown for it locally.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace SelroTro.Domain.Phone.Host
{
    public sealed record AccountIdentity(string StableID, string LocalDisplayName);
}

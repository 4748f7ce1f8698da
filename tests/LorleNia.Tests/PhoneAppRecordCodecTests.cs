using System.Text;
using LorleNia.Windows.Phone.Persistence;
using SelroTro.Domain.Phone.Host;
using Xunit;

namespace LorleNia.Tests;

/// <summary>The host record codec refuses what it must never load.</summary>
public sealed class PhoneAppRecordCodecTests
{
    [Fact]
    public void Preferences_round_trip_and_refusals()
    {
        var saved = PhoneHostRecordCodec.EncodePreferences(LiveActionPreferences.DefaultOn);
        Assert.True(PhoneHostRecordCodec.DecodePreferences(saved).IsOk);

        // Too large: refused before it is parsed.
        var oversized = new byte[PhoneHostRecordCodec.MaxPreferencesBytes + 1];
        Assert.Equal(PhoneRecordError.TooLarge, PhoneHostRecordCodec.DecodePreferences(oversized).Error);

        // Another record's file under this record's name.
        var devices = PhoneHostRecordCodec.EncodeDevices(Array.Empty<DeviceRecord>());
        Assert.Equal(PhoneRecordError.WrongRecord, PhoneHostRecordCodec.DecodePreferences(devices).Error);

        // A schema this build doesn't know.
        var future = Encoding.UTF8.GetString(saved).Replace("\"schema\":1", "\"schema\":2");
        Assert.Equal(PhoneRecordError.UnsupportedVersion, PhoneHostRecordCodec.DecodePreferences(Encoding.UTF8.GetBytes(future)).Error);

        // An action kind this build doesn't know.
        var unknownKind = "{\"schema\":1,\"record\":\"preferences\",\"disabled\":[\"teleport\"]}";
        Assert.Equal(PhoneRecordError.UnknownKind, PhoneHostRecordCodec.DecodePreferences(Encoding.UTF8.GetBytes(unknownKind)).Error);
    }
}

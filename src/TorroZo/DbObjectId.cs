using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorroZo;

/// <summary>
/// A document id: 12 bytes written as 24 lower-case hexadecimal characters, the first four bytes
/// being the creation time in seconds. The default value is the empty id.
/// </summary>
[JsonConverter(typeof(DbObjectIdJsonConverter))]
public readonly struct DbObjectId : IEquatable<DbObjectId>, IComparable<DbObjectId>, IComparable
{
    private readonly string? _value;

    public DbObjectId(string value)
    {
        if (!IsValid(value))
            throw new FormatException($"'{value}' is not a 24-character hexadecimal id.");
        _value = value.ToLowerInvariant();
    }

    public static DbObjectId Empty => default;

    public static DbObjectId NewId()
    {
        Span<byte> bytes = stackalloc byte[12];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        RandomNumberGenerator.Fill(bytes[4..]);
        return new DbObjectId(Convert.ToHexStringLower(bytes));
    }

    public static bool TryParse(string? value, out DbObjectId id)
    {
        id = IsValid(value) ? new DbObjectId(value!) : Empty;
        return IsValid(value);
    }

    private static bool IsValid(string? value) => value is { Length: 24 } && value.All(Uri.IsHexDigit);

    public override string ToString() => _value ?? new string('0', 24);

    /// <summary>Whether this is the empty id (no id given).</summary>
    public bool IsNullOrEmpty() => this == Empty;

    public bool IsNotNullOrEmpty() => !IsNullOrEmpty();

    /// <summary>An id compares with, and passes as, its hexadecimal text.</summary>
    public static implicit operator string(DbObjectId id) => id.ToString();

    public bool Equals(DbObjectId other) => ToString() == other.ToString();

    public override bool Equals(object? obj) => obj is DbObjectId other && Equals(other);

    public override int GetHashCode() => ToString().GetHashCode();

    /// <summary>Ids order by their hexadecimal text, so by creation time first.</summary>
    public int CompareTo(DbObjectId other) => string.CompareOrdinal(ToString(), other.ToString());

    public int CompareTo(object? obj) => obj is DbObjectId other ? CompareTo(other) : 1;

    public static bool operator ==(DbObjectId left, DbObjectId right) => left.Equals(right);

    public static bool operator !=(DbObjectId left, DbObjectId right) => !left.Equals(right);
}

/// <summary>Writes a <see cref="DbObjectId"/> as its hexadecimal text.</summary>
public sealed class DbObjectIdJsonConverter : JsonConverter<DbObjectId>
{
    public override DbObjectId Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => reader.GetString() is { Length: > 0 } text ? new DbObjectId(text) : DbObjectId.Empty;

    public override void Write(Utf8JsonWriter writer, DbObjectId value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString());
}

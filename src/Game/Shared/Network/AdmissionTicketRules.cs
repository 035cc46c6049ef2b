/*
 * Verifies signed admission tickets: a JSON envelope whose base64 payload is signed with ECDSA
 * P-256 over SHA-256. VerifiedPayload runs the envelope through ParseExactObject, checks its
 * Schema and KeyId, and decodes the payload and signature. It then checks the signature's DER
 * shape, imports the issuer key and confirms its curve, and verifies the signature over the
 * signing prefix followed by the payload. Its own checks throw the exception built by the supplied
 * denied factory. The public readers and format checks are there for callers that go on to parse
 * the payload.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Garvira.Game.Shared.Network;

/// <summary>
/// The strict envelope, JSON and key rules that the closed-test and the public admission tickets
/// share. Each ticket keeps its own rejection, so its one message still hides which check failed.
/// </summary>
internal sealed class AdmissionTicketRules(
    Func<InvalidOperationException> denied, string subjectPrefix, string signingPrefix)
{
    /// <summary>
    /// Object identifier of the NIST P-256 curve, compared with the imported key's curve in
    /// RequireP256.
    /// </summary>
    private const string P256Oid = "1.2.840.10045.3.1.7";
    /// <summary>
    /// The second argument makes invalid UTF-8 throw instead of being replaced, so malformed input
    /// cannot pass as replacement characters.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    private static readonly string[] EnvelopeMembers =
        ["Schema", "KeyId", "Payload", "Signature"];
    /// <summary>
    /// Prepended to the payload by SigningInput, so a signature over the same payload made under a
    /// different prefix does not verify here.
    /// </summary>
    private readonly byte[] PrefixBytes = Encoding.ASCII.GetBytes(signingPrefix);

    /// <summary>
    /// Checks the envelope and the issuer's signature and returns the signed payload bytes, not
    /// yet parsed.
    /// </summary>
    public byte[] VerifiedPayload(
        ReadOnlySpan<byte> ticketUtf8,
        IReadOnlyDictionary<string, string> trustedPublicKeys)
    {
        using JsonDocument document = ParseExactObject(ticketUtf8, EnvelopeMembers);
        JsonElement envelope = document.RootElement;
        // Envelope Schema is 1, separate from the Schema of each ticket's payload.
        if (Integer(envelope, "Schema") != 1)
        {
            throw Denied();
        }

        string keyId = Text(envelope, "KeyId");
        // The key id's format is checked before it is used for the dictionary lookup.
        if (!ValidKeyId(keyId) || !trustedPublicKeys.TryGetValue(keyId, out string publicKey))
        {
            throw Denied();
        }

        // These caps count base64 characters before decoding: 4096 characters decode to at most
        // 3072 payload bytes.
        byte[] payload = DecodeBase64(Text(envelope, "Payload"), 4096);
        byte[] signature = DecodeBase64(Text(envelope, "Signature"), 256);
        // The signature's encoding is checked before any key work is done.
        RequireDerSignature(signature);
        byte[] publicDer = DecodeBase64(publicKey, 1024);
        using ECDsa key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(publicDer, out int read);
        // Any trailing bytes after the SubjectPublicKeyInfo structure leave read short of the
        // length and are refused.
        if (read != publicDer.Length)
        {
            throw Denied();
        }

        RequireP256(key);
        if (!key.VerifyData(SigningInput(payload), signature,
                HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
        {
            throw Denied();
        }

        return payload;
    }

    /// <summary>
    /// The caller owns and must dispose the returned document. When a check fails, the document is
    /// disposed here before the exception propagates.
    /// </summary>
    public JsonDocument ParseExactObject(ReadOnlySpan<byte> utf8, string[] members)
    {
        if (utf8.IsEmpty)
        {
            throw Denied();
        }

        // The count is discarded; the call exists only to throw on invalid UTF-8.
        StrictUtf8.GetCharCount(utf8);
        ValidateEscapedStrings(utf8);
        JsonDocument document = JsonDocument.Parse(utf8.ToArray(),
            new JsonDocumentOptions { MaxDepth = 8 });
        try
        {
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw Denied();
            }

            var allowed = new HashSet<string>(members, StringComparer.Ordinal);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (JsonProperty property in document.RootElement.EnumerateObject())
            {
                // Given {"Schema":1,"Schema":1}, the second Schema fails seen.Add. A member that
                // is not listed, or one whose value is null, also fails.
                if (!allowed.Contains(property.Name) || !seen.Add(property.Name) ||
                    property.Value.ValueKind == JsonValueKind.Null)
                {
                    throw Denied();
                }
            }

            // Every seen name is allowed and none repeats, so equal counts mean each listed member
            // is present.
            if (seen.Count != allowed.Count)
            {
                throw Denied();
            }

            return document;
        }
        catch
        {
            document.Dispose();
            throw;
        }
    }

    private void ValidateEscapedStrings(ReadOnlySpan<byte> utf8)
    {
        var reader = new Utf8JsonReader(utf8, new JsonReaderOptions { MaxDepth = 8 });
        while (reader.Read())
        {
            if (reader.TokenType is not JsonTokenType.PropertyName and not JsonTokenType.String)
            {
                continue;
            }

            // ValueSpan holds the bytes exactly as written in the input, with escapes not yet
            // resolved.
            ReadOnlySpan<byte> raw = reader.ValueSpan;
            for (int i = 0; i < raw.Length; i++)
            {
                if (raw[i] != '\\')
                {
                    continue;
                }

                if (++i >= raw.Length)
                {
                    throw Denied();
                }

                if (raw[i] != 'u')
                {
                    continue;
                }

                char unit = EscapedCodeUnit(raw, i + 1);
                // i now sits on the last hex digit, and the loop's increment moves past it.
                i += 4;
                if (char.IsLowSurrogate(unit))
                {
                    throw Denied();
                }
                if (char.IsHighSurrogate(unit))
                {
                    if (i + 6 >= raw.Length || raw[i + 1] != '\\' || raw[i + 2] != 'u' ||
                        !char.IsLowSurrogate(EscapedCodeUnit(raw, i + 3)))
                    {
                        throw Denied();
                    }

                    i += 6;
                }
            }
        }
    }

    /// <summary>
    /// Parses four hex digits of either case, so "00e9" gives 0xE9.
    /// </summary>
    private char EscapedCodeUnit(ReadOnlySpan<byte> raw, int offset)
    {
        if (offset + 4 > raw.Length)
        {
            throw Denied();
        }

        int value = 0;
        for (int i = offset; i < offset + 4; i++)
        {
            byte digit = raw[i];
            int part = digit is >= (byte)'0' and <= (byte)'9' ? digit - '0' :
                digit is >= (byte)'a' and <= (byte)'f' ? digit - 'a' + 10 :
                digit is >= (byte)'A' and <= (byte)'F' ? digit - 'A' + 10 : -1;
            if (part < 0)
            {
                throw Denied();
            }

            value = (value * 16) + part;
        }

        return (char)value;
    }

    public string Text(JsonElement value, string name)
    {
        JsonElement property = value.GetProperty(name);
        if (property.ValueKind != JsonValueKind.String)
        {
            throw Denied();
        }

        // Null values were already refused, so the fallback is only a guard.
        return property.GetString() ?? throw Denied();
    }

    public int Integer(JsonElement value, string name)
    {
        // Fractions and out-of-range numbers, such as 1.5 or 3000000000, make TryGetInt32 return
        // false.
        if (!value.GetProperty(name).TryGetInt32(out int number))
        {
            throw Denied();
        }

        return number;
    }

    public long Long(JsonElement value, string name)
    {
        if (!value.GetProperty(name).TryGetInt64(out long number))
        {
            throw Denied();
        }

        return number;
    }

    private byte[] DecodeBase64(string text, int maximumCharacters)
    {
        if (string.IsNullOrEmpty(text) || text.Length > maximumCharacters)
        {
            throw Denied();
        }

        // Re-encoding must reproduce the text exactly, so each byte string has one accepted form.
        // "QR==" decodes to 0x41 but re-encodes as "QQ==", so it is refused, as is text containing
        // whitespace.
        byte[] bytes = Convert.FromBase64String(text);
        if (bytes.Length == 0 || !string.Equals(
                Convert.ToBase64String(bytes), text, StringComparison.Ordinal))
        {
            throw Denied();
        }

        return bytes;
    }

    public byte[] SigningInput(ReadOnlySpan<byte> payload)
    {
        byte[] input = new byte[PrefixBytes.Length + payload.Length];
        PrefixBytes.CopyTo(input, 0);
        payload.CopyTo(input.AsSpan(PrefixBytes.Length));
        return input;
    }

    public void RequireP256(ECDsa key)
    {
        // Checks both the key size and the curve's identifier, using public parameters only.
        if (key.KeySize != 256 ||
            key.ExportParameters(false).Curve.Oid.Value != P256Oid)
        {
            throw Denied();
        }
    }

    public void RequireDerSignature(byte[] signature)
    {
        // A DER ECDSA P-256 signature has a 2-byte sequence header and two integers of 3 to 35
        // bytes each, so it spans 8 to 72 bytes.
        if (signature.Length is < 8 or > 72)
        {
            throw Denied();
        }

        try
        {
            AsnReader outer = new(signature, AsnEncodingRules.DER);
            AsnReader sequence = outer.ReadSequence();
            RequirePositiveScalar(sequence.ReadIntegerBytes().Span);
            RequirePositiveScalar(sequence.ReadIntegerBytes().Span);
            // Refuses extra data inside the sequence and after it.
            sequence.ThrowIfNotEmpty();
            outer.ThrowIfNotEmpty();
        }
        catch (AsnContentException)
        {
            throw Denied();
        }
    }

    /// <summary>
    /// The scalar is big-endian two's complement. A set top bit means negative, and 33 bytes are
    /// allowed only with a leading 0x00 pad before a 32-byte value.
    /// </summary>
    private void RequirePositiveScalar(ReadOnlySpan<byte> scalar)
    {
        if (scalar.Length is < 1 or > 33 || (scalar[0] & 0x80) != 0 ||
            (scalar.Length == 33 && scalar[0] != 0))
        {
            throw Denied();
        }

        // An all-zero scalar reaches the final throw.
        foreach (byte value in scalar)
        {
            if (value != 0)
            {
                return;
            }
        }

        throw Denied();
    }

    /// <summary>
    /// Accepts the prefix followed by a decimal number from 1 to 4294967295 with no leading zero.
    /// "42" passes, while "042" and "4294967296" fail.
    /// </summary>
    public bool ValidSubject(string subject)
    {
        if (subject == null || subject.Length > 256 ||
            !subject.StartsWith(subjectPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        ReadOnlySpan<char> number = subject.AsSpan(subjectPrefix.Length);
        if (number.IsEmpty || number[0] == '0')
        {
            return false;
        }

        ulong value = 0;
        foreach (char character in number)
        {
            // Stopping at more than 10 digits keeps value within 9999999999, so the ulong cannot
            // overflow before the range test.
            if (character is < '0' or > '9' || number.Length > 10)
            {
                return false;
            }

            value = (value * 10) + (uint)(character - '0');
        }

        return value > 0 && value <= uint.MaxValue;
    }

    /// <summary>
    /// Accepts 1 to 64 ASCII letters, digits or hyphens.
    /// </summary>
    public bool ValidKeyId(string keyId) =>
        keyId != null && keyId.Length is >= 1 and <= 64 &&
        Array.TrueForAll(keyId.ToCharArray(), c =>
            (c is >= 'A' and <= 'Z') || (c is >= 'a' and <= 'z') ||
            (c is >= '0' and <= '9') || c == '-');

    /// <summary>
    /// Requires the exact length and a single letter case; with uppercase false, only lowercase a
    /// to f are accepted.
    /// </summary>
    public bool Hex(string text, int length, bool uppercase)
    {
        if (text == null || text.Length != length)
        {
            return false;
        }

        foreach (char c in text)
        {
            if (!((c is >= '0' and <= '9') ||
                (uppercase ? c is >= 'A' and <= 'F' : c is >= 'a' and <= 'f')))
            {
                return false;
            }
        }

        return true;
    }

    public bool HasControl(string text)
    {
        foreach (char c in text)
        {
            if (char.IsControl(c))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Hashes a fixed, domain-labelled string ending in the subject, giving 64 uppercase hex
    /// characters.
    /// </summary>
    public string OwnerIdentity(string subject) =>
        Convert.ToHexString(SHA256.HashData(
            StrictUtf8.GetBytes("garvira-account-owner-v1|Server|" + subject)));

    /// <summary>
    /// Calls the factory on each rejection, so each throw gets a fresh exception.
    /// </summary>
    private InvalidOperationException Denied() => denied();
}

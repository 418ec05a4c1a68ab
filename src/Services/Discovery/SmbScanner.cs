using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Perceptron.Services.Discovery;

/// <summary>
/// SMB scanner that negotiates only to extract hostname/domain via NTLMSSP.
/// Does NOT perform session setup or authentication.
/// </summary>
public class SmbScanner : ISmbScanner
{
    /// <summary>
    /// Only the logger is held, so one instance can serve concurrent scans; each call opens and
    /// disposes its own connection.
    /// </summary>
    private readonly ILogger<SmbScanner> _logger;

    private const int SmbPort = 445;
    private const int ConnectTimeoutMs = 2000;
    /// <summary>
    /// Applies to each blocking read on the stream; async reads are bounded by the linked token,
    /// which fires after ConnectTimeoutMs from the start of the exchange.
    /// </summary>
    private const int ReadTimeoutMs = 3000;

    // SMB2 magic bytes: 0xFE 'S' 'M' 'B'
    private static readonly byte[] Smb2Signature = [0xFE, 0x53, 0x4D, 0x42];

    // NTLMSSP signature
    private static readonly byte[] NtlmsspSignature = Encoding.ASCII.GetBytes("NTLMSSP\0");

    // NTLM message types
    private const int NtlmNegotiate = 1;
    /// <summary>
    /// Any other message type in the session setup reply makes the parse return null.
    /// </summary>
    private const int NtlmChallenge = 2;

    // NetBIOS name resolution constants for NTLMSSP AV pairs
    private const ushort MsvAvNbComputerName = 0x0001;
    private const ushort MsvAvNbDomainName = 0x0002;
    /// <summary>
    /// An AV pair with this id ends the list, even if bytes remain in the buffer.
    /// </summary>
    private const ushort MsvAvEOL = 0x0000;

    // SMB2 command codes
    private const ushort SMB2_NEGOTIATE = 0x0000;
    /// <summary>
    /// The session setup request uses MessageId 1 because the negotiate request used 0; each
    /// request on the connection must carry a new id.
    /// </summary>
    private const ushort SMB2_SESSION_SETUP = 0x0001;

    public SmbScanner(ILogger<SmbScanner> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Gets SMB hostname and domain via NTLMSSP Negotiate/Challenge exchange.
    /// Performs SMB2 Negotiate followed by SessionSetup with NTLMSSP NEGOTIATE message.
    /// The server responds with an NTLMSSP Challenge containing the computer name and domain.
    /// No authentication is performed - we only read the target info from the challenge.
    /// </summary>
    public async Task<SmbInfo?> GetSmbInfoAsync(string ipAddress, CancellationToken cancellationToken = default)
    {
        // Route to SMB2-only implementation
        return await TrySmb2NegotiateAsync(ipAddress, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// SMB2 implementation: Extract NTLMSSP challenge from SessionSetup response.
    /// </summary>
    private async Task<SmbInfo?> TrySmb2NegotiateAsync(string ipAddress, CancellationToken cancellationToken)
    {
        try
        {
            using var client = new TcpClient();
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The timeout starts before connecting and is never reset, so connect, both sends and
            // both receives share one 2000 ms budget; reaching it surfaces as
            // OperationCanceledException.
            cts.CancelAfter(ConnectTimeoutMs);

            await client.ConnectAsync(ipAddress, SmbPort, cts.Token).ConfigureAwait(false);
            using var stream = client.GetStream();
            stream.ReadTimeout = ReadTimeoutMs;
            stream.WriteTimeout = ConnectTimeoutMs;

            // Step 1: Send SMB2 Negotiate request
            var negotiateRequest = BuildSmb2NegotiateRequest();
            await SendSmb2PacketAsync(stream, negotiateRequest, cts.Token).ConfigureAwait(false);

            // Step 2: Receive Negotiate response
            var negotiateResponse = await ReceiveSmb2PacketAsync(stream, cts.Token).ConfigureAwait(false);
            if (negotiateResponse == null)
            {
                _logger.LogDebug("SMB2 {IP}: No negotiate response", ipAddress);
                return null;
            }

            // Only the dialect is used, and only for logging; a short or odd negotiate reply does
            // not stop the session setup step.
            var (_, dialect) = ParseNegotiateResponse(negotiateResponse);
            _logger.LogDebug("SMB2 {IP}: Negotiated dialect 0x{Dialect:X4}", ipAddress, dialect);

            // Step 3: Send SessionSetup with NTLMSSP Negotiate message
            var sessionSetupRequest = BuildSmb2SessionSetupRequest(messageId: 1);
            await SendSmb2PacketAsync(stream, sessionSetupRequest, cts.Token).ConfigureAwait(false);

            // Step 4: Receive SessionSetup response (contains NTLMSSP Challenge)
            var sessionSetupResponse = await ReceiveSmb2PacketAsync(stream, cts.Token).ConfigureAwait(false);
            if (sessionSetupResponse == null)
            {
                _logger.LogDebug("SMB2 {IP}: No session setup response", ipAddress);
                return null;
            }

            // Step 5: Parse NTLMSSP Challenge for hostname/domain
            var smbInfo = ParseNtlmsspChallenge(sessionSetupResponse);

            // A null here means the reply held no usable name; it is logged nowhere else.
            if (smbInfo != null)
            {
                _logger.LogInformation("SMB {IP}: Computer={Computer}, Domain={Domain}",
                    ipAddress, smbInfo.ComputerName, smbInfo.Domain);
            }

            return smbInfo;
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("SMB2 {IP}: Connection timeout", ipAddress);
            return null;
        }
        catch (SocketException ex)
        {
            _logger.LogDebug("SMB2 {IP}: Socket error - {Message}", ipAddress, ex.Message);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "SMB2 {IP}: Failed", ipAddress);
            return null;
        }
    }

    #region SMB2 Protocol Helpers

    /// <summary>
    /// Builds an SMB2 Negotiate request packet.
    /// Requests dialects from SMB 2.0.2 through SMB 3.0.2.
    /// </summary>
    private static byte[] BuildSmb2NegotiateRequest()
    {
        using var ms = new MemoryStream();
        using var writer = new BinaryWriter(ms);

        // SMB2 Header (64 bytes)
        writer.Write(Smb2Signature);           // ProtocolId: 0xFE 'SMB'
        // Both header and body StructureSize values are fixed by the protocol and do not follow
        // the real byte count.
        writer.Write((ushort)64);              // StructureSize: 64
        writer.Write((ushort)0);               // CreditCharge: 0
        writer.Write((uint)0);                 // Status: 0
        writer.Write(SMB2_NEGOTIATE);  // Command: Negotiate
        writer.Write((ushort)1);               // CreditRequest: 1
        writer.Write((uint)0);                 // Flags: 0
        writer.Write((uint)0);                 // NextCommand: 0
        writer.Write((ulong)0);                // MessageId: 0
        writer.Write((uint)0);                 // Reserved
        writer.Write((uint)0);                 // TreeId: 0
        writer.Write((ulong)0);                // SessionId: 0
        writer.Write(new byte[16]);            // Signature: 0 (not signed)

        // Negotiate Request (36 bytes)
        writer.Write((ushort)36);              // StructureSize: 36
        // Must equal the number of dialect values written at the end of the request.
        writer.Write((ushort)4);               // DialectCount: 4
        writer.Write((ushort)1);               // SecurityMode: Signing Enabled
        writer.Write((ushort)0);               // Reserved
        writer.Write((uint)0x7F);              // Capabilities
        // A new client GUID is generated per request, so the server sees each scan as a distinct
        // client.
        writer.Write(Guid.NewGuid().ToByteArray()); // ClientGuid
        writer.Write((ulong)0);                // ClientStartTime: 0

        // Dialects: 2.0.2, 2.1, 3.0, 3.0.2
        writer.Write((ushort)0x0202);          // SMB 2.0.2
        writer.Write((ushort)0x0210);          // SMB 2.1
        writer.Write((ushort)0x0300);          // SMB 3.0
        writer.Write((ushort)0x0302);          // SMB 3.0.2

        return ms.ToArray();
    }

    /// <summary>
    /// Builds an SMB2 SessionSetup request with NTLMSSP Negotiate message.
    /// </summary>
    private static byte[] BuildSmb2SessionSetupRequest(ulong messageId)
    {
        var ntlmMessage = BuildNtlmNegotiateMessage();

        using var ms = new MemoryStream();
        using var writer = new BinaryWriter(ms);

        // SMB2 Header (64 bytes)
        writer.Write(Smb2Signature);           // ProtocolId
        writer.Write((ushort)64);              // StructureSize
        writer.Write((ushort)0);               // CreditCharge
        writer.Write((uint)0);                 // Status
        writer.Write(SMB2_SESSION_SETUP); // Command
        writer.Write((ushort)1);               // CreditRequest
        writer.Write((uint)0);                 // Flags
        writer.Write((uint)0);                 // NextCommand
        writer.Write(messageId);               // MessageId
        writer.Write((uint)0);                 // Reserved
        writer.Write((uint)0);                 // TreeId
        writer.Write((ulong)0);                // SessionId
        writer.Write(new byte[16]);            // Signature

        // SessionSetup Request (variable length)
        writer.Write((ushort)25);              // StructureSize: 25
        writer.Write((byte)0);                 // Flags: 0
        writer.Write((byte)1);                 // SecurityMode: 1 (signing enabled)
        writer.Write((uint)0);                 // Capabilities: 0
        writer.Write((uint)0);                 // Channel: 0
        // The security buffer starts right after the 64-byte header and the 24 fixed bytes of this
        // body, 64 + 24 = 88; adding or removing fields above shifts it and needs this value
        // changed.
        writer.Write((ushort)88);              // SecurityBufferOffset: 64 + 24 = 88
        writer.Write((ushort)ntlmMessage.Length); // SecurityBufferLength
        writer.Write((ulong)0);                // PreviousSessionId: 0

        // NTLMSSP Negotiate message
        writer.Write(ntlmMessage);

        return ms.ToArray();
    }

    /// <summary>
    /// Builds an NTLMSSP Negotiate message (Type 1).
    /// Requests NTLM2 Session Security and Target Info (for hostname resolution).
    /// </summary>
    private static byte[] BuildNtlmNegotiateMessage()
    {
        using var ms = new MemoryStream();
        using var writer = new BinaryWriter(ms);

        // NTLMSSP Signature (8 bytes)
        writer.Write(NtlmsspSignature);

        // Message Type: NEGOTIATE (1)
        writer.Write(NtlmNegotiate);

        // NegotiateFlags: Request NTLM2 Session Security + Target Info
        // NTLMSSP_REQUEST_TARGET | NTLMSSP_NEGOTIATE_NTLM | NTLMSSP_NEGOTIATE_TARGET_INFO |
        // NTLMSSP_NEGOTIATE_EXTENDED_SESSIONSECURITY | NTLMSSP_NEGOTIATE_128
        writer.Write((uint)0xE2088297);

        // DomainNameField (Len, MaxLen, Offset) - empty
        writer.Write((ushort)0);  // Len
        writer.Write((ushort)0);  // MaxLen
        writer.Write((uint)0);    // Offset

        // WorkstationField (Len, MaxLen, Offset) - empty
        writer.Write((ushort)0);  // Len
        writer.Write((ushort)0);  // MaxLen
        writer.Write((uint)0);    // Offset

        // Version (8 bytes) - required when NTLMSSP_NEGOTIATE_VERSION flag is set
        writer.Write((byte)10);         // Major: 10
        writer.Write((byte)0);          // Minor: 0
        writer.Write((ushort)19041);    // Build: Windows 10 20H1
        writer.Write((byte)0);          // Reserved 1
        writer.Write((byte)0);          // Reserved 2
        writer.Write((byte)0);          // Reserved 3
        writer.Write((byte)15);         // NTLMRevisionCurrent

        return ms.ToArray();
    }

    /// <summary>
    /// Sends an SMB2 packet over the network stream with NetBIOS session header.
    /// </summary>
    private static async Task SendSmb2PacketAsync(NetworkStream stream, byte[] packet, CancellationToken ct)
    {
        var length = packet.Length;
        // The 4-byte session header carries a 24-bit big-endian length, so a packet can be at most
        // 16 777 215 bytes; a 98-byte packet gives 00 00 00 62.
        var header = new byte[]
        {
            0x00,                    // Message type: Session message
            (byte)((length >> 16) & 0xFF),  // Length high byte
            (byte)((length >> 8) & 0xFF),   // Length mid byte
            (byte)(length & 0xFF)           // Length low byte
        };

        await stream.WriteAsync(header, ct).ConfigureAwait(false);
        await stream.WriteAsync(packet, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Receives an SMB2 packet from the network stream.
    /// Handles NetBIOS session header.
    /// </summary>
    private static async Task<byte[]?> ReceiveSmb2PacketAsync(NetworkStream stream, CancellationToken ct)
    {
        // Read NetBIOS session header (4 bytes)
        var header = new byte[4];
        var headerRead = 0;

        while (headerRead < 4)
        {
            var read = await stream.ReadAsync(header.AsMemory(headerRead, 4 - headerRead), ct).ConfigureAwait(false);
            if (read == 0)
            {
                return null;
            }
            headerRead += read;
        }

        // Parse length from header
        var length = (header[1] << 16) | (header[2] << 8) | header[3];
        // Lengths over 64 KiB are refused so a hostile or garbled header cannot force a huge
        // allocation.
        if (length <= 0 || length > 65536)
        {
            return null;
        }

        // Read the SMB2 packet
        var packet = new byte[length];
        var packetRead = 0;

        while (packetRead < length)
        {
            var read = await stream.ReadAsync(packet.AsMemory(packetRead, length - packetRead), ct).ConfigureAwait(false);
            if (read == 0)
            {
                // When the peer closes early the loop stops and the buffer is returned partly
                // filled with zeros; later parsing must tolerate trailing zero bytes.
                break;
            }
            packetRead += read;
        }

        return packet;
    }

    /// <summary>
    /// Parses SMB2 Negotiate response to extract a server identifier and the dialect.
    /// </summary>
    private static (ulong ServerGuid, ushort Dialect) ParseNegotiateResponse(byte[] response)
    {
        // Must contain at least the 64-byte SMB2 header
        if (response.Length < 64)
        {
            return (0, 0);
        }

        // 8 bytes read at offset 44 of the header
        var serverGuid = BitConverter.ToUInt64(response, 44);

        // DialectRevision at offset 64 + 2 = 66
        ushort dialect = 0;
        // The dialect field needs bytes 66 and 67; a response of exactly 64 bytes keeps dialect 0.
        if (response.Length >= 68)
        {
            dialect = BitConverter.ToUInt16(response, 64 + 2);
        }

        return (serverGuid, dialect);
    }

    /// <summary>
    /// Parses NTLMSSP Challenge from SMB2 SessionSetup response.
    /// Searches for NTLMSSP signature within the response buffer.
    /// </summary>
    private SmbInfo? ParseNtlmsspChallenge(byte[] response)
    {
        // Find NTLMSSP signature in the response
        var ntlmOffset = FindSequence(response, NtlmsspSignature);
        if (ntlmOffset < 0)
        {
            _logger.LogDebug("SMB2: NTLMSSP signature not found in response");
            return null;
        }

        // Verify we have enough data for NTLMSSP Challenge message header
        // Signature (8) + MessageType (4) + TargetNameFields (8) + Flags (4) + Challenge (8) + Reserved (8) + TargetInfoFields (8) + Version (8) = 56 minimum
        if (response.Length < ntlmOffset + 56)
        {
            _logger.LogDebug("SMB2: Response too short for NTLMSSP Challenge");
            return null;
        }

        // Verify this is an NTLMSSP Challenge message (type 2)
        var messageType = BitConverter.ToInt32(response, ntlmOffset + 8);
        if (messageType != NtlmChallenge)
        {
            _logger.LogDebug("SMB2: Expected NTLMSSP Challenge (2), got {Type}", messageType);
            return null;
        }

        // Extract TargetName (NetBIOS domain name from server)
        // Fields at offset 12: Len (2), MaxLen (2), Offset (4)
        var targetNameLen = BitConverter.ToUInt16(response, ntlmOffset + 12);
        // Offsets in the challenge are relative to the start of the NTLMSSP message, not the SMB2
        // packet, hence ntlmOffset is added.
        var targetNameOffset = BitConverter.ToUInt32(response, ntlmOffset + 16);

        string? domainFromTarget = null;
        // A name whose offset and length run past the buffer is ignored rather than read partly.
        if (targetNameLen > 0 && ntlmOffset + targetNameOffset + targetNameLen <= response.Length)
        {
            domainFromTarget = Encoding.Unicode.GetString(
                response, (int)(ntlmOffset + targetNameOffset), targetNameLen);
        }

        // Extract TargetInfo AV pairs for reliable computer name and domain
        // Fields at offset 40: Len (2), MaxLen (2), Offset (4)
        var targetInfoLen = BitConverter.ToUInt16(response, ntlmOffset + 40);
        // Length 0 or an out-of-range offset leaves both names null, so the result relies on
        // TargetName alone.
        var targetInfoOffset = BitConverter.ToUInt32(response, ntlmOffset + 44);

        string? computerName = null;
        string? domainName = null;

        if (targetInfoLen > 0 && ntlmOffset + targetInfoOffset + targetInfoLen <= response.Length)
        {
            var targetInfo = new ReadOnlySpan<byte>(
                response, (int)(ntlmOffset + targetInfoOffset), targetInfoLen);

            (computerName, domainName) = ParseAvPairs(targetInfo);
        }

        // Use domain from TargetInfo if available, otherwise use TargetName
        if (string.IsNullOrEmpty(domainName) && !string.IsNullOrEmpty(domainFromTarget))
        {
            domainName = domainFromTarget;
        }

        // Return result if we have any useful information
        if (string.IsNullOrEmpty(computerName) && string.IsNullOrEmpty(domainName))
        {
            return null;
        }

        return new SmbInfo(computerName, domainName);
    }

    /// <summary>
    /// Parses Attribute-Value pairs from NTLMSSP TargetInfo buffer.
    /// Extracts NetBIOS computer name and domain name.
    /// </summary>
    private static (string? ComputerName, string? DomainName) ParseAvPairs(ReadOnlySpan<byte> data)
    {
        string? computerName = null;
        string? domainName = null;

        var offset = 0;
        // A trailing fragment shorter than the 4-byte pair header is ignored.
        while (offset + 4 <= data.Length)
        {
            // AV Pair structure: AvId (2 bytes) + AvLen (2 bytes) + Value (AvLen bytes)
            var avId = BitConverter.ToUInt16(data.Slice(offset, 2));
            var avLen = BitConverter.ToUInt16(data.Slice(offset + 2, 2));
            offset += 4;

            // End of list
            if (avId == MsvAvEOL || offset + avLen > data.Length)
            {
                break;
            }

            // Values are UTF-16LE; an odd avLen makes GetString drop the last byte or add a
            // replacement character.
            var value = Encoding.Unicode.GetString(data.Slice(offset, avLen));
            offset += avLen;

            switch (avId)
            {
                // A repeated id overwrites the earlier value, so the last occurrence wins; unknown
                // ids are skipped.
                case MsvAvNbComputerName:
                    computerName = value;
                    break;
                case MsvAvNbDomainName:
                    domainName = value;
                    break;
            }
        }

        return (computerName, domainName);
    }

    /// <summary>
    /// Finds the first occurrence of a byte sequence within an array.
    /// </summary>
    private static int FindSequence(byte[] array, byte[] sequence)
    {
        // Returns the first match only; a sequence longer than the array makes the loop run zero
        // times and return -1.
        for (var i = 0; i <= array.Length - sequence.Length; i++)
        {
            var found = true;
            for (var j = 0; j < sequence.Length; j++)
            {
                if (array[i + j] != sequence[j])
                {
                    found = false;
                    break;
                }
            }
            if (found)
            {
                return i;
            }
        }
        return -1;
    }

    #endregion
}

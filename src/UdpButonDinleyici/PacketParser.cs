/*
 * Pulls the addresses, ports and payload out of a raw IPv4 UDP datagram and rejects any other
 * packet. Header fields are read big-endian. The payload is clipped to whichever is shorter: the
 * UDP length field or the IP total length. The buffer length is used instead when the total length
 * is implausible.
 */
using System;
using System.Net;

namespace UdpButonDinleyici;

internal static class PacketParser
{
    public static bool TryParseUdp(ReadOnlySpan<byte> p,
        out IPAddress src,
        out IPAddress dst,
        out int srcPort,
        out int dstPort,
        out byte[] payload)
    {
        src = dst = IPAddress.None;
        srcPort = dstPort = 0;
        payload = Array.Empty<byte>();

        if (p.Length < 20 || (p[0] >> 4) != 4) return false;
        // IHL counts 32-bit words, so 0x45 gives 5*4 = 20 bytes.
        int ihl = (p[0] & 0x0F) * 4;
        if (ihl < 20 || p.Length < ihl + 8) return false;
        if (p[9] != 17) return false; // UDP degil
        // Rejects a packet when the 13-bit fragment offset is nonzero.
        if (((p[6] & 0x1F) << 8 | p[7]) != 0) return false; // parcali (fragment) paket

        int totalLen = (p[2] << 8) | p[3];
        int end = totalLen >= ihl + 8 && totalLen <= p.Length ? totalLen : p.Length;

        src = new IPAddress(p.Slice(12, 4).ToArray());
        dst = new IPAddress(p.Slice(16, 4).ToArray());

        srcPort = (p[ihl] << 8) | p[ihl + 1];
        dstPort = (p[ihl + 2] << 8) | p[ihl + 3];
        int udpLen = (p[ihl + 4] << 8) | p[ihl + 5];

        int payloadStart = ihl + 8;
        // With ihl 20, end 40 and udpLen 12, this yields min(4, 12) = 4 bytes, and a udpLen below
        // 8 clamps to 0.
        int payloadLen = Math.Max(0, Math.Min(udpLen - 8, end - payloadStart));
        payload = p.Slice(payloadStart, payloadLen).ToArray();
        return true;
    }
}

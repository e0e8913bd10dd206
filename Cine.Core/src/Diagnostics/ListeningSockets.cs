/*
 * Lists the TCP listening endpoints and UDP endpoints owned by the current process by querying the
 * Windows IP helper owner-PID tables. ForCurrentProcess runs Collect for TCP and UDP over IPv4 and
 * IPv6, then sorts the combined list by port. Collect sizes each table with a first call, fetches
 * it with a second, and walks the raw rows at fixed byte offsets, keeping rows whose owner PID
 * equals this process. A failing API call leaves that table out without raising an error.
 */
using System.Runtime.InteropServices;
using System.Net;
using System.Net.Sockets;

namespace Cine.Core.Diagnostics;

/// <summary>
/// この本体プロセスが待ち受けているソケットを列挙するためのOS照会。
/// </summary>
public static class ListeningSockets
{
    private const int AF_INET = 2;
    private const int AF_INET6 = 23;
    /// <summary>
    /// These table-class values select rows that carry the owner PID; the TCP value requests
    /// listening sockets only.
    /// </summary>
    private const int TCP_TABLE_OWNER_PID_LISTENER = 3;
    private const int UDP_TABLE_OWNER_PID = 1;
    private const uint NO_ERROR = 0;
    private const uint ERROR_INSUFFICIENT_BUFFER = 122;

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(
        nint pTcpTable, ref int pdwSize, bool bOrder, int ulAf, int tableClass, int reserved);

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedUdpTable(
        nint pUdpTable, ref int pdwSize, bool bOrder, int ulAf, int tableClass, int reserved);

    public readonly record struct Endpoint(string Protocol, string Address, int Port)
    {
        public override string ToString() => $"{Protocol} {Address}:{Port}";
    }

    public static IReadOnlyList<Endpoint> ForCurrentProcess()
    {
        int pid = Environment.ProcessId;
        var result = new List<Endpoint>();
        Collect(result, pid, tcp: true, ipv6: false);
        Collect(result, pid, tcp: true, ipv6: true);
        Collect(result, pid, tcp: false, ipv6: false);
        Collect(result, pid, tcp: false, ipv6: true);
        // Sorts only by port. List.Sort is not stable, so entries sharing a port have no
        // guaranteed order.
        result.Sort((a, b) => a.Port.CompareTo(b.Port));
        return result;
    }

    private static void Collect(List<Endpoint> into, int pid, bool tcp, bool ipv6)
    {
        int af = ipv6 ? AF_INET6 : AF_INET;
        int table = tcp ? TCP_TABLE_OWNER_PID_LISTENER : UDP_TABLE_OWNER_PID;
        // Row sizes and field offsets follow the owner-PID row layouts. For example, an IPv4 TCP
        // row is 24 bytes with the address at 4, port at 8 and PID at 20. An IPv6 UDP row is 28
        // bytes with the address at 0, port at 20 and PID at 24.
        int rowLen = tcp
            ? (ipv6 ? 56 : 24)
            : (ipv6 ? 28 : 12);
        int portOffset = tcp ? (ipv6 ? 20 : 8) : (ipv6 ? 20 : 4);
        int pidOffset = tcp ? (ipv6 ? 52 : 20) : (ipv6 ? 24 : 8);
        int addrOffset = tcp ? (ipv6 ? 0 : 4) : 0;
        int addrLen = ipv6 ? 16 : 4;
        string proto = tcp ? "TCP" : "UDP";

        // The first call passes a null buffer and size 0 to learn the required size.
        // Insufficient-buffer is the expected result; any result other than that or success skips
        // this table.
        int size = 0;
        uint rc = tcp
            ? GetExtendedTcpTable(nint.Zero, ref size, false, af, table, 0)
            : GetExtendedUdpTable(nint.Zero, ref size, false, af, table, 0);
        if (rc != ERROR_INSUFFICIENT_BUFFER && rc != NO_ERROR) return;
        if (size <= 0) return;

        var buf = Marshal.AllocHGlobal(size);
        try
        {
            rc = tcp
                ? GetExtendedTcpTable(buf, ref size, false, af, table, 0)
                : GetExtendedUdpTable(buf, ref size, false, af, table, 0);
            // The table can change between the two calls; any non-success result here skips this
            // table.
            if (rc != NO_ERROR) return;
            // The buffer starts with a 4-byte entry count, so row i begins at 4 + i * rowLen.
            int count = Marshal.ReadInt32(buf);
            for (int i = 0; i < count; i++)
            {
                nint row = nint.Add(buf, 4 + i * rowLen);
                int owner = Marshal.ReadInt32(row, pidOffset);
                if (owner != pid) continue;
                int port = ReadPort(row, portOffset);
                string addr = ReadAddress(row, addrOffset, ipv6);
                into.Add(new Endpoint(proto + (ipv6 ? "v6" : "v4"), addr, port));
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buf);
        }
    }

    /// <summary>
    /// Uses only the first two bytes of the port field, high byte first: 0x1F then 0x90 gives 8080.
    /// </summary>
    private static int ReadPort(nint row, int offset)
    {
        // network byte order で格納されている。
        byte hi = Marshal.ReadByte(row, offset);
        byte lo = Marshal.ReadByte(row, offset + 1);
        return (hi << 8) | lo;
    }

    private static string ReadAddress(nint row, int offset, bool ipv6)
    {
        // IPv6 rows yield just the 16 address bytes. Any address that IPAddress rejects is shown
        // as "?".
        var bytes = new byte[ipv6 ? 16 : 4];
        Marshal.Copy(nint.Add(row, offset), bytes, 0, bytes.Length);
        try
        {
            return new IPAddress(bytes).ToString();
        }
        catch
        {
            return "?";
        }
    }
}

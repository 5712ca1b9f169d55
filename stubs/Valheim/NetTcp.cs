// Stand-in for the game Valheim (the network socket between processes): written from the plug-in's calls, not from the game.
// Every package travels as one frame: a 4-byte little-endian length, then the package's bytes. The socket is polled
// from the frame loop (ZNet.Update): Recv reads what has arrived without blocking, Send queues and writes what the
// system takes now. Only the loopback address is allowed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;

/// <summary>A TCP connection to another process on this machine, carrying whole packages.</summary>
public class ZSocketTcp : ISocket
{
    const int MaxFrame = 64 << 20;
    readonly Socket m_socket; string m_hostName; bool m_open = true;
    readonly MemoryStream m_out = new(); byte[] m_in = new byte[8192]; int m_inLen;
    readonly Queue<ZPackage> m_received = new();

    public ZSocketTcp(Socket socket, string hostName) { m_socket = socket; m_socket.NoDelay = true; m_socket.Blocking = false; m_hostName = hostName; }

    /// <summary>The address, when it is a loopback address; anything else is refused.</summary>
    public static IPAddress Loopback(string host)
    {
        if (host == "localhost") return IPAddress.Loopback;
        if (!IPAddress.TryParse(host ?? "", out var ip) || !IPAddress.IsLoopback(ip))
            throw new ArgumentException("Only the loopback address (127.0.0.1) is allowed, not '" + host + "'");
        return ip;
    }
    /// <summary>Connects to a server on the loopback address (blocks until connected or refused).</summary>
    public static ZSocketTcp Connect(string host, int port)
    {
        var ip = Loopback(host);
        var s = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        try { s.Connect(new IPEndPoint(ip, port)); } catch { s.Close(); throw; }
        return new ZSocketTcp(s, ip + ":" + port);
    }
    /// <summary>A listening socket on the loopback address; Accept is polled.</summary>
    public static Socket Listen(int port)
    {
        var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        try { s.Bind(new IPEndPoint(IPAddress.Loopback, port)); s.Listen(16); s.Blocking = false; } catch { s.Close(); throw; }
        return s;
    }
    /// <summary>The next waiting connection, or null.</summary>
    public static ZSocketTcp Accept(Socket listener)
    {
        if (listener == null || !listener.Poll(0, SelectMode.SelectRead)) return null;
        try { var s = listener.Accept(); return new ZSocketTcp(s, s.RemoteEndPoint?.ToString() ?? ""); }
        catch (SocketException) { return null; }
    }

    public bool IsConnected() => m_open;
    public string GetHostName() => m_hostName;
    /// <summary>Stand-in: the server names the connection after the player once the handshake told it (admins are matched by it).</summary>
    public void SetHostName(string name) => m_hostName = name;

    public void Send(ZPackage pkg)
    {
        if (!m_open) return;
        var data = pkg.GetArray();
        m_out.Write(BitConverter.GetBytes(data.Length), 0, 4); m_out.Write(data, 0, data.Length);
        Flush();
    }
    /// <summary>Writes as much of the queued bytes as the system takes without waiting.</summary>
    void Flush()
    {
        if (!m_open || m_out.Length == 0) return;
        var buf = m_out.GetBuffer(); int len = (int)m_out.Length, sent = 0;
        while (sent < len)
        {
            int n = m_socket.Send(buf, sent, len - sent, SocketFlags.None, out var err);
            if (err == SocketError.WouldBlock) break;
            if (err != SocketError.Success || n <= 0) { Lost(); return; }
            sent += n;
        }
        var rest = len - sent; Buffer.BlockCopy(buf, sent, buf, 0, rest); m_out.SetLength(rest);
    }
    public ZPackage Recv()
    {
        Flush(); Read();
        return m_received.Count > 0 ? m_received.Dequeue() : null;
    }
    void Read()
    {
        while (m_open)
        {
            if (m_inLen == m_in.Length) Array.Resize(ref m_in, m_in.Length * 2);
            int n = m_socket.Receive(m_in, m_inLen, m_in.Length - m_inLen, SocketFlags.None, out var err);
            if (err == SocketError.WouldBlock) break;
            if (err != SocketError.Success || n <= 0) { Lost(); break; }   // 0 bytes: the other side closed
            m_inLen += n;
        }
        int pos = 0;
        while (m_inLen - pos >= 4)
        {
            int len = BitConverter.ToInt32(m_in, pos);
            if (len < 0 || len > MaxFrame) { Lost(); break; }
            if (m_inLen - pos - 4 < len) { if (len + 4 > m_in.Length) Array.Resize(ref m_in, len + 4); break; }
            var data = new byte[len]; Buffer.BlockCopy(m_in, pos + 4, data, 0, len);
            m_received.Enqueue(new ZPackage(data)); pos += 4 + len;
        }
        if (pos > 0) { Buffer.BlockCopy(m_in, pos, m_in, 0, m_inLen - pos); m_inLen -= pos; }
    }
    void Lost() { if (!m_open) return; m_open = false; try { m_socket.Close(); } catch { } }
    /// <summary>Sends what is still queued (waiting a little), then closes.</summary>
    public void Close()
    {
        if (!m_open) return;
        try { m_socket.Blocking = true; m_socket.SendTimeout = 2000; if (m_out.Length > 0) m_socket.Send(m_out.GetBuffer(), 0, (int)m_out.Length, SocketFlags.None); m_socket.Shutdown(SocketShutdown.Both); } catch { }
        Lost();
    }
}

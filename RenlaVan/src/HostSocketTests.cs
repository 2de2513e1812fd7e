/*
 * Tests the HostSocket client against a hand-written loopback server and throws on the first
 * failed check. Run executes two async tests in order. In the round trip, a server task performs
 * the upgrade handshake and writes raw frames, while the client sends a binary message and reads
 * back a fragmented text message with a ping between its pieces. The cancellation test connects to
 * a listener that never answers and expects the token to end the wait.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

internal static class HostSocketTests {
    /// <summary>
    /// Throws a plain Exception with the message, so the first failed check stops the run.
    /// </summary>
    static void Check(bool ok, string message) { if (!ok) { throw new Exception(message); } }
    public static void Run() {
        Console.WriteLine("Managed socket round trip");
        // GetResult rethrows the task's own exception rather than an AggregateException, and the
        // cancellation test starts only after this one finishes.
        RoundTrip().GetAwaiter().GetResult();
        Console.WriteLine("Managed socket cancellation");
        Cancellation().GetAwaiter().GetResult();
        Console.WriteLine("Managed socket checks passed");
    }
    static async Task RoundTrip() {
        // Port 0 lets the operating system choose a free port, which is read back from
        // LocalEndpoint.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try {
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task server = Task.Run(async () => {
                TcpClient client = await listener.AcceptTcpClientAsync();
                using (client)
                using (NetworkStream stream = client.GetStream()) {
                    string request = "";
                    byte[] buffer = new byte[1];
                    // Reads one byte at a time so nothing past the blank line that ends the
                    // headers is consumed. The 8192 cap stops a request that never ends from
                    // growing without bound.
                    while (!request.EndsWith("\r\n\r\n")) {
                        int count = await stream.ReadAsync(buffer, 0, 1);
                        if (count != 1) { throw new IOException("Handshake ended"); }
                        request += (char)buffer[0];
                        if (request.Length > 8192) { throw new IOException("Handshake too long"); }
                    }
                    Check(request.Contains("Authorization: Bearer local-test"), "Transport preserves authentication headers");
                    string key = null;
                    // Offset 18 is the length of the header name with its colon. Trim drops the
                    // space and the carriage return that remains after splitting on newline alone.
                    foreach (string line in request.Split('\n')) { if (line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase)) { key = line.Substring(18).Trim(); } }
                    string accept;
                    // The accept value is the Base64 SHA-1 of the client key joined with the fixed
                    // WebSocket GUID.
                    using (SHA1 sha = SHA1.Create()) { accept = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11"))); }
                    byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
                    await stream.WriteAsync(response, 0, response.Length);
                    // The eleven bytes are two header bytes, a four-byte mask and five payload
                    // bytes.
                    byte[] frame = new byte[11]; int offset = 0;
                    while (offset < frame.Length) { int count = await stream.ReadAsync(frame, offset, frame.Length - offset); if (count == 0) { throw new IOException("No client frame"); } offset += count; }
                    // 0x82 is FIN with the binary opcode, and 0x85 is the mask bit with payload
                    // length 5.
                    Check(frame[0] == 0x82 && frame[1] == 0x85, "Client binary frames are masked");
                    // Payload byte i is unmasked with mask byte i mod 4, so byte 4 reuses mask
                    // byte 0. The results must read 1 to 5.
                    for (int i = 0; i < 5; i++) { Check((byte)(frame[6 + i] ^ frame[2 + (i % 4)]) == i + 1, "Binary frame payload survives transport"); }
                    // The frames are a non-final text frame carrying "he", an empty ping, then a
                    // final continuation carrying "llo".
                    byte[] control = new byte[] { 0x01, 0x02, (byte)'h', (byte)'e', 0x89, 0x00, 0x80, 0x03, (byte)'l', (byte)'l', (byte)'o' };
                    // The pause keeps the connection open while the client reads these frames,
                    // before the stream is disposed.
                    await stream.WriteAsync(control, 0, control.Length); await Task.Delay(200);
                }
            });
            // Bounds every client call to five seconds, so a stalled step fails instead of
            // hanging.
            using (CancellationTokenSource cancelClient = new CancellationTokenSource(5000)) {
                using (HostSocket client = new HostSocket(true)) {
                    client.SetRequestHeader("Authorization", "Bearer local-test");
                    await client.ConnectAsync(new Uri("ws://127.0.0.1:" + port + "/test"), cancelClient.Token);
                    await client.SendAsync(new ArraySegment<byte>(new byte[] { 1, 2, 3, 4, 5 }), WebSocketMessageType.Binary, true, cancelClient.Token);
                    byte[] buffer = new byte[20]; int offset = 0;
                    // Each receive writes after the bytes already read until EndOfMessage, joining
                    // fragments in order.
                    while (true) { WebSocketReceiveResult result = await client.ReceiveAsync(new ArraySegment<byte>(buffer, offset, buffer.Length - offset), cancelClient.Token); offset += result.Count; if (result.EndOfMessage) { break; } }
                    Check(Encoding.UTF8.GetString(buffer, 0, offset) == "hello", "Fragmented frames and ping are handled");
                    // Awaiting the server task surfaces any check or IO failure raised on its
                    // side.
                    await server;
                }
            }
        } finally { listener.Stop(); }
    }
    static async Task Cancellation() {
        // This listener never accepts or replies, so the handshake stalls.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try {
            using (HostSocket socket = new HostSocket(true))
            using (CancellationTokenSource cancel = new CancellationTokenSource(250)) {
                bool cancelled = false;
                // An OperationCanceledException counts as a pass. A WebSocketException counts only
                // if the 250 ms token has already fired.
                try { await socket.ConnectAsync(new Uri("ws://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port), cancel.Token); } catch (OperationCanceledException) { cancelled = true; } catch (WebSocketException) { cancelled = cancel.IsCancellationRequested; }
                Check(cancelled, "Stalled handshake respects cancellation");
            }
        } finally { listener.Stop(); }
    }
}

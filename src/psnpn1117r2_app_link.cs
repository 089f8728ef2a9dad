/*
 * Keeps one checked TCP connection to a local node process on loopback and turns it into
 * request/response calls plus pushed events. Open reads the node record for a pin and tries it; if
 * asked, it starts the node and polls until the record's secret changes. Try sends a random
 * challenge that the reply must pass through open_statement and echo, then presents the secret,
 * and only after that starts the background Read loop. Ask sends one request at a time and parks a
 * slot that Read fills with the next message of the same type; Dispose closes the socket once and
 * wakes any waiter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Hub
{
    // - a request waits for one matching response with a 5 s timeout
    // - node pushes arrive in the background and do not discard the pending response

    internal sealed class psnpn1117r2_app_link : IDisposable
    {
        private readonly System.Net.Sockets.TcpClient tcp;
        private readonly System.Net.Sockets.NetworkStream stream;
        /// <summary>
        /// Only one Ask may be outstanding because there is a single waiting slot.
        /// </summary>
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Volatile because the read loop reads and clears it on another thread.
        /// </summary>
        private volatile TaskCompletionSource<object> waiting;
        private int waitingType;
        /// <summary>
        /// Set once, under the lock in Dispose.
        /// </summary>
        private bool closed;

        public event Action<object> Node;
        /// <summary>
        /// A handler that throws here or in Node ends the read loop and closes the link.
        /// </summary>
        public event Action<int, object> Pushed;
        public event Action Closed;

        private psnpn1117r2_app_link(System.Net.Sockets.TcpClient tcp)
        {
            this.tcp = tcp;
            stream = tcp.GetStream();
        }

        // Discovery, then an optional spawn, then rediscovery.
        public static async Task<psnpn1117r2_app_link> Open(string pin, bool start)
        {
            Dictionary<string, object> info = psnpn1117r2.psnpn1117r2_read(pin);
            if (info == null) return null;
            psnpn1117r2_app_link link = await Try(info);
            if (link != null || !start) return link;
            // Starts the node named by node.sub in the record; on failure there is nothing left to
            // try.
            if (!psnpn1117r2.psnpn1117r2_start(J.Str(J.Get(J.Get(info, "node"), "sub")))) return null;
            // A changed secret tells a freshly started node apart from the stale record.
            string before = J.Str(J.Get(J.Get(info, "node"), "secret"));
            // 50 polls 300 ms apart, about 15 s.
            for (int i = 0; i < 50; i++)
            {
                await Task.Delay(300);
                info = psnpn1117r2.psnpn1117r2_read(pin);
                if (info != null && J.Str(J.Get(J.Get(info, "node"), "secret")) != before)
                {
                    link = await Try(info);
                    if (link != null) return link;
                }
            }
            return null;
        }

        private static async Task<psnpn1117r2_app_link> Try(Dictionary<string, object> info)
        {
            object node = J.Get(info, "node");
            // A missing port becomes 0 and is rejected below.
            int port = (int)(J.Num(J.Get(node, "port")) ?? 0);
            byte[] point;
            // Bad base64 gives null instead of an exception; a missing key decodes as an empty
            // array.
            try { point = Convert.FromBase64String(J.Str(J.Get(node, "key")) ?? ""); } catch (Exception) { return null; }
            string secret = J.Str(J.Get(node, "secret"));
            if (port <= 0 || port > 65535 || secret == null) return null;
            System.Net.Sockets.TcpClient tcp = new System.Net.Sockets.TcpClient();
            try
            {
                var connect = tcp.ConnectAsync(System.Net.IPAddress.Loopback, port);
                // 2 s connect limit; on timeout or fault the client is closed in the catch.
                if (await Task.WhenAny(connect, Task.Delay(2000)) != connect || connect.IsFaulted) throw new IOException("connect");
                System.Net.Sockets.NetworkStream s = tcp.GetStream();
                byte[] b = new byte[32];
                // 32 random bytes give a challenge the listener can't know in advance.
                using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(b);
                string freshText = Convert.ToBase64String(b);
                await psnpn1117r2.psnpn1117r2_send(s, 1, J.O("fresh", freshText));
                var take = psnpn1117r2.psnpn1117r2_take(s);
                if (await Task.WhenAny(take, Task.Delay(3000)) != take || take.IsFaulted) throw new IOException("ping");
                int type; object body; (type, body) = take.Result;
                object opened = psnpn1117r2.psnpn1117r2_open_statement(body, "local_ping", point);
                // The reply must be type 1, pass open_statement with the recorded key and echo the
                // same challenge before the secret is sent.
                if (type != 1 || opened == null || J.Str(J.Get(opened, "fresh")) != freshText) throw new IOException("ping");
                await psnpn1117r2.psnpn1117r2_send(s, 2, J.O("secret", secret));
                take = psnpn1117r2.psnpn1117r2_take(s);
                if (await Task.WhenAny(take, Task.Delay(3000)) != take || take.IsFaulted) throw new IOException("hello");
                (type, body) = take.Result;
                // The answer to the secret must be type 2 with a truthy ok.
                if (type != 2 || !J.Truthy(J.Get(body, "ok"))) throw new IOException("hello");
                psnpn1117r2_app_link link = new psnpn1117r2_app_link(tcp);
                // Not awaited; Read runs until the stream fails.
                link.Read();
                return link;
            }
            catch (Exception)
            {
                // Any handshake failure closes the socket and returns null, so Open can try again.
                tcp.Close();
                return null;
            }
        }

        /// <summary>
        /// async void, so every exception is caught inside; messages of unmatched types are
        /// dropped, and when a read throws the loop ends and Dispose runs.
        /// </summary>
        private async void Read()
        {
            try
            {
                for (; ; )
                {
                    int type; object body;
                    (type, body) = await psnpn1117r2.psnpn1117r2_take(stream);
                    if (type == 5) Node?.Invoke(body);
                    else if (type == 14 || type == 15 || type == 16) Pushed?.Invoke(type, body);
                    else
                    {
                        TaskCompletionSource<object> w = waiting;
                        // The slot is cleared before completion, so a second message of the same
                        // type isn't delivered to it.
                        if (w != null && type == waitingType) { waiting = null; w.TrySetResult(body); }
                    }
                }
            }
            catch (Exception) { }
            Dispose();
        }

        /// <summary>
        /// Returns the reply, or null on a closed link, a timeout or a failure; only a failure
        /// disposes the link.
        /// </summary>
        public async Task<object> Ask(int type, object body, int timeout = 5000)
        {
            await gate.WaitAsync();
            try
            {
                if (closed) return null;
                TaskCompletionSource<object> w = new TaskCompletionSource<object>();
                // The type is set before the slot, so the read loop never sees the new slot
                // with the type of an earlier request.
                waitingType = type;
                waiting = w;
                await psnpn1117r2.psnpn1117r2_send(stream, type, body);
                return await Task.WhenAny(w.Task, Task.Delay(timeout)) == w.Task ? w.Task.Result : null;
            }
            catch (Exception)
            {
                Dispose();
                return null;
            }
            finally
            {
                // A reply arriving after a timeout then finds no slot and is dropped.
                waiting = null;
                gate.Release();
            }
        }

        public Task<object> Get() { return Ask(3, J.O()); }
        public Task<object> Set(object settings) { return Ask(4, settings); }

        public bool Alive { get { return !closed; } }

        public void Dispose()
        {
            // The lock makes the check and set atomic, so the rest runs once even when Read and
            // Ask both call Dispose.
            lock (tcp) { if (closed) return; closed = true; }
            // Wakes a pending Ask with null at once instead of leaving it to its timeout.
            waiting?.TrySetResult(null);
            try { tcp.Close(); } catch (Exception) { }
            Closed?.Invoke();
        }
    }
}

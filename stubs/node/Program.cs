// A stand-in for the node service, which is another program that no package serves. It answers
// the link's ping, hello and settings requests, pushes what its standard input says, and exits
// when its last signed-in client leaves. Run: mono stubs/node/bin/Debug/net48/node.exe PIN
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Org.BouncyCastle.Math.EC.Rfc8032;
using Org.BouncyCastle.Security;

namespace Hub
{
    internal static class Node
    {
        private static readonly byte[] Private = new byte[32];
        private static readonly Dictionary<string, object> Settings = new Dictionary<string, object>();
        private static readonly List<Stream> Clients = new List<Stream>();

        private static void Main(string[] args)
        {
            SecureRandom random = new SecureRandom();
            Ed25519.GeneratePrivateKey(random, Private);
            byte[] point = new byte[32];
            Ed25519.GeneratePublicKey(Private, 0, point, 0);
            string pin = args[0], secret = Convert.ToBase64String(SecureRandom.GetNextBytes(random, 32)), file = psnpn1117r2.psnpn1117r2_file(pin);
            Settings["name"] = pin;
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, J.Text(J.O("node", J.O("port", port, "key", Convert.ToBase64String(point), "secret", secret, "sub", typeof(Node).Assembly.Location + " " + pin))));
            Console.WriteLine(pin + " " + port);
            // A line "N JSON" is pushed as type N to every signed-in client.
            Task.Run(() =>
            {
                for (string line; (line = Console.ReadLine()) != null;)
                    try { Push(int.Parse(line.Substring(0, line.IndexOf(' '))), J.Parse(line.Substring(line.IndexOf(' ') + 1))); } catch (Exception) { }
            });
            for (; ; ) Serve(listener.AcceptTcpClient().GetStream(), secret);
        }

        private static async void Serve(Stream s, string secret)
        {
            bool signedIn = false;
            try
            {
                for (; ; )
                {
                    (int type, object body) = await psnpn1117r2.psnpn1117r2_take(s);
                    if (type == 1)
                    {
                        byte[] statement = Encoding.UTF8.GetBytes(J.Text(J.O("purpose", "local_ping", "fresh", J.Get(body, "fresh")))), signature = new byte[64];
                        Ed25519.Sign(Private, 0, statement, 0, statement.Length, signature, 0);
                        Send(s, 1, J.O("statement", Convert.ToBase64String(statement), "signature", Convert.ToBase64String(signature)));
                    }
                    else if (type == 2)
                    {
                        signedIn = J.Str(J.Get(body, "secret")) == secret;
                        // Signed in before the reply, so no push made after the reply misses it.
                        lock (Clients) { if (signedIn) Clients.Add(s); Send(s, 2, J.O("ok", signedIn)); }
                        if (!signedIn) break;
                    }
                    else if (!signedIn) break;
                    else if (type == 3) lock (Settings) Send(s, 3, Settings);
                    else if (type == 4)
                        lock (Settings)
                        {
                            foreach (KeyValuePair<string, object> item in body as Dictionary<string, object> ?? J.O()) Settings[item.Key] = item.Value;
                            // The push goes out before the reply, so it lands while the asker waits.
                            Push(5, Settings);
                            Send(s, 4, Settings);
                        }
                }
            }
            catch (Exception) { }
            s.Close();
            if (signedIn) lock (Clients) { Clients.Remove(s); if (Clients.Count == 0) Environment.Exit(0); }
        }

        private static void Push(int type, object body)
        {
            lock (Clients) foreach (Stream c in Clients) try { Send(c, type, body); } catch (Exception) { }
        }

        private static void Send(Stream s, int type, object body)
        {
            lock (s) psnpn1117r2.psnpn1117r2_send(s, type, body).Wait();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace Hub
{
    // - a frame is a 4-byte big-endian type, a 4-byte big-endian length, then UTF-8 JSON
    // - a statement is base64 JSON bytes with a base64 Ed25519 signature of exactly those bytes

    internal static class psnpn1117r2
    {
        public static string psnpn1117r2_file(string pin)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Hub", pin + ".json");
        }

        public static Dictionary<string, object> psnpn1117r2_read(string pin)
        {
            try { return J.Parse(File.ReadAllText(psnpn1117r2_file(pin))) as Dictionary<string, object>; } catch (Exception) { return null; }
        }

        public static bool psnpn1117r2_start(string sub)
        {
            if (string.IsNullOrEmpty(sub)) return false;
            // "program arguments", split at the first space.
            int space = sub.IndexOf(' ');
            try
            {
                using (Process.Start(new ProcessStartInfo(space < 0 ? sub : sub.Substring(0, space), space < 0 ? "" : sub.Substring(space + 1)) { UseShellExecute = false })) return true;
            }
            catch (Exception) { return false; }
        }

        public static async Task psnpn1117r2_send(Stream s, int type, object body)
        {
            byte[] data = Encoding.UTF8.GetBytes(J.Text(body)), frame = new byte[8 + data.Length];
            for (int i = 0; i < 4; i++) { frame[i] = (byte)(type >> (24 - 8 * i)); frame[4 + i] = (byte)(data.Length >> (24 - 8 * i)); }
            Buffer.BlockCopy(data, 0, frame, 8, data.Length);
            await s.WriteAsync(frame, 0, frame.Length);
            await s.FlushAsync();
        }

        /// <summary>
        /// Throws when the stream ends before a whole frame.
        /// </summary>
        public static async Task<(int, object)> psnpn1117r2_take(Stream s)
        {
            byte[] head = await Exactly(s, 8), data = await Exactly(s, head[4] << 24 | head[5] << 16 | head[6] << 8 | head[7]);
            return (head[0] << 24 | head[1] << 16 | head[2] << 8 | head[3], J.Parse(Encoding.UTF8.GetString(data)));
        }

        private static async Task<byte[]> Exactly(Stream s, int count)
        {
            byte[] b = new byte[count];
            for (int got = 0, n; got < count; got += n)
                if ((n = await s.ReadAsync(b, got, count - got)) == 0) throw new EndOfStreamException();
            return b;
        }

        /// <summary>
        /// The statement's object when its signature verifies under point and its purpose fits;
        /// null for anything else, malformed input included.
        /// </summary>
        public static object psnpn1117r2_open_statement(object body, string purpose, byte[] point)
        {
            try
            {
                byte[] statement = Convert.FromBase64String(J.Str(J.Get(body, "statement"))), signature = Convert.FromBase64String(J.Str(J.Get(body, "signature")));
                object opened = J.Parse(Encoding.UTF8.GetString(statement));
                return Ed25519.Verify(signature, 0, point, 0, statement, 0, statement.Length) && J.Str(J.Get(opened, "purpose")) == purpose ? opened : null;
            }
            catch (Exception) { return null; }
        }
    }
}

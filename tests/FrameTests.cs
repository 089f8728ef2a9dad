/*
 * Checks the frame and statement helpers of psnpn1117r2 in memory, without starting a node
 * process.
 */
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Hub;
using Org.BouncyCastle.Math.EC.Rfc8032;
using Org.BouncyCastle.Security;
using Xunit;

public class FrameTests
{
    [Fact]
    public async Task A_frame_comes_back_as_sent_and_a_cut_one_throws()
    {
        MemoryStream s = new MemoryStream();
        // Type 260 needs more than the lowest header byte, and "é" is two UTF-8 bytes, so this
        // checks both the byte order and that the length counts bytes.
        await psnpn1117r2.psnpn1117r2_send(s, 260, J.O("a", "é"));
        s.Position = 0;
        (int type, object body) = await psnpn1117r2.psnpn1117r2_take(s);
        Assert.Equal(260, type);
        Assert.Equal("é", J.Get(body, "a"));
        // Ten bytes hold the 8-byte header but not the whole body, so the read runs out of data.
        await Assert.ThrowsAsync<EndOfStreamException>(() => psnpn1117r2.psnpn1117r2_take(new MemoryStream(s.ToArray(), 0, 10)));
    }

    [Fact]
    public void A_statement_opens_only_with_its_key_and_purpose()
    {
        SecureRandom random = new SecureRandom();
        byte[] key = new byte[32], point = new byte[32], other = new byte[32], signature = new byte[64];
        Ed25519.GeneratePrivateKey(random, key);
        Ed25519.GeneratePublicKey(key, 0, point, 0);
        Ed25519.GeneratePrivateKey(random, other);
        // The second pair's public point overwrites its private key in place; only the point is
        // used after this.
        Ed25519.GeneratePublicKey(other, 0, other, 0);
        byte[] statement = Encoding.UTF8.GetBytes(J.Text(J.O("purpose", "local_ping", "fresh", "x")));
        Ed25519.Sign(key, 0, statement, 0, statement.Length, signature, 0);
        object body = J.O("statement", System.Convert.ToBase64String(statement), "signature", System.Convert.ToBase64String(signature));
        Assert.Equal("x", J.Get(psnpn1117r2.psnpn1117r2_open_statement(body, "local_ping", point), "fresh"));
        // The same signed bytes must fail under another point and with another purpose.
        Assert.Null(psnpn1117r2.psnpn1117r2_open_statement(body, "local_ping", other));
        Assert.Null(psnpn1117r2.psnpn1117r2_open_statement(body, "other", point));
    }
}

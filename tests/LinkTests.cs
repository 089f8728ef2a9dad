/*
 * Runs the link against node.exe started as a separate process under a fresh random pin, so each
 * test gets its own info file. The first With starts the process, waits for its first output line,
 * runs the job and then kills the process. The second With also opens and disposes a link around
 * the job. Within fails a test when an awaited event has not come within five seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Hub;
using Xunit;

// The link as the program opens it, against the node stand-in run as a real process.
public class LinkTests
{
    private static readonly string Node = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "node.exe");

    private static async Task With(Func<string, Process, Task> job)
    {
        string pin = Guid.NewGuid().ToString("N");
        // Standard input is redirected so a test can write push lines, and standard output so the
        // ready line can be read.
        Process node = Process.Start(new ProcessStartInfo(Node, pin) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
        // The stand-in prints its line once the info file is written.
        node.StandardOutput.ReadLine();
        // Kill throws InvalidOperationException once the process has exited, as it does after its
        // last signed-in client leaves.
        try { await job(pin, node); }
        finally { try { node.Kill(); } catch (InvalidOperationException) { } }
    }

    private static async Task With(Func<psnpn1117r2_app_link, Process, Task> job)
    {
        await With(async (pin, node) =>
        {
            using (psnpn1117r2_app_link link = await psnpn1117r2_app_link.Open(pin, false)) await job(link, node);
        });
    }

    private static async Task<T> Within<T>(TaskCompletionSource<T> done)
    {
        // WhenAny returns whichever task finishes first; if the delay wins, the assertion fails
        // instead of waiting forever.
        Assert.Same(done.Task, await Task.WhenAny(done.Task, Task.Delay(5000)));
        return done.Task.Result;
    }

    [Fact]
    public Task Open_signs_in_and_Get_returns_the_settings()
    {
        return With(async (pin, node) =>
        {
            using (psnpn1117r2_app_link link = await psnpn1117r2_app_link.Open(pin, false))
                Assert.Equal(pin, J.Get(await link.Get(), "name"));
        });
    }

    [Fact]
    public Task Set_returns_the_merged_settings_and_Node_carries_them()
    {
        return With(async (psnpn1117r2_app_link link, Process node) =>
        {
            TaskCompletionSource<object> pushed = new TaskCompletionSource<object>();
            link.Node += body => pushed.TrySetResult(body);
            // The node pushes the merged settings as type 5 before it replies, so that push has
            // already been sent when Set returns.
            object settings = await link.Set(J.O("colour", "red"));
            Assert.NotNull(J.Get(settings, "name"));
            Assert.Equal("red", J.Get(settings, "colour"));
            Assert.Equal("red", J.Get(await Within(pushed), "colour"));
        });
    }

    [Fact]
    public Task A_line_at_the_node_is_pushed()
    {
        return With(async (psnpn1117r2_app_link link, Process node) =>
        {
            TaskCompletionSource<(int, object)> pushed = new TaskCompletionSource<(int, object)>();
            link.Pushed += (type, body) => pushed.TrySetResult((type, body));
            // The node reads "N JSON" lines from its standard input and pushes the JSON as type N
            // to every signed-in client.
            node.StandardInput.WriteLine("14 {\"a\":1}");
            node.StandardInput.Flush();
            (int, object) push = await Within(pushed);
            Assert.Equal(14, push.Item1);
            Assert.Equal(1.0, J.Num(J.Get(push.Item2, "a")));
        });
    }

    [Fact]
    public async Task A_stale_info_file_starts_the_node()
    {
        string pin = Guid.NewGuid().ToString("N"), file = psnpn1117r2.psnpn1117r2_file(pin);
        // Starting and then stopping a listener yields a loopback port that has nothing listening
        // on it at that moment.
        System.Net.Sockets.TcpListener closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        closed.Start();
        int port = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        // The info file has the node's layout, a key and a secret that no running node holds, and
        // a sub entry naming node.exe.
        File.WriteAllText(file, J.Text(J.O("node", J.O("port", port, "key", Convert.ToBase64String(new byte[32]), "secret", "old", "sub", Node + " " + pin))));
        // Disposing the link lets the started node exit by itself.
        using (psnpn1117r2_app_link link = await psnpn1117r2_app_link.Open(pin, true))
            Assert.Equal(pin, J.Get(await link.Get(), "name"));
    }

    [Fact]
    public async Task A_missing_or_wrong_info_file_is_refused()
    {
        Assert.Null(await psnpn1117r2_app_link.Open(Guid.NewGuid().ToString("N"), true));
        await With(async (pin, node) =>
        {
            string file = psnpn1117r2.psnpn1117r2_file(pin), info = File.ReadAllText(file);
            object read = J.Get(J.Parse(info), "node");
            // Each pass writes the original text with only one field replaced, first the secret
            // and then the key, and Open must return null both times.
            foreach (string mine in new[] { J.Str(J.Get(read, "secret")), J.Str(J.Get(read, "key")) })
            {
                File.WriteAllText(file, info.Replace(mine, Convert.ToBase64String(new byte[32])));
                Assert.Null(await psnpn1117r2_app_link.Open(pin, false));
            }
        });
    }

    [Fact]
    public Task Dispose_closes_the_link()
    {
        return With(async (psnpn1117r2_app_link link, Process node) =>
        {
            bool closed = false;
            link.Closed += () => closed = true;
            // Closed has already been raised when Dispose returns; after it, Alive is false and
            // Get gives null rather than throwing.
            link.Dispose();
            Assert.True(closed);
            Assert.False(link.Alive);
            Assert.Null(await link.Get());
        });
    }
}

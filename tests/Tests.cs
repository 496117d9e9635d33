/*
 * Both tests act as the host on a named pipe, where each message is a four-byte length prefix
 * followed by that many bytes. The first test has Program.Main compile a valid kernel and expect
 * bytes back, then a kernel with an undefined name and expect an empty reply, then send END to
 * stop it. The second test feeds ReadMessage a bad length prefix.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using Xunit;

public class Tests
{
    [Fact]
    public async Task MainCompilesEachSourceUntilEnd()
    {
        var name = Guid.NewGuid().ToString("N");
        using var host = new NamedPipeServerStream(name);
        var main = Task.Run(() => Program.Main(new[] { name }));
        // If Main faults before it connects, WhenAny still returns, and the next assert fails
        // instead of the test hanging.
        await Task.WhenAny(main, host.WaitForConnectionAsync());
        Assert.Null(main.Exception);
        Send(host, "");
        Assert.NotEmpty(Exchange(host, "kernel void add(global int* a) { a[0] += 1; }"));
        Assert.Empty(Exchange(host, "kernel void broken(global int* a) { a[0] = undefined; }"));
        Send(host, "END");
        await main.WaitAsync(TimeSpan.FromMinutes(1));
    }

    [Fact]
    public void ReadMessageRefusesANegativeLengthAndACutMessage()
    {
        foreach (var (length, expected) in new[] { (-1, typeof(InvalidDataException)), (10, typeof(EndOfStreamException)) })
        {
            var name = Guid.NewGuid().ToString("N");
            using var host = new NamedPipeServerStream(name);
            using var pipe = new NamedPipeClientStream(name);
            pipe.Connect();
            host.WaitForConnection();
            host.Write(BitConverter.GetBytes(length));
            host.Write(new byte[3]);
            // Closing the server ends the stream after three bytes, so a reader that wants ten
            // sees end of stream instead of blocking.
            host.Dispose();
            Assert.Throws(expected, () => Program.ReadMessage(pipe));
        }
    }

    static void Send(Stream host, string text)
    {
        var message = Encoding.UTF8.GetBytes(text);
        host.Write(BitConverter.GetBytes(message.Length));
        host.Write(message);
    }

    static byte[] Exchange(Stream host, string text)
    {
        Send(host, text);
        var length = new byte[sizeof(int)];
        host.ReadExactly(length);
        var reply = new byte[BitConverter.ToInt32(length)];
        host.ReadExactly(reply);
        return reply;
    }
}

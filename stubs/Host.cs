// Stands in for the host program: starts the compiler, sends it each named file, saves each reply as FILE.bin.
using System.Diagnostics;
using System.IO.Pipes;

var name = Guid.NewGuid().ToString("N");
using var pipe = new NamedPipeServerStream(name);
using var compiler = Process.Start("dotnet", ["run", "--project", "src", "--", name]);
pipe.WaitForConnection();
foreach (var file in args)
{
    Send(File.ReadAllBytes(file));
    var length = new byte[sizeof(int)];
    pipe.ReadExactly(length);
    var reply = new byte[BitConverter.ToInt32(length)];
    pipe.ReadExactly(reply);
    File.WriteAllBytes(file + ".bin", reply);
    Console.WriteLine($"{file}: {reply.Length} bytes");
}
Send("END"u8.ToArray());
compiler.WaitForExit();

void Send(byte[] message)
{
    pipe.Write(BitConverter.GetBytes(message.Length));
    pipe.Write(message);
}

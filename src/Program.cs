using System;
using System.Linq;
using System.Text;

public static class Program
{
    /// <summary>
    /// Connect to the host's pipe and serve it with the devices of the first OpenCL platform
    /// </summary>
    /// <param name="args">args[0]: name of the host's pipe</param>
    public static void Main(string[] args)
    {
        var dev = Cloo.ComputePlatform.Platforms[0].Devices;
        var clContext = new Cloo.ComputeContext(dev, null, null, IntPtr.Zero);
        using var pipe = new System.IO.Pipes.NamedPipeClientStream(".", args[0], System.IO.Pipes.PipeDirection.InOut);
        pipe.Connect();
        StartPipeServer(pipe, dev[0], dev, clContext);
    }

    /// <summary>
    /// Send a message over a pipe indicator the length of the following message, along with the message itself
    /// </summary>
    /// <param name="pipe">PipeStream</param>
    /// <param name="msg">Message to Send</param>
    internal static void WriteMessage(System.IO.Pipes.NamedPipeClientStream pipe, byte[] msg)
    {
        var length = BitConverter.GetBytes(msg.Length);

        // The prefix and body go out in one Write, so a 10-byte message writes 14 bytes.
        pipe.Write(length.Concat(msg).ToArray(), 0, msg.Length + sizeof(int));
    }

    /// <summary>
    /// Read a message from a pipe (indicated by the intial Int32 of the message)
    /// </summary>
    /// <param name="pipe">PipeStream</param>
    /// <returns>message</returns>
    internal static byte[] ReadMessage(System.IO.Pipes.NamedPipeClientStream pipe)
    {
        //read in length of message
        var length = new byte[sizeof(int)];
        var offset = 0;
        while (offset < length.Length)
        {
            var count = pipe.Read(length, offset, length.Length - offset);
            // Read returns 0 only once the pipe is closed, so an incomplete length header raises
            // EndOfStreamException.
            if (count == 0)
                throw new System.IO.EndOfStreamException();
            offset += count;
        }
        var size = BitConverter.ToInt32(length, 0);
        if (size < 0)
            throw new System.IO.InvalidDataException();
        //read in length words (byte array format)
        using (var buf = new System.IO.MemoryStream())
        {
            // The chunk is capped at 81920 bytes. A size of 0 gives an empty chunk, the loop never
            // runs, and an empty array is returned.
            var chunk = new byte[Math.Min(size, 81920)];
            while (buf.Length < size)
            {
                // Read no more than what remains of this message, so bytes of the next message
                // stay in the pipe.
                var count = pipe.Read(chunk, 0, (int)Math.Min(chunk.Length, size - buf.Length));
                // If the pipe closes mid-message, EndOfStreamException is raised, as for the length
                // header.
                if (count == 0)
                    throw new System.IO.EndOfStreamException();
                buf.Write(chunk, 0, count);
            }
            return buf.ToArray();
        }
    }

    /// <summary>
    /// Start the Pipe Server
    /// </summary>
    /// <param name="pipe">NamedPipeClientStream for communication to F4CG host</param>
    /// <param name="clDevice">Selected OpenCL Device</param>
    /// <param name="dev">All OpenCL Devices</param>
    /// <param name="clContext">OpenCL Context</param>
    internal static void StartPipeServer(
        System.IO.Pipes.NamedPipeClientStream pipe,
        Cloo.ComputeDevice clDevice,
        System.Collections.ObjectModel.ReadOnlyCollection<Cloo.ComputeDevice> dev,
        Cloo.ComputeContext clContext)
    {
        while (true)
        {
            //blocking read
            var message = ReadMessage(pipe);
            var clSource = Encoding.UTF8.GetString(message);

            //if we receive message "END", shutdown server
            if (clSource.Length > 0 && !String.Equals(clSource, "END"))
            {
                using var clProgram = new Cloo.ComputeProgram(clContext, clSource);
                var built = true;
                try
                {
                    clProgram.Build(
                        dev,
                        "-cl-strict-aliasing -cl-single-precision-constant -cl-denorms-are-zero -cl-mad-enable -cl-no-signed-zeros -cl-fast-relaxed-math",
                        null,
                        IntPtr.Zero);
                }
                catch (Cloo.ComputeException)
                {
                    // The build log is printed, and the reply is empty.
                    Console.Out.WriteLine(clProgram.GetBuildLog(clDevice));
                    built = false;
                }

                // Only the binary of the first device in the list is sent back.
                WriteMessage(pipe, built ? clProgram.Binaries[0] : new byte[0]);
                // Wait until the host has read the reply before blocking on the next read; only
                // Windows supports this call.
                if (OperatingSystem.IsWindows())
                    pipe.WaitForPipeDrain();
            }
            if (String.Equals(clSource, "END"))
                break;
        }
    }
}

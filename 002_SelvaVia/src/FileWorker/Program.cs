using System.Text.Json;
using SelvaVia.Shared.FileTransfer;

namespace SelvaVia.FileWorker;

internal static class Program
{
    /// <summary>
    /// With --stdio: reads one Request frame, runs it, writes one Result frame and exits 0. A
    /// request that cannot be read gets an INVALID_PARAMS result; any other failure exits 1 with
    /// no result, which the host treats as a failed worker.
    /// </summary>
    internal static int Main(string[] args)
    {
        if (args is not ["--stdio"])
        {
            Console.Error.WriteLine("Usage: SelvaVia.FileWorker --stdio (one framed request on stdin, framed messages and one result on stdout)");
            return 2;
        }
        try
        {
            using var input = Console.OpenStandardInput();
            using var output = Console.OpenStandardOutput();
            return Run(input, output);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex);
            return 1;
        }
    }

    internal static int Run(Stream input, Stream output)
    {
        FileOperationResult result;
        try
        {
            var packet = FileWorkerProtocol.Read(input);
            if (packet.Kind != FilePacketKind.Request) throw new InvalidDataException("The first file packet must be a request.");
            var request = FileWorkerProtocol.Json<FileWorkerRequest>(packet);
            if (request.Version != FileWorkerProtocol.Version || request.Admission is null || request.Command is null)
                throw new InvalidDataException("Unsupported file worker request.");
            result = new FileWorkerEngine().Execute(request.Admission, request.Command, new StdioWorkerMessages(input, output));
        }
        catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException or JsonException)
        {
            result = FileWorkerEngine.Failure("INVALID_PARAMS", "The file worker request is malformed: " + ex.Message, true);
        }
        FileWorkerProtocol.WriteJson(output, FilePacketKind.Result, result);
        return 0;
    }
}

/// <summary>Listen and Message frames over the worker's own stdin and stdout.</summary>
internal sealed class StdioWorkerMessages(Stream input, Stream output) : IWorkerMessages
{
    public void Listen() => FileWorkerProtocol.Write(output, FilePacketKind.Listen, []);

    public byte[] Receive()
    {
        var packet = FileWorkerProtocol.Read(input);
        return packet.Kind == FilePacketKind.Message ? packet.Bytes : throw new InvalidDataException("Expected a file message.");
    }

    public void Send(ReadOnlySpan<byte> message) => FileWorkerProtocol.Write(output, FilePacketKind.Message, message);
}

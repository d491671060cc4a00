// Stand-in for a network ESC/POS receipt printer (a device, not rebuilt): a loopback TCP listener
// that appends every print job it is sent to a file. Point the till's network printer setting at
// 127.0.0.1 and this port.  Usage: PrinterStub [port=9100] [file=printed.bin]
using System.Net;
using System.Net.Sockets;

var port = args.Length > 0 ? int.Parse(args[0]) : 9100;
var file = args.Length > 1 ? args[1] : "printed.bin";
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"Printer stand-in on 127.0.0.1:{port}, writing to {Path.GetFullPath(file)}");
while (true)
{
    using var client = await listener.AcceptTcpClientAsync();
    using var job = new MemoryStream();
    await client.GetStream().CopyToAsync(job);
    await using (var output = new FileStream(file, FileMode.Append))
        await output.WriteAsync(job.ToArray());
    Console.WriteLine($"{DateTime.Now:T} job of {job.Length} bytes");
}

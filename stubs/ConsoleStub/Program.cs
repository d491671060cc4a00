// Stand-in for a PlayStation console (a device, not rebuilt): a loopback UDP responder that
// answers DDP search (SRCH) as a console in standby, and after a WAKEUP as a console that is on.
// Scan reaches it through the Consoles:BroadcastAddresses setting (127.0.0.1), probe and wake
// through the console's address.  Usage: ConsoleStub [ps4|ps5=ps5] [host-id=STUB0001]
using System.Net;
using System.Net.Sockets;
using System.Text;

var ps4 = args.Length > 0 && args[0] == "ps4";
var hostId = args.Length > 1 ? args[1] : "STUB0001";
var (port, version) = ps4 ? (987, "00020020") : (9302, "00030010");
using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
Console.WriteLine($"Console stand-in {(ps4 ? "PS4" : "PS5")} {hostId} on 127.0.0.1:{port}");
var on = false;
while (true)
{
    var request = await udp.ReceiveAsync();
    var text = Encoding.ASCII.GetString(request.Buffer).TrimEnd('\0');
    if (text.StartsWith("WAKEUP") && text.Contains("user-credential:"))
    {
        on = true;
        Console.WriteLine($"{DateTime.Now:T} woken");
        continue;
    }
    if (!text.StartsWith("SRCH")) continue;
    var reply = (on ? "HTTP/1.1 200 Ok\n" : "HTTP/1.1 620 Server Standby\n")
        + $"host-id:{hostId}\nhost-type:{(ps4 ? "PS4" : "PS5")}\nhost-name:Stub-{hostId}\n"
        + $"system-version:09000000\ndevice-discovery-protocol-version:{version}\n";
    await udp.SendAsync(Encoding.ASCII.GetBytes(reply), request.RemoteEndPoint);
}

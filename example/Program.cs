// Does a COM client's part: calls mSeedTCP and SeedUDP in order and prints what each gives back.
using System;
using System.Linq;
using System.Text;
using System.Threading;

namespace SeedTCPlibv9.Example {
	class Program {

		static void Main(string[] args) {
			int Port = args.Length > 0 ? int.Parse(args[0]) : 10001;
			string[] Hosts = args.Length > 1 ? args.Skip(1).ToArray() : new[] { "127.0.0.1", "127.0.0.2" };
			mSeedTCP Tcp = new mSeedTCP();
			Console.WriteLine("Init: " + Tcp.Init(1));
			Console.WriteLine("HostAddresses: " + string.Join(", ", Tcp.HostAddresses()));

			// A blocking scan returns only the hosts that accepted on the port, and Found[0] is
			// the host connected to below; when none accepts, the tests show a single empty string
			// instead.
			string[] Found = Tcp.Scan(ref Hosts, Port, 1000, true);
			Console.WriteLine("Scan (blocking): " + string.Join(", ", Found));
			ManualResetEvent ScanDone = new ManualResetEvent(false);
			// The handler is hooked up before the background scan starts, so the result cannot
			// arrive with no handler; ScanDone lets the wait below hold Main until ScanResponse
			// has printed.
			Tcp.ScanResponse += (ref string[] HostFound) => {
				Console.WriteLine("ScanResponse: " + string.Join(", ", HostFound));
				ScanDone.Set();
			};
			// A background scan returns "SCAN_IN_PROGRESS" at once, and its host list comes later
			// through ScanResponse.
			Console.WriteLine("Scan (background): " + string.Join(", ", Tcp.Scan(ref Hosts, Port, 1000, false)));
			ScanDone.WaitOne();

			Console.WriteLine("Connect " + Found[0] + ": " + Tcp.Connect(0, Found[0], Port, 1000));
			byte[] Command = Encoding.ASCII.GetBytes("HELLO");
			Console.WriteLine("WriteCommand HELLO: " + Tcp.WriteCommand(0, ref Command));
			// The buffer is as long as the command, so ReadCommandResponse waits for the whole
			// echo; the tests show it gives 1 when fewer bytes come before the timeout.
			byte[] Response = new byte[Command.Length];
			Console.WriteLine("ReadCommandResponse: " + Tcp.ReadCommandResponse(0, ref Response, 1000) + " " + Encoding.ASCII.GetString(Response));
			Console.WriteLine("Disconnect: " + Tcp.Disconnect(0));

			SeedUDP Udp = new SeedUDP();
			Udp.DeviceAnnounce += (string Host, ref byte[] Msg, byte IsReachable) =>
				Console.WriteLine("DeviceAnnounce: " + Host + ", " + Msg.Length + " bytes, reachable " + IsReachable);
			Udp.MsgReceived += (string Host, ref byte[] Msg) =>
				Console.WriteLine("MsgReceived: " + Host + ", " + string.Join(" ", Msg));
			Console.WriteLine("StartDeviceAnnounceService: " + Udp.StartDeviceAnnounceService());
			Console.WriteLine("msWait: " + Tcp.msWait(3000));
			Console.WriteLine("StopDeviceAnnounceService: " + Udp.StopDeviceAnnounceService());
		}
	}
}

/*
 * Wraps one TCP connection that sends command buffers and reads fixed-size replies. Connect must
 * succeed first, because WriteCommand and ReadCommandResponse use the Stream it opens. Connected
 * guards against repeated Connect and Disconnect calls.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace SeedTCPlibv9 {
	public class SeedTCP {

		private bool Connected;
		private const int CONNECTION_SUCCESS = 0;
		private const int CONNECTION_TIMEOUT = 1;
		private const int CONNECTION_FAILED = 2;
		private const int COMMAND_SUCCESS = 0;
		private const int COMMAND_TIMEOUT = 1;
		private TcpClient Client;
		private NetworkStream Stream;
		private string HostAddress;
		private int HostPort;

		public SeedTCP() {
			Connected = false;
		}

		public int Connect(string Host, int Port, int msTimeout) {

			int msCounter = 0;

			// An open connection is reported as success even when Host or Port differ from the
			// current ones.
			if ((Connected)) {
				return CONNECTION_SUCCESS;
			}
			Client = new TcpClient();
			Client.NoDelay = true;
			try {
				IAsyncResult ConnectResult = Client.BeginConnect(Host, Port, null, null);
				while ((!(Client.Connected))) {
					if (ConnectResult.IsCompleted) {
						// Same 10 ms polling as the scanner: a completed but failed attempt throws
						// here and returns CONNECTION_FAILED.
						Client.EndConnect(ConnectResult);
					}
					Thread.Sleep(10);
					msCounter += 10;
					if ((msCounter > msTimeout)) {
						Client.Close();
						return CONNECTION_TIMEOUT;
					}
				}
				Stream = Client.GetStream();
				Stream.WriteTimeout = 5000;
				Connected = true;
			}
			catch (Exception ex) {
				Client.Close();
				return CONNECTION_FAILED;
			}
			HostAddress = Host;
			HostPort = Port;
			return CONNECTION_SUCCESS;
		}

		public int Disconnect() {
			if ((Connected)) {
				try {
					Stream.Close();
					Client.Close();
					Connected = false;
				}
				catch { }
			}
			return 0;
		}

		public bool IsConnected() {
			return Connected;
		}

		public int WriteCommand(ref Byte[] cmdBuf) {
			try {
				Stream.Write(cmdBuf, 0, cmdBuf.Length);
				return COMMAND_SUCCESS;
			}
			catch (Exception ex) {
				// Any write error, including the 5000 ms write timeout set in Connect, returns
				// COMMAND_TIMEOUT.
				return COMMAND_TIMEOUT;
			}
		}

		public int ReadCommandResponse(ref Byte[] cmdBuf, int msTimeout) {
			try {
				Stream.ReadTimeout = msTimeout;
				int NrBytesRead = 0;
				// Keeps reading until the whole buffer is filled; a read of 0 bytes means the peer
				// closed the connection.
				while (NrBytesRead < cmdBuf.Length) {
					int Count = Stream.Read(cmdBuf, NrBytesRead, cmdBuf.Length - NrBytesRead);
					if (Count == 0) {
						return COMMAND_TIMEOUT;
					}
					NrBytesRead += Count;
				}
			}
			catch (Exception ex) {
				return COMMAND_TIMEOUT;
			}
			return COMMAND_SUCCESS;
		}
	}
}

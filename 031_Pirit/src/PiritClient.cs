/*
 * Exchanges one framed request and reply with the device over an 8N1 serial port that the
 * constructor opens. GetResponse writes the request, reads until a frame end arrives, and parses
 * the reply. It then rejects the reply on a packet id mismatch, a bad checksum or a nonzero error
 * code, checked in that order. Dispose releases the port.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;

namespace Pirit
{
	public sealed class PiritClient : IDisposable
	{
		private const int ByteTimeout = 200;
		private const int ReadTimeout = 50;
		private const int MaxWaitTime = 6000;

		private readonly SerialPort _port;

		private bool _disposed;

		public PiritClient(string portName, int baudRate)
		{
			_port = new SerialPort
			{
				PortName = portName,
				BaudRate = baudRate,
				Parity = Parity.None,
				DataBits = 8,
				StopBits = StopBits.One
			};

			_port.Open();
		}

		public PiritResponse GetResponse(PiritRequest request)
		{
			WriteRequest(request.ToArray());

			var response = new PiritResponse(ReadResponse());

			if (request.PacketId != response.PacketId)
			{
				throw new InvalidOperationException("Packet_Id_Differs");
			}

			if (!response.IsCrcValid)
			{
				throw new InvalidOperationException("Invalid_Response_CRC");
			}

			if (response.ErrorCode != 0)
			{
				throw new PiritProtocolException(response);
			}

			return response;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void WriteRequest(byte[] request)
		{
			_port.DiscardOutBuffer();

			// solves Physical port was removed problem
			// after port.Open() it'll be wrong
			_port.WriteTimeout = ByteTimeout * request.Length;

			// The write timeout scales with request length at 200 ms per byte, so a 10-byte
			// request may take up to 2000 ms.
			_port.Write(request, 0, request.Length);
		}

		private byte[] ReadResponse()
		{
			_port.ReadTimeout = ReadTimeout;

			var packet = new List<byte>();
			var totalElapsedTime = 0;

			// Reading stops once the byte third from the end is ETX, meaning ETX and the two
			// checksum characters after it have arrived.
			do
			{
				var @byte = -1;

				try
				{
					@byte = _port.ReadByte();
				}
				catch (TimeoutException)
				{
				}

				if (@byte == -1)
				{
					// Each empty read adds 50 ms. After 121 consecutive empty reads the total
					// passes 6000 and the call fails. Any received byte resets the count.
					totalElapsedTime += ReadTimeout;

					if (totalElapsedTime > MaxWaitTime)
					{
						throw new TimeoutException("ECR_Connection_Timeout");
					}
				}
				else
				{
					packet.Add((byte)@byte);
					totalElapsedTime = 0;
				}
			} while (packet.Count < 3 || packet[packet.Count - 3] != PiritConstants.ETX);

			// Bytes received before the first STX are dropped.
			var response = packet.SkipWhile(b => b != PiritConstants.STX).ToArray();

			return response;
		}

		private void Dispose(bool disposing)
		{
			if (_disposed)
			{
				return;
			}

			if (disposing)
			{
				_port?.Dispose();
			}

			_disposed = true;
		}
	}
}

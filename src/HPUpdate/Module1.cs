/*
 * Holds the shared serial helpers and the byte-streaming and page-based update flows. CheckVFDType
 * maps a device instance ID to a small type number from its vendor and product fields. UpdateLD220
 * and UpdateLD960 stream a 64 KiB buffer from the top down, while UpdateLD960New drives the
 * page-based boot-loader helpers. ClearComPortBuff, CheckComPortBuffSize and clock supply the
 * drain, write and poll pattern: stale input is discarded, bytes are written, and BytesToRead is
 * checked against a millisecond deadline while DoEvents keeps the window alive. The decimal bytes
 * here match hex bytes used elsewhere: 85 is 0x55 and 170 is 0xAA.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace HPUpdate
{
internal partial class Module1
{
	/// <summary>
	/// Copies ulDeviceInstanceIdSize characters into a string and, when it has more than 20
	/// characters, compares characters 8 to 11 and 17 to 20 without regard to case. For an ID such
	/// as USB\VID_03F0&amp;PID_0B39\…, the text "USB\VID_" fills positions 0 to 7, so the vendor
	/// field is "03F0", the product field is "0B39", and the result is 1. Any other vendor, an
	/// unknown product, or a shorter ID returns -1.
	/// </summary>
	internal static unsafe int CheckVFDType(char* pDeviceInstanceID, int ulDeviceInstanceIdSize)
	{
		string text = "";
		int index = 0;
		if (ulDeviceInstanceIdSize > 0)
		{
			do
			{
				text += pDeviceInstanceID[index].ToString();
				index++;
			}
			while (index < ulDeviceInstanceIdSize);
		}

		if (text.Length > 20)
		{
			string vendorId = text.Substring(8, 4);
			string productId = text.Substring(17, 4);
			if (string.Compare(vendorId, "03f0", true) == 0)
			{
				if (string.Compare(productId, "3524", true) == 0 || string.Compare(productId, "4349", true) == 0)
				{
					return 0;
				}

				if (string.Compare(productId, "0b39", true) == 0 || string.Compare(productId, "4439", true) == 0)
				{
					return 1;
				}

				if (string.Compare(productId, "3139", true) == 0)
				{
					return 2;
				}

				if (string.Compare(productId, "3239", true) == 0)
				{
					return 3;
				}

				if (string.Compare(productId, "5039", true) == 0)
				{
					return 4;
				}

				if (string.Compare(productId, "0956", true) == 0)
				{
					return 5;
				}
			}
		}

		return -1;
	}

	/// <summary>
	/// Encoding.GetBytes never emits the byte order mark, even with the identifier flag set, so
	/// only the text's own UTF-8 bytes are written at the stream's current position.
	/// </summary>
	internal static void AddText(FileStream fs, string value)
	{
		byte[] bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true).GetBytes(value);
		fs.Write(bytes, 0, bytes.Length);
	}

	/// <summary>
	/// Sends the 13-byte entry command, then 5, 6, 7, 8 from the same reused array. A reply within
	/// 3000 ms must be 9 and is followed by 170, but silence is not treated as an error. At 19200
	/// baud it sends 0, 85, 170 and expects 170, allowing one extra round when the first reply is
	/// 85. The image then goes out as 126 blocks of 512 bytes (64512, the progress total), each
	/// framed by a five-byte header and the 85, 170 trailer and acknowledged with 170 within 3000
	/// ms. Only IOException is caught.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool UpdateLD220(SerialPort serialPort, sbyte* VFDReadBuff)
	{
		try
		{
			byte[] command = new byte[13]
			{
				27,
				204,
				221,
				76,
				65,
				66,
				65,
				85,
				76,
				65,
				66,
				65,
				85
			};
			byte[] reply = new byte[1];
			ClearComPortBuff(serialPort);
			serialPort.Write(command, 0, 13);
			command[0] = 5;
			command[1] = 6;
			command[2] = 7;
			command[3] = 8;
			serialPort.Write(command, 0, 4);
			if (CheckComPortBuffSize(serialPort, 1, 3000, Show: false))
			{
				serialPort.Read(reply, 0, 1);
				if (reply[0] != 9)
				{
					Console.WriteLine("There was a connection error with the VFD.  Once the device has been restarted, please retry the upgrade process.");
					return false;
				}

				command[0] = 170;
				serialPort.Write(command, 0, 1);
				CheckComPortBuffSize(serialPort, 1, 1000, Show: false);
			}

			// The result of this wait is ignored, so it only pauses for up to 1000 ms after the
			// baud change.
			serialPort.BaudRate = 19200;
			CheckComPortBuffSize(serialPort, 1, 1000, Show: false);
			command[0] = 0;
			command[1] = 85;
			command[2] = 170;
			serialPort.Write(command, 0, 3);
			if (!CheckComPortBuffSize(serialPort, 1, 15000, Show: true))
			{
				return false;
			}

			serialPort.Read(reply, 0, 1);
			if (reply[0] == 85)
			{
				serialPort.Write(command, 0, 3);
				if (!CheckComPortBuffSize(serialPort, 1, 20000, Show: true))
				{
					return false;
				}

				serialPort.Read(reply, 0, 1);
			}

			if (reply[0] != 170)
			{
				Console.WriteLine("There was a connection error with the VFD.  Once the device has been restarted, please retry the upgrade process.");
				return false;
			}

			byte[] firmware = new byte[65536];
			int index = 0;
			while (index < 65536)
			{
				firmware[index] = (byte)VFDReadBuff[index];
				index++;
			}

			byte[] blockHeader = new byte[5] { 1, 250, 0, 251, 255 };
			byte[] blockTrailer = new byte[2] { 85, 170 };
			// Blocks go from offset 64000 down to 0 in steps of 512 (64000 - 125 × 512 = 0), so
			// bytes 64512 to 65535 of the copy are never sent. Header byte 1 equals offset / 256
			// (64000 / 256 = 250) and byte 3 is one more; after 125 decrements of 2 they are 0 and
			// 1.
			int offset = 64000;
			int total = 64512;
			int sent = 0;
			DoProgress(sent, total);
			int block = 0;
			while (block <= 125)
			{
				serialPort.Write(blockHeader, 0, 5);
				int position = 0;
				while (position < 512)
				{
					// Each byte goes out in its own write call, with a progress update after each
					// one.
					serialPort.Write(firmware, position + offset, 1);
					sent++;
					DoProgress(sent, total);
					position++;
				}

				serialPort.Write(blockTrailer, 0, 2);
				if (!CheckComPortBuffSize(serialPort, 1, 3000, Show: true))
				{
					return false;
				}

				serialPort.Read(reply, 0, 1);
				if (reply[0] != 170)
				{
					Console.WriteLine("There was a connection error with the VFD.  Once the device has been restarted, please retry the upgrade process.");
					return false;
				}

				// The last block, block 125, leaves the offset and header unchanged, since the
				// loop ends right after it.
				if (block < 125)
				{
					offset -= 512;
					blockHeader[1] = (byte)(blockHeader[1] - 2);
					blockHeader[3] = (byte)(blockHeader[3] - 2);
				}

				block++;
			}

			Console.WriteLine("The firmware updated has completed, the device needs to be restarted.");
			return true;
		}
		catch (IOException)
		{
			Console.WriteLine("There was a connection error with the VFD.  Once the device has been restarted, please retry the upgrade process.");
			return false;
		}
	}

	/// <summary>
	/// Reads and drops whatever is pending at this moment; bytes that arrive afterward are left
	/// alone. It always returns true.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool ClearComPortBuff(SerialPort serialPort)
	{
		int bytesToRead = serialPort.BytesToRead;
		if (bytesToRead > 0)
		{
			byte[] buffer = new byte[bytesToRead];
			serialPort.Read(buffer, 0, bytesToRead);
		}

		return true;
	}

	/// <summary>
	/// Polls until at least BuffSize bytes are pending or TimeOut milliseconds pass, without
	/// reading them, so callers read afterward. The loop spins on DoEvents with no sleep. Show only
	/// controls whether "Connecting Error !" is printed on a timeout.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool CheckComPortBuffSize(SerialPort serialPort, int BuffSize, int TimeOut, [MarshalAs(UnmanagedType.U1)] bool Show)
	{
		double start = clock();
		while (clock() - start <= TimeOut)
		{
			Application.DoEvents();
			if (serialPort.BytesToRead >= BuffSize)
			{
				return true;
			}
		}

		if (Show)
		{
			Console.WriteLine("Connecting Error !");
		}

		return false;
	}

	/// <summary>
	/// Builds a 65536-byte image from the embedded resource when JumpVersion is set, or from
	/// VFDReadBuff otherwise. The resource must not exceed 65536 bytes, and a shorter one leaves
	/// the rest zero. With LD960isptest set, the entry sequence is skipped and the exchange runs at
	/// 115200; otherwise input is drained and the escape sequence goes out before the ready command
	/// at the current rate. Both paths need at least two reply bytes within 10000 ms with 170
	/// first, and the start command then needs 170 within 1500 ms.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool UpdateLD960([MarshalAs(UnmanagedType.U1)] bool LD960isptest, SerialPort serialPort, sbyte* VFDReadBuff, [MarshalAs(UnmanagedType.U1)] bool JumpVersion)
	{
		try
		{
			byte[] escapeCommand = new byte[12]
			{
				27,
				234,
				76,
				65,
				66,
				65,
				85,
				76,
				65,
				66,
				65,
				85
			};
			byte[] readyCommand = new byte[3] { 0, 9, 6 };
			byte[] startCommand = new byte[3] { 1, 10, 7 };
			byte[] firmware = new byte[65536];
			byte[] jumpFirmware = (byte[])new ComponentResourceManager(typeof(Form1)).GetObject("HP_v288");
			if (JumpVersion)
			{
				int index = 0;
				while (index < jumpFirmware.Length)
				{
					firmware[index] = jumpFirmware[index];
					index++;
				}
			}
			else
			{
				int index = 0;
				while (index < 65536)
				{
					firmware[index] = (byte)VFDReadBuff[index];
					index++;
				}
			}

			if (LD960isptest)
			{
				serialPort.BaudRate = 115200;
				serialPort.Write(readyCommand, 0, 3);
				if (!CheckComPortBuffSize(serialPort, 2, 10000, Show: true))
				{
					return false;
				}

				// Everything pending is read, but only the first byte is checked.
				int bytesToRead = serialPort.BytesToRead;
				byte[] answer = new byte[bytesToRead];
				serialPort.Read(answer, 0, bytesToRead);
				if (answer[0] != 170)
				{
					Console.WriteLine("Error has occurred during the upgrade process on this device.  Once the device has been restarted, please retry the upgrade process.");
					return false;
				}
			}
			else
			{
				ClearComPortBuff(serialPort);
				serialPort.Write(escapeCommand, 0, escapeCommand.Length);
				serialPort.Write(readyCommand, 0, 3);
				if (!CheckComPortBuffSize(serialPort, 2, 10000, Show: true))
				{
					return false;
				}

				int bytesToRead = serialPort.BytesToRead;
				byte[] answer = new byte[bytesToRead];
				serialPort.Read(answer, 0, bytesToRead);
				if (answer[0] != 170)
				{
					Console.WriteLine("Error has occurred during the upgrade process on this device.  Once the device has been restarted, please retry the upgrade process.");
					return false;
				}
			}

			byte[] startAnswer = new byte[10];
			serialPort.Write(startCommand, 0, 3);
			if (!CheckComPortBuffSize(serialPort, 1, 1500, Show: true))
			{
				return false;
			}

			int startCount = serialPort.BytesToRead;
			serialPort.Read(startAnswer, 0, startCount);
			if (startAnswer[0] != 170)
			{
				Console.WriteLine("Error has occurred during the upgrade process on this device.  Once the device has been restarted, please retry the upgrade process.");
				return false;
			}

			int total = 14593;
			int sent = 1;
			DoProgress(sent, total);
			ClearComPortBuff(serialPort);
			// Four-byte words go from address 65532 down to 7168, each written highest byte first:
			// (65532 - 7168) / 4 + 1 = 14592 words, so progress runs from 1 to 14593. Before every
			// word after the first, one 170 acknowledgement for the previous word must arrive
			// within 10000 ms.
			int address = 65532;
			while (address >= 7168)
			{
				if (address != 65532)
				{
					if (!CheckComPortBuffSize(serialPort, 1, 10000, Show: true))
					{
						return false;
					}

					int bytesToRead = serialPort.BytesToRead;
					byte[] answer = new byte[bytesToRead];
					serialPort.Read(answer, 0, bytesToRead);
					if (answer[0] != 170)
					{
						Console.WriteLine("Error has occurred during the upgrade process on this device.  Once the device has been restarted, please retry the upgrade process.");
						return false;
					}
				}

				serialPort.Write(firmware, address + 3, 1);
				serialPort.Write(firmware, address + 2, 1);
				serialPort.Write(firmware, address + 1, 1);
				serialPort.Write(firmware, address, 1);
				sent++;
				DoProgress(sent, total);
				Application.DoEvents();
				address -= 4;
			}

			// After the loop the address is 7164, so this word covers bytes 7164 to 7167. It is
			// written without waiting for any acknowledgement, and the method then returns true.
			serialPort.Write(firmware, address + 3, 1);
			serialPort.Write(firmware, address + 2, 1);
			serialPort.Write(firmware, address + 1, 1);
			serialPort.Write(firmware, address, 1);
			return true;
		}
		catch (IOException)
		{
			Console.WriteLine("There was a connection error with the VFD.  Once the device has been restarted, please retry the upgrade process.");
			return false;
		}
	}

	/// <summary>
	/// Probes at 115200 baud: it sends five bytes, waits up to 1000 ms for two reply bytes, then
	/// reads whatever is pending and closes the port. If nothing arrived, answer stays zero-filled
	/// and the result is false; only a first byte of 170 returns true.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool checkserial2(SerialPort serialPort)
	{
		serialPort.BaudRate = 115200;
		byte[] buffer = new byte[5] { 0, 0, 0, 9, 6 };
		if (!serialPort.IsOpen)
		{
			serialPort.Open();
		}

		serialPort.Write(buffer, 0, buffer.Length);
		double start = clock();
		while (clock() - start <= 1000)
		{
			Application.DoEvents();
			if (serialPort.BytesToRead >= 2)
			{
				break;
			}
		}

		byte[] answer = new byte[10];
		int bytesToRead = serialPort.BytesToRead;
		serialPort.Read(answer, 0, bytesToRead);
		serialPort.Close();
		if (answer[0] == 170)
		{
			return true;
		}

		return false;
	}

	/// <summary>
	/// Works at 9600 baud throughout. When Ispbootloaderconfirm succeeds it goes straight to erase,
	/// programming and the 5, 85, 170 finish command. Otherwise it sends IspLD9601stcmd, waits 1000
	/// ms and confirms again before running the same steps. The result is true only when the finish
	/// reply is 170 within 2000 ms.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool UpdateLD960New(SerialPort serialPort, sbyte* firmbuff)
	{
		serialPort.BaudRate = 9600;
		if (Ispbootloaderconfirm(serialPort))
		{
			if (IspLD960erasecmd(serialPort))
			{
				if (IspLD960progcmd(serialPort, firmbuff))
				{
					byte[] finishCommand = new byte[3] { 5, 85, 170 };
					byte[] answer = new byte[1];
					if (!serialPort.IsOpen)
					{
						serialPort.Open();
					}

					serialPort.Write(finishCommand, 0, 3);
					if (CheckComPortBuffSize(serialPort, 1, 2000, true))
					{
						serialPort.Read(answer, 0, 1);
						if (answer[0] != 170)
						{
							return false;
						}

						return true;
					}

					return false;
				}

				Console.WriteLine("Error has occurred during the upgrade process on this device.  please restarted device power and retry the upgrade process.");
				return false;
			}

			return false;
		}

		serialPort.BaudRate = 9600;
		if (IspLD9601stcmd(serialPort))
		{
			Thread.Sleep(1000);
			serialPort.BaudRate = 9600;
			if (Ispbootloaderconfirm(serialPort))
			{
				if (IspLD960erasecmd(serialPort))
				{
					if (IspLD960progcmd(serialPort, firmbuff))
					{
						byte[] finishCommand = new byte[3] { 5, 85, 170 };
						byte[] answer = new byte[1];
						if (!serialPort.IsOpen)
						{
							serialPort.Open();
						}

						serialPort.Write(finishCommand, 0, 3);
						if (CheckComPortBuffSize(serialPort, 1, 2000, true))
						{
							serialPort.Read(answer, 0, 1);
							if (answer[0] != 170)
							{
								return false;
							}

							return true;
						}

						return false;
					}

					return false;
				}

				return false;
			}

			return false;
		}

		Console.WriteLine("Error has occurred during the upgrade process on this device.  please restarted device power and retry the upgrade process.");
		return false;
	}

	/// <summary>
	/// Sends 0, 0, 2, 85, 170 and waits up to 1000 ms without printing on a timeout, so callers can
	/// use it as a quiet probe before falling back. Only a first reply of 170 returns true, and the
	/// port is closed on every path inside the try. ArgumentOutOfRangeException derives from
	/// ArgumentException, so its handler must come first.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool Ispbootloaderconfirm(SerialPort port)
	{
		byte[] buffer = new byte[5] { 0, 0, 2, 85, 170 };
		byte[] answer = new byte[1] { 0 };
		try
		{
			if (!port.IsOpen)
			{
				port.Open();
			}

			ClearComPortBuff(port);
			port.Write(buffer, 0, buffer.Length);
			if (CheckComPortBuffSize(port, 1, 1000, false))
			{
				port.Read(answer, 0, 1);
				bool result;
				if (answer[0] != 170)
				{
					port.Close();
					Console.WriteLine("Device confirm ISP mode fail.");
					result = false;
				}
				else
				{
					port.Close();
					result = true;
				}

				return result;
			}

			port.Close();
			return false;
		}
		catch (UnauthorizedAccessException)
		{
			Console.WriteLine("Access is denied to the port.");
			return false;
		}
		catch (ArgumentOutOfRangeException)
		{
			Console.WriteLine("One or more of the properties for this instance are invalid.");
			return false;
		}
		catch (ArgumentException)
		{
			Console.WriteLine("The port name does not begin with COM.");
			return false;
		}
		catch (IOException)
		{
			Console.WriteLine("The port is in an invalid state.");
			return false;
		}
		catch (InvalidOperationException)
		{
			Console.WriteLine("The specified port on the current instance of the SerialPort is already open.");
			return false;
		}
	}

	/// <summary>
	/// Writes the same 12-byte sequence that UpdateLD960 uses as escapeCommand and closes the port
	/// without reading any reply. It returns false only when opening or writing throws one of the
	/// handled exceptions, and its caller waits 1000 ms before probing.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IspLD9601stcmd(SerialPort port)
	{
		byte[] buffer = new byte[12]
		{
			27,
			234,
			76,
			65,
			66,
			65,
			85,
			76,
			65,
			66,
			65,
			85
		};
		try
		{
			if (!port.IsOpen)
			{
				port.Open();
			}

			ClearComPortBuff(port);
			port.Write(buffer, 0, buffer.Length);
			port.Close();
			return true;
		}
		catch (UnauthorizedAccessException)
		{
			Console.WriteLine("Access is denied to the port.");
			return false;
		}
		catch (ArgumentOutOfRangeException)
		{
			Console.WriteLine("One or more of the properties for this instance are invalid.");
			return false;
		}
		catch (ArgumentException)
		{
			Console.WriteLine("The port name does not begin with COM.");
			return false;
		}
		catch (IOException)
		{
			Console.WriteLine("The port is in an invalid state.");
			return false;
		}
		catch (InvalidOperationException)
		{
			Console.WriteLine("The specified port on the current instance of the SerialPort is already open.");
			return false;
		}
	}

	/// <summary>
	/// The stopwatch starts when the class's static fields are initialized, so clock values count
	/// from then rather than from the first call.
	/// </summary>
	private static readonly System.Diagnostics.Stopwatch started = System.Diagnostics.Stopwatch.StartNew();

	// Milliseconds since the program started, as the C runtime's clock() counts them on Windows.
	internal static int clock()
	{
		// The cast to int wraps after int.MaxValue milliseconds, about 24.8 days after the
		// stopwatch starts; every timeout here compares differences of these values.
		return (int)started.ElapsedMilliseconds;
	}

	internal static void Sleep(uint dwMilliseconds)
	{
		Thread.Sleep((int)dwMilliseconds);
	}

	// The console copies of the update routines report their progress here.
	internal static void DoProgress(int value, int total)
	{
		// The carriage return moves the cursor back to the start of the line, so each call
		// overwrites the previous count. A newline ends the line once value reaches total, which
		// the page and word loops here reach exactly.
		Console.Write("\r{0} / {1}", value, total);
		if (value >= total)
		{
			Console.WriteLine();
		}
	}
}
}

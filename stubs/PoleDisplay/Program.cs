// Stand-in for one USB pole display, run under Mono: it plays the display on a
// pseudo-terminal and registers that terminal as the display's serial port in the registry
// folder that MONO_REGISTRY_PATH names, as the Windows USB driver would. It speaks the
// display's protocol from shared/DESIGN.md: the application's queries and settings, and the
// loaders that take a firmware image into its flash memory, which it writes to a file when
// an update completes. It prints "port", "pid", "table" and "flash" lines as things happen,
// and ends, removing its registration, when its standard input closes.
//
// Usage: mono PoleDisplay.exe MODEL VERSION [--pid PID] [--loader]
//   MODEL    the model's index in the program's device list, 0-5
//   VERSION  the version text that the display answers, such as 010203
//   --pid    the product id text that it answers, when other than its model's
//   --loader start in the loader instead of the application
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;

internal static class Program
{
    private static readonly string[] ProductIds = { "3524", "0B39", "3139", "3239", "5039", "0956" };
    private static readonly int[] ImageSizes = { 65536, 65536, 65536, 524288, 524288, 262144 };
    private const string SerialComm = @"HARDWARE\DEVICEMAP\SERIALCOMM";

    private static int model;
    private static string version;
    private static string pid;
    private static byte[] flash;
    private static string flashPath;
    private static string portValueName;
    private static string deviceKey;
    private static string instance;

    // Byte 0 marks the block; the setters store code page, command mode and message lines in it.
    private static readonly byte[] settings = new byte[248];

    private static int master;
    private static readonly byte[] received = new byte[4096];
    private static int receivedStart;
    private static int receivedEnd;
    private static int pushedBack = -1;

    private static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: mono PoleDisplay.exe MODEL VERSION [--pid PID] [--loader]");
            return 2;
        }

        model = int.Parse(args[0]);
        version = args[1];
        var pidIndex = Array.IndexOf(args, "--pid");
        pid = pidIndex > 0 ? args[pidIndex + 1] : ProductIds[model];
        var startInLoader = Array.IndexOf(args, "--loader") > 0;
        flash = new byte[ImageSizes[model]];
        settings[0] = 87;

        master = posix_openpt(O_RDWR | O_NOCTTY);
        if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
        {
            Console.Error.WriteLine("no pseudo-terminal");
            return 1;
        }

        var slavePath = Marshal.PtrToStringAnsi(ptsname(master));
        // The slave end stays open here, so the program may close and reopen the port.
        var slave = open(slavePath, O_RDWR | O_NOCTTY);
        var termios = new byte[256];
        tcgetattr(slave, termios);
        cfmakeraw(termios);
        tcsetattr(slave, 0, termios);

        var id = Process.GetCurrentProcess().Id;
        flashPath = Path.Combine(Path.GetTempPath(), "poledisplay-" + id + ".flash");
        Register(slavePath, id);
        Console.CancelKeyPress += (sender, e) => Unregister();
        Console.WriteLine("port " + slavePath);

        var device = new Thread(() => Run(startInLoader)) { IsBackground = true };
        device.Start();
        Console.In.ReadToEnd();
        Unregister();
        return 0;
    }

    private static void Register(string slavePath, int id)
    {
        portValueName = @"\Device\PoleDisplay" + id;
        instance = "poledisplay" + id;
        deviceKey = @"SYSTEM\CurrentControlSet\Enum\USB\VID_03F0&PID_" + ProductIds[model];
        using (var ports = Registry.LocalMachine.CreateSubKey(SerialComm))
        {
            ports.SetValue(portValueName, slavePath);
            ports.Flush();
        }

        using (var parameters = Registry.LocalMachine.CreateSubKey(deviceKey + @"\" + instance + @"\Device Parameters"))
        {
            parameters.SetValue("PortName", slavePath);
            parameters.Flush();
        }
    }

    private static void Unregister()
    {
        using (var ports = Registry.LocalMachine.OpenSubKey(SerialComm, true))
        {
            ports.DeleteValue(portValueName, false);
            ports.Flush();
        }

        using (var device = Registry.LocalMachine.OpenSubKey(deviceKey, true))
        {
            device.DeleteSubKeyTree(instance, false);
        }
    }

    private static void Run(bool startInLoader)
    {
        var loader = startInLoader;
        while (true)
        {
            if (!loader)
            {
                RunApplication();
            }
            else if (model == 0 || model == 2)
            {
                RunLd220Loader();
            }
            else
            {
                // The LD960's loader takes its old word protocol as well as the ISP pages.
                RunIspLoader(model == 1);
            }

            loader = !loader;
        }
    }

    // Returns when a command has started a loader.
    private static void RunApplication()
    {
        while (true)
        {
            var command = Next();
            if (command == 29)
            {
                var group = Next();
                if (group == 73)
                {
                    if (Query())
                    {
                        return;
                    }
                }
                else if (group == 72)
                {
                    StoreProductRecord();
                }
                else
                {
                    pushedBack = group;
                }
            }
            else if (command == 27)
            {
                var kind = Next();
                if (kind == 234 && model == 1 && Expect("LABAULABAU"))
                {
                    return;
                }

                if (kind == 204 && (model == 0 || model == 2) && Expect(221) && Expect("LABAULABAU"))
                {
                    return;
                }

                if (kind != 234 && kind != 204)
                {
                    pushedBack = kind;
                }
            }
            else if (command == 28)
            {
                ReceiveTable();
            }
        }
    }

    // 29,73,n: returns true when the command starts the ISP loader.
    private static bool Query()
    {
        var query = Next();
        switch (query)
        {
            case 4:
                Send(Encoding.ASCII.GetBytes(version));
                break;
            case 65:
                Send((byte)'V');
                Send(Encoding.ASCII.GetBytes(version));
                break;
            case 2:
                Send(Encoding.ASCII.GetBytes("PID:" + pid));
                break;
            case 21:
                var part = Next();
                if (part == 1)
                {
                    Send(Encoding.ASCII.GetBytes(version.PadRight(6).Substring(0, 6)));
                }
                else if (part == 2)
                {
                    Send(settings);
                }

                break;
            case 169:
                var setting = Next();
                if (setting == 4 || setting == 5)
                {
                    settings[setting - 3] = Next();
                    Send(170);
                }
                else if (setting == 7)
                {
                    StoreMessage();
                }

                break;
            case 128:
                if (model >= 3 && Expect("LABAULABAU"))
                {
                    Send(170);
                    return true;
                }

                break;
            default:
                pushedBack = query;
                break;
        }

        return false;
    }

    // 29,73,169,7,line,type, then the message up to two 0 bytes. Line 1 is kept at offset 8 of
    // the settings block and line 2 at offset 128, each as its type and up to 119 bytes.
    private static void StoreMessage()
    {
        var line = Next();
        var type = Next();
        Send(170);
        var message = new MemoryStream();
        var last = -1;
        while (true)
        {
            var b = Next();
            if (b == 0 && last == 0)
            {
                break;
            }

            message.WriteByte(b);
            last = b;
        }

        var offset = line % 2 == 1 ? 8 : 128;
        var text = message.ToArray();
        Array.Clear(settings, offset, 120);
        settings[offset] = type;
        Array.Copy(text, 0, settings, offset + 1, Math.Min(text.Length - 1, 119));
        Send(170);
    }

    // 29,72,'LABAU labau',n,payload: 0 the vendor id, 1 the product id, 2 the pattern and 3 the
    // interface type; the last one is answered with four 170 bytes.
    private static void StoreProductRecord()
    {
        if (!Expect("LABAU labau"))
        {
            return;
        }

        var record = Next();
        var payload = new StringBuilder();
        if (record <= 1)
        {
            for (var i = 0; i < 4; i++)
            {
                payload.Append((char)Next());
            }
        }
        else
        {
            for (var b = Next(); b != 0; b = Next())
            {
                payload.Append((char)b);
            }
        }

        if (record == 1)
        {
            pid = payload.ToString();
            Console.WriteLine("pid " + pid);
        }
        else if (record == 3)
        {
            Send(170, 170, 170, 170);
        }
    }

    // 28,204,170 the Unicode font, 28,188,170 the code-page list, 28,189,t,170 a compound table.
    private static void ReceiveTable()
    {
        var table = Next();
        if (table == 204 && Expect(170))
        {
            Ready();
            ReceiveBlocks(8192, "unicode");
        }
        else if (table == 188 && Expect(170))
        {
            Ready();
            ReceiveBlocks(60, "codepage");
        }
        else if (table == 189)
        {
            var number = Next();
            if (number >= 241 && number <= 244 && Expect(170))
            {
                Send(170);
                ReceiveBlocks(192, number.ToString());
            }
        }
        else
        {
            pushedBack = table;
        }
    }

    // 170 at once, and another once the display is ready for the blocks, half a second later;
    // what comes in before that is lost.
    private static void Ready()
    {
        Send(170);
        Thread.Sleep(500);
        tcflush(master, TCIFLUSH);
        receivedStart = receivedEnd;
        Send(170);
    }

    private static void ReceiveBlocks(int count, string name)
    {
        for (var i = 0; i < count; i++)
        {
            for (var j = 0; j < 256; j++)
            {
                Next();
            }

            Send(170);
        }

        Console.WriteLine("table " + name);
    }

    // The LD220's loader: 126 blocks of 512 bytes, the last at address 0.
    private static void RunLd220Loader()
    {
        while (true)
        {
            var command = Next();
            if (command == 5 && Expect(6, 7, 8))
            {
                Send(9);
            }
            else if (command == 0 && Expect(85, 170))
            {
                Send(170);
            }
            else if (command == 1)
            {
                var high = Next();
                if (!Expect(0, (byte)(high + 1), 255))
                {
                    continue;
                }

                var block = new byte[512];
                for (var i = 0; i < block.Length; i++)
                {
                    block[i] = Next();
                }

                if (!Expect(85, 170))
                {
                    continue;
                }

                Array.Copy(block, 0, flash, high * 256, block.Length);
                Send(170);
                if (high == 0)
                {
                    SaveFlash();
                    return;
                }
            }
        }
    }

    // The ISP loader: confirm, erase, 256-byte pages and finish; with oldProtocol also the
    // LD960's 4-byte words from 65532 down to 7164.
    private static void RunIspLoader(bool oldProtocol)
    {
        while (true)
        {
            var command = Next();
            if (command == 0)
            {
                var second = Next();
                if (second == 9 && oldProtocol && Expect(6))
                {
                    Send(170, 170);
                }
                else if (second == 0)
                {
                    var third = Next();
                    if (third == 2 && Expect(85, 170))
                    {
                        Send(170);
                    }
                    else if (third == 0 && Expect(85, 170))
                    {
                        Erase();
                    }
                    else
                    {
                        pushedBack = third;
                    }
                }
                else if (second == 85 && Expect(170))
                {
                    Erase();
                }
                else
                {
                    pushedBack = second;
                }
            }
            else if (command == 1)
            {
                var second = Next();
                if (second == 10 && oldProtocol && Expect(7))
                {
                    Send(170);
                    for (var address = 65532; address >= 7164; address -= 4)
                    {
                        for (var i = 3; i >= 0; i--)
                        {
                            flash[address + i] = Next();
                        }

                        Send(170);
                    }

                    SaveFlash();
                    return;
                }

                if (second == 85 && Expect(170))
                {
                    var address = (Next() << 16) | (Next() << 8) | Next();
                    for (var i = 0; i < 256; i++)
                    {
                        var b = Next();
                        if (address + i < flash.Length)
                        {
                            flash[address + i] = b;
                        }
                    }

                    Send(170);
                }
                else
                {
                    pushedBack = second;
                }
            }
            else if (command == 5 && Expect(85, 170))
            {
                Send(170);
                SaveFlash();
                return;
            }
        }
    }

    private static void Erase()
    {
        for (var i = model == 3 || model == 4 ? 5 : 1; i > 0; i--)
        {
            Send(170);
        }
    }

    private static void SaveFlash()
    {
        File.WriteAllBytes(flashPath, flash);
        Console.WriteLine("flash " + flashPath);
    }

    private static byte Next()
    {
        if (pushedBack >= 0)
        {
            var b = (byte)pushedBack;
            pushedBack = -1;
            return b;
        }

        while (receivedStart == receivedEnd)
        {
            var count = (int)read(master, received, (IntPtr)received.Length);
            if (count <= 0)
            {
                Thread.Sleep(10);
                continue;
            }

            receivedStart = 0;
            receivedEnd = count;
        }

        return received[receivedStart++];
    }

    // Reads the expected bytes; at the first other byte it puts that byte back and fails.
    private static bool Expect(params byte[] expected)
    {
        foreach (var e in expected)
        {
            var b = Next();
            if (b != e)
            {
                pushedBack = b;
                return false;
            }
        }

        return true;
    }

    private static bool Expect(string expected)
    {
        return Expect(Encoding.ASCII.GetBytes(expected));
    }

    private static void Send(params byte[] data)
    {
        write(master, data, (IntPtr)data.Length);
    }

    private const int O_RDWR = 2;
    private const int O_NOCTTY = 0x100;
    private const int TCIFLUSH = 0;

    [DllImport("libc")]
    private static extern int posix_openpt(int flags);

    [DllImport("libc")]
    private static extern int grantpt(int fd);

    [DllImport("libc")]
    private static extern int unlockpt(int fd);

    [DllImport("libc")]
    private static extern IntPtr ptsname(int fd);

    [DllImport("libc")]
    private static extern int open(string path, int flags);

    [DllImport("libc")]
    private static extern int tcgetattr(int fd, byte[] termios);

    [DllImport("libc")]
    private static extern void cfmakeraw(byte[] termios);

    [DllImport("libc")]
    private static extern int tcsetattr(int fd, int optionalActions, byte[] termios);

    [DllImport("libc")]
    private static extern int tcflush(int fd, int queueSelector);

    [DllImport("libc")]
    private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);

    [DllImport("libc")]
    private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
}

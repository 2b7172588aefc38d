// Test helpers: the display stand-in as a process, and Form1 shown as the program shows it,
// with every message box that opens recorded and closed.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using System.Windows.Forms;
using HPUpdate;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HPUpdate.Tests
{
    internal sealed class Display : IDisposable
    {
        private readonly Process process;
        private readonly List<string> lines = new List<string>();

        public Display(int model, string version, string options = "")
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PoleDisplay.exe");
            process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {model} {version} {options}")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            process.OutputDataReceived += (sender, e) =>
            {
                if (e.Data != null)
                {
                    lock (lines)
                    {
                        lines.Add(e.Data);
                    }
                }
            };
            process.BeginOutputReadLine();
            Port = WaitFor("port ");
        }

        public string Port { get; }

        // The rest of the first line that starts with prefix, waiting for it up to 10 s.
        public string WaitFor(string prefix)
        {
            for (var waited = 0; waited < 10000; waited += 20)
            {
                lock (lines)
                {
                    var line = lines.FirstOrDefault(l => l.StartsWith(prefix));
                    if (line != null)
                    {
                        return line.Substring(prefix.Length);
                    }
                }

                Thread.Sleep(20);
            }

            throw new TimeoutException("the display stand-in printed no " + prefix);
        }

        public bool Printed(string line)
        {
            lock (lines)
            {
                return lines.Contains(line);
            }
        }

        // Stops the stand-in's process, so that it answers nothing more.
        public void Freeze()
        {
            Signal("STOP");
        }

        public void Dispose()
        {
            Signal("CONT");
            process.StandardInput.Close();
            process.WaitForExit(10000);
        }

        private void Signal(string name)
        {
            Process.Start("kill", $"-{name} {process.Id}").WaitForExit();
        }
    }

    internal sealed class Window : IDisposable
    {
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };

        public Window()
        {
            timer.Tick += (sender, e) => CloseMessageBoxes();
            timer.Start();
            Form = new Form1();
            Form.Show();
            Application.DoEvents();
            // Under Mono and Xvfb each repaint of the visible progress bar waits about 15 ms,
            // which makes the byte-wise updates take many minutes; hidden, the same handlers run
            // without repaints.
            Form.Hide();
        }

        public Form1 Form { get; }

        public List<string> Messages { get; } = new List<string>();

        public T Get<T>(string name)
        {
            return (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        // The value of a pointer field, read by IL since Mono's reflection can't box pointers.
        public IntPtr Address(string name)
        {
            var getter = new DynamicMethod("get" + name, typeof(IntPtr), new[] { typeof(Form1) }, typeof(Form1), true);
            var il = getter.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance));
            il.Emit(OpCodes.Ret);
            return (IntPtr)getter.Invoke(null, new object[] { Form });
        }

        public string Text(string control)
        {
            return Get<Control>(control).Text;
        }

        public object Call(string method, params object[] args)
        {
            return typeof(Form1).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, args);
        }

        public void Select(int model)
        {
            Get<ComboBox>("DeviceList").SelectedIndex = model;
        }

        public string[] Ports()
        {
            return Get<string[]>("COMPortList");
        }

        // Chooses a file of size bytes of random data for a model whose image has imageSize
        // bytes, as the Open button's dialog would.
        public byte[] LoadFirmware(int size, int imageSize)
        {
            var image = new byte[size];
            new Random(size).NextBytes(image);
            var path = Path.Combine(Path.GetTempPath(), "firmware-" + size + ".bin");
            File.WriteAllBytes(path, image);
            Call("LoadFirmwareFile", path, imageSize);
            return image;
        }

        public void Update()
        {
            Call("UpdateVFDfirmware_Click", null, EventArgs.Empty);
        }

        public void Dispose()
        {
            timer.Dispose();
            Form.Close();
            Form.Dispose();
        }

        private void CloseMessageBoxes()
        {
            foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToArray())
            {
                Messages.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                box.Close();
            }
        }
    }
}

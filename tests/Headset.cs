/*
 * Starts python3 on headset.py from the test output folder, with the path and initial values as
 * arguments; commands go to its standard input.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace ThinkGear.Tests {
  // Runs the headset stand-in (stubs/headset.py) at a port path and sends it command lines.
  public class Headset : IDisposable {
    private Process process;

    public Headset(string path, string values) {
      string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "headset.py");
      process = Process.Start(new ProcessStartInfo("python3", script + " " + path + " " + values) { UseShellExecute = false, RedirectStandardInput = true });
      // Waits for the script to create the path so the Bridge can open it.
      while (!File.Exists(path)) {
        Thread.Sleep(50);
      }
    }

    public void Send(string line) {
      process.StandardInput.WriteLine(line);
      process.StandardInput.Flush();
    }

    public void Dispose() {
      process.StandardInput.Close();
      process.WaitForExit();
    }
  }
}

using System;
using System.Windows.Forms;

namespace ThinkGear.GUI {
  static class Program {
    [STAThread]
    static void Main() {
      try {
        Application.Run(new Launcher());
      }
      catch (ObjectDisposedException) {
        // Mono shows the main form after its Load: a Launcher that closed itself there (the port was taken) is disposed.
      }
    }
  }
}

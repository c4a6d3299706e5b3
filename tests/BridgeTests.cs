/*
 * Runs a real Bridge on a fixed local TCP port against a headset process at a fixed path, and
 * checks both what it relays and which events it raises. The constructor subscribes one handler to
 * every public Bridge event by reflection and records each one as its name plus a description of
 * its arguments, so tests read events in the order they were raised. Tests run one at a time
 * because they share the port and the headset path, and each test's Bridge is stopped in Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using ThinkGear.Libraries;
using Xunit;
using ErrorEventArgs = ThinkGear.Libraries.ErrorEventArgs;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ThinkGear.Tests {
  public class BridgeTests : IDisposable {
    private const int PORT = 13864;
    private const string HEADSET_PATH = "/tmp/thinkgear-test-headset";
    public const string JSON = "{\"poorSignalLevel\":0,\"eSense\":{\"attention\":60,\"meditation\":40}}";
    private Bridge bridge = new Bridge();
    private BlockingCollection<string> events = new BlockingCollection<string>();

    public BridgeTests() {
      foreach (EventInfo info in typeof(Bridge).GetEvents()) {
        info.AddEventHandler(bridge, new EventHandler((sender, e) => events.Add(info.Name + Describe(e))));
      }
      bridge.HeadsetPortName = HEADSET_PATH;
      bridge.Start("127.0.0.1", PORT);
    }

    public void Dispose() {
      bridge.Stop();
    }

    private static string Describe(EventArgs e) {
      // Example: an ErrorEventArgs with ADAPTER_NOT_FOUND yields " ADAPTER_NOT_FOUND", so the
      // recorded event reads HeadsetConnectionError ADAPTER_NOT_FOUND.
      return e is HeadsetEventArgs headset ? " " + headset.portName
        : e is ErrorEventArgs error ? " " + error.type
        : e is StatusEventArgs status ? " " + status.type : "";
    }

    // Takes events until one that starts with name, and returns it.
    private string WaitFor(string name) {
      string next;
      do {
        // Fails after 10 s with no event, and events skipped on the way are discarded.
        Assert.True(events.TryTake(out next, 10000), "no " + name);
      } while (!next.StartsWith(name));
      return next;
    }

    public static string ReadLine(TcpClient client) {
      StringBuilder line = new StringBuilder();
      NetworkStream stream = client.GetStream();
      stream.ReadTimeout = 10000;
      // Stops at \r, at end of stream (-1) or at a zero byte; the 10 s read timeout makes a silent
      // bridge throw instead of hanging.
      for (int c = stream.ReadByte(); c > 0 && c != '\r'; c = stream.ReadByte()) {
        line.Append((char)c);
      }
      return line.ToString();
    }

    [Fact]
    public void HeadsetValuesReachClientAndBadChecksumIsDropped() {
      using (Headset headset = new Headset(HEADSET_PATH, "0 60 40 100"))
      using (TcpClient client = new TcpClient("127.0.0.1", PORT)) {
        Assert.Equal("HeadsetScanning " + HEADSET_PATH, WaitFor("HeadsetScanning"));
        Assert.Equal("HeadsetConnected " + HEADSET_PATH, WaitFor("HeadsetConnected"));
        Assert.True(bridge.IsHeadsetConnected);
        Assert.Equal(JSON, ReadLine(client));

        headset.Send("stop");
        Thread.Sleep(100);
        headset.Send("7 1 2 100");
        headset.Send("bad");
        headset.Send("9 3 4 100");
        headset.Send("start");
        string line;
        // Reads lines until the 9 3 4 values arrive, failing if attention 1 from the 7 1 2 line is
        // ever relayed.
        do {
          line = ReadLine(client);
          Assert.DoesNotContain("\"attention\":1", line);
        } while (line != "{\"poorSignalLevel\":9,\"eSense\":{\"attention\":3,\"meditation\":4}}");
      }
      // Closing the client leaves the bridge without clients, which ends the headset read.
      WaitFor("HeadsetDisconnected");
      Assert.False(bridge.IsHeadsetConnected);
    }

    [Fact]
    public void MissingPortIsNotFoundUntilClearErrorRetries() {
      bridge.HeadsetPortName = "/tmp/thinkgear-test-missing";
      using (new TcpClient("127.0.0.1", PORT)) {
        Assert.Equal("HeadsetConnectionError ADAPTER_NOT_FOUND", WaitFor("HeadsetConnectionError"));
        // While isError is set the headset thread only idles, so nothing more is raised.
        Thread.Sleep(500);
        Assert.Empty(events.ToArray());
        bridge.ClearError();
        Assert.Equal("ErrorCleared", WaitFor("ErrorCleared"));
        Assert.Equal("HeadsetScanning /tmp/thinkgear-test-missing", WaitFor("HeadsetScanning"));
        WaitFor("HeadsetConnectionError");
      }
    }

    [Fact]
    public void LowBatteryIsNotified() {
      using (Headset headset = new Headset(HEADSET_PATH, "0 60 40 100"))
      using (TcpClient client = new TcpClient("127.0.0.1", PORT)) {
        ReadLine(client);
        Assert.DoesNotContain(events.ToArray(), e => e.StartsWith("HeadsetStatusNotification"));
        // A battery value of 5 is under the level of 12.
        headset.Send("0 60 40 5");
        Assert.Equal("HeadsetStatusNotification BatteryLow", WaitFor("HeadsetStatusNotification"));
      }
    }

    [Fact]
    public void StartOnTakenPortThrows() {
      // The fixture's bridge already holds PORT.
      Assert.Throws<SocketException>(() => new Bridge().Start("127.0.0.1", PORT));
    }
  }
}

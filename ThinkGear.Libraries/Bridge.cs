/*
 * Bridges a serial headset to TCP clients. Start opens a listener and two background threads: one
 * accepts clients, giving each its own reader thread, and one drives the headset. The headset
 * thread opens a port only while at least one client is connected, and tries either the chosen
 * port or every port. It frames packets by sync bytes, length and checksum, and writes each valid
 * payload to all clients as a JSON line. The client list is shared under its own lock, and
 * running, isError and isHeadsetConnected are volatile flags read across threads. Raise drops
 * events once Stop clears running, so Stop raises its HeadsetDisconnected directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ThinkGear.Libraries {
  // Serves client apps over TCP and relays to them, as JSON, the packets the headset sends over a serial port.
  public class Bridge {
    private const int BAUD_RATE = 57600;
    /// <summary>
    /// A read that gets no byte within 500 ms ends ReadPacket with null, handing control back to
    /// the ReadHeadset loop.
    /// </summary>
    private const int READ_TIMEOUT = 500;
    /// <summary>
    /// Time allowed without a valid packet: SCAN_TIMEOUT before the headset is first seen on a
    /// port, HEARTBEAT_TIMEOUT once it is connected.
    /// </summary>
    private const int SCAN_TIMEOUT = 3000;
    private const int HEARTBEAT_TIMEOUT = 3000;
    /// <summary>
    /// How long RunHeadset sleeps between checks while in error or with no clients.
    /// </summary>
    private const int IDLE_INTERVAL = 200;
    /// <summary>
    /// A packet starts with two SYNC bytes, and EXCODE bytes are skipped before each code in the
    /// payload.
    /// </summary>
    private const int SYNC = 0xAA;
    private const int EXCODE = 0x55;
    /// <summary>
    /// A length byte of 170 or more drops the packet.
    /// </summary>
    private const int MAX_PAYLOAD_LENGTH = 170;
    /// <summary>
    /// Integer division makes this 12, so a battery value below 12 raises BatteryLow.
    /// </summary>
    private const int BATTERY_LOW_LEVEL = 127 / 10;
    /// <summary>
    /// Order of the eight 3-byte band values in a 0x83 row.
    /// </summary>
    private static readonly string[] EEG_BANDS = { "delta", "theta", "lowAlpha", "highAlpha", "lowBeta", "highBeta", "lowGamma", "highGamma" };

    public event EventHandler ClientConnected;
    public event EventHandler ClientDisconnected;
    public event EventHandler HeadsetScanning;
    public event EventHandler HeadsetConnected;
    public event EventHandler HeadsetDisconnected;
    public event EventHandler HeadsetConnectionError;
    public event EventHandler ErrorCleared;
    public event EventHandler HeadsetStatusNotification;

    private TcpListener listener;
    private List<TcpClient> clients = new List<TcpClient>();
    /// <summary>
    /// Set to the port being read so that Stop can close it from another thread.
    /// </summary>
    private SerialPort headsetPort;
    private volatile bool running;
    private volatile bool isError;
    /// <summary>
    /// True from the first valid packet on a port until the read of that port ends.
    /// </summary>
    private volatile bool isHeadsetConnected;

    public string[] PortNames {
      get { return SerialPort.GetPortNames(); }
    }

    public string HeadsetPortName { get; set; }

    /// <summary>
    /// When true, RunHeadset tries every port name in turn; when false, it tries only
    /// HeadsetPortName.
    /// </summary>
    public bool ScanPorts { get; set; }

    public bool IsHeadsetConnected {
      get { return isHeadsetConnected; }
    }

    public void Start(string address, int port) {
      // IPAddress.Parse throws on a malformed address, and listener.Start throws SocketException
      // if the port is already bound, both before any thread starts.
      listener = new TcpListener(IPAddress.Parse(address), port);
      listener.Start();
      running = true;
      StartThread(AcceptClients);
      StartThread(RunHeadset);
    }

    // Closes everything without waiting on the Bridge's threads, which may be raising an event.
    public void Stop() {
      // Clearing running first makes both loops end and Raise drop further events; stopping the
      // listener makes the blocked AcceptTcpClient throw.
      running = false;
      listener.Stop();
      foreach (TcpClient client in Clients()) {
        client.Close();
      }
      // Read once into a local because the headset thread may replace the field; closing the port
      // unblocks a pending read there.
      SerialPort port = headsetPort;
      if (port != null) {
        port.Close();
      }
      // Invoked directly, not through Raise, which would drop it now that running is false.
      if (isHeadsetConnected) {
        isHeadsetConnected = false;
        HeadsetDisconnected?.Invoke(this, new HeadsetEventArgs(port.PortName));
      }
    }

    /// <summary>
    /// Clearing isError lets RunHeadset leave its idle wait and try the port again on its next
    /// check.
    /// </summary>
    public void ClearError() {
      isError = false;
      Raise(ErrorCleared, EventArgs.Empty);
    }

    private void AcceptClients() {
      try {
        while (running) {
          TcpClient client = listener.AcceptTcpClient();
          lock (clients) {
            clients.Add(client);
          }
          Raise(ClientConnected, EventArgs.Empty);
          // One reader thread per client notices when that client disconnects.
          StartThread(() => ReadClient(client));
        }
      }
      catch (SocketException) {
        // the listener was stopped
      }
    }

    // What a client writes is read and ignored, until it leaves.
    private void ReadClient(TcpClient client) {
      byte[] buffer = new byte[256];
      try {
        // Read returns 0 when the client closes its end.
        while (client.GetStream().Read(buffer, 0, buffer.Length) > 0) {
        }
      }
      catch (Exception) {
        // closed by Stop or by a failed write
      }
      DropClient(client);
    }

    private void DropClient(TcpClient client) {
      lock (clients) {
        // Remove fails if the client was already dropped, as when both a failed write and the
        // reader's end call here, so the close and the ClientDisconnected event happen once per
        // client.
        if (!clients.Remove(client)) {
          return;
        }
      }
      client.Close();
      Raise(ClientDisconnected, EventArgs.Empty);
    }

    private TcpClient[] Clients() {
      lock (clients) {
        // A copy, so callers can iterate over it, write to clients or drop them without holding
        // the lock.
        return clients.ToArray();
      }
    }

    private void RunHeadset() {
      while (running) {
        // No port is opened until a client connects, and none after an error until ClearError.
        if (isError || Clients().Length == 0) {
          Thread.Sleep(IDLE_INTERVAL);
          continue;
        }
        // Starts as not found, so an empty port list reports ADAPTER_NOT_FOUND.
        ErrorEventArgs.ErrorType? error = ErrorEventArgs.ErrorType.ADAPTER_NOT_FOUND;
        foreach (string portName in ScanPorts ? PortNames : new string[] { HeadsetPortName }) {
          error = ReadHeadset(portName);
          // Any result other than not found, including null, ends the scan, so no further ports
          // are tried after one that answered.
          if (error != ErrorEventArgs.ErrorType.ADAPTER_NOT_FOUND) {
            break;
          }
        }
        // Null means the read ended because the clients left or the bridge stopped; in that case,
        // and for an error found while stopping, nothing is raised.
        if (error != null && running) {
          // Set before raising so the loop idles from now on until ClearError.
          isError = true;
          Raise(HeadsetConnectionError, new ErrorEventArgs(error.Value));
        }
      }
    }

    // Reads the headset on one port while clients are connected; returns the error that ended it, if any.
    private ErrorEventArgs.ErrorType? ReadHeadset(string portName) {
      Raise(HeadsetScanning, new HeadsetEventArgs(portName));
      SerialPort port;
      try {
        port = new SerialPort(portName, BAUD_RATE, Parity.None, 8, StopBits.One);
        port.ReadTimeout = READ_TIMEOUT;
        port.Open();
      }
      catch (Exception) {
        // A port that cannot be opened counts as no headset there, so the scan goes on to the next
        // port.
        return ErrorEventArgs.ErrorType.ADAPTER_NOT_FOUND;
      }
      headsetPort = port;
      // The clock starts at open, so a port that never yields a valid packet is left after
      // SCAN_TIMEOUT, 3000 ms.
      DateTime lastPacket = DateTime.Now;
      try {
        // Ends with null once every client has left or Stop has cleared running.
        while (running && Clients().Length > 0) {
          byte[] payload = ReadPacket(port);
          if (payload != null) {
            lastPacket = DateTime.Now;
            if (!isHeadsetConnected) {
              isHeadsetConnected = true;
              Raise(HeadsetConnected, new HeadsetEventArgs(portName));
            }
            Relay(payload);
          }
          else if ((DateTime.Now - lastPacket).TotalMilliseconds > (isHeadsetConnected ? HEARTBEAT_TIMEOUT : SCAN_TIMEOUT)) {
            // Example: a connected headset with no valid packet for over 3000 ms gives
            // HEARTBEAT_TIMEOUT; if it never connected, the result is ADAPTER_NOT_FOUND and the
            // scan moves on.
            return isHeadsetConnected ? ErrorEventArgs.ErrorType.HEARTBEAT_TIMEOUT : ErrorEventArgs.ErrorType.ADAPTER_NOT_FOUND;
          }
        }
        return null;
      }
      catch (Exception) {
        // An exception after connecting, such as the hung-up port from ReadByte, is an unexpected
        // loss; before connecting it means no headset on this port.
        return isHeadsetConnected ? ErrorEventArgs.ErrorType.CONNECT_UNEXPECTED : ErrorEventArgs.ErrorType.ADAPTER_NOT_FOUND;
      }
      finally {
        // Runs on every exit path, so the port is closed before another one is tried.
        port.Close();
        if (isHeadsetConnected) {
          isHeadsetConnected = false;
          Raise(HeadsetDisconnected, new HeadsetEventArgs(portName));
        }
      }
    }

    // Returns the payload of the next packet, or null when a read times out or the checksum fails.
    private static byte[] ReadPacket(SerialPort port) {
      try {
        // Each call consumes at least one byte, so bytes that don't start a packet are skipped
        // over successive calls.
        if (ReadByte(port) != SYNC || ReadByte(port) != SYNC) {
          return null;
        }
        int length = ReadByte(port);
        if (length >= MAX_PAYLOAD_LENGTH) {
          return null;
        }
        byte[] payload = new byte[length];
        int sum = 0;
        for (int i = 0; i < length; i++) {
          payload[i] = (byte)ReadByte(port);
          sum += payload[i];
        }
        // The checksum is the low byte of the inverted payload sum: payload 02 00 sums to 2, and
        // ~2 & 0xFF is 0xFD, which must be the next byte.
        return (~sum & 0xFF) == ReadByte(port) ? payload : null;
      }
      catch (TimeoutException) {
        return null;
      }
    }

    // A port that was hung up (the link dropped) reads as its end.
    private static int ReadByte(SerialPort port) {
      // SerialPort.ReadByte blocks up to ReadTimeout and throws TimeoutException when nothing
      // arrives.
      int value = port.ReadByte();
      if (value < 0) {
        throw new IOException("The headset's port was hung up.");
      }
      return value;
    }

    // Sends what the packet holds to every client as one JSON object followed by \r.
    private void Relay(byte[] payload) {
      List<string> fields = new List<string>();
      List<string> eSense = new List<string>();
      // Walks the rows of the payload: optional EXCODE bytes, then a code, then for codes 0x80 and
      // above a length byte and that many value bytes, and for codes below 0x80 one value byte.
      for (int i = 0; i < payload.Length; ) {
        while (i < payload.Length && payload[i] == EXCODE) {
          i++;
        }
        // A code with no byte after it ends the walk.
        if (i + 1 >= payload.Length) {
          break;
        }
        int code = payload[i++];
        int length = code >= 0x80 ? payload[i++] : 1;
        // A row whose stated length runs past the payload ends the walk, and the rows read before
        // it are kept.
        if (i + length > payload.Length) {
          break;
        }
        switch (code) {
          case 0x01:
            if (payload[i] < BATTERY_LOW_LEVEL) {
              Raise(HeadsetStatusNotification, new StatusEventArgs(StatusEventArgs.StatusType.BatteryLow));
            }
            break;
          case 0x02:
            fields.Add("\"poorSignalLevel\":" + payload[i]);
            break;
          case 0x04:
            eSense.Add("\"attention\":" + payload[i]);
            break;
          case 0x05:
            eSense.Add("\"meditation\":" + payload[i]);
            break;
          case 0x16:
            fields.Add("\"blinkStrength\":" + payload[i]);
            break;
          case 0x80:
            // Two bytes, big-endian and signed: FF FE gives -2.
            fields.Add("\"rawEeg\":" + (short)(payload[i] << 8 | payload[i + 1]));
            break;
          case 0x83:
            List<string> powers = new List<string>();
            for (int band = 0; band < EEG_BANDS.Length; band++) {
              int at = i + 3 * band;
              // Each band is a 3-byte big-endian unsigned value: 01 02 03 gives 66051.
              powers.Add("\"" + EEG_BANDS[band] + "\":" + (payload[at] << 16 | payload[at + 1] << 8 | payload[at + 2]));
            }
            fields.Add("\"eegPower\":{" + string.Join(",", powers) + "}");
            break;
        }
        // Unknown codes are skipped by their length as well.
        i += length;
      }
      // Attention and meditation are grouped under eSense, after all other fields: poorSignalLevel
      // 0, attention 60 and meditation 40 give
      // {"poorSignalLevel":0,"eSense":{"attention":60,"meditation":40}}. An empty payload gives
      // {}.
      if (eSense.Count > 0) {
        fields.Add("\"eSense\":{" + string.Join(",", eSense) + "}");
      }
      byte[] data = Encoding.ASCII.GetBytes("{" + string.Join(",", fields) + "}\r");
      foreach (TcpClient client in Clients()) {
        try {
          client.GetStream().Write(data, 0, data.Length);
        }
        catch (Exception) {
          // A client that can't be written to is dropped, and the rest still get the line.
          DropClient(client);
        }
      }
    }

    private void Raise(EventHandler handler, EventArgs e) {
      // Events are dropped after Stop and when nothing is subscribed; handlers run on the calling
      // thread.
      if (running && handler != null) {
        handler(this, e);
      }
    }

    private static void StartThread(ThreadStart start) {
      // Background threads do not keep the process alive after its foreground threads end.
      new Thread(start) { IsBackground = true }.Start();
    }
  }
}

/*
 * Argument types for Bridge events, each holding one public field set by its constructor: the port
 * name, the error kind or the status kind.
 */
using System;

namespace ThinkGear.Libraries {
  public class HeadsetEventArgs : EventArgs {
    public string portName;

    public HeadsetEventArgs(string portName) {
      this.portName = portName;
    }
  }

  public class ErrorEventArgs : EventArgs {
    public enum ErrorType {
      /// <summary>
      /// Also used when a port opens but gives no valid packet in time.
      /// </summary>
      ADAPTER_NOT_FOUND,
      CONNECT_UNEXPECTED,
      HEARTBEAT_TIMEOUT
    }
    public ErrorType type;

    public ErrorEventArgs(ErrorType type) {
      this.type = type;
    }
  }

  public class StatusEventArgs : EventArgs {
    public enum StatusType {
      BatteryLow
    }
    public StatusType type;

    public StatusEventArgs(StatusType type) {
      this.type = type;
    }
  }
}

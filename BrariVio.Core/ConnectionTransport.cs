/*
 * Two enums: how a phone is connected, and its app's install state.
 */
namespace BrariVio.Core;

public enum ConnectionTransport
{
    Usb,
    Wifi
}

public enum PhoneAppPresence
{
    Unknown,
    Missing,
    Installed
}

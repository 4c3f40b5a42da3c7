using System.Collections.Concurrent;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Buffers.Binary;
using Microsoft.Win32;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrariVio.Core;

/// <summary>
/// Usb is zero, so a default-initialized transport reads as Usb.
/// </summary>
public enum ConnectionTransport
{
    Usb,
    Wifi
}

/// <summary>
/// Unknown is zero, so a default-initialized presence is Unknown, not Missing.
/// </summary>
public enum PhoneAppPresence
{
    Unknown,
    Missing,
    Installed
}

/*
 * Describes a device seen on the local network and the checks that decide whether to accept it. An
 * instance comes from a JSON discovery announcement or from Bonjour service values. Both paths
 * require a private IP address and the BRARIVIO2 protocol tag, then pass the identity through
 * ValidateIdentity and apply the same role rules. Announcement serializes the local device for
 * others to read, and ConfirmationCode derives a six-digit code that two devices can compare.
 */
using System.Buffers.Binary; using System.Globalization; using System.Net; using System.Security.Cryptography; using System.Text; using System.Text.Json; using System.Text.RegularExpressions;
namespace BrariVio.Core;
public sealed record NearbyDevice(string Id,string Name,string Platform,string Pin,string Host,bool Sharing,bool Receiving,string? CapabilityVersion=null,string? CapabilityWire=null,string DeviceType=""){ public const int DiscoveryPort=47836; public const int ApprovalPort=47837;
 /// <summary>
 /// A DeviceType of phone, tablet or computer wins; otherwise desktop platforms become computer and
 /// everything else phone, so DeviceType "" on Linux gives computer and "watch" on Android gives
 /// phone.
 /// </summary>
 public string Kind => DeviceType is "phone"or"tablet"or"computer"? DeviceType : Platform is "Windows"or"Linux"or"macOS"? "computer" : "phone";
 public string[] Capabilities => DeviceCapabilities.Resolve(Platform,CapabilityVersion,CapabilityWire);
 public bool CanShareMobile => Capabilities.Contains("source") && Capabilities.Contains("lan");
 public override string ToString()=>Label;
 public string Label=>$"{Name} · {Platform} · {(Sharing?"Paylaşıyor":Receiving?"İnternet alıyor":"Hazır")}";
 /// <summary>
 /// Kind, version and capability list are written from the local platform and DeviceCapabilities,
 /// not from CapabilityWire.
 /// </summary>
 public byte[] Announcement(string nonce)=>JsonSerializer.SerializeToUtf8Bytes(new{protocol="BRARIVIO2",nonce,id=Id,name=Name,platform=Platform,kind=Kind,pin=Pin,sharing=Sharing,receiving=Receiving,cv=DeviceCapabilities.Version.ToString(CultureInfo.InvariantCulture),caps=string.Join(",",DeviceCapabilities.ForPlatform(Platform))});
 /// <summary>
 /// Size and address checks run before any JSON parsing, so oversized or non-private input is never
 /// parsed.
 /// </summary>
 public static NearbyDevice Parse(ReadOnlySpan<byte> bytes,string host,string nonce){ if(bytes.Length>1024||!IPAddress.TryParse(host,out var ip)||!TrustedPhone.IsPrivate(ip))throw new InvalidDataException("Geçersiz yerel duyuru.");
   // Comparing the distinct-name count with the total count rejects any repeated property, so no
   // field can carry two values.
   using var d=JsonDocument.Parse(bytes.ToArray());var root=d.RootElement; if(root.EnumerateObject().Select(p=>p.Name).Distinct(StringComparer.Ordinal).Count()!=root.EnumerateObject().Count())throw new InvalidDataException("Yinelenen duyuru alanı.");
   // The nonce must equal the one this side sent, so an announcement answering a different request
   // is refused; a missing field makes GetProperty throw.
   if(root.GetProperty("protocol").GetString()!="BRARIVIO2"||root.GetProperty("nonce").GetString()!=nonce)throw new InvalidDataException("Duyuru isteği eşleşmedi.");
   var id=root.GetProperty("id").GetString()??""; var name=root.GetProperty("name").GetString()??""; var platform=root.GetProperty("platform").GetString()??""; var pin=root.GetProperty("pin").GetString()??"";
   ValidateIdentity(id,name,platform,pin);
   // A device cannot share and receive at once, and only Android or iOS may share.
   var sharing=root.GetProperty("sharing").GetBoolean(); var receiving=root.GetProperty("receiving").GetBoolean(); if(sharing&&receiving||(sharing&&platform is not("Android"or"iOS")))throw new InvalidDataException("Geçersiz mobil kaynak rolü.");
   // The pin is upper-cased so later comparisons and codes ignore case; absent optional fields
   // become null or empty.
   return new(id,name,platform,pin.ToUpperInvariant(),host,sharing,receiving,root.TryGetProperty("cv",out var cv)?cv.GetString():null,root.TryGetProperty("caps",out var caps)?caps.GetString():null,root.TryGetProperty("deviceType",out var dt)?dt.GetString()??"":"");
 }
 /// <summary>
 /// Requires a 32-character lowercase hex id, a 64-character hex pin in either case, a 1–40
 /// character name without control characters, and one of five platforms.
 /// </summary>
 public static void ValidateIdentity(string id,string name,string platform,string pin){ if(!Regex.IsMatch(id,"\\A[a-f0-9]{32}\\z")||!Regex.IsMatch(pin,"\\A[A-Fa-f0-9]{64}\\z")||name.Length is<1 or>40||name.Any(char.IsControl)||platform is not("Android"or"iOS"or"Windows"or"macOS"or"Linux"))throw new InvalidDataException("Geçersiz cihaz kimliği.");}
 /// <summary>
 /// The approval value must be the text "47837".
 /// </summary>
 public static NearbyDevice FromBonjour(IReadOnlyDictionary<string,string> values,string host,int port){ if(port!=TunnelClient.Port||!IPAddress.TryParse(host,out var ip)||!TrustedPhone.IsPrivate(ip)||values.GetValueOrDefault("protocol")!="BRARIVIO2"||values.GetValueOrDefault("v")!="2"||values.GetValueOrDefault("approval")!=ApprovalPort.ToString(CultureInfo.InvariantCulture))throw new InvalidDataException("Geçersiz Bonjour hizmeti.");
   // Roles must be exactly "0" or "1"; the host is stored in the parsed address's own text form.
   var id=values.GetValueOrDefault("id","");var name=values.GetValueOrDefault("name","");var platform=values.GetValueOrDefault("platform","");var pin=values.GetValueOrDefault("pin","");ValidateIdentity(id,name,platform,pin);if(values.GetValueOrDefault("sharing")is not("0"or"1")||values.GetValueOrDefault("receiving")is not("0"or"1"))throw new InvalidDataException("Geçersiz cihaz rolü.");var sharing=values["sharing"]=="1";var receiving=values["receiving"]=="1";if(sharing&&receiving||(sharing&&platform is not("Android"or"iOS")))throw new InvalidDataException("Geçersiz mobil kaynak rolü.");return new(id,name,platform,pin.ToUpperInvariant(),ip.ToString(),sharing,receiving,values.GetValueOrDefault("cv"),values.GetValueOrDefault("caps"),values.GetValueOrDefault("deviceType",""));}
 /// <summary>
 /// The first four hash bytes are read as a big-endian unsigned number, reduced modulo 1,000,000
 /// and zero-padded, so a remainder of 123 yields "000123"; both sides must pass the same argument
 /// order.
 /// </summary>
 public static string ConfirmationCode(string clientId,string clientPin,string serverId,string serverPin,string nonce)=>(BinaryPrimitives.ReadUInt32BigEndian(SHA256.HashData(Encoding.UTF8.GetBytes($"BRARIVIO2:{clientId}:{clientPin.ToUpperInvariant()}:{serverId}:{serverPin.ToUpperInvariant()}:{nonce}")))%1000000).ToString("D6",CultureInfo.InvariantCulture);
}

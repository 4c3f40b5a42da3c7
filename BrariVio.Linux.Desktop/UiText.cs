/*
 * Supplies the desktop window's user-visible text as static properties that return Turkish or
 * English wording, chosen from the current UI culture each time a property is read. Most
 * properties return finished text. Those whose text holds numbered placeholders return
 * composite-format templates, which callers fill through Format with matching values. The language
 * of the text follows CurrentUICulture, while numbers placed into templates follow CurrentCulture,
 * so the two can differ. Nothing is cached, so a culture change shows up on the next read of any
 * property.
 */
using System.Globalization;

namespace BrariVio.Linux.Desktop;

/// <summary>
/// Holds no state: every member is an expression-bodied getter or a pure helper, so reading a
/// property from any thread only depends on that thread's current cultures.
/// </summary>
public static class UiText
{
    /// <summary>
    /// Compares only the two-letter ISO language name, so tr-TR, tr and any other Turkish region
    /// all select Turkish, while every other culture, including the invariant culture, falls back
    /// to English. The check runs on each access and reads the calling thread's CurrentUICulture.
    /// </summary>
    internal static bool Turkish => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "tr";
    /// <summary>
    /// Both arguments are literals evaluated before the choice, so the cost is the culture lookup
    /// in Turkish. Adding a new text means adding one property that calls this with the Turkish
    /// text first and the English text second; swapping the order would show the wrong language.
    /// </summary>
    private static string Pick(string turkish, string english) => Turkish ? turkish : english;

    /// <summary>
    /// Formats with CurrentCulture rather than CurrentUICulture, so decimal separators follow the
    /// user's regional settings. For example, Format(Usage, 12.34, 0.5) yields "Downloaded 12.3 MiB
    /// · Uploaded 0.5 MiB" under en-US, but "12,3" under a Turkish regional culture. If a template
    /// references an index with no matching value, string.Format throws FormatException.
    /// </summary>
    internal static string Format(string template, params object[] values)
        => string.Format(CultureInfo.CurrentCulture, template, values);

    /// <summary>
    /// Formats zero with two decimals in the current culture, giving "0.00" under en-US and "0,00"
    /// under tr-TR, so an idle rate matches the separator of later formatted values.
    /// </summary>
    public static string ZeroRate => 0d.ToString("F2", CultureInfo.CurrentCulture);
    public static string WindowTitle => Pick("FensaTix · Bağlantı merkezi", "FensaTix · Connection center");
    public static string Connection => Pick("Bağlantı", "Connection");
    public static string Activity => Pick("Etkinlik", "Activity");
    public static string Settings => Pick("Ayarlar", "Settings");
    /// <summary>
    /// The bullet character and the two following spaces are part of the text itself, so any layout
    /// that trims or measures this label sees them too.
    /// </summary>
    public static string DisconnectedIndicator => Pick("●  Bağlı değil", "●  Disconnected");
    public static string Minimize => Pick("Arka plana al", "Minimize");
    public static string OfflineBadge => Pick("BAĞLANTI KAPALI", "DISCONNECTED");
    public static string Ready => Pick("Bağlanmaya hazır", "Ready to connect");
    public static string StartPhoneSharing => Pick("Telefonda paylaşımı başlat.", "Start sharing on your phone.");
    public static string Start => Pick("Başlat", "Start");
    public static string Stop => Pick("Durdur", "Stop");
    public static string Disconnected => Pick("Bağlantı kapalı", "Disconnected");
    public static string ConnectedPhone => Pick("Bağlı telefon", "Connected phone");
    public static string EncryptedLan => Pick("Ortak ağ · şifreli bağlantı", "Local network · encrypted connection");
    public static string InternetSource => Pick("İnternet kaynağı", "Internet source");
    public static string MobileSource => Pick("Telefonun mobil verisi", "Phone’s mobile data");
    public static string BackgroundHint => Pick("Bağlantı arka planda sürer. Durdur normal ağını geri getirir.",
        "The connection stays active in the background. Select Stop to restore your usual network.");
    public static string Method => Pick("Bağlantı yöntemi", "Connection method");
    public static string LocalNetwork => Pick("Ortak ağ", "Local network");
    public static string MobileLan => Pick("Ortak ağ · Android / iPhone", "Local network · Android / iPhone");
    public static string LanHint => Pick("Aynı ağ üzerinden bağlantı", "Connect over the same network");
    public static string Searching => Pick("Telefon aranıyor", "Looking for a phone");
    public static string Traffic => Pick("Aktarım", "Traffic");
    public static string Download => Pick("↓ İndirme", "↓ Download");
    /// <summary>
    /// A fixed literal rather than a formatted zero, so it reads "0 B" and does not follow the
    /// one-decimal MiB style that TotalMiB produces once values arrive.
    /// </summary>
    public static string EmptyTotal => Pick("Toplam 0 B", "Total 0 B");
    public static string Upload => Pick("↑ Yükleme", "↑ Upload");
    public static string DeviceResponse => Pick("Cihaz yanıtı", "Device response");
    public static string ActiveConnections => Pick("Etkin bağlantılar", "Active connections");
    public static string WaitingNetwork => Pick("Ağ bekleniyor", "Waiting for a network");
    public static string ChartWindow => Pick("Son 60 saniye · Mbps", "Last 60 seconds · Mbps");
    public static string LastEvent => Pick("Son olay", "Latest event");
    public static string Waiting => Pick("Bağlantı bekleniyor.", "Waiting for a connection.");
    public static string OpenActivity => Pick("Etkinliği aç", "Open activity");
    public static string Analysis => Pick("Canlı bağlantı analizi", "Live connection analysis");
    public static string WaitingMeasurements => Pick("Ölçüm bekleniyor.", "Waiting for measurements.");
    public static string AnalysisHint => Pick("Bağlantı kurulduğunda cihaz yanıtları burada görünür.", "Device responses appear here once connected.");
    public static string NoSourceSecurity => Pick("Kaynak cihaz güvenlik bilgisi henüz alınmadı.", "Waiting for security information from the source device.");
    /// <summary>
    /// The counts stated in this text are written into the literal itself. If the number of checks
    /// or the time window used elsewhere changes, both language variants must be edited by hand.
    /// </summary>
    public static string AnalysisScope => Pick(
        "Son 2 dakikada en çok 24 kontrol. TCP/TLS kurulumu dahildir; internet veya oyun ping’i değildir. Koruma sayaçları yalnız kaynak FensaTix bağlantı noktasına aittir.",
        "Up to 24 checks in the last 2 minutes. Response times include TCP/TLS setup. They measure the link to the phone. Security counters cover only the FensaTix port on the source device.");
    public static string LogHint => Pick("Bağlantının son adımları. Trafik içeriği ve anahtarlar kaydedilmez.", "Recent connection events. Traffic contents and keys are excluded from logs.");
    public static string AllEvents => Pick("Tüm olaylar", "All events");
    public static string WarningsErrors => Pick("Uyarılar ve hatalar", "Warnings and errors");
    public static string ErrorsOnly => Pick("Yalnızca hatalar", "Errors only");
    public static string SearchEvents => Pick("Etkinliklerde ara", "Search activity");
    public static string Clear => Pick("Ekranı temizle", "Clear view");
    public static string Session => Pick("Bu oturum", "This session");
    /// <summary>
    /// Like EmptyTotal, this shows whole zeros. Passing zeros through Usage instead would give "0.0
    /// MiB", so the empty and live texts differ in format.
    /// </summary>
    public static string EmptyUsage => Pick("İndirilen 0 MiB · Yüklenen 0 MiB", "Downloaded 0 MiB · Uploaded 0 MiB");
    public static string Help => Pick("Kullanım ve yardım", "Help");
    public static string HelpText => Pick(
        "Telefonda paylaşımı başlat. USB kablosunu veya ortak yerel ağı kullanarak Bağlantı bölümünden telefonu seç. Durdur, normal ağı geri getirir.",
        "Start sharing on your phone. On the Connection tab, select your phone using USB or the same local network. Select Stop to restore your usual network.");
    public static string Website => Pick("brarivio.example · İndir", "brarivio.example · Download");
    public static string MobileProtection => Pick("Mobil veri koruması", "Mobile data protection");
    public static string RecoveryHint => Pick("Kesintide kullanılabilir normal ağa dönülür.", "If sharing stops, FensaTix switches to your usual network when available.");
    public static string TrustedDevices => Pick("Güvenilen cihazlar", "Trusted devices");
    public static string ForgetDevice => Pick("Seçili cihazın güvenini kaldır", "Forget selected device");
    public static string NormalNetwork => Pick("Normal ağ", "Normal network");
    public static string UsbReady => Pick("USB hazır", "USB ready");
    public static string AllowOnPhone => Pick("Telefonda izin ver", "Allow access on the phone");
    public static string Offline => Pick("Çevrimdışı", "Offline");
    /// <summary>
    /// Template with one placeholder. Callers must pass it through Format with the version value,
    /// or the literal "{0}" is shown.
    /// </summary>
    public static string Version => Pick("Sürüm {0}", "Version {0}");
    public static string AndroidDevice => Pick("Android cihazı", "Android device");
    public static string Preview => Pick("Arayüz önizlemesi", "Interface preview");
    public static string PreviewDetails => Pick("Bağlantı işlevleri Linux üzerinde kullanılabilir.", "Connection features are available on Linux.");
    public static string OpeningKeyring => Pick("Masaüstü anahtarlığı açılıyor…", "Opening the desktop keyring…");
    public static string ChoosePhone => Pick("Bir kaynak telefon seç.", "Select a source phone.");
    public static string PreviousProtection => Pick("Önceki ağ koruması etkin. Durdur ile normal ağı geri al.",
        "Network protection from an earlier session is active. Select Stop to restore your usual network.");
    public static string ProtectionActive => Pick("Ağ koruması etkin", "Network protection is active");
    public static string LanPhoneHint => Pick("Android veya iPhone’da paylaşımı aç ve aynı yerel ağa bağlan. iPhone uygulamasını ön planda tut.",
        "Start sharing on Android or iPhone and connect both devices to the same network. Keep FensaTix open on iPhone.");
    public static string UsbPhoneHint => Pick("Android telefonu USB ile bağla ve telefonda USB hata ayıklama iznini onayla.", "Connect your Android phone by USB and approve USB debugging on the phone.");
    public static string Pairing => Pick("Telefonla güven doğrulanıyor…", "Verifying the phone’s identity…");
    public static string ConfirmCode => Pick("Kod aynı · Onayla", "Codes match · Confirm");
    public static string Reject => Pick("Reddet", "Reject");
    public static string VerifyDevice => Pick("Cihazı doğrula", "Verify device");
    public static string CompareCodes => Pick("İki ekrandaki kodu karşılaştır.", "Compare the codes on both screens.");
    public static string Confirm => Pick("Onayla", "Confirm");
    /// <summary>
    /// The {0} placeholder takes the other device's display name, and it sits at a different
    /// position in each language, which is why this is a whole template rather than concatenated
    /// pieces.
    /// </summary>
    public static string TrustDevice => Pick("{0} ile eşleşip bu cihaza güvenilsin mi?", "Pair with {0} and trust this device?");
    public static string Code => Pick("Kod: {0}", "Code: {0}");
    public static string Canceled => Pick("İşlem iptal edildi.", "Operation canceled.");
    public static string NormalInternetActive => Pick("Normal internet açık", "Normal internet available");
    public static string InternetReady => Pick("İnternet hazır", "Internet ready");
    public static string Checking => Pick("Kontrol ediliyor", "Checking connection");
    public static string Recovering => Pick("Normal ağ kontrol ediliyor", "Checking normal network");
    public static string Connecting => Pick("Bağlanıyor", "Connecting");
    public static string Verifying => Pick("Doğrulanıyor", "Verifying");
    public static string Paused => Pick("Duraklatıldı", "Paused");
    public static string ConnectionStopped => Pick("Bağlantı durdu", "Connection stopped");
    public static string ReadyForConnection => Pick("Bağlantıya hazır", "Ready to connect");
    public static string DefaultNetwork => Pick("Varsayılan ağ", "Default network");
    public static string Cellular => Pick("Hücresel veri", "Mobile data");
    public static string UsbVerified => Pick("USB · cihaz anahtarı doğrulandı", "USB · device key verified");
    /// <summary>
    /// {0} receives a transport label, such as the text of another property, and the fixed TLS
    /// suffix is appended after it in both languages.
    /// </summary>
    public static string VerifiedTransport => Pick("{0} · doğrulanan TLS", "{0} · TLS verified");
    public static string ConnectedDuration => Pick("Bağlı {0}", "Connected {0}");
    public static string NormalInternet => Pick("Normal internet", "Normal internet");
    public static string WaitingInternet => Pick("İnternet bekleniyor", "Waiting for internet");
    public static string NotConnected => Pick("Bağlı değil", "Disconnected");
    public static string MobileInternetActive => Pick("Mobil internet açık", "Mobile internet available");
    public static string WaitingInternetBadge => Pick("İNTERNET BEKLENİYOR", "WAITING FOR INTERNET");
    public static string EgressActive => Pick("Mobil çıkış koruması etkin", "Mobile connection protection is active");
    /// <summary>
    /// Both placeholders carry an F1 format specifier, so callers pass numbers already converted to
    /// MiB, and the template rounds them to one decimal using CurrentCulture. For example, 3.14159
    /// becomes "3.1".
    /// </summary>
    public static string Usage => Pick("İndirilen {0:F1} MiB · Yüklenen {1:F1} MiB", "Downloaded {0:F1} MiB · Uploaded {1:F1} MiB");
    public static string TotalMiB => Pick("Toplam {0:F1} MiB", "Total {0:F1} MiB");
    /// <summary>
    /// Takes four values in a fixed order: latest, median, jitter and P95. Callers supply already
    /// formatted strings or numbers, because the template applies no format specifier or unit of
    /// its own.
    /// </summary>
    public static string AnalysisSummary => Pick("Son yanıt {0}  ·  Ortanca {1}  ·  Dalgalanma {2}  ·  P95 {3}", "Latest {0}  ·  Median {1}  ·  Jitter {2}  ·  P95 {3}");
    public static string Stable => Pick("Yanıt süresi kararlı", "Response time is stable");
    public static string Improving => Pick("Yanıt süresi iyileşiyor", "Response time is improving");
    public static string Slowing => Pick("Yanıt süresi uzuyor", "Response time is increasing");
    public static string WaitingTrend => Pick("Eğilim için ölçüm bekleniyor", "Waiting for trend data");
    /// <summary>
    /// {0} is inserted as-is with a seconds suffix, so the caller decides the rounding. For
    /// example, passing 4 yields "last response 4s ago" in English.
    /// </summary>
    public static string Age => Pick("son yanıt {0} sn önce", "last response {0}s ago");
    public static string NoRecentResponse => Pick("güncel yanıt yok", "no recent response");
    /// <summary>
    /// Turkish places the percent sign before the number and English after it, so callers must use
    /// this template rather than appending "%" themselves. For example, 85 becomes "%85" or "85%".
    /// </summary>
    public static string Percent => Pick("%{0}", "{0}%");
    /// <summary>
    /// Needs three values. Only the first one has a label in the text, so the other two are shown
    /// exactly as the caller formats them.
    /// </summary>
    public static string CheckHealth => Pick("Kontrol yanıtı başarısı {0} · {1} · {2}", "Successful checks {0} · {1} · {2}");
    public static string CheckTrust => Pick("Cihaz güvenini ve eşleştirmeyi kontrol et.", "Check the trusted device and pairing.");
    public static string CheckSession => Pick("Kaynak telefonda paylaşım oturumunu kontrol et.", "Check the sharing session on the source phone.");
    public static string CheckSource => Pick("Kaynak bağlantısını kontrol et; ortak ağda cihazları yaklaştır.", "Check the source connection. On a local network, move the devices closer together.");
    public static string SecurityUnavailable => Pick("Kaynak cihazdan güncel güvenlik bilgisi alınmadı.", "No current security information from the source device.");
    /// <summary>
    /// Requires four values in order: invalid keys, blocked attempts, temporary blocks, and the age
    /// in seconds. Supplying fewer makes Format throw FormatException, because the template
    /// references index {3}.
    /// </summary>
    public static string SecurityCounts => Pick("Kaynak koruması · {0} yanlış anahtar · {1} engellenen deneme · {2} geçici engel · {3} sn önce. Sıfır kayıt saldırısız ağ kanıtı değildir.",
        "Source protection · {0} invalid keys · {1} blocked attempts · {2} temporary blocks · {3}s ago. These counts cover only events seen by the source.");
    public static string Failed => Pick("İşlem tamamlanamadı", "Operation failed");
    public static string RestoreHint => Pick("Koruma etkin · Durdur ile normal ağı geri al", "Protection is active · Select Stop to restore your usual network");
    /// <summary>
    /// These notification texts are plain sentences without placeholders, so they can be shown
    /// directly without passing through Format.
    /// </summary>
    public static string NotifyConnected => Pick("Telefonun mobil interneti doğrulandı; bağlantı hazır.", "Your phone’s mobile connection is verified and ready.");
    public static string NotifyRecovering => Pick("Telefonun internet paylaşımı kesildi. Cihazın normal internet bağlantısı geri yükleniyor.", "Phone sharing stopped. Restoring your usual internet connection.");
    public static string NotifyNormal => Pick("Normal internet bağlantısına dönüldü; erişim doğrulandı.", "Your usual internet connection has been restored and verified.");
    public static string NotifyStopped => Pick("Paylaşım durduruldu.", "Sharing stopped.");
    public static string NotifyError => Pick("Bağlantı veya ağ kurtarma tamamlanamadı. Ayrıntı için FensaTix'i aç.",
        "Connection or network recovery failed. Open FensaTix for details.");
    public static string Refresh => Pick("Yenile", "Refresh");
    public static string Sharing => Pick("Paylaşıyor", "Sharing");
    public static string Receiving => Pick("İnternet alıyor", "Receiving internet");
    /// <summary>
    /// The English text here is identical to that of ReadyForConnection, but the Turkish text
    /// differs, so the two properties cannot be merged without changing the Turkish output.
    /// </summary>
    public static string Available => Pick("Hazır", "Ready");
}

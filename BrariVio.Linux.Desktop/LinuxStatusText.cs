/*
 * Converts status and error strings into the language selected by UiText.Turkish; the strings
 * arrive either as fixed Turkish phrases or as English detail text from the Linux network helper.
 * Localize is the entry point. It first splits off the Turkish network-setup-failure prefix and
 * localizes only the text after it. For other messages, Turkish mode sends the text to
 * HelperDetail, and English mode sends it through a Turkish-to-English table. HelperDetail holds
 * the other direction, English helper phrases to Turkish. Both lookups match whole strings exactly
 * and return the input unchanged when nothing matches, so an unknown message is shown as it
 * arrived, and no state is kept between calls.
 */
using System;

namespace BrariVio.Linux.Desktop;

/// <summary>
/// Every call reads UiText.Turkish at the moment it runs, so a language change applies to the next
/// message without any reset.
/// </summary>
internal static class LinuxStatusText
{
    /// <summary>
    /// Returns the text to display for message. The message must not be null, because StartsWith is
    /// called on it directly and would throw NullReferenceException. For non-null input the result
    /// is never null, since every branch returns a literal, a concatenation or the input itself.
    /// </summary>
    internal static string Localize(string message)
    {
        // Ordinal comparison matches the prefix character for character, independent of the
        // current culture, which matters because the prefix contains Turkish letters such as ğ and
        // ı. This check must run before the Turkish-mode branch below; otherwise a prefixed
        // message would reach HelperDetail whole, match no key and come back untranslated.
        if (message.StartsWith(
            "Ağ kurulumu tamamlanamadı: ",
            StringComparison.Ordinal))
        {
            // The range slice keeps everything after the prefix, which is the helper's own detail
            // text. If message is exactly the prefix, detail is empty, and the result is the bare
            // Turkish prefix or "Network setup failed: ".
            var detail = message["Ağ kurulumu tamamlanamadı: ".Length..];
            // Example: for "Ağ kurulumu tamamlanamadı: Tunnel name already exists", Turkish mode
            // returns the prefix followed by "Aynı adlı tünel zaten var.". English mode returns
            // "Network setup failed: Tunnel name already exists", because the detail is passed
            // through untranslated. A detail not listed in HelperDetail stays English in both
            // modes.
            return UiText.Turkish
                ? "Ağ kurulumu tamamlanamadı: " + HelperDetail(detail)
                : "Network setup failed: " + detail;
        }

        // In Turkish mode, messages that are already Turkish phrases fall through HelperDetail's
        // default arm unchanged, and only exact English helper phrases are translated. A helper
        // phrase that arrives without the setup-failure prefix is therefore still localized here.
        if (UiText.Turkish)
            return HelperDetail(message);

        // English mode looks up the Turkish phrase by exact match. Keys must agree character for
        // character, including the typographic ’ versus the ASCII ' apostrophe, the · separator
        // and final periods. If a caller changes a phrase's wording, the key here must change too,
        // or the Turkish text will appear in English mode. The two different time-up phrases map
        // to the same English sentence. Anything not listed, including English helper text without
        // the prefix, is returned as is.
        return message switch
        {
        "Bağlantıya hazır" => "Ready to connect",
        "Telefon bağlantısı hazırlanıyor" => "Preparing the phone connection",
        "Telefonun interneti doğrulanıyor" => "Verifying the phone’s internet connection",
        "Linux ağ bağlantısı hazırlanıyor" => "Preparing the Linux network connection",
        "Mobil internet bağlı" => "Connected to mobile internet",
        "AkışLink kesildi · normal internet kontrol ediliyor" => "Sharing disconnected · checking your usual network",
        "Normal internet doğrulandı" => "Your usual internet connection was verified",
        "Normal internet yok · AkışLink kaynağı bekleniyor" => "Your usual network is offline · waiting for the source phone",
        "Normal internet doğrulanamadı · kaynak bağlantısını kontrol et" => "Could not verify your usual network · check the source connection",
        "Kaynak oturumu tamamlandı · gönderici telefondan devam et" => "The sharing session ended · continue on the source phone",
        "Kaynak kimliği doğrulanamadı · cihazı yeniden eşleştir" => "Source identity could not be verified · pair the device again",
        "Süre doldu. Gönderici telefonda devam et." => "Time is up. Continue on the source phone.",
        "Süre tamamlandı. Gönderici telefonda devam et." => "Time is up. Continue on the source phone.",
        "Bağlantı süresi tamamlandı. Yeniden bağlanabilirsin." => "The session has ended. You can reconnect.",
        "Bağlantı yoğun · internet doğrulaması bekleniyor" => "Connection busy · waiting for internet verification",
        "Telefon bağlı; internet doğrulanamıyor" => "Phone connected · internet access could not be verified",
        "Önce Durdur ile mevcut bağlantıyı veya ağ korumasını kapat." => "Select Stop to end the current connection or turn off network protection.",
        "Yetkilendirilmiş Android telefonu seç. Telefonda USB hata ayıklama iznini onayla." => "Select an authorized Android phone. Approve USB debugging on the phone.",
        "Kaynak telefonda mobil veriyi ve AkışLink paylaşımını aç." => "Turn on mobile data and AkışLink sharing on the source phone.",
        "Bağlantı iptal edildi. Durdur ile ağı geri al." => "Connection canceled. Select Stop to restore your network.",
        "Telefonun güven kaydı geçersiz; cihazı yeniden eşleştir." => "The phone’s trust record is invalid. Pair the device again.",
        "Linux tünelinde DNS/HTTPS erişimi doğrulanamadı. Durdur ile normal ağı geri al." => "Could not verify DNS/HTTPS access through the Linux tunnel. Select Stop to restore your usual network.",
        "Linux ağ yardımcısı kapandı. Koruma açık kalır; Durdur ile ağı geri al." => "The Linux network helper stopped. Protection is still active. Select Stop to restore your network.",
        "Telefon yanıtı kesildi." => "The phone stopped responding.",
        "Ağ temizliği tamamlanamadı. Durdur'u yeniden dene." => "Network cleanup failed. Select Stop again.",
        "Linux ağ temizliği tamamlanamadı." => "Linux network cleanup failed.",
        "Bağlantı Linux üzerinde kullanılabilir." => "Connection features are available on Linux.",
        "AkışLink ağ yardımcısı kurulu değil. Linux paketini kur." => "The AkışLink network helper is missing. Install the Linux package.",
        "Ağ izni başlatılamadı." => "Could not request network permissions.",
        "Önce mevcut bağlantıyı durdur." => "Stop the current connection first.",
        "SOCKS oturum kimliği gerekli." => "SOCKS session credentials are required.",

        "Ağ yardımcısı kapandı veya yönetici izni verilmedi." => "The network helper stopped or administrator access was denied.",
        "Ağ koruması kaldırılamadı; Durdur'u yeniden dene." => "Could not turn off network protection. Select Stop again.",
        "Ağ kurtarma kaydı hâlâ etkin." => "The network recovery record is still active.",
        "Paylaşımı açık bir telefon seç." => "Select a phone that is sharing its connection.",
        "Önce bağlantıyı durdur." => "Stop the connection first.",
        "Seçili cihazın güveni kaldırıldı." => "The selected device has been removed from trusted devices.",
        "Linux arayüzü, anahtarlık ve cihaz keşfi hazır." => "Linux interface, keyring and device discovery are ready.",
        "Linux güven kaydı biçimi geçersiz." => "The Linux trust record has an invalid format.",
        "AkışLink anahtarı bulunamadı. Masaüstü anahtarlığını açıp tekrar dene." => "The AkışLink key was not found. Unlock your desktop keyring and try again.",
        "Anahtarlık kaydı doğrulanamadı." => "Could not verify the keyring entry.",
        "Anahtarlık anahtarı geçersiz." => "The key in the keyring is invalid.",
        "Masaüstü anahtarlığı açılamadı." => "Could not open the desktop keyring.",
        "Masaüstü anahtarlığı kaydı kabul etmedi. Secret Service durumunu kontrol et." => "The desktop keyring rejected the entry. Check Secret Service.",
        "Anahtarlık yanıt vermedi." => "The keyring did not respond.",
        "Masaüstü anahtarlığı kullanılamıyor. Secret Service ve libsecret-tools kurulumunu kontrol et." => "The desktop keyring is unavailable. Check that Secret Service and libsecret-tools are installed.",
        "Android USB için dağıtımının adb paketini kur." => "Install the adb package for your Linux distribution to connect an Android phone by USB.",
        "ADB geçerli bir yerel port döndürmedi." => "ADB did not return a valid local port.",
        "USB eşleştirmesi için bir telefon seçin." => "Select a phone for USB pairing.",
        "Telefonda paylaşım kapalı. AkışLink’te USB’yi seçip Başlat’a dokun, ardından yeniden bağlan." => "Sharing is off on the phone. Select USB in AkışLink, tap Start and reconnect.",
        "Telefon USB eşleştirmesine izin vermedi. Telefon uygulamasını güncelleyin, paylaşımı açın ve USB hata ayıklama iznini onaylayın." => "The phone denied USB pairing. Update the phone app, enable sharing and approve USB debugging.",
        "Telefon USB eşleştirme yanıtı geçersiz. Android uygulamasını güncelleyin." => "The USB pairing response is invalid. Update the Android app.",

        "Cihaz güven anahtarı geçersiz." => "The device trust key is invalid.",
        "Telefon yanıt vermedi. AkışLink’te paylaşımın açık olduğunu ve USB bağlantısını kontrol edip yeniden dene." => "The phone did not respond. Check the USB connection and sharing in AkışLink, then try again.",
        "Telefonun USB paylaşımına ulaşılamadı. Telefonda AkışLink’i açıp USB → Başlat’ı seç ve yeniden dene." => "USB sharing is unreachable. On the phone, open AkışLink, select USB → Start and try again.",
        "USB'deki telefon kayıtlı telefonla aynı değil. Cihaz listesinden bağlantıyı onayla." => "The connected USB phone differs from the trusted phone. Confirm the connection in the device list.",
        "Diğer cihaz isteğini tamamla." => "Complete the other device request first.",
        "Cihaz isteği onaylanmadı." => "The device request was declined.",
        "Geçersiz cihaz onayı." => "Invalid device approval.",
        "Telefonun mobil internet çıkışı kullanılamıyor." => "The phone’s mobile internet connection is unavailable.",
        "Bağlantı yoğunluğu nedeniyle yeni akışın bekleme süresi doldu." => "The connection is busy. The new stream timed out.",
        "Telefon bağlantısının kurulum süresi doldu." => "Connecting to the phone timed out.",
        "Telefon yeni oturumu doğrulayamadı." => "The phone could not verify the new session.",
        "Cihaz güveni yenilenmeli. Wi-Fi'de cihazı yeniden seçip iki ekranda onayla; USB'de yeniden bağlan." => "Pair this device again. For Wi-Fi, select it and approve both screens. For USB, reconnect the phone.",
        "Telefonda kullanılabilir internet ağı bulunamadı. Mobil veriyi ve Android paylaşım ekranındaki ağ seçimini kontrol edin." => "No internet connection is available on the phone. Check mobile data and the network selected for sharing.",
        "Telefon ağı henüz internet erişimini doğrulamamış. Mobil veri bağlantısının hazır olmasını bekleyin." => "The phone has not yet verified internet access. Wait for mobile data to connect.",
        "Telefon hedefin DNS adresini çözemedi. Mobil veri erişimini ve telefondaki Özel DNS/VPN ayarlarını kontrol edin." => "The phone could not resolve the destination. Check mobile data and the phone’s private DNS and VPN settings.",
        "Telefonun DNS çözümleme kapasitesi dolu. Birkaç saniye bekleyip yeniden bağlanın." => "The phone is busy resolving DNS. Wait a few seconds and reconnect.",
        "Telefon hedef sunucuya TCP bağlantısı kuramadı. Mobil veri erişimini ve ağ kısıtlamalarını kontrol edin." => "The phone could not connect to the destination server over TCP. Check mobile data and network restrictions.",
        "Telefondaki hedef bağlantısı zaman aşımına uğradı. Sinyal gücünü ve mobil veri erişimini kontrol edin." => "The phone timed out connecting to the destination. Check signal strength and mobile data.",
        "Telefonun eşzamanlı bağlantı sınırına ulaşıldı. Diğer bağlantıları kapatıp yeniden deneyin." => "The phone reached its connection limit. Close other connections and try again.",
        "Bağlı cihaz sınırına ulaşıldı. Bir cihazdaki bağlantıyı durdurup tekrar dene." => "The connected-device limit was reached. Stop sharing on one device and try again.",
        "Cihaz listesinden bağlantıyı yeniden onayla." => "Approve the connection again in the device list.",
        "Telefon USB eşleştirme kanalını yetkilendirmedi. USB hata ayıklama bilgisayar iznini kontrol edin." => "The phone denied USB pairing. Check that this computer is authorized for USB debugging.",
        "Telefon ve Windows uygulama sürümleri uyuşmuyor. İki uygulamayı da aynı sürüme güncelleyin." => "The phone and desktop app versions are incompatible. Update both to the same release.",
        "Yerel veya özel ağ hedefi internet tüneline alınmadı. Diğer internet bağlantıları devam eder." => "Local or private addresses are excluded from the internet tunnel. Other internet connections remain active.",
        "Telefon UDP çıkışını açamadı. Mobil veri, VPN ve DNS ayarlarını kontrol edin." => "The phone could not open a UDP connection. Check mobile data, VPN and DNS settings.",
        "Telefon bağlantı isteğinin biçimini reddetti. İki AkışLink uygulamasını da güncelleyin." => "The phone rejected the connection request. Update AkışLink on both devices.",
        "Telefon bağlantı isteğini kabul etmedi veya geçersiz yanıt döndürdü. Telefon uygulamasını güncelleyin ve paylaşımı yeniden başlatın." => "The phone rejected the request or returned an invalid response. Update the phone app and restart sharing.",
        _ => message
        };
    }

    /// <summary>
    /// Maps fixed English phrases from the network helper to Turkish. It is reached only in Turkish
    /// mode, both for the part after the setup-failure prefix and for whole messages. Matching is
    /// exact and case-sensitive, so a detail with extra trailing text or different punctuation is
    /// not translated. The fallback returns detail itself, so an empty string comes back empty.
    /// </summary>
    private static string HelperDetail(string detail)
    {
        // The entries ending in "protection remains active" keep that fact in their Turkish
        // wording. The user is still told that network protection is on after the UI or the tunnel
        // engine goes away, and that the network is not restored by itself.
        return detail switch
        {
            "Run the installed helper through polkit" =>
                "Kurulu ağ yardımcısını Polkit üzerinden başlat.",
            "An authenticated desktop user is required" =>
                "Kimliği doğrulanmış bir masaüstü oturumu gerekiyor.",
            "Another user owns the network session" =>
                "Ağ oturumu başka bir kullanıcıya ait.",
            "Previous protection is active. Use Stop before reconnecting" =>
                "Önceki koruma etkin. Yeniden bağlanmadan önce Durdur’u seç.",
            "Helper and engine must be installed in root-owned, non-writable paths" =>
                "Yardımcı ve motor yalnızca yöneticinin değiştirebildiği dizinlere kurulmalı.",
            "Routing priority is used by another application" =>
                "Yönlendirme önceliğini başka bir uygulama kullanıyor.",
            "Routing table is used by another application" =>
                "Yönlendirme tablosunu başka bir uygulama kullanıyor.",
            "Tunnel name already exists" => "Aynı adlı tünel zaten var.",
            "Firewall table already exists" => "Güvenlik duvarı tablosu zaten var.",
            "Engine process identity changed; manual recovery required" =>
                "Motor işleminin kimliği değişti. Ağın elle geri alınması gerekiyor.",
            "UI heartbeat lost; protection remains active" =>
                "Arayüzden yanıt alınamadı. Ağ koruması etkin.",
            "UI closed; protection remains active" =>
                "Arayüz kapandı. Ağ koruması etkin.",
            "Tunnel engine exited; protection remains active" =>
                "Tünel motoru kapandı. Ağ koruması etkin.",
            _ => detail
        };
    }
}

/*
 * Supplies every user-facing string in five languages through static accessors that each take the
 * app's language code. Each accessor passes its five translations to P, which normalizes the code
 * with VpnPreferencesStore.NormalizeLanguageCode and picks one; any code that does not normalize
 * to ru, fr, es or de gets the English text. The translations are plain positional arguments, so
 * all five are built on every call, and their order (English, Russian, French, Spanish, German) is
 * the only thing tying a string to its language. IsRussian stands apart and checks the raw code.
 */
using Evvanex.Core.Storage;

namespace Evvanex.App;

/// <summary>UI copy for EN, RU, FR, ES, DE.</summary>
internal static class AppUiStrings
{
    /// <summary>
    /// Unlike P, this skips NormalizeLanguageCode and compares the code as given, ignoring case, so
    /// "RU" is true but any other spelling is false even where normalization would map it to ru.
    /// </summary>
    public static bool IsRussian(string appLanguage) =>
        string.Equals(appLanguage, "ru", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The switch matches the normalized code: a code that normalizes to "de" returns the fifth
    /// argument, while "xx" or any other unmatched value falls to the discard arm and returns the
    /// first, English. Swapping two arguments at a call site still compiles and silently shows the
    /// wrong language.
    /// </summary>
    private static string P(string appLanguage, string en, string ru, string fr, string es, string de)
        => VpnPreferencesStore.NormalizeLanguageCode(appLanguage) switch
        {
            "ru" => ru,
            "fr" => fr,
            "es" => es,
            "de" => de,
            _ => en,
        };

    /// <summary>
    /// All five arguments are the same brand text, so the language code never changes the result.
    /// </summary>
    public static string AppName(string lang) => P(lang, "EvvaNex VPN", "EvvaNex VPN", "EvvaNex VPN", "EvvaNex VPN", "EvvaNex VPN");

    public static string LoginUsername(string lang) =>
        P(lang, "Username", "Имя пользователя", "Nom d'utilisateur", "Nombre de usuario", "Benutzername");

    public static string LoginPassword(string lang) =>
        P(lang, "Password", "Пароль", "Mot de passe", "Contraseña", "Passwort");

    /// <summary>
    /// Matches LoginEmailCode in English, Russian and German, but the French and Spanish wording
    /// differs, so the two cannot be swapped without changing what those users see.
    /// </summary>
    public static string LoginOtp(string lang) =>
        P(lang, "One-time code", "Одноразовый код", "Code à usage unique", "Código de un solo uso", "Einmalcode");

    public static string LoginEmailCode(string lang) =>
        P(lang, "One-time code", "Одноразовый код", "Code unique", "Código único", "Einmalcode");

    public static string LoginSignIn(string lang) =>
        P(lang, "Sign in", "Войти", "Se connecter", "Iniciar sesión", "Anmelden");

    public static string SearchLocations(string lang) =>
        P(lang, "Search locations", "Поиск локаций", "Rechercher un emplacement", "Buscar ubicaciones", "Standorte suchen");

    /// <summary>
    /// A full instruction phrase, whereas SearchLocations is the short label; neither ends with
    /// punctuation.
    /// </summary>
    public static string RegionSearchTooltip(string lang) =>
        P(lang, "Type to filter locations", "Введите текст для фильтрации", "Saisissez pour filtrer les emplacements",
            "Escriba para filtrar ubicaciones", "Tippen, um Standorte zu filtern");

    public static string RegionSearchClearTooltip(string lang) =>
        P(lang, "Clear search", "Очистить поиск", "Effacer la recherche", "Borrar búsqueda", "Suche löschen");

    /// <summary>Sort toggle button (icon): list is in A–Z mode.</summary>
    public static string RegionSortAlphabeticalModeTooltip(string lang) =>
        P(lang,
            "Sorted A–Z. Click to sort by distance.",
            "По алфавиту. Нажмите, чтобы сортировать по расстоянию.",
            "Trié A–Z. Cliquez pour trier par distance.",
            "Ordenado A–Z. Haga clic para ordenar por distancia.",
            "A–Z sortiert. Klicken, um nach Entfernung zu sortieren.");

    /// <summary>Sort toggle button (icon): list is in distance mode.</summary>
    public static string RegionSortDistanceModeTooltip(string lang) =>
        P(lang,
            "Sorted by distance. Click for A–Z.",
            "По расстоянию. Нажмите для сортировки по алфавиту.",
            "Trié par distance. Cliquez pour A–Z.",
            "Ordenado por distancia. Haga clic para A–Z.",
            "Nach Entfernung sortiert. Klicken für A–Z.");

    public static string LocationSection(string lang) =>
        P(lang, "Location", "Локация", "Emplacement", "Ubicación", "Standort");

    public static string FavoritesSection(string lang) =>
        P(lang, "Favorites", "Избранное", "Favoris", "Favoritos", "Favoriten");

    /// <summary>
    /// FavoriteAddTooltip and FavoriteRemoveTooltip name opposite actions; edit both together so
    /// each language keeps a matching add and remove pair.
    /// </summary>
    public static string FavoriteAddTooltip(string lang) =>
        P(lang, "Add to favorites", "Добавить в избранное", "Ajouter aux favoris",
            "Añadir a favoritos", "Zu Favoriten hinzufügen");

    public static string FavoriteRemoveTooltip(string lang) =>
        P(lang, "Remove from favorites", "Убрать из избранного", "Retirer des favoris",
            "Quitar de favoritos", "Aus Favoriten entfernen");

    /// <summary>
    /// Ends with a colon and no trailing space, as YourLocationPrefix does, and French puts a space
    /// before the colon; whatever joins this to a value must add its own separator.
    /// </summary>
    public static string IpPrefix(string lang) =>
        P(lang, "IP Address:", "IP-адрес:", "Adresse IP :", "Dirección IP:", "IP-Adresse:");

    public static string IpResolving(string lang) =>
        P(lang, "Resolving…", "Определение…", "Résolution…", "Resolviendo…", "Wird aufgelöst…");

    /// <summary>
    /// The English text uses a typographic apostrophe, while French strings such as SaveIpTitle use
    /// a straight one; keep the exact character when editing or searching.
    /// </summary>
    public static string IpEndpointResolveFailed(string lang) =>
        P(lang, "Couldn’t resolve VPN server", "Не удалось определить сервер VPN", "Impossible de résoudre le serveur VPN",
            "No se pudo resolver el servidor VPN", "VPN-Server konnte nicht aufgelöst werden");

    public static string YourLocationPrefix(string lang) =>
        P(lang, "Your location:", "Ваше местоположение:", "Votre emplacement :", "Su ubicación:", "Ihr Standort:");

    /// <summary>
    /// Among the four VPN state labels only this one is fully upper-case in every language;
    /// VpnConnecting, VpnConnected and VpnPaused use sentence case.
    /// </summary>
    public static string VpnDisconnected(string lang) =>
        P(lang, "VPN IS OFF", "VPN ВЫКЛЮЧЕН", "VPN DÉSACTIVÉ", "VPN APAGADA", "VPN AUS");

    /// <summary>
    /// Ends with a single ellipsis character, whereas EncryptingConnection uses three periods.
    /// </summary>
    public static string VpnConnecting(string lang) =>
        P(lang, "Connecting…", "Подключение…", "Connexion…", "Conectando…", "Verbindung wird hergestellt…");

    public static string VpnConnected(string lang) =>
        P(lang, "Connected", "Подключено", "Connecté", "Conectado", "Verbunden");

    public static string VpnPaused(string lang) =>
        P(lang, "Paused", "На паузе", "En pause", "Pausado", "Pausiert");

    public static string Connect(string lang) =>
        P(lang, "Connect", "Подключиться", "Connecter", "Conectar", "Verbinden");

    public static string Disconnect(string lang) =>
        P(lang, "Disconnect", "Отключить", "Déconnecter", "Desconectar", "Trennen");

    // ---- VPN connect: status line ---------------------------------------------------------
    public static string EncryptingConnection(string lang) =>
        P(lang,
            "Encrypting connection...",
            "Шифрование соединения...",
            "Chiffrement de la connexion...",
            "Cifrando conexión...",
            "Verbindung wird verschlüsselt...");

    /// <summary>
    /// An action tooltip with no final punctuation; ConnectCancelled reports the outcome and ends
    /// with a period in every language.
    /// </summary>
    public static string ConnectCancelTooltip(string lang) =>
        P(lang,
            "Cancel connection",
            "Отменить подключение",
            "Annuler la connexion",
            "Cancelar conexión",
            "Verbindung abbrechen");

    public static string ConnectCancelled(string lang) =>
        P(lang,
            "Connection cancelled.",
            "Подключение отменено.",
            "Connexion annulée.",
            "Conexión cancelada.",
            "Verbindung abgebrochen.");

    /// <summary>
    /// Same text as SettingsTitle in every language, but kept as a separate accessor, so editing
    /// one leaves the other unchanged.
    /// </summary>
    public static string SettingsTooltip(string lang) =>
        P(lang, "Settings", "Настройки", "Paramètres", "Ajustes", "Einstellungen");

    /// <summary>
    /// The parenthetical says the lease is kept; the Russian, French, Spanish and German texts
    /// render lease as session.
    /// </summary>
    public static string PauseTooltip(string lang) =>
        P(lang, "Pause VPN (keep lease)", "Пауза VPN (сессия сохраняется)", "Mettre le VPN en pause (conserver la session)",
            "Pausar VPN (mantener sesión)", "VPN pausieren (Sitzung behalten)");

    public static string SettingsTitle(string lang) =>
        P(lang, "Settings", "Настройки", "Paramètres", "Ajustes", "Einstellungen");

    public static string CloseTooltip(string lang) =>
        P(lang, "Close", "Закрыть", "Fermer", "Cerrar", "Schließen");

    /// <summary>
    /// Says the window goes to the notification area, which sets it apart from CloseTooltip's plain
    /// Close wording.
    /// </summary>
    public static string TitleBarCloseToTrayTooltip(string lang) =>
        P(lang, "Minimize to notification area", "Свернуть в область уведомлений", "Réduire dans la zone de notification",
            "Minimizar al área de notificación", "In Infobereich minimieren");

    /// <summary>
    /// Settings rows come as Title and Sub pairs: titles carry no final punctuation, and each Sub
    /// is one sentence ending in a period.
    /// </summary>
    public static string AutoConnectTitle(string lang) =>
        P(lang, "Auto-connect", "Автоподключение", "Connexion automatique", "Conexión automática", "Automatisch verbinden");

    /// <summary>
    /// The Russian text writes Wi‑Fi with a non-breaking hyphen while the other languages use a
    /// plain hyphen, so a text search for Wi-Fi misses the Russian entry.
    /// </summary>
    public static string AutoConnectSub(string lang) =>
        P(lang, "Connect on startup and Wi-Fi.", "Подключение при запуске и по Wi‑Fi.", "Se connecter au démarrage et en Wi-Fi.",
            "Conectar al iniciar y en Wi-Fi.", "Beim Start und bei WLAN verbinden.");

    public static string AllowLanTitle(string lang) =>
        P(lang, "Local network", "Локальная сеть", "Réseau local", "Red local", "Lokales Netzwerk");

    public static string AllowLanSub(string lang) =>
        P(lang, "Access printers and devices on your network.", "Доступ к принтерам и устройствам в вашей сети.",
            "Accès aux imprimantes et appareils de votre réseau.", "Acceso a impresoras y dispositivos de su red.", "Zugriff auf Drucker und Geräte in Ihrem Netzwerk.");

    /// <summary>
    /// French reuses the English term, so its slot holds the same text as the English one.
    /// </summary>
    public static string KillSwitchTitle(string lang) =>
        P(lang, "Kill switch", "Блокировка при обрыве", "Kill switch", "Interruptor de corte", "Notausschalter");

    public static string KillSwitchSub(string lang) =>
        P(lang, "Block traffic outside the VPN.", "Блокировать трафик вне VPN.", "Bloquer le trafic hors du VPN.",
            "Bloquear el tráfico fuera de la VPN.", "Verkehr außerhalb des VPN blockieren.");

    public static string SaveIpTitle(string lang) =>
        P(lang, "Save IP", "Сохранять IP", "Enregistrer l'IP", "Guardar IP", "IP speichern");

    public static string SaveIpSub(string lang) =>
        P(lang, "Reconnect to the same VPN server.", "Переподключаться к тому же серверу VPN.", "Reconnecter au même serveur VPN.",
            "Reconectar al mismo servidor VPN.", "Mit demselben VPN-Server wieder verbinden.");

    /// <summary>Tooltip for the saved-server toggle of a location.</summary>
    public static string SaveIpBookmarkTooltip(string lang) =>
        P(lang, "Saved server for this location", "Сохранённый сервер для этой локации",
            "Serveur enregistré pour cet emplacement", "Servidor guardado para esta ubicación",
            "Gespeicherter Server für diesen Standort");

    /// <summary>
    /// Quotes the SaveIpTitle wording in each language, using that language's quotation marks, so
    /// renaming the title means editing these quotes as well.
    /// </summary>
    public static string SaveIpNeedConnected(string lang) =>
        P(lang, "Connect to this location first, then turn on Save IP.", "Сначала подключитесь к этой локации, затем включите «Сохранять IP».",
            "Connectez-vous d'abord à cet emplacement, puis activez « Enregistrer l'IP ».",
            "Conéctese primero a esta ubicación y luego active «Guardar IP».",
            "Verbinden Sie sich zuerst mit diesem Standort und aktivieren Sie dann „IP speichern“.");

    /// <summary>
    /// Asks for a reconnect when the session's VPN server cannot be read; unlike
    /// SaveIpNeedConnected, it does not quote the Save IP title.
    /// </summary>
    public static string SaveIpNoLeaseNode(string lang) =>
        P(lang, "Could not read the VPN server for this session. Try reconnecting.", "Не удалось определить сервер VPN для этой сессии. Переподключитесь.",
            "Impossible de lire le serveur VPN pour cette session. Essayez de vous reconnecter.",
            "No se pudo leer el servidor VPN de esta sesión. Intente reconectarse.",
            "VPN-Server für diese Sitzung konnte nicht gelesen werden. Bitte erneut verbinden.");

    public static string DarkModeTitle(string lang) =>
        P(lang, "Dark mode", "Тёмная тема", "Mode sombre", "Modo oscuro", "Dunkler Modus");

    /// <summary>
    /// Names a specific dark green palette in all five languages, not just a dark variant.
    /// </summary>
    public static string DarkModeSub(string lang) =>
        P(lang, "Dark green theme for this app.", "Тёмно-зелёная тема для этого приложения.", "Thème vert foncé pour cette application.",
            "Tema verde oscuro para esta aplicación.", "Dunkelgrünes Design für diese App.");

    public static string PortForwardingTitle(string lang) =>
        P(lang, "Port forwarding", "Проброс портов", "Redirection de ports", "Reenvío de puertos", "Portweiterleitung");

    public static string PortForwardingSub(string lang) =>
        P(lang, "Forward ports to your device.", "Проброс портов на ваше устройство.", "Rediriger des ports vers votre appareil.",
            "Reenviar puertos a su dispositivo.", "Ports an Ihr Gerät weiterleiten.");

    public static string PortForwardingManage(string lang) =>
        P(lang, "Manage port forwards…", "Настроить проброс…", "Gérer les redirections…", "Administrar reenvíos…", "Weiterleitungen verwalten…");

    /// <summary>
    /// The failure messages for update, load, create and delete are each a full sentence ending in
    /// a period.
    /// </summary>
    public static string PortForwardingUpdateFailed(string lang) =>
        P(lang, "Could not update port forwarding.", "Не удалось обновить проброс портов.", "Impossible de mettre à jour la redirection de ports.",
            "No se pudo actualizar el reenvío de puertos.", "Portweiterleitung konnte nicht aktualisiert werden.");

    public static string PortForwardingLoadFailed(string lang) =>
        P(lang, "Could not load port forwards.", "Не удалось загрузить проброс портов.", "Impossible de charger les redirections de ports.",
            "No se pudieron cargar los reenvíos de puertos.", "Portweiterleitungen konnten nicht geladen werden.");

    /// <summary>
    /// The Russian text here and in PortForwardingDeleteFailed says rule, matching
    /// PortForwardingAddRule, while the other languages say port forward or redirection.
    /// </summary>
    public static string PortForwardingCreateFailed(string lang) =>
        P(lang, "Could not create port forward.", "Не удалось создать правило.", "Impossible de créer la redirection.",
            "No se pudo crear el reenvío.", "Portweiterleitung konnte nicht erstellt werden.");

    public static string PortForwardingDeleteFailed(string lang) =>
        P(lang, "Could not delete port forward.", "Не удалось удалить правило.", "Impossible de supprimer la redirection.",
            "No se pudo eliminar el reenvío.", "Portweiterleitung konnte nicht gelöscht werden.");

    public static string PortForwardingServerHeader(string lang) =>
        P(lang, "Server port forwarding", "Проброс портов на сервере", "Redirection de ports serveur",
            "Reenvío de puertos del servidor", "Serverseitige Portweiterleitung");

    /// <summary>
    /// States the direction of the mapping, from a public port on the VPN node to a port on the
    /// device.
    /// </summary>
    public static string PortForwardingServerHeaderSub(string lang) =>
        P(lang, "Maps a public port on the VPN node to a port on your device.", "Связывает публичный порт на сервере VPN с портом вашего устройства.",
            "Associe un port public du nœud VPN à un port de votre appareil.", "Asigna un puerto público del nodo VPN a un puerto en su dispositivo.",
            "Ordnet einen öffentlichen Port des VPN-Knotens einem Port auf Ihrem Gerät zu.");

    /// <summary>Column headers on the forwards table.</summary>
    public static string PortForwardingColPublic(string lang) =>
        P(lang, "PUBLIC", "ПУБЛИЧНЫЙ", "PUBLIC", "PÚBLICO", "ÖFFENTLICH");

    public static string PortForwardingColInternal(string lang) =>
        P(lang, "INTERNAL", "ВНУТРЕННИЙ", "INTERNE", "INTERNO", "INTERN");

    public static string PortForwardingColProtocol(string lang) =>
        P(lang, "PROTOCOL", "ПРОТОКОЛ", "PROTOCOLE", "PROTOCOLO", "PROTOKOLL");

    /// <summary>
    /// Upper-case like the other column headers; the French PUBLIC and the German STATUS are
    /// identical to the English text.
    /// </summary>
    public static string PortForwardingColStatus(string lang) =>
        P(lang, "STATUS", "СТАТУС", "ÉTAT", "ESTADO", "STATUS");

    /// <summary>
    /// A two-sentence empty-state hint that points below to where rules are added.
    /// </summary>
    public static string PortForwardingEmptyHint(string lang) =>
        P(lang, "No rules yet. Add one below.", "Правил пока нет. Добавьте правило ниже.", "Aucune règle pour l'instant. Ajoutez-en une ci-dessous.",
            "Aún no hay reglas. Añada una abajo.", "Noch keine Regeln. Fügen Sie unten eine hinzu.");

    // ---- Inline forwards: row master toggle gesture ---------------------------------------
    public static string PortForwardingToggleRowTooltip(string lang) =>
        P(lang,
            "Click to turn server port forwarding on or off for all rules",
            "Нажмите, чтобы включить или выключить проброс портов для всех правил",
            "Cliquez pour activer ou désactiver la redirection de ports pour toutes les règles",
            "Haga clic para activar o desactivar el reenvío de puertos para todas las reglas",
            "Klicken, um die Portweiterleitung für alle Regeln ein- oder auszuschalten");

    /// <summary>
    /// Acts on a single rule, while PortForwardingToggleRowTooltip acts on all rules at once.
    /// </summary>
    public static string PortForwardingRemoveRuleTooltip(string lang) =>
        P(lang, "Remove rule", "Удалить правило", "Supprimer la règle", "Eliminar regla", "Regel entfernen");

    public static string PortForwardingInternalPortLabel(string lang) =>
        P(lang, "Internal port", "Внутренний порт", "Port interne", "Puerto interno", "Interner Port");

    public static string PortForwardingProtocolLabel(string lang) =>
        P(lang, "Protocol", "Протокол", "Protocole", "Protocolo", "Protokoll");

    public static string PortForwardingAddRule(string lang) =>
        P(lang, "Add rule", "Добавить правило", "Ajouter une règle", "Añadir regla", "Regel hinzufügen");

    /// <summary>
    /// States no allowed range, so its text stays the same whatever limit is enforced.
    /// </summary>
    public static string PortForwardingInvalidInternalPort(string lang) =>
        P(lang, "Enter a valid internal port.", "Введите корректный внутренний порт.", "Saisissez un port interne valide.",
            "Introduzca un puerto interno válido.", "Geben Sie einen gültigen internen Port ein.");

    public static string AccountManage(string lang) =>
        P(lang, "Manage account", "Управление аккаунтом", "Gérer le compte", "Administrar cuenta", "Konto verwalten");

    public static string AccountLogout(string lang) =>
        P(lang, "Log out", "Выйти", "Se déconnecter", "Cerrar sesión", "Abmelden");

    public static string AccountHeaderFallback(string lang) =>
        P(lang, "Account", "Аккаунт", "Compte", "Cuenta", "Konto");

    public static string TrayOpen(string lang) =>
        P(lang, "Open", "Открыть", "Ouvrir", "Abrir", "Öffnen");

    /// <summary>
    /// Same text as Disconnect in every language, yet a separate accessor, so changing one does not
    /// change the other.
    /// </summary>
    public static string TrayDisconnect(string lang) =>
        P(lang, "Disconnect", "Отключить", "Déconnecter", "Desconectar", "Trennen");

    public static string TrayExit(string lang) =>
        P(lang, "Exit", "Выход", "Quitter", "Salir", "Beenden");

    public static string FastestLabel(string lang) =>
        P(lang, "Fastest", "Быстрее всего", "Le plus rapide", "Más rápido", "Am schnellsten");

    /// <summary>
    /// The only prefix that ends with a trailing space in every language, so an amount can be
    /// appended directly; the French text also keeps its space before the colon.
    /// </summary>
    public static string PaymentDuePrefix(string lang) =>
        P(lang, "Payment due: ", "Оплата: ", "Paiement dû : ", "Pago pendiente: ", "Fälliger Betrag: ");

    /// <summary>
    /// Uses a typographic apostrophe in English and offers two ways forward: pick another location
    /// or try again later.
    /// </summary>
    public static string MsgClosestRegionUnavailable(string lang) =>
        P(lang, "Closest region isn’t available yet. Pick a location or try again later.", "Ближайшая локация пока недоступна. Выберите другую или попробуйте позже.",
            "L'emplacement le plus proche n'est pas encore disponible. Choisissez un autre emplacement ou réessayez plus tard.",
            "La ubicación más cercana aún no está disponible. Elija otra ubicación o inténtelo más tarde.",
            "Der nächste Standort ist noch nicht verfügbar. Wählen Sie einen anderen Standort oder versuchen Sie es später erneut.");

    /// <summary>
    /// Phrased as a yes-or-no question in every language.
    /// </summary>
    public static string MsgVpnPausedConnect(string lang) =>
        P(lang, "VPN is paused. Clear pause and connect?", "VPN на паузе. Снять паузу и подключиться?",
            "Le VPN est en pause. Reprendre et se connecter ?", "La VPN está en pausa. ¿Quitar pausa y conectar?", "VPN ist pausiert. Pause aufheben und verbinden?");

    public static string DetailNoSavedConfig(string lang) =>
        P(lang, "No saved configuration.", "Нет сохранённой конфигурации.", "Aucune configuration enregistrée.",
            "Sin configuración guardada.", "Keine gespeicherte Konfiguration.");

    public static string DetailPickLocation(string lang) =>
        P(lang, "Pick a location.", "Выберите локацию.", "Choisissez un emplacement.", "Elija una ubicación.", "Wählen Sie einen Standort.");

    /// <summary>
    /// This message, DetailNoSavedConfig and DetailPickLocation are full sentences ending in a
    /// period, unlike LoginFailed and FailedGeneric.
    /// </summary>
    public static string DetailCouldNotLoadRegions(string lang) =>
        P(lang, "Could not load regions.", "Не удалось загрузить локации.", "Impossible de charger les emplacements.",
            "No se pudieron cargar las ubicaciones.", "Standorte konnten nicht geladen werden.");

    public static string LoginWrongAccountType(string lang) =>
        P(lang, "Wrong account type for VPN app.", "Неверный тип аккаунта для этого VPN-приложения.", "Type de compte incorrect pour l'application VPN.",
            "Tipo de cuenta incorrecto para la aplicación VPN.", "Falscher Kontotyp für die VPN-App.");

    public static string LoginFailed(string lang) =>
        P(lang, "Login failed", "Ошибка входа", "Échec de la connexion", "Error de inicio de sesión", "Anmeldung fehlgeschlagen");

    /// <summary>
    /// One word in every language, shorter than LoginFailed, which also names what failed.
    /// </summary>
    public static string FailedGeneric(string lang) =>
        P(lang, "Failed", "Ошибка", "Échec", "Error", "Fehlgeschlagen");

    // ---- Language picker ------------------------------------------------------------------
    public static string DialogLanguageTitle(string lang) =>
        P(lang, "Language", "Язык", "Langue", "Idioma", "Sprache");

    /// <summary>
    /// Same text as DialogLanguageTitle in all five languages.
    /// </summary>
    public static string DialogLanguageHeading(string lang) =>
        P(lang, "Language", "Язык", "Langue", "Idioma", "Sprache");

    // ---- Generic dialog buttons -----------------------------------------------------------
    public static string DialogCancel(string lang) =>
        P(lang, "Cancel", "Отмена", "Annuler", "Cancelar", "Abbrechen");

    /// <summary>
    /// OK in all five slots, so the result never depends on the code.
    /// </summary>
    public static string DialogOk(string lang) =>
        P(lang, "OK", "OK", "OK", "OK", "OK");

    // ---- Auto-update prompt ---------------------------------------------------------------
    public static string UpdateAvailableTitle(string lang) =>
        P(lang, "Update available", "Доступно обновление", "Mise à jour disponible", "Actualización disponible",
            "Update verfügbar");

    /// <summary>
    /// Both versions are interpolated into all five strings before P picks one, so each call builds
    /// five strings; the versions are inserted exactly as passed. For example, with current 1.0 and
    /// new 1.1 the English result reads "A newer version (1.1) is available. You are on 1.0."
    /// followed by a blank line and the Yes/No instruction.
    /// </summary>
    public static string UpdateAvailableBody(string lang, string currentVersion, string newVersion) =>
        P(lang,
            $"A newer version ({newVersion}) is available. You are on {currentVersion}.\n\nClick Yes to open the download page in your browser, or No to skip for now.",
            $"Доступна новая версия ({newVersion}). У вас установлена {currentVersion}.\n\nНажмите «Да», чтобы открыть страницу загрузки в браузере, или «Нет», чтобы пропустить.",
            $"Une nouvelle version ({newVersion}) est disponible. Vous utilisez {currentVersion}.\n\nCliquez sur Oui pour ouvrir la page de téléchargement dans votre navigateur, ou sur Non pour ignorer pour le moment.",
            $"Hay una versión más reciente ({newVersion}) disponible. Tiene instalada la {currentVersion}.\n\nHaga clic en Sí para abrir la página de descarga en su navegador, o en No para omitir por ahora.",
            $"Eine neuere Version ({newVersion}) ist verfügbar. Sie verwenden {currentVersion}.\n\nKlicken Sie auf Ja, um die Downloadseite im Browser zu öffnen, oder auf Nein, um vorerst zu überspringen.");
}

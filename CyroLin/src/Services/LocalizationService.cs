/*
 * Maps string keys to interface text in Russian or English, using two static tables that all
 * instances share, while each instance keeps its own current language. A lookup through the
 * service's indexer, or through the LocalizedTexts wrapper that forwards to it, tries the current
 * language, then English, then returns the key itself. LanguageForCulture turns a system culture
 * into one of the two language names, and that name only takes effect once it is passed to
 * SetLanguage after construction. SetLanguage switches the language, swaps in a fresh wrapper and
 * raises PropertyChanged, so views bound through Texts re-read every string.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace CyroLin.Services;

/// <summary>
///     Сервис локализации. Поддерживает русский и английский языки.
///     Переключение языка автоматически обновляет UI.
/// </summary>
public class LocalizationService : ILocalizationService, INotifyPropertyChanged
{
    /// <summary>
    /// Both language tables are keyed by the same display names that SetLanguage and
    /// AvailableLanguages use, not by culture codes. Each inner table should hold the same key set.
    /// A key missing from the Russian table silently shows English, and one missing from both shows
    /// the raw key, so nothing fails loudly. Placeholders such as {0} and {1} must match in number
    /// and meaning across languages, because callers pass the same arguments whatever the language.
    /// For example, Referral_Help takes the referrer's days as {0} and the friend's as {1} in both
    /// tables. Index initializers use the setter, so a key repeated within one table does not
    /// throw; the later entry silently replaces the earlier one. The tables are only read after
    /// static initialization, so concurrent lookups from several threads do not race with writes.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Translations = new()
    {
        ["Русский"] = new Dictionary<string, string>
        {
            // === Onboarding ===
            ["Onboarding_Shield"] = "🛡\uFE0F",
            ["Onboarding_Welcome"] = "Добро пожаловать",
            ["Onboarding_Subtitle"] = "Вставьте ключ активации для начала работы",
            ["Onboarding_KeyPlaceholder"] = "vnkey:...",
            ["Onboarding_Activate"] = "Активировать",
            ["Onboarding_PasteKey"] = "Вставить ключ",
            ["Onboarding_KeyInvalid"] =
                "Ключ не подходит. Убедитесь, что скопировали правильный ключ, и попробуйте снова.",
            ["Onboarding_ClipboardEmpty"] = "Буфер обмена пуст. Скопируйте ключ и нажмите «Вставить ключ».",
            ["Onboarding_ScanQr"] = "Сканировать QR-код",
            ["QrScan_ErrorTitle"] = "Ошибка QR",
            ["QrScan_InvalidKey"] = "QR-код не содержит ключа активации.",
            ["QrScan_SuccessTitle"] = "QR-код",
            ["QrScan_Success"] = "Поздравляю! QR успешно отсканирован и активирован!",
            ["QrScan_ScanErrorTitle"] = "Ошибка сканирования",
            ["QrScan_ScanError"] = "Возникла проблема при сканировании QR-кода.",
            ["QrScan_ActivationProblemTitle"] = "Проблема активации",
            ["QrScan_ActivationProblem"] = "Ключ успешно отсканирован, но при активации возникла проблема: {0}",
            ["Onboarding_Activating"] = "Загрузка...",
            ["Onboarding_ErrorEmpty"] = "Введите ключ активации.",
            ["Onboarding_ErrorExpired"] = "Подписка истекла. Обновите её в личном кабинете.",
            ["Onboarding_ErrorGeneral"] =
                "Не удалось активировать подписку. Проверьте ключ и подключение к интернету.",
            // Причины, по которым мастер мог НЕ дойти до сервера. Текст подбирается по фактической
            // причине (VN-ACT-1/2), а не гадается — иначе пользователь получал бы неверную подсказку.
            ["Onboarding_ErrorNoRouteNoBridge"] =
                "Сервер недоступен: не удалось получить адрес обходного канала (VN-ACT-1). Сеть блокирует и его тоже. " +
                "Попробуйте через Wi-Fi или мобильный интернет другого оператора.",
            ["Onboarding_ErrorNoRouteBridgeSilent"] =
                "Сервер недоступен: обходной канал найден, но не отвечает (VN-ACT-2). Попробуйте ещё раз через минуту или из другой сети.",
            // Ответ на подмену: заглушка провайдера / captive portal / антивирус перехватывают запросы.
            ["Onboarding_ErrorNoRouteIntercepted"] =
                "Сервер недоступен: на запрос ответил не наш сервер — сеть подменяет ответы (VN-ACT-3). Обычно так делает Wi-Fi с окном авторизации: откройте любой сайт в браузере и войдите в сеть.",
            ["Onboarding_ErrorNoRoutePartnerSilent"] =
                "Сервер недоступен: резервный канал найден, но не ответил (VN-ACT-4). Попробуйте ещё раз через минуту.",
            // Всплывающая подсказка кнопки «закрыть» — lucide-иконка не имеет текстовой метки.
            ["Onboarding_Close"] = "Закрыть программу",

            // Юридический документ (политика конфиденциальности + условия использования).
            ["Legal_Title"] = "Политика конфиденциальности и Условия использования",
            ["Legal_Consent"] = "С политикой конфиденциальности и условиями использования ознакомлен и согласен",
            ["Legal_Accept"] = "Принять",

            // === Home ===
            ["Home_CurrentServer"] = "ТЕКУЩИЙ СЕРВЕР",
            ["Home_ServerDefault"] = "Текущий сервер: Соединение",
            ["Home_IpDefault"] = "IP: —",
            ["Home_PingDefault"] = "Соединение: —",
            ["Home_PingFormat"] = "Ping: {0} мс",
            ["Home_Quality_Excellent"] = "Соединение: отличное",
            ["Home_Quality_Good"] = "Соединение: хорошее",
            ["Home_Quality_Medium"] = "Соединение: среднее",
            ["Home_Quality_Weak"] = "Соединение: слабое",
            ["Home_Quality_Unknown"] = "Соединение установлено",
            ["Home_DownloadDefault"] = "0 Кб/с",
            ["Home_UploadDefault"] = "0 Кб/с",
            ["Home_YourProtection"] = "ВАША ЗАЩИТА",
            ["Home_ProtectionActive"] = "АКТИВНА",
            ["Home_ProtectionInactive"] = "НЕ АКТИВНА",
            ["Home_FullyProtected"] = "Вы полностью защищены",
            ["Home_LatestVersion"] = "У вас установлена последняя версия",
            ["Home_UpdateAvailable"] = "Доступна новая версия",
            ["Home_UpdateNow"] = "Обновить",
            ["Home_SelectServer"] = "ВЫБРАТЬ СЕРВЕР",
            ["Home_ConnectVpn"] = "ПОДКЛЮЧИТЬ\nVPN",
            ["Home_DisconnectVpn"] = "ОТКЛЮЧИТЬ\nVPN",
            ["Home_Connecting"] = "ПОДКЛЮЧЕНИЕ...",
            ["Home_Initializing"] = "ИНИЦИАЛИЗАЦИЯ...",
            ["Home_ConnectedVpn"] = "ПОДКЛЮЧЕНО",
            ["Home_ErrorVpn"] = "ОШИБКА",
            ["Home_StatusDisconnected"] = "Не подключено",
            ["Home_StatusConnected"] = "Подключено",
            ["Home_StatusConnecting"] = "Подключение...",
            ["Home_StatusError"] = "Ошибка подключения",
            ["Home_StatusReconnecting"] = "Переподключение...",
            ["Home_Reconnecting"] = "ПЕРЕПОДКЛЮЧЕНИЕ...",
            ["Home_StatusNoInternet"] = "Нет доступа в интернет",
            // Туннель поднят, но трафик через него не подтверждён. Это НЕ утверждение, что сеть заблокирована.
            ["Home_ConnectivityWarning"] =
                "Подключено, но интернет недоступен — возможно, ваш оператор блокирует VPN. Попробуйте другую сеть или свяжитесь с поддержкой.",
            ["Notify_NoInternetTitle"] = "Нет доступа в интернет",
            ["Notify_NoInternetMessage"] =
                "VPN подключён, но трафик не проходит. Возможно, сеть блокирует соединение — попробуйте другую сеть.",
            ["Home_SelectServerPrompt"] = "Выберите сервер",
            ["Home_ConnectingTransport"] = "Подключение через {0}...",

            // === Servers ===
            ["Startup_LoadingServers"] = "Загрузка серверов...",
            ["Servers_Search"] = "🔍 ПОИСК СЕРВЕРОВ...",
            ["Servers_All"] = "ВСЕ",
            ["Servers_Favorites"] = "ИЗБРАННОЕ",
            ["Servers_Countries"] = "СТРАНЫ",
            ["Servers_Connect"] = "ПОДКЛЮЧИТЬСЯ",
            ["Servers_TileQuality"] = "Качество",
            ["Servers_TilePing"] = "Пинг",
            ["Servers_TileLoad"] = "Загрузка",
            ["Servers_NoNetwork"] = "Нет сети",
            ["Servers_Restricted"] = "ограниченный доступ",
            ["Net_Online"] = "В сети",
            ["Net_Restricted"] = "Ограниченный доступ",
            ["Net_Offline"] = "Сеть отсутствует",
            ["Net_Checking"] = "Проверка сети…",
            ["Referral_Title"] = "Реферальная программа",
            ["Referral_Copy"] = "Копировать ссылку",
            ["Referral_Help"] =
                "Приглашайте друзей: когда друг оформит первую подписку по вашей ссылке, вы получите +{0} дн., а он — +{1} дн.",

            // VN-376: Replaces the legacy platform-specific quality strings with a single label
            // so the same key set serves both the Windows pills and the TV "Качество" stat.
            ["Servers_Quality_Good"] = "Хорошая",
            ["Servers_Quality_Medium"] = "Средняя",
            ["Servers_Quality_Bad"] = "Плохая",
            ["Servers_Quality_Unknown"] = "—",

            // === Settings ===
            ["Settings_Title"] = "Настройки",
            ["Settings_AutoStart"] = "Включать VPN при загрузке системы",
            ["Settings_AutoConnect"] = "Подключаться автоматически",
            ["Settings_MinimizeToTray"] = "Сворачивать в трей при выходе",
            ["Settings_MinimizeOnConnect"] = "Сворачивать в трей после подключения",
            ["Settings_Config"] = "Ключ подключения",
            ["Settings_ConfigPlaceholder"] = "vnkey:...",
            ["Settings_Load"] = "АКТИВИРОВАТЬ",
            ["Settings_Notifications"] = "Уведомления",
            ["Settings_Language"] = "Язык",
            // VN-495: ручной переключатель темы. Третий элемент — «как в системе» —
            // без него переключатель лгал бы, утверждая «тёмная», когда система светлая.
            ["Settings_Theme"] = "Тема",
            ["Settings_ThemeDesc"] = "Светлое или тёмное оформление",
            ["Settings_Theme_System"] = "Как в системе",
            ["Settings_Theme_Light"] = "Светлая",
            ["Settings_Theme_Dark"] = "Тёмная",
            ["Settings_Website"] = "САЙТ",
            ["Settings_Share"] = "ПОДЕЛИТЬ",
            ["Settings_About"] = "О ПРОГРАММЕ",

            // === Navigation ===
            ["Nav_Home"] = "Главная",
            ["Nav_Servers"] = "Серверы",
            ["Nav_Settings"] = "Настройки",
            ["Nav_License"] = "Лицензия",

            // === Home: аккуратный блок метрик (VP-1926) ===
            ["Home_Download"] = "Загрузка",
            ["Home_Upload"] = "Отдача",
            ["Home_Session"] = "Сессия",
            ["Home_ChangeServer"] = "Сменить",

            ["Servers_SearchHint"] = "Страна или город",

            ["License_ChangeKey"] = "Сменить ключ",
            ["License_PairTv"] = "Подключить ТВ",
            ["License_Until"] = "до {0}",
            ["License_Expires"] = "Действует до",

            // === Settings: сгруппированные блоки (VP-1920) ===
            ["Settings_GroupConnection"] = "Подключение",
            ["Settings_GroupApp"] = "Приложение",
            ["Settings_GroupAbout"] = "О программе",

            ["Settings_AutoStartDesc"] = "CyroLin стартует в трее вместе с системой",
            ["Settings_AutoConnectDesc"] = "VPN включается сразу после запуска",
            ["Settings_MinimizeToTrayDesc"] = "Крестик прячет окно, VPN продолжает работать",
            ["Settings_MinimizeOnConnectDesc"] = "Окно уходит в трей, как только VPN подключится",
            ["Settings_NotificationsDesc"] = "О подключении и окончании подписки",
            ["Settings_DnsLeakProtectionDesc"] = "DNS-запросы идут только через VPN",
            ["Settings_LanguageDesc"] = "Язык интерфейса",

            // === Tray ===
            ["Tray_Connect"] = "Подключиться",
            ["Tray_Disconnect"] = "Отключиться",
            ["Tray_Settings"] = "Настройки",
            ["Tray_Servers"] = "Серверы",
            ["Tray_Exit"] = "Выход",
            ["Tray_MinimizeToTray"] = "Свернуть в трей",

            // === Subscription warnings ===
            ["Sub_Expired"] = "Подписка истекла",
            ["Sub_DaysFormat"] = "Подписка: {0} дн.",
            ["Sub_HoursFormat"] = "Подписка: {0} ч.",
            ["Sub_Active"] = "Подписка активна",
            ["Sub_Ended"] = "Закончилась подписка",
            ["Sub_TrafficExhausted"] = "Трафик исчерпан. Продлите подписку.",
            ["Sub_ExpiringDaysWarning"] = "Осталось менее {0} дн. Не забудьте продлить!",
            ["Sub_ExpiringHoursWarning"] = "Осталось менее {0} ч. Не забудьте продлить!",
            ["Sub_TrafficLowWarning"] = "Осталось {0} МБ трафика. Не забудьте продлить!",
            ["Sub_DeviceLimitExceeded"] = "Превышен лимит устройств: {0}/{1}. Отключите другие устройства для подключения.",
            ["Notify_SubExpiredTitle"] = "Подписка CyroLin",
            ["Notify_SubWarningTitle"] = "Подписка CyroLin",

            // === License ===
            ["License_Title"] = "Лицензия",
            ["License_Status"] = "Статус",
            ["License_Active"] = "Активна",
            ["License_Inactive"] = "Не активна",
            ["License_Type"] = "Тип лицензии",
            ["License_TypeTrial"] = "Пробная",
            ["License_TypePermanent"] = "Постоянная",
            ["License_Remaining"] = "Осталось времени",
            ["License_DaysLeft"] = "{0} дн.",
            ["License_HoursLeft"] = "{0} ч.",
            ["License_MinutesLeft"] = "{0} мин.",
            ["License_Unlimited"] = "Без ограничений",
            ["License_Traffic"] = "Трафик",
            ["License_TrafficUnlimited"] = "Не ограничен",
            ["License_TrafficFormat"] = "{0} / {1} ГБ",
            ["License_Devices"] = "Устройства",
            ["License_DevicesFormat"] = "{0} / {1}",
            ["License_DevicesUnlimited"] = "Без ограничений",
            ["License_ActivationKey"] = "Ключ активации",
            ["License_Activate"] = "АКТИВИРОВАТЬ",

            ["License_Renew"] = "Продлить подписку",

            // === Диалог продления подписки (показывается при подходе к концу срока) ===
            ["Renew_Title"] = "Продление подписки",
            ["Renew_Subtitle"] = "Выберите, где приобрести или продлить подписку:",
            ["Renew_OpenSite"] = "Перейти на сайт",
            ["Renew_OpenBot"] = "Открыть Telegram-бот",

            // === Диалог подтверждения смены сервера ===
            ["Dialog_SwitchServerTitle"] = "Смена сервера",
            ["Dialog_SwitchServerMessage"] = "Для подключения к серверу, требуется разорвать текущее соединение. Вы уверены?",
            ["Dialog_Yes"] = "Да",
            ["Dialog_No"] = "Нет",

            // === Уведомления ===
            ["Notify_ConnectedTitle"] = "CyroLin VPN",
            ["Notify_ConnectedMessage"] = "Подключено к серверу {0}",
            ["Notify_DisconnectedTitle"] = "CyroLin VPN",
            ["Notify_DisconnectedMessage"] = "Отключено от сервера {0}",
            ["Notify_ErrorTitle"] = "CyroLin VPN",
            ["Notify_ErrorMessage"] = "Ошибка при подключении к серверу {0}",
            ["Notify_ReconnectingTitle"] = "CyroLin VPN",
            ["Notify_ReconnectingMessage"] = "Соединение потеряно. Переподключение...",
            ["Notify_ReconnectedTitle"] = "CyroLin VPN",
            ["Notify_ReconnectedMessage"] = "Соединение восстановлено",
            ["Notify_MinimizedTitle"] = "CyroLin VPN",
            ["Notify_MinimizedMessage"] = "Программа активна и свернута в трей",

            // === Ошибки лицензии ===
            ["License_InvalidKey"] = "Ключ не прошёл проверку. Проверьте правильность ключа и попробуйте снова.",
            ["License_ExpiredKey"] = "Ключ уже просрочен. Введите другой ключ.",
            ["License_Congrats"] = "Поздравляем! Ваш ключ активен. Подключение разблокировано.",
            ["License_AlreadyUsed"] = "Вы уже используете эту подписку.",
            ["License_EnteredKeyExpired"] = "У введённой подписки закончился срок действия.",
            ["License_NoLicense"] = "Введите ключ лицензии. Перейдите на вкладку Лицензия.",
            ["License_ValidationErrorTitle"] = "Ошибка проверки",
            ["License_SuccessTitle"] = "Ключ активирован",

            // === Пробный период ===
            ["Trial_ActivateTrial"] = "Активировать пробный период",
            ["Trial_DialogTitle"] = "Пробный период",
            ["Trial_DialogSubtitle"] = "Введите email — пробный ключ будет автоматически активирован и отправлен на почту.",
            ["Trial_EmailPlaceholder"] = "email@example.com",
            ["Trial_Send"] = "Отправить",
            ["Trial_Sending"] = "Отправка...",
            ["Trial_Close"] = "Закрыть",
            ["Trial_Retry"] = "Повторить",
            ["Trial_Ok"] = "Отлично!",
            ["Trial_ErrorEmailEmpty"] = "Введите адрес электронной почты.",
            ["Trial_ErrorEmailInvalid"] = "Некорректный адрес электронной почты.",
            ["Trial_ErrorGeneral"] = "Не удалось запросить пробный период. Проверьте подключение к интернету.",
            ["Trial_Success"] = "Пробный ключ отправлен на вашу почту! Проверьте входящие и спам.",

            // === Trial popup: статусы загрузки ===
            ["Trial_Status_Connecting"] = "Подключение к серверу активации...",
            ["Trial_Status_Sending"] = "Отправка запроса...",
            ["Trial_Status_Waiting"] = "Ожидание ответа...",
            ["Trial_Status_SendingCode"] = "Отправляем код на почту...",
            ["Trial_Status_Confirming"] = "Проверяем код и активируем ключ...",

            // === Trial popup: диалог успеха пробного периода ===
            ["Trial_Success_Title"] = "Отлично! Пробный период активирован!",
            ["Trial_Success_Hint"] = "Вам доступны все серверы! Управлять подпиской можно в нашем боте @example_vpn_bot",
            ["Trial_Success_HintStore"] = "Вам доступны все серверы!",
            ["Trial_Success_Days"] = "Срок: {0} дн.",
            ["Trial_Success_Traffic"] = "Трафик: {0}",
            ["Trial_Success_Devices"] = "Устройств: до {0}",
            ["Trial_Success_EmailSent"] = "Ключ также отправлен на ваш email",

            // === Trial popup: выбор способа получения пробника ===
            ["Trial_Choose_Subtitle"] = "Выберите, как получить пробный период:",
            ["Trial_Choose_Email"] = "Получить по email",
            ["Trial_Choose_Telegram"] = "Через Telegram-бот",

            // === Trial popup: ввод email + код подтверждения ===
            ["Trial_Email_Prompt"] = "Введите email — на него придёт код подтверждения. Пробный ключ выдаётся один раз на почту.",
            ["Trial_Email_SendCode"] = "Отправить код",
            ["Trial_Email_Invalid"] = "Введите корректный email.",
            ["Trial_Code_Prompt"] = "Введите 6-значный код из письма (проверьте папку «Спам»).",
            ["Trial_Code_Confirm"] = "Подтвердить и активировать",
            ["Trial_Code_Resend"] = "Изменить email / отправить снова",
            ["Trial_Code_Empty"] = "Введите код подтверждения.",
            ["Trial_Back"] = "Назад",

            // === Обновления ===
            ["Update_CheckButton"] = "Проверить обновления",
            ["Update_Checking"] = "Проверка обновлений...",
            ["Update_NoUpdates"] = "Обновлений нет",
            ["Update_NoUpdatesMessage"] = "Вы используете последнюю версию приложения.",
            ["Update_AvailableTitle"] = "Доступно обновление",
            ["Update_AvailableMessage"] = "Доступна новая версия {0}. Хотите обновить сейчас?",
            ["Update_MandatoryTitle"] = "Обязательное обновление",
            ["Update_MandatoryMessage"] = "Вышло обязательное обновление (версия {0}). После нажатия «OK» приложение скачает и установит его.",
            ["Update_ButtonUpdate"] = "Обновить",
            ["Update_ButtonLater"] = "Позже",
            ["Update_InstallButton"] = "Установить обновление",
            ["Update_Downloading"] = "Загрузка обновления... {0}%",
            ["Update_Installing"] = "Установка обновления...",
            ["Update_DoNotClose"] = "Не закрывайте приложение во время обновления.",
            ["Update_ErrorTitle"] = "Ошибка обновления",
            ["Update_ErrorMessage"] = "Не удалось загрузить обновление. Проверьте подключение к интернету.",
            ["Update_NotifyNewVersion"] = "Доступна новая версия CyroLin {0}",
            ["Update_CurrentVersion"] = "Текущая версия: {0}",
            ["Update_CheckNow"] = "Проверить",

            // === Ошибки ===
            ["Error_Format"] = "Ошибка: {0}",
            ["Home_StatusTimeout"] = "Тайм-аут подключения",

            // === Диалог ошибки подключения ===
            ["ConnectError_Title"] = "Не удалось подключиться",
            ["ConnectError_Body"] = "{0}\n\nКод ошибки: {1}",
            ["ConnectError_Hint"] = "Если ошибка повторяется — напишите в поддержку и назовите код.",
            ["ConnectError_Copy"] = "Скопировать код",
            ["ConnectError_Copied"] = "Код скопирован",

            // === Пояснения кодов подключения (ConnectErrorDialog). Подбирается по коду из экрана. ===
            ["ConnectFail_Cancelled"] = "Подключение отменено.",
            ["ConnectFail_Timeout"] = "Сервер не ответил вовремя. Попробуйте ещё раз или выберите другую страну.",
            ["ConnectFail_NoLicense"] = "Ключ активации не введён.",
            ["ConnectFail_SubscriptionExpired"] = "Подписка закончилась. Продлите её в личном кабинете.",
            ["ConnectFail_DeviceLimit"] = "Достигнут лимит устройств по подписке. Отключите лишнее устройство.",
            ["ConnectFail_AccessRestricted"] = "Доступ по подписке ограничен. Подробности — в поддержке.",
            ["ConnectFail_NoServerSelected"] = "Сервер не выбран.",
            ["ConnectFail_NoCandidates"] = "Сервер не выдал ни одной ноды для подключения.",
            ["ConnectFail_MasterUnreachable"] = "Не удаётся связаться с сервером CyroLin. Проверьте интернет.",
            ["ConnectFail_NoBridgeBehindWhitelist"] = "Ваша сеть пропускает только разрешённые сайты, а обход сейчас недоступен. Попробуйте другую сеть или напишите в поддержку.",
            ["ConnectFail_DnsFailed"] = "Не удалось определить адрес сервера — не работает DNS.",
            ["ConnectFail_ConnectionRefused"] = "Сервер отклонил соединение. Попробуйте другую страну.",
            ["ConnectFail_NetworkUnreachable"] = "Сеть недоступна. Проверьте интернет-соединение.",
            ["ConnectFail_TlsIntercepted"] = "Соединение обрывается посередине. Обычно так делает антивирус с проверкой HTTPS или фильтр в сети.",
            ["ConnectFail_HandshakeRejected"] = "Сервер не принял ваш ключ. Обычно это лечится повтором через минуту.",
            ["ConnectFail_TunnelUpButNoTraffic"] = "Подключение установилось, но трафик через него не идёт. Попробуйте другую страну.",
            ["ConnectFail_TunUnavailable"] = "Не удалось создать сетевой адаптер CyroLin. Запустите приложение от имени администратора.",
            ["ConnectFail_VpnPermissionDenied"] = "Нет разрешения на VPN. Разрешите подключение в системном запросе.",
            ["ConnectFail_BudgetExhausted"] = "Ни одна нода не ответила за отведённое время.",
            ["ConnectFail_Unknown"] = "Подключиться не удалось.",

            // === Настройки ===
            ["Settings_SplitTunnel"] = "Умный сплит-туннель",
            ["Settings_SplitTunnelDesc"] = "Банки, госуслуги и маркетплейсы — напрямую",
            ["Settings_AutoTunneling"] = "Авто-туннелирование",
            ["Settings_AutoTunnelingDesc"] = "Вкл: учитывает bypass, выкл: весь трафик через VPN",
            ["Settings_RussianDirect"] = "Российские сервисы — без VPN",
            ["Settings_RussianDirectDesc"] =
                "Банки, госуслуги, маркетплейсы и игры с российскими серверами идут напрямую: быстрее и без «у вас включён VPN»",
            ["Settings_KillSwitch"] = "Kill Switch",
            ["Settings_KillSwitchDesc"] = "Блокировать интернет при разрыве VPN",
            ["Settings_DnsLeakProtection"] = "Защита от утечки DNS",

            // === Трафик ===
            ["Settings_TrafficTitle"] = "Трафик",
            ["Traffic_SessionUsed"] = "Сессия: {0}",
            ["Traffic_TotalUsed"] = "Всего: {0}",
            ["Traffic_DailyUsed"] = "Сегодня: {0}",
            ["Traffic_MonthlyUsed"] = "Месяц: {0}",
            ["Traffic_DailyLimit"] = "Дневной лимит: {0}",
            ["Traffic_MonthlyLimit"] = "Месячный лимит: {0}",
            ["Traffic_Unlimited"] = "Без лимита",
            ["Traffic_LimitReached"] = "Достигнут лимит трафика!",
            ["Common_Close"] = "Закрыть",
            ["Update_CurrentVersionTitle"] = "Текущая версия",

            // === Подсказки в настройках ===
            ["Settings_Hint_Default"] = "Краткая информация по выбранной настройке.",
            ["Settings_Hint_Language"] = "Выбор языка интерфейса приложения.",
            ["Settings_Hint_Theme"] =
                "Светлая или тёмная тема приложения. «Как в системе» — тема меняется вместе с настройкой устройства.",
            ["Settings_Hint_AutoStart"] =
                "Приложение будет запускаться вместе с системой. Задача регистрируется в Планировщике Windows — обычная автозагрузка не подходит, потому что клиенту нужны права администратора.",
            ["Settings_Hint_AutoConnect"] = "При старте приложение автоматически подключит VPN.",
            ["Settings_Hint_MinimizeToTray"] =
                "Если включено, нажатие крестика будет сворачивать приложение в трей; если выключено — закрывать программу.",
            ["Settings_Hint_MinimizeOnConnect"] =
                "Как только VPN подключится, окно само уйдёт в трей. Вернуть его — щелчком по значку CyroLin рядом с часами.",
            ["Settings_Hint_Notifications"] = "Включает или отключает системные уведомления клиента.",
            ["Settings_Hint_AutoTunneling"] =
                "При включении данной функции, доступ к некоторым ресурсам осущевстляется без VPN, что предостовляет доступ к этим ресурсам, даже при включенном VPN",
            ["Settings_Hint_RussianDirect"] =
                "Решение принимается по АДРЕСУ назначения, а не по названию приложения: если сервер российский, трафик идёт напрямую. Поэтому обход не ломается, когда банк переименовывает приложение или сервис заводит новый адрес. Российские сайты при этом видят ваш настоящий IP — им он и нужен. Выключите, если хотите весь трафик через VPN.",
            ["Settings_Hint_DnsLeakProtection"] = "Снижает риск утечки DNS-запросов вне VPN-туннеля.",
            ["Settings_Hint_KillSwitch"] = "При обрыве VPN временно блокирует интернет до восстановления туннеля.",
            ["Settings_Hint_Traffic"] = "Показывает расход трафика за сессию, день, месяц и за все время.",
            ["Settings_Hint_CurrentVersion"] = "Версия установленного клиента на вашем устройстве.",
            ["Settings_Hint_CheckUpdates"] = "Проверка наличия новой версии клиента и запуск обновления.",

            // === Диагностика и логи ===
            ["DiagnosticLog_Title"] = "Отправить диагностику",
            ["DiagnosticLog_Hint"] = "Отправляет ZIP-архив с логами VPN на сервер для анализа проблем. Используйте при проблемах с подключением.",
            ["DiagnosticLog_Button"] = "Отправить логи",
            ["DiagnosticLog_Collecting"] = "Сбор логов...",
            ["DiagnosticLog_Sending"] = "Отправка...",
            ["DiagnosticLog_Sent"] = "Отправлено.",
            ["DiagnosticLog_IdCopied"] = "ID скопирован!",
            ["DiagnosticLog_CopyIdHint"] = "Нажмите, чтобы скопировать ID",
            ["DiagnosticLog_Error"] = "Ошибка: {0}",
            ["DiagnosticLog_NoLogs"] = "Нет логов для отправки.",
            ["DiagnosticLog_NoKey"] = "Нет ключа авторизации.",

            // === VN-376: TV-экран. Префикс Tv_ ===
            ["Tv_Language"] = "Язык",
            ["Tv_ChangeSubscription"] = "Сменить подписку",
            ["Tv_Status_Starting"] = "Запуск...",
            ["Tv_Status_CheckingUpdates"] = "Проверка обновлений...",
            ["Tv_Status_CheckingLicense"] = "Проверка подписки...",
            ["Tv_Status_Activating"] = "Активация подписки...",
            ["Tv_Status_SearchingServer"] = "Поиск лучшего сервера...",
            ["Tv_Status_EvaluatingServers"] = "Оценка серверов ({0})...",
            ["Tv_Status_TryingServer"] = "Пробую сервер {0} ({1}/{2})...",
            ["Tv_Status_Connecting"] = "Подключение...",
            ["Tv_Status_Connected"] = "Подключено",
            ["Tv_Status_NoInternet"] = "Нет доступа в интернет",
            ["Tv_Status_Reconnecting"] = "Переподключение...",
            ["Tv_Status_Disconnected"] = "Отключено",
            ["Tv_Status_Cancelled"] = "Подключение отменено",
            ["Tv_Status_ConnectionError"] = "Ошибка подключения",
            ["Tv_Status_StartupError"] = "Ошибка запуска",
            ["Tv_Status_UpdateError"] = "Ошибка обновления",
            ["Tv_Status_NoServerSelected"] = "Сервер не выбран",
            ["Tv_Status_NoServers"] = "Серверы не найдены",
            ["Tv_Status_SubExpired"] = "Подписка истекла",
            ["Tv_Status_SubInvalid"] = "Подписка недействительна",
            ["Tv_Btn_Connect"] = "Подключиться",
            ["Tv_Btn_Disconnect"] = "Отключиться",
            ["Tv_Btn_Cancel"] = "Отмена",
            ["Tv_Btn_Retry"] = "Повторить",
            ["Tv_Btn_Ok"] = "Понятно",
            ["Tv_Btn_Back"] = "Назад",
            ["Tv_Btn_RefreshCode"] = "Обновить код",
            ["Tv_Btn_UpdateNow"] = "Обновить сейчас",
            ["Tv_Metric_Download"] = "↓ ЗАГРУЗКА",
            ["Tv_Metric_Upload"] = "↑ ОТДАЧА",
            ["Tv_Speed_Placeholder"] = "— MB/s",
            ["Tv_Hint_PickingServer"] = "Подбираем самый быстрый сервер…",
            ["Tv_Pair_Title"] = "Подключите телевизор",
            ["Tv_Pair_Subtitle"] = "Активируйте с телефона — займёт полминуты",
            ["Tv_Pair_Step1"] = "1. Отсканируйте QR телефоном",
            ["Tv_Pair_Step1App"] =
                "Уже есть приложение CyroLin на телефоне? Сканируйте прямо в нём — «Лицензия» → «Сканировать QR»: подключится само, без кода и ключа",
            ["Tv_Pair_Step1Bot"] = "или откройте Telegram-бота @example_vpn_bot — тоже без ключа, бот узнает вас сам",
            ["Tv_Pair_Step2"] = "2. Подтвердите подписку — и телевизор подключится сам",
            ["Tv_Pair_CodeHint"] = "Не сканируется? Откройте на телефоне vpn-service.example/pair и введите код:",
            ["Tv_Pair_HintContacting"] = "Связываемся с сервером…",
            ["Tv_Pair_HintScan"] = "Отсканируйте QR телефоном — откроется страница активации",
            ["Tv_Pair_HintRetry"] = "Не удаётся связаться с сервером. Повтор…",
            ["Tv_Pair_HintApproved"] = "Подписка подтверждена — активируем…",
            ["Tv_Disclosure_Title"] = "Как CyroLin работает с вашими данными",
            ["Tv_Disclosure_Vpn"] =
                "CyroLin использует системный интерфейс VPN (VpnService), чтобы направить трафик телевизора в зашифрованный туннель до наших серверов. Это единственная функция приложения.",
            ["Tv_Disclosure_Intro"] =
                "Коротко и до того, как приложение выйдет в сеть. CyroLin передаёт на свои серверы только то, без чего подписка не может работать.",
            ["Tv_Disclosure_CollectTitle"] = "Передаётся на серверы CyroLin",
            ["Tv_Disclosure_Collect1"] = "Ключ подписки — чтобы проверить, что доступ оплачен",
            ["Tv_Disclosure_Collect2"] = "Обезличенный идентификатор телевизора — чтобы считать устройства в рамках одной подписки",
            ["Tv_Disclosure_Collect3"] = "Объём переданного трафика — для учёта по тарифу",
            ["Tv_Disclosure_NotCollectTitle"] = "Не собирается и не хранится",
            ["Tv_Disclosure_NotCollect1"] = "История посещённых сайтов и DNS-запросы",
            ["Tv_Disclosure_NotCollect2"] = "Содержимое вашего трафика",
            ["Tv_Disclosure_NotCollect3"] = "Местоположение, а также IP-адрес после завершения сессии",
            ["Tv_Disclosure_Policy"] =
                "Подробнее: vpn-service.example/privacy.html · Удаление данных: vpn-service.example/delete-data.html",
            ["Tv_Disclosure_Consent"] =
                "Нажимая «Принимаю», вы соглашаетесь с политикой конфиденциальности и условиями использования.",
            ["Tv_Disclosure_Accept"] = "Принимаю и продолжаю",
            ["Tv_Update_Title"] = "Доступно обновление",
            ["Tv_Update_Downloading"] = "Загрузка обновления…",
            ["Tv_Update_Mandatory"] = "Ваша версия сильно устарела.\nДоступна версия {0}.\nТребуется обновление.",
            ["Tv_Update_Progress"] = "Обновление... {0}%",
            ["Tv_Update_Installing"] = "Установка обновления...",
            ["Tv_Error_Title"] = "Ошибка",
            ["Tv_Error_ServersTitle"] = "Серверы недоступны",
            ["Tv_Error_ServersMessage"] = "Не удалось загрузить список серверов",
            ["Tv_Error_ConnectMessage"] = "Не удалось подключиться к серверу",
            ["Tv_Error_ConnectAllFailed"] = "Не удалось подключиться.\nПроверено серверов: {0}",
            ["Tv_Error_Tunnel"] = "Произошла ошибка туннеля. Нажмите «Повторить».",
            ["Tv_Error_SubExpiredMessage"] = "Продлите подписку — нажмите «Сменить подписку» внизу экрана.",
            ["Tv_Error_SubInvalidMessage"] = "Проверьте подписку — нажмите «Сменить подписку» внизу экрана.",
            ["Tv_Error_ActivateTitle"] = "Не удалось активировать",
            ["Tv_Error_ActivateMessage"] = "Ключ получен, но активация не удалась. Попробуйте ещё раз.",
        },

        ["English"] = new Dictionary<string, string>
        {
            // English translations
            ["Onboarding_Shield"] = "🛡\uFE0F",
            ["Onboarding_Welcome"] = "Welcome",
            ["Onboarding_Subtitle"] = "Paste your activation key to get started",
            ["Onboarding_KeyPlaceholder"] = "vnkey:...",
            ["Onboarding_Activate"] = "Activate",
            ["Onboarding_PasteKey"] = "Paste Key",
            ["Onboarding_KeyInvalid"] = "Invalid key. Make sure you copied the correct key and try again.",
            ["Onboarding_ClipboardEmpty"] = "Clipboard is empty. Copy the key and tap \"Paste Key\".",
            ["Onboarding_ScanQr"] = "Scan QR Code",
            ["QrScan_ErrorTitle"] = "QR Error",
            ["QrScan_InvalidKey"] = "QR code does not contain a valid activation key.",
            ["QrScan_SuccessTitle"] = "QR Code",
            ["QrScan_Success"] = "Congratulations! QR code successfully scanned and activated!",
            ["QrScan_ScanErrorTitle"] = "Scan Error",
            ["QrScan_ScanError"] = "A problem occurred while scanning the QR code.",
            ["QrScan_ActivationProblemTitle"] = "Activation Problem",
            ["QrScan_ActivationProblem"] = "Key scanned successfully, but a problem occurred during activation: {0}",
            ["Onboarding_Activating"] = "Loading...",
            ["Onboarding_ErrorEmpty"] = "Enter an activation key.",
            ["Onboarding_ErrorExpired"] = "Subscription expired. Renew it in your dashboard.",
            ["Onboarding_ErrorGeneral"] = "Failed to activate subscription. Check the key and your internet connection.",
            // Why the wizard may not have reached the server. Text is chosen by the actual
            // cause (VN-ACT-1/2), never guessed — the user otherwise gets misleading advice.
            ["Onboarding_ErrorNoRouteNoBridge"] =
                "Server unreachable: could not obtain the bypass channel address (VN-ACT-1). The network blocks it too. " +
                "Try Wi-Fi or another mobile carrier.",
            ["Onboarding_ErrorNoRouteBridgeSilent"] =
                "Server unreachable: the bypass channel was found but did not respond (VN-ACT-2). Try again in a minute or from another network.",
            // Spoofing answer: a provider stub / captive portal / antivirus answers in place of the channel.
            ["Onboarding_ErrorNoRouteIntercepted"] =
                "Server unreachable: something other than our server answered — the network is substituting responses (VN-ACT-3). This is usually a Wi-Fi captive portal: open any site in a browser and sign in.",
            ["Onboarding_ErrorNoRoutePartnerSilent"] =
                "Server unreachable: the backup channel was found but did not respond (VN-ACT-4). Try again in a minute.",
            // Tooltip on the close button — the lucide icon has no text label.
            ["Onboarding_Close"] = "Close app",

            // Legal document (privacy policy + terms of use).
            ["Legal_Title"] = "Privacy Policy and Terms of Use",
            ["Legal_Consent"] = "I have read and agree to the Privacy Policy and Terms of Use",
            ["Legal_Accept"] = "Accept",

            // === Home ===
            ["Home_CurrentServer"] = "CURRENT SERVER",
            ["Home_ServerDefault"] = "Current server: Connection",
            ["Home_IpDefault"] = "IP: —",
            ["Home_PingDefault"] = "Connection: —",
            ["Home_PingFormat"] = "Ping: {0} ms",
            ["Home_Quality_Excellent"] = "Connection: excellent",
            ["Home_Quality_Good"] = "Connection: good",
            ["Home_Quality_Medium"] = "Connection: medium",
            ["Home_Quality_Weak"] = "Connection: weak",
            ["Home_Quality_Unknown"] = "Connected",
            ["Home_DownloadDefault"] = "0 KB/s",
            ["Home_UploadDefault"] = "0 KB/s",
            ["Home_YourProtection"] = "YOUR PROTECTION",
            ["Home_ProtectionActive"] = "ACTIVE",
            ["Home_ProtectionInactive"] = "NOT ACTIVE",
            ["Home_FullyProtected"] = "You are fully protected",
            ["Home_LatestVersion"] = "You have the latest version installed",
            ["Home_UpdateAvailable"] = "A new version is available",
            ["Home_UpdateNow"] = "Update",
            ["Home_SelectServer"] = "SELECT SERVER",
            ["Home_ConnectVpn"] = "CONNECT\nVPN",
            ["Home_DisconnectVpn"] = "DISCONNECT\nVPN",
            ["Home_Connecting"] = "CONNECTING...",
            ["Home_Initializing"] = "INITIALIZING...",
            ["Home_ConnectedVpn"] = "CONNECTED",
            ["Home_ErrorVpn"] = "ERROR",
            ["Home_StatusDisconnected"] = "Disconnected",
            ["Home_StatusConnected"] = "Connected",
            ["Home_StatusConnecting"] = "Connecting...",
            ["Home_StatusError"] = "Connection error",
            ["Home_StatusReconnecting"] = "Reconnecting...",
            ["Home_Reconnecting"] = "RECONNECTING...",
            ["Home_StatusNoInternet"] = "No internet access",
            // Tunnel is up, but no confirmed traffic was seen. Explains the reading
            // without overclaiming that the network is blocking.
            ["Home_ConnectivityWarning"] =
                "Connected, but no internet — your provider may be blocking the VPN. Try another network or contact support.",
            ["Notify_NoInternetTitle"] = "No internet access",
            ["Notify_NoInternetMessage"] =
                "VPN is connected but traffic isn't passing. The network may be blocking it — try another network.",
            ["Home_SelectServerPrompt"] = "Select a server",
            ["Home_ConnectingTransport"] = "Connecting via {0}...",

            // === Servers ===
            ["Startup_LoadingServers"] = "Loading servers...",
            ["Servers_Search"] = "🔍 SEARCH SERVERS...",
            ["Servers_All"] = "ALL",
            ["Servers_Favorites"] = "FAVORITES",
            ["Servers_Countries"] = "COUNTRIES",
            ["Servers_Connect"] = "CONNECT",
            ["Servers_TileQuality"] = "Quality",
            ["Servers_TilePing"] = "Ping",
            ["Servers_TileLoad"] = "Load",
            ["Servers_NoNetwork"] = "No network",
            ["Servers_Restricted"] = "limited access",
            ["Net_Online"] = "Online",
            ["Net_Restricted"] = "Restricted access",
            ["Net_Offline"] = "No network",
            ["Net_Checking"] = "Checking network…",
            ["Referral_Title"] = "Referral program",
            ["Referral_Copy"] = "Copy link",
            ["Referral_Help"] =
                "Invite friends: when a friend buys their first subscription via your link, you get +{0} days and they get +{1} days.",

            // VN-376: see the Russian block above for the rationale.
            ["Servers_Quality_Good"] = "Good",
            ["Servers_Quality_Medium"] = "Medium",
            ["Servers_Quality_Bad"] = "Poor",
            ["Servers_Quality_Unknown"] = "—",

            // === Settings ===
            ["Settings_Title"] = "Settings",
            ["Settings_AutoStart"] = "Start VPN on system boot",
            ["Settings_AutoConnect"] = "Auto-connect",
            ["Settings_MinimizeToTray"] = "Minimize to tray on close",
            ["Settings_MinimizeOnConnect"] = "Minimize to tray after connecting",
            ["Settings_Config"] = "Connection key",
            ["Settings_ConfigPlaceholder"] = "vnkey:...",
            ["Settings_Load"] = "ACTIVATE",
            ["Settings_Notifications"] = "Notifications",
            ["Settings_Language"] = "Language",
            // VN-495: manual theme toggle. The third item — follow the system — is required,
            // otherwise the toggle would claim "dark" while the OS theme is actually light.
            ["Settings_Theme"] = "Theme",
            ["Settings_ThemeDesc"] = "Light or dark appearance",
            ["Settings_Theme_System"] = "System default",
            ["Settings_Theme_Light"] = "Light",
            ["Settings_Theme_Dark"] = "Dark",
            ["Settings_Website"] = "WEBSITE",
            ["Settings_Share"] = "SHARE",
            ["Settings_About"] = "ABOUT",

            // === Navigation ===
            ["Nav_Home"] = "Home",
            ["Nav_Servers"] = "Servers",
            ["Nav_Settings"] = "Settings",
            ["Nav_License"] = "License",

            // === Home: calm metrics block (VP-1926) ===
            ["Home_Download"] = "Download",
            ["Home_Upload"] = "Upload",
            ["Home_Session"] = "Session",
            ["Home_ChangeServer"] = "Change",

            ["Servers_SearchHint"] = "Country or city",

            ["License_ChangeKey"] = "Change key",
            ["License_PairTv"] = "Connect TV",
            ["License_Until"] = "until {0}",
            ["License_Expires"] = "Valid until",

            // === Settings: grouped blocks (VP-1920) ===
            ["Settings_GroupConnection"] = "Connection",
            ["Settings_GroupApp"] = "App",
            ["Settings_GroupAbout"] = "About",

            ["Settings_AutoStartDesc"] = "CyroLin starts in the tray with the system",
            ["Settings_AutoConnectDesc"] = "VPN turns on right after launch",
            ["Settings_MinimizeToTrayDesc"] = "The close button hides the window, VPN keeps running",
            ["Settings_MinimizeOnConnectDesc"] = "The window goes to the tray once VPN connects",
            ["Settings_NotificationsDesc"] = "About connection and subscription expiry",
            ["Settings_DnsLeakProtectionDesc"] = "DNS queries go only through the VPN",
            ["Settings_LanguageDesc"] = "Interface language",

            // === Tray ===
            ["Tray_Connect"] = "Connect",
            ["Tray_Disconnect"] = "Disconnect",
            ["Tray_Settings"] = "Settings",
            ["Tray_Servers"] = "Servers",
            ["Tray_Exit"] = "Exit",
            ["Tray_MinimizeToTray"] = "Minimize to tray",

            // === Subscription warnings ===
            ["Sub_Expired"] = "Subscription expired",
            ["Sub_DaysFormat"] = "Subscription: {0} d.",
            ["Sub_HoursFormat"] = "Subscription: {0} h.",
            ["Sub_Active"] = "Subscription active",
            ["Sub_Ended"] = "Subscription ended",
            ["Sub_TrafficExhausted"] = "Traffic exhausted. Renew your subscription.",
            ["Sub_ExpiringDaysWarning"] = "Less than {0} days remaining. Don't forget to renew!",
            ["Sub_ExpiringHoursWarning"] = "Less than {0} hours remaining. Don't forget to renew!",
            ["Sub_TrafficLowWarning"] = "{0} MB of traffic remaining. Don't forget to renew!",
            ["Sub_DeviceLimitExceeded"] = "Device limit exceeded: {0}/{1}. Disconnect other devices to connect.",
            ["Notify_SubExpiredTitle"] = "CyroLin Subscription",
            ["Notify_SubWarningTitle"] = "CyroLin Subscription",

            // === License ===
            ["License_Title"] = "License",
            ["License_Status"] = "Status",
            ["License_Active"] = "Active",
            ["License_Inactive"] = "Inactive",
            ["License_Type"] = "License type",
            ["License_TypeTrial"] = "Trial",
            ["License_TypePermanent"] = "Permanent",
            ["License_Remaining"] = "Time remaining",
            ["License_DaysLeft"] = "{0} d.",
            ["License_HoursLeft"] = "{0} h.",
            ["License_MinutesLeft"] = "{0} min.",
            ["License_Unlimited"] = "Unlimited",
            ["License_Traffic"] = "Traffic",
            ["License_TrafficUnlimited"] = "Unlimited",
            ["License_TrafficFormat"] = "{0} / {1} GB",
            ["License_Devices"] = "Devices",
            ["License_DevicesFormat"] = "{0} / {1}",
            ["License_DevicesUnlimited"] = "Unlimited",
            ["License_ActivationKey"] = "Activation key",
            ["License_Activate"] = "ACTIVATE",

            ["License_Renew"] = "Renew subscription",

            // === Renew dialog (shown when the subscription is near its end) ===
            ["Renew_Title"] = "Renew subscription",
            ["Renew_Subtitle"] = "Choose where to buy or renew your subscription:",
            ["Renew_OpenSite"] = "Open website",
            ["Renew_OpenBot"] = "Open Telegram bot",

            // === Server change confirmation dialog ===
            ["Dialog_SwitchServerTitle"] = "Switch server",
            ["Dialog_SwitchServerMessage"] = "To connect to this server, the current connection must be terminated. Are you sure?",
            ["Dialog_Yes"] = "Yes",
            ["Dialog_No"] = "No",

            // === Notifications ===
            ["Notify_ConnectedTitle"] = "CyroLin VPN",
            ["Notify_ConnectedMessage"] = "Connected to server {0}",
            ["Notify_DisconnectedTitle"] = "CyroLin VPN",
            ["Notify_DisconnectedMessage"] = "Disconnected from server {0}",
            ["Notify_ErrorTitle"] = "CyroLin VPN",
            ["Notify_ErrorMessage"] = "Connection error to server {0}",
            ["Notify_ReconnectingTitle"] = "CyroLin VPN",
            ["Notify_ReconnectingMessage"] = "Connection lost. Reconnecting...",
            ["Notify_ReconnectedTitle"] = "CyroLin VPN",
            ["Notify_ReconnectedMessage"] = "Connection restored",
            ["Notify_MinimizedTitle"] = "CyroLin VPN",
            ["Notify_MinimizedMessage"] = "Application is active and minimized to tray",

            // === License errors ===
            ["License_InvalidKey"] = "Key validation failed. Check the key and try again.",
            ["License_ExpiredKey"] = "This key has already expired. Please enter a different key.",
            ["License_Congrats"] = "Congratulations! Your key is active.",
            ["License_AlreadyUsed"] = "You are already using this subscription.",
            ["License_EnteredKeyExpired"] = "The entered subscription has expired.",
            ["License_NoLicense"] = "Enter an activation key. Go to the License tab.",
            ["License_ValidationErrorTitle"] = "Validation Error",
            ["License_SuccessTitle"] = "Key Activated",

            // === Тестовый период ===
            ["Trial_ActivateTrial"] = "Activate trial period",
            ["Trial_DialogTitle"] = "Trial Period",
            ["Trial_DialogSubtitle"] = "Enter your email — the trial key will be activated automatically and sent to your inbox.",
            ["Trial_EmailPlaceholder"] = "email@example.com",
            ["Trial_Send"] = "Send",
            ["Trial_Sending"] = "Sending...",
            ["Trial_Close"] = "Close",
            ["Trial_Retry"] = "Try Again",
            ["Trial_Ok"] = "Continue",
            ["Trial_ErrorEmailEmpty"] = "Enter an email address.",
            ["Trial_ErrorEmailInvalid"] = "Invalid email address.",
            ["Trial_ErrorGeneral"] = "Failed to request trial. Check your internet connection.",
            ["Trial_Success"] = "Trial key has been sent to your email! Check your inbox and spam folder.",

            // === Trial popup: loader status lines ===
            ["Trial_Status_Connecting"] = "Connecting to activation server...",
            ["Trial_Status_Sending"] = "Sending request...",
            ["Trial_Status_Waiting"] = "Waiting for response...",
            ["Trial_Status_SendingCode"] = "Sending the code to your email...",
            ["Trial_Status_Confirming"] = "Verifying the code and activating your key...",

            // === Trial popup: success dialog ===
            ["Trial_Success_Title"] = "Great! Your trial period is activated!",
            ["Trial_Success_Hint"] = "All servers are available to you! Manage your subscription in our bot @example_vpn_bot",
            ["Trial_Success_HintStore"] = "All servers are available to you!",
            ["Trial_Success_Days"] = "Duration: {0} days",
            ["Trial_Success_Traffic"] = "Traffic: {0}",
            ["Trial_Success_Devices"] = "Devices: up to {0}",
            ["Trial_Success_EmailSent"] = "The key has also been sent to your email",

            // === Trial popup: method selection ===
            ["Trial_Choose_Subtitle"] = "Choose how to get your trial period:",
            ["Trial_Choose_Email"] = "Get by email",
            ["Trial_Choose_Telegram"] = "Via Telegram bot",

            // === Trial popup: email + confirmation code ===
            ["Trial_Email_Prompt"] = "Enter your email — we'll send a confirmation code. A trial is granted once per email.",
            ["Trial_Email_SendCode"] = "Send code",
            ["Trial_Email_Invalid"] = "Enter a valid email.",
            ["Trial_Code_Prompt"] = "Enter the 6-digit code from the email (check your Spam folder).",
            ["Trial_Code_Confirm"] = "Confirm and activate",
            ["Trial_Code_Resend"] = "Change email / send again",
            ["Trial_Code_Empty"] = "Enter the confirmation code.",
            ["Trial_Back"] = "Back",

            // === Updates ===
            ["Update_CheckButton"] = "Check for updates",
            ["Update_Checking"] = "Checking for updates...",
            ["Update_NoUpdates"] = "No updates",
            ["Update_NoUpdatesMessage"] = "You are using the latest version.",
            ["Update_AvailableTitle"] = "Update available",
            ["Update_AvailableMessage"] = "A new version {0} is available. Would you like to update now?",
            ["Update_MandatoryTitle"] = "Mandatory update",
            ["Update_MandatoryMessage"] = "A required update is available (version {0}). After you tap “OK” the app will download and install it.",
            ["Update_ButtonUpdate"] = "Update",
            ["Update_ButtonLater"] = "Later",
            ["Update_InstallButton"] = "Install update",
            ["Update_Downloading"] = "Downloading update... {0}%",
            ["Update_Installing"] = "Installing update...",
            ["Update_DoNotClose"] = "Do not close the app while the update is in progress.",
            ["Update_ErrorTitle"] = "Update error",
            ["Update_ErrorMessage"] = "Failed to download update. Check your internet connection.",
            ["Update_NotifyNewVersion"] = "New version CyroLin {0} is available",
            ["Update_CurrentVersion"] = "Current version: {0}",
            ["Update_CheckNow"] = "Check",

            // === Errors ===
            ["Error_Format"] = "Error: {0}",
            ["Home_StatusTimeout"] = "Connection timed out",

            // === Connection error dialog ===
            ["ConnectError_Title"] = "Could not connect",
            ["ConnectError_Body"] = "{0}\n\nError code: {1}",
            ["ConnectError_Hint"] = "If this keeps happening, contact support and quote the code.",
            ["ConnectError_Copy"] = "Copy code",
            ["ConnectError_Copied"] = "Code copied",

            // === Connect error reasons (ConnectErrorDialog). Picked by the code. ===
            ["ConnectFail_Cancelled"] = "Connection cancelled.",
            ["ConnectFail_Timeout"] = "The server did not respond in time. Try again or pick another country.",
            ["ConnectFail_NoLicense"] = "No activation key entered.",
            ["ConnectFail_SubscriptionExpired"] = "Your subscription has ended. Renew it in your account.",
            ["ConnectFail_DeviceLimit"] = "Device limit reached. Disconnect another device first.",
            ["ConnectFail_AccessRestricted"] = "Access to this subscription is restricted. Contact support for details.",
            ["ConnectFail_NoServerSelected"] = "No server selected.",
            ["ConnectFail_NoCandidates"] = "The server returned no nodes to connect to.",
            ["ConnectFail_MasterUnreachable"] = "Cannot reach the CyroLin server. Check your internet connection.",
            ["ConnectFail_NoBridgeBehindWhitelist"] = "Your network only allows approved sites, and the bypass is currently unavailable. Try another network or contact support.",
            ["ConnectFail_DnsFailed"] = "Could not resolve the server address — DNS is not working.",
            ["ConnectFail_ConnectionRefused"] = "The server refused the connection. Try another country.",
            ["ConnectFail_NetworkUnreachable"] = "Network is unreachable. Check your internet connection.",
            ["ConnectFail_TlsIntercepted"] = "The connection is being cut mid-way. This is usually an antivirus with HTTPS scanning or a network filter.",
            ["ConnectFail_HandshakeRejected"] = "The server did not accept your key. Retrying in a minute usually fixes it.",
            ["ConnectFail_TunnelUpButNoTraffic"] = "The tunnel came up but no traffic passes through it. Try another country.",
            ["ConnectFail_TunUnavailable"] = "Could not create the CyroLin network adapter. Run the app as administrator.",
            ["ConnectFail_VpnPermissionDenied"] = "VPN permission denied. Allow the connection in the system prompt.",
            ["ConnectFail_BudgetExhausted"] = "No node responded within the time limit.",
            ["ConnectFail_Unknown"] = "Could not connect.",

            // === Settings ===
            ["Settings_SplitTunnel"] = "Smart split tunnel",
            ["Settings_SplitTunnelDesc"] = "Banks, government & marketplaces bypass VPN",
            ["Settings_AutoTunneling"] = "Auto tunneling",
            ["Settings_AutoTunnelingDesc"] = "On: bypass rules apply, Off: all traffic goes through VPN",
            ["Settings_RussianDirect"] = "Russian services without VPN",
            ["Settings_RussianDirectDesc"] =
                "Banks, government services, marketplaces and games on Russian servers connect directly: faster and no \"VPN detected\" errors",
            ["Settings_KillSwitch"] = "Kill Switch",
            ["Settings_KillSwitchDesc"] = "Block internet if VPN disconnects",
            ["Settings_DnsLeakProtection"] = "DNS leak protection",

            // === Traffic ===
            ["Settings_TrafficTitle"] = "Traffic",
            ["Traffic_SessionUsed"] = "Session: {0}",
            ["Traffic_TotalUsed"] = "Total: {0}",
            ["Traffic_DailyUsed"] = "Today: {0}",
            ["Traffic_MonthlyUsed"] = "Month: {0}",
            ["Traffic_DailyLimit"] = "Daily limit: {0}",
            ["Traffic_MonthlyLimit"] = "Monthly limit: {0}",
            ["Traffic_Unlimited"] = "Unlimited",
            ["Traffic_LimitReached"] = "Traffic limit reached!",
            ["Common_Close"] = "Close",
            ["Update_CurrentVersionTitle"] = "Current version",

            // === Settings hints ===
            ["Settings_Hint_Default"] = "Short info about the selected setting.",
            ["Settings_Hint_Language"] = "Choose the application interface language.",
            ["Settings_Hint_Theme"] =
                "Light or dark app theme. \"System default\" follows the device setting.",
            ["Settings_Hint_AutoStart"] =
                "The app starts together with the system. It registers a Windows Scheduled Task — the regular startup folder will not do, because the client needs administrator rights.",
            ["Settings_Hint_AutoConnect"] = "Automatically connects VPN when the app starts.",
            ["Settings_Hint_MinimizeToTray"] =
                "When enabled, closing the window hides the app to the tray; when disabled, closing exits the app.",
            ["Settings_Hint_MinimizeOnConnect"] =
                "As soon as the VPN connects, the window hides itself to the tray. Click the CyroLin tray icon to bring it back.",
            ["Settings_Hint_Notifications"] = "Enables or disables system notifications from the client.",
            ["Settings_Hint_AutoTunneling"] =
                "When enabled, bypass rules are applied. When disabled, all traffic goes through VPN.",
            ["Settings_Hint_RussianDirect"] =
                "The decision is made by DESTINATION ADDRESS, not by app name: traffic to Russian servers goes directly. That is why it keeps working when a bank renames its app or a service moves to a new address. Russian sites see your real IP — which is what they require. Turn off to send everything through the VPN.",
            ["Settings_Hint_DnsLeakProtection"] = "Reduces the risk of DNS requests leaking outside the VPN tunnel.",
            ["Settings_Hint_KillSwitch"] = "Blocks internet temporarily if VPN drops, until the tunnel is restored.",
            ["Settings_Hint_Traffic"] = "Shows traffic usage for session, day, month, and total.",
            ["Settings_Hint_CurrentVersion"] = "Version of the client installed on your device.",
            ["Settings_Hint_CheckUpdates"] = "Checks for a newer client version and starts update flow.",

            // === Diagnostics and logs ===
            ["DiagnosticLog_Title"] = "Send Diagnostics",
            ["DiagnosticLog_Hint"] = "Sends a ZIP archive with VPN logs to the server for analysis. Use when you have connection issues.",
            ["DiagnosticLog_Button"] = "Send Logs",
            ["DiagnosticLog_Collecting"] = "Collecting logs...",
            ["DiagnosticLog_Sending"] = "Sending...",
            ["DiagnosticLog_Sent"] = "Sent.",
            ["DiagnosticLog_IdCopied"] = "ID copied!",
            ["DiagnosticLog_CopyIdHint"] = "Click to copy ID",
            ["DiagnosticLog_Error"] = "Error: {0}",
            ["DiagnosticLog_NoLogs"] = "No logs to send.",
            ["DiagnosticLog_NoKey"] = "No authorization key.",

            // === VN-376: TV screen. Префикс Tv_ ===
            ["Tv_Language"] = "Language",
            ["Tv_ChangeSubscription"] = "Change subscription",
            ["Tv_Status_Starting"] = "Starting...",
            ["Tv_Status_CheckingUpdates"] = "Checking for updates...",
            ["Tv_Status_CheckingLicense"] = "Checking subscription...",
            ["Tv_Status_Activating"] = "Activating subscription...",
            ["Tv_Status_SearchingServer"] = "Looking for the best server...",
            ["Tv_Status_EvaluatingServers"] = "Evaluating servers ({0})...",
            ["Tv_Status_TryingServer"] = "Trying server {0} ({1}/{2})...",
            ["Tv_Status_Connecting"] = "Connecting...",
            ["Tv_Status_Connected"] = "Connected",
            ["Tv_Status_NoInternet"] = "No internet access",
            ["Tv_Status_Reconnecting"] = "Reconnecting...",
            ["Tv_Status_Disconnected"] = "Disconnected",
            ["Tv_Status_Cancelled"] = "Connection cancelled",
            ["Tv_Status_ConnectionError"] = "Connection error",
            ["Tv_Status_StartupError"] = "Startup error",
            ["Tv_Status_UpdateError"] = "Update failed",
            ["Tv_Status_NoServerSelected"] = "No server selected",
            ["Tv_Status_NoServers"] = "No servers found",
            ["Tv_Status_SubExpired"] = "Subscription expired",
            ["Tv_Status_SubInvalid"] = "Subscription is not valid",
            ["Tv_Btn_Connect"] = "Connect",
            ["Tv_Btn_Disconnect"] = "Disconnect",
            ["Tv_Btn_Cancel"] = "Cancel",
            ["Tv_Btn_Retry"] = "Try again",
            ["Tv_Btn_Ok"] = "Got it",
            ["Tv_Btn_Back"] = "Back",
            ["Tv_Btn_RefreshCode"] = "Refresh code",
            ["Tv_Btn_UpdateNow"] = "Update now",
            ["Tv_Metric_Download"] = "↓ DOWNLOAD",
            ["Tv_Metric_Upload"] = "↑ UPLOAD",
            ["Tv_Speed_Placeholder"] = "— MB/s",
            ["Tv_Hint_PickingServer"] = "Picking the fastest server…",
            ["Tv_Pair_Title"] = "Connect your TV",
            ["Tv_Pair_Subtitle"] = "Activate it from your phone — takes half a minute",
            ["Tv_Pair_Step1"] = "1. Scan the QR code with your phone",
            ["Tv_Pair_Step1App"] =
                "Already have the CyroLin app on your phone? Scan it right there — “License” → “Scan QR”: the TV connects on its own, no code or key needed",
            ["Tv_Pair_Step1Bot"] = "or open the Telegram bot @example_vpn_bot — also without a key, the bot recognises you",
            ["Tv_Pair_Step2"] = "2. Confirm your subscription — the TV connects by itself",
            ["Tv_Pair_CodeHint"] = "QR does not scan? Open vpn-service.example/pair on your phone and enter this code:",
            ["Tv_Pair_HintContacting"] = "Contacting the server…",
            ["Tv_Pair_HintScan"] = "Scan the QR code with your phone — the activation page will open",
            ["Tv_Pair_HintRetry"] = "Cannot reach the server. Retrying…",
            ["Tv_Pair_HintApproved"] = "Subscription confirmed — activating…",
            ["Tv_Disclosure_Title"] = "How CyroLin handles your data",
            ["Tv_Disclosure_Vpn"] =
                "CyroLin uses the system VPN interface (VpnService) to route your TV's traffic into an encrypted tunnel to our servers. This is the app's only function.",
            ["Tv_Disclosure_Intro"] =
                "Briefly, and before the app goes online. CyroLin sends to its servers only what the subscription cannot work without.",
            ["Tv_Disclosure_CollectTitle"] = "Sent to CyroLin servers",
            ["Tv_Disclosure_Collect1"] = "Subscription key — to verify that access is paid for",
            ["Tv_Disclosure_Collect2"] = "Anonymous TV identifier — to count devices within one subscription",
            ["Tv_Disclosure_Collect3"] = "Amount of traffic transferred — for plan accounting",
            ["Tv_Disclosure_NotCollectTitle"] = "Never collected or stored",
            ["Tv_Disclosure_NotCollect1"] = "Browsing history and DNS queries",
            ["Tv_Disclosure_NotCollect2"] = "The contents of your traffic",
            ["Tv_Disclosure_NotCollect3"] = "Location, and your IP address once the session ends",
            ["Tv_Disclosure_Policy"] =
                "Details: vpn-service.example/privacy.html · Data deletion: vpn-service.example/delete-data.html",
            ["Tv_Disclosure_Consent"] = "By pressing “Accept” you agree to the privacy policy and the terms of use.",
            ["Tv_Disclosure_Accept"] = "Accept and continue",
            ["Tv_Update_Title"] = "Update available",
            ["Tv_Update_Downloading"] = "Downloading update…",
            ["Tv_Update_Mandatory"] = "Your version is far out of date.\nVersion {0} is available.\nAn update is required.",
            ["Tv_Update_Progress"] = "Updating... {0}%",
            ["Tv_Update_Installing"] = "Installing update...",
            ["Tv_Error_Title"] = "Error",
            ["Tv_Error_ServersTitle"] = "Servers unavailable",
            ["Tv_Error_ServersMessage"] = "Could not load the server list",
            ["Tv_Error_ConnectMessage"] = "Could not connect to the server",
            ["Tv_Error_ConnectAllFailed"] = "Could not connect.\nServers tried: {0}",
            ["Tv_Error_Tunnel"] = "The tunnel failed. Press “Try again”.",
            ["Tv_Error_SubExpiredMessage"] = "Renew your subscription — press “Change subscription” at the bottom of the screen.",
            ["Tv_Error_SubInvalidMessage"] = "Check your subscription — press “Change subscription” at the bottom of the screen.",
            ["Tv_Error_ActivateTitle"] = "Activation failed",
            ["Tv_Error_ActivateMessage"] = "The key arrived, but activation failed. Please try again.",
        }
    };

    /// <summary>
    /// Two-letter ISO codes whose speakers get the Russian interface. The default comparer is
    /// case-sensitive, which works because TwoLetterISOLanguageName returns lowercase codes. Only
    /// LanguageForCulture reads this set.
    /// </summary>
    private static readonly HashSet<string> RussianReadingLanguages = new HashSet<string>
    {
        "ru", "be", "uk", "kk", "ky", "uz", "tg", "hy", "az"
    };

    /// <summary>
    /// Starts as Russian rather than the system culture. The constructor never calls
    /// LanguageForCulture, so the caller must pick the initial language through SetLanguage. The
    /// value always names a key of Translations, because SetLanguage rejects anything else.
    /// </summary>
    private string _currentLanguage = "Русский";
    /// <summary>
    /// Replaced on every language change so that bindings on Texts see a new reference and re-read
    /// their indexer paths.
    /// </summary>
    private ILocalizedTexts _texts;

    /// <summary>
    /// Keeps the public members of LocalizedTexts, including its indexer, when the app is trimmed.
    /// Bindings reach that indexer only by reflection, so without this the trimmer could remove it.
    /// </summary>
    [DynamicDependency(DynamicallyAccessedMemberTypes.PublicProperties, typeof(LocalizedTexts))]
    public LocalizationService()
    {
        // The wrapper holds this service and reads the current language on every lookup, not a
        // snapshot taken here.
        _texts = new LocalizedTexts(this);
    }

    /// <summary>
    /// Read-only here; only SetLanguage changes it.
    /// </summary>
    public string CurrentLanguage => _currentLanguage;

    /// <summary>
    /// Views should bind through this wrapper. A language change replaces the instance, and the
    /// change notification covers it.
    /// </summary>
    public ILocalizedTexts Texts => _texts;

    /// <summary>
    /// Returns a new array on each call, so callers may change it freely. The entries must stay
    /// identical to the Translations keys, or choosing one in the UI will do nothing in
    /// SetLanguage.
    /// </summary>
    public string[] AvailableLanguages => new[] { "Русский", "English" };

    /// <summary>
    ///     Подбирает язык по культуре системы: для русскочитающих языков и инвариантной культуры —
    ///     русский, иначе — английский.
    /// </summary>
    public static string LanguageForCulture(CultureInfo culture)
    {
        // Gives "en" for en-US and "uk" for uk-UA. Languages without a two-letter code come back
        // as three letters and so fall through to English.
        var two = culture.TwoLetterISOLanguageName;
        // "iv" is the invariant culture's code. The invariant culture and an empty name both get
        // Russian, not English.
        if (string.IsNullOrEmpty(two) || two == "iv")
            return "Русский";
        // For example, kk-KZ gives "kk", which is in the set, so Russian; de-DE gives "de", so
        // English.
        return RussianReadingLanguages.Contains(two) ? "Русский" : "English";
    }

    /// <summary>Устанавливает язык интерфейса. Обновляет все привязанные элементы UI.</summary>
    public void SetLanguage(string language)
    {
        // Setting the current language again raises no event and keeps the same wrapper, so
        // bindings are not refreshed for nothing.
        if (_currentLanguage == language)
            return;

        // An unknown or differently cased name is ignored without an error, and the previous
        // language stays active. A null argument would throw here, because Dictionary keys cannot
        // be null.
        if (!Translations.ContainsKey(language))
            return;

        // The language must be set before the new wrapper and the event, so handlers and
        // re-reading bindings see the new value.
        _currentLanguage = language;
        // A new instance is needed even though the old one would already return the new texts.
        // Bindings compare references, and a reused Texts object would not be re-evaluated.
        _texts = new LocalizedTexts(this);
        // null означает «все свойства изменились» по контракту INotifyPropertyChanged.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }

    /// <summary>Типизированная обёртка над сервисом локализации, хранимая как <see cref="ILocalizedTexts" />.</summary>
    public sealed class LocalizedTexts : ILocalizedTexts
    {
        /// <summary>
        /// A back-reference only; all lookup logic and state stay in the owning service.
        /// </summary>
        private readonly LocalizationService _owner;

        /// <summary>
        /// The owner must not be null, or every lookup will throw when it is made.
        /// </summary>
        public LocalizedTexts(LocalizationService owner)
        {
            // Because the current language is a field of each service instance while the tables
            // are static, wrappers made by two different service instances can show different
            // languages at the same time, each following only the service it was built with.
            _owner = owner;
        }

        /// <summary>
        /// Lookups go to the owner's indexer on each call, so the language fallback and the return
        /// of the raw key apply here too.
        /// </summary>
        public string this[string key] => _owner[key];
    }

    /// <summary>
    ///     Индексатор для получения переведённой строки по ключу.
    ///     Если ключ не найден — возвращает сам ключ.
    /// </summary>
    public string this[string key]
    {
        // Lookup order is the current language, then English, then the key itself, so this getter
        // never returns null for a non-null key.
        get
        {
            // For example, with Русский active, "Nav_Home" gives "Главная". A key present only in
            // English gives the English text. A null key throws from TryGetValue instead of
            // falling through.
            if (Translations.TryGetValue(_currentLanguage, out var dict) && dict.TryGetValue(key, out var value))
                return value;

            // fallback to English
            if (Translations.TryGetValue("English", out var engDict) && engDict.TryGetValue(key, out var engValue))
                return engValue;

            // An unknown key such as "Foo_Bar" is shown as "Foo_Bar". A missing translation
            // therefore shows up on screen as its key instead of causing an exception. An empty
            // key returns an empty string.
            return key;
        }
    }

    /// <summary>
    /// Raised only from SetLanguage, and always with a null property name, which tells listeners
    /// that every property changed. It may have no subscribers, hence the null-conditional call.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;
}

using System;
using System.Collections.Generic;

using Android.Content;
using Android.Media;
using Android.OS;
using Android.Text.Format;

using AndroidX.Preference;
using AndroidX.Core.Content.PM;

using BraveRia.SpeedtrapAlert;

namespace SpeedtrapAlertAndroid.Settings
{
    /// <summary>
    /// Настройки, хранящиеся между сессиями приложения.
    /// </summary>
    public class AppSettings : IAppSettings
    {
        #region Public static members

        /// <summary>
        /// Продолжительность пробного периода в днях.
        /// </summary>
        public const int TRIAL_PERIOD = 14;
        
        /// <summary>
        /// Версия приложения при первой инсталляции и инициализации настроек.
        /// </summary>
        public const int VERSION_PREMIERE = 22;

        /// <summary>
        /// Версия приложения с минимальным ограничением для выбора типа данных скорости лимита.
        /// </summary>
        public const int VERSION_OSMMAXSPEED = 37;

        /// <summary>
        /// Версия приложения с поддержкой ``аудиожабы''.
        /// </summary>
        public const int VERSION_AUDIOSYS = 39;

        /// <summary>
        /// Версия приложения с режимом главного экрана ``приборная панель'' 
        /// вместо режима ``большое табло''.
        /// </summary>
        public const int VERSION_DASHBOARD = 40;

        /// <summary>
        /// Версия приложения с режимом курсора карты ``стрелка''
        /// вместо текущего режима ``автомобиль''.
        /// </summary>
        public const int VERSION_MAPCURSOR = 42;

        /// <summary>
        /// Версия приложения с режимом измерения средней скорости и аудиосистемой звукового уведомления.
        /// </summary>
        public const int VERSION_AVGSPEEDAUDIOSYS = 51;

        /// <summary>
        /// Version thresholds are app version codes compared with the stored Version_Code. A
        /// migration step runs when the stored code is strictly below its threshold, so the
        /// constants must keep increasing in release order.
        /// </summary>
        public const int VERSION_IGOREDLIGHTTYPE = 67;

        public const int VERSION_TOLERANCEANDTIMETOCAMERA = 80;

        public const int VERSION_EXITSPECS = 81;

        public const int VERSION_FUSEDLOCATION = 99;

        public const int VERSION_VOICECHANNEL = 109;

        public const int VERSION_PRE14LAST = 113;

        public const int VERSION_NETAPP = 114;

        public const int VERSION_SCHEDULESFIX = 123;

        /// <summary>
        /// Ключ преференций, в котором хранится версия приложения.
        /// </summary>
        public const string PREFERENCES_KEY_VERSIONCODE = "Version_Code";

        /// <summary>
        /// Ключ преференций, в котором хранится уникальный идентификатор инсталляции приложения.
        /// </summary>
        public const string PREFERENCES_KEY_APPID = "App_ID";

        /// <summary>
        /// Ключ преференций, в котором хранится тип системы измерения.
        /// </summary>
        public const string PREFERENCES_KEY_UNITS = "Units";

        /// <summary>
        /// Ключ преференций, в котором хранится признак, что не следует указывать региональные ограничения.
        /// </summary>
        public const string PREFERENCES_KEY_NO_REGIONAL_RESTRICTION = "No_Regional_Restrictions";

        /// <summary>
        /// Ключ преференций, в котором хранится признак, что экран держим всегда включенным.
        /// </summary>
        public const string PREFERENCES_KEY_SCREEN_KEEP_ON = "Screen_Keep_on";

        /// <summary>
        /// Ключ преференций, в котором хранится признак, что экран включается при появлении уведомлений постов.
        /// </summary>
        public const string PREFERENCES_KEY_SCREEN_POPUPS_ON = "Screen_Popups_on";

        /// <summary>
        /// Ключ преференций, в котором хранится признак, что уведомления выводятся также и в области уведомлений.
        /// </summary>
        public const string PREFERENCES_KEY_SCREEN_NOTIFICATIONS = "Screen_Notifications";

        /// <summary>
        /// Ключ преференций, в котором хранится признак, что панель навигации должна быть скрыта.
        /// </summary>
        public const string PREFERENCES_KEY_SCREEN_HIDE_NAVBAR = "Screen_HideNavBar";

        /// <summary>
        /// Ключ преференций, в котором хранится признак, что главный экран - режим ``большое табло''.
        /// </summary>
        public const string PREFERENCES_KEY_MODE_DASHBOARD = "Mode_Dashboard";
        
        /// <summary>
        /// Ключ преференций, в котором хранится признак, что следует использовать предупреждения в мегаполисах.
        /// </summary>
        public const string PREFERENCES_KEY_ALERTS_MEGACITY_USE = "Alerts_Megacity_Use";

        /// <summary>
        /// Ключ преференций, в котором хранится признак, что следует рассчитывать предварительное оповещение -
        /// оповещение для оставшегося времени до камеры.
        /// </summary>
        public const string PREFERENCES_KEY_ALERTS_TIMETOCAMERA_USE = "Alerts_TimeToCamera_Use";

        /// <summary>
        /// Ключ преференций, в котором хранится признак, что следует учитывать расписание работы постов.
        /// </summary>
        public const string PREFERENCES_KEY_ALERTS_SCHEDULES_USE = "Alerts_Schedules_Use";

        /// <summary>
        /// Ключ преференций, в котором хранится признак, что при совпадении параметров в двух БД 
        /// постов следует предпочесть менее новую.
        /// </summary>
        public const string PREFERENCES_KEY_DB_PRIORITY = "Database_Priority";

        /// <summary>
        /// Ключ преференций, в котором хранится скорость, до которой действуют абсолютные поправки 
        /// ``скорость-ЦОДД'' и ``скорость-GPS''.
        /// </summary>
        public const string PREFERENCES_KEY_TOLERANCE_MARGIN1SPEED = "Tolerance_Margin1Speed";

        /// <summary>
        /// Ключ преференций, в котором хранится значение относительной поправки ``скорость-ЦОДД''.
        /// </summary>
        public const string PREFERENCES_KEY_TOLERANCE_MARGIN1PERCENT = "Tolerance_Margin1Percent";

        /// <summary>
        /// Ключ преференций, в котором хранится значение относительной поправки ``скорость-GPS''.
        /// </summary>
        public const string PREFERENCES_KEY_TOLERANCE_MARGIN2PERCENT = "Tolerance_Margin2Percent";

        /// <summary>
        /// Ключ преференций, в котором хранится скорость, с которой действует относительная поправка ``скорость-GPS''.
        /// </summary>
        public const string PREFERENCES_KEY_TOLERANCE_MARGIN2THRESHOLD = "Tolerance_Margin2Threshold";

        /// <summary>
        /// Ключ преференций, в котором хранится совокупность флаговых параметров режима использования поправок в скоростях.
        /// </summary>
        public const string PREFERENCES_KEY_TOLERANCE_USAGE = "Tolerance_Usage";

        /// <summary>
        /// Ключ преференций, в котором хранится признак, что следует отображать плавающий виджет.
        /// </summary>
        public const string PREFERENCES_KEY_LOOK_FLOATING_WIDGET = "LookAndFeel_FloatingWidget";

        /// <summary>
        /// Ключ преференций, в котором хранится признак, что следует отображать плавающий виджет.
        /// </summary>
        public const string PREFERENCES_KEY_LOOK_FLOATING_WIDGET_USE = "LookAndFeel_FloatingWidget_Use";

        /// <summary>
        /// Ключ преференций, в котором хранится содержимое плавающего виджета.
        /// </summary>
        public const string PREFERENCES_KEY_LOOK_FLOATING_WIDGET_CONTENT = "LookAndFeel_FloatingWidget_Content";

        /// <summary>
        /// Ключ преференций, в котором хранится относительный размер плавающего виджета.
        /// </summary>
        public const string PREFERENCES_KEY_LOOK_FLOATING_WIDGET_SIZE = "LookAndFeel_FloatingWidget_Size";

        /// <summary>
        /// Ключ преференций, в котором хранится стиль плавающего виджета.
        /// </summary>
        public const string PREFERENCES_KEY_LOOK_FLOATING_WIDGET_THEME = "LookAndFeel_FloatingWidget_Theme";

        /// <summary>
        /// Ключ преференций, в котором хранится признак, что автоматически устанавливается уровень
        /// масштабирования карты.
        /// </summary>
        public const string PREFERENCES_KEY_LOOK_MAP_AUTO_ZOOM = "LookAndFeel_Map_Auto_Zoom";

        /// <summary>
        /// Ключ преференций, в котором хранится признак, что следует изменять уровень масштабирования
        /// в зависимости от скорости перемещения устройства при включённом режиме "За мной".
        /// </summary>
        public const string PREFERENCES_KEY_LOOK_MAP_FOLLOWME_SETS_ZOOM = "LookAndFeel_Map_FollowMe_Sets_Zoom";

        /// <summary>
        /// Ключ преференций, в котором хранится признак, что в качестве курсора карты следует использовать
        /// простую стрелку.
        /// </summary>
        public const string PREFERENCES_KEY_LOOK_MAP_STANDARD_CURSOR = "LookAndFeel_Map_Standard_Cursor";

        /// <summary>
        /// Ключ преференций, в котором хранится стиль карты при светлой теме.
        /// </summary>
        public const string PREFERENCES_KEY_LOOK_MAP_LIGHT_THEME = "LookAndFeel_Map_Light_Theme";

        /// <summary>
        /// Ключ преференций, в котором хранится стиль карты при тёмной теме.
        /// </summary>
        public const string PREFERENCES_KEY_LOOK_MAP_DARK_THEME = "LookAndFeel_Map_Dark_Theme";

        /// <summary>
        /// Ключ преференций, в котором хранится признак, что на шкале спидометра вывести индикатор уровня лимита.
        /// </summary>
        public const string PREFERENCES_KEY_LOOK_SPEEDOMETER_SCALE_SHOW = "LookAndFeel_Speedometer_Scale_Show";

        /// <summary>
        /// Ключ преференций, в котором хранится диапазон шкалы спидометра.
        /// </summary>
        public const string PREFERENCES_KEY_LOOK_SPEEDOMETER_SCALE_RANGE = "LookAndFeel_Speedometer_Scale_Range";

        /// <summary>
        /// Ключ преференций, в котором хранится стиль спидометра.
        /// </summary>
        public const string PREFERENCES_KEY_LOOK_SPEEDOMETER_THEME = "LookAndFeel_Speedometer_Theme";

        /// <summary>
        /// Ключ преференций, в котором хранится признак, что цвет текста окна уведомления зависит
        /// от типа поста.
        /// </summary>
        public const string PREFERENCES_KEY_LOOK_POPUPS_COLORED = "LookAndFeel_Popups_Colored";

        /// <summary>
        /// Ключ преференций, в котором хранится масштаб текста окна уведомления.
        /// </summary>
        public const string PREFERENCES_KEY_LOOK_POPUPS_SIZE = "LookAndFeel_Popups_Size";

        /// <summary>
        /// Ключ преференций для набора настроек аудиосистемы.
        /// </summary>
        public const string PREFERENCES_KEY_AUDIO = "AudioSettings_Key";

        /// <summary>
        /// Ключ преференций, в котором хранится признак, что следует использовать полученный в фокус
        /// аудиоканал для воспроизведения звуковых уведомлений приложения.
        /// </summary>
        public const string PREFERENCES_KEY_AUDIO_GAIN_FOCUS = "Audio_Gain_Focus";

        /// <summary>
        /// Ключ преференций, в котором хранится признак, что следует прервать воспроизведение звуковых
        /// уведомлений при поступлении входящего звонка.
        /// </summary>
        public const string PREFERENCES_KEY_AUDIO_MUTE_ON_CALL = "Audio_Mute_On_Call";

        /// <summary>
        /// Ключ преференций, в котором хранится аудиоканал для воспроизведения звуков
        /// предупреждений приложения ``Напоминалка о ЦОДД'', отличный от стандартного аудиоканала уведомлений (NOTIFICATION).
        /// </summary>
        public const string PREFERENCES_KEY_AUDIO_SECONDARY_CHANNEL = "Audio_Secondary_Channel";

        /// <summary>
        /// Ключ преференций, в котором хранится признак,что следует использовать аудиоканал входящего звонка VOICE_CALL
        /// для воспроизведения звуков предупреждений.
        /// </summary>
        public const string PREFERENCES_KEY_AUDIO_USE_VOICE_CHANNEL = "Audio_Use_Voice_Channel";

        /// <summary>
        /// Ключ преференций, в котором хранится уровень громкости аудио-канала входящего звонка VOICE_CALL
        /// для воспроизведения звуков предупреждений. Конвертируется из 0.0..1.0 в 0..10.
        /// </summary>
        public const string PREFERENCES_KEY_AUDIO_VOICE_CHANNEL_VOLUME = "Audio_Voice_Channel_Volume";

        /// <summary>
        /// Ключ преференций, в котором хранится признак,что следует использовать собственный уровень громкости
        /// аудиоканала для воспроизведения уведомлений ``Напоминалки о ЦОДД'', независимо от системного уровня уведомлений.
        /// Применяется, только если задан вторичный аудиоканал оповещений.
        /// </summary>
        public const string PREFERENCES_KEY_AUDIO_SECONDARY_CHANNEL_MANAGE_VOLUME = "Audio_Secondary_Channel_Manage_Volume";

        /// <summary>
        /// Ключ преференций, в котором хранится уровень громкости аудиоканала для воспроизведения уведомлений приложения 
        /// ``Напоминалка о ЦОДД'', независимо от системного уровня уведомлений. Конвертируется из 0.0..1.0 в 0..10. 
        /// Применяется, только если задан вторичный аудиоканал оповещений.
        /// </summary>
        public const string PREFERENCES_KEY_AUDIO_SECONDARY_CHANNEL_VOLUME = "Audio_Secondary_Channel_Volume";

        /// <summary>
        /// Ключ преференций, в котором хранится имя текущего сгенерированного голоса.
        /// </summary>
        public const string PREFERENCES_KEY_AUDIO_VOICE_NAME = "Audio_Voice_Name";

        /// <summary>
        /// Ключ преференций, в котором хранится имя для отображения текущего голоса в настройках системы.
        /// </summary>
        public const string PREFERENCES_KEY_AUDIO_VOICE_DISPLAYNAME = "Audio_Voice_DisplayName";

        /// <summary>
        /// Ключ преференций, в котором хранится текущая скорость речи голоса.
        /// </summary>
        public const string PREFERENCES_KEY_AUDIO_VOICE_RATE = "Audio_Voice_Rate";

        /// <summary>
        /// Ключ преференций, в котором хранится текущий относительный тон речи голоса.
        /// </summary>
        public const string PREFERENCES_KEY_AUDIO_VOICE_PITCH = "Audio_Voice_Pitch";

        /// <summary>
        /// Ключ преференций, в котором хранится интервал тишины перед воспроизведением предупреждения о ЦОДД.
        /// </summary>
        public const string PREFERENCES_KEY_AUDIO_VOICE_SILENCE = "Audio_Voice_Silence";

        /// <summary>
        /// Ключ преференций, в котором хранится текущая громкость воспроизведения голосовых оповещений.
        /// </summary>
        public const string PREFERENCES_KEY_AUDIO_VOICE_VOLUME = "Audio_Voice_Volume";

        /// <summary>
        /// Ключ преференций, в котором хранится текущая громкость воспроизведения звуков оповещения о ЦОДД.
        /// </summary>
        public const string PREFERENCES_KEY_AUDIO_SOUND_VOLUME = "Audio_Sound_Volume";

        /// <summary>
        /// Ключ преференций, в котором хранится признак, что звук оповещения о ЦОДД будет воспроизводиться
        /// перед голосовым.
        /// </summary>
        public const string PREFERENCES_KEY_AUDIO_BEEPER_ENABLED = "Audio_Beeper_Enabled";

        /// <summary>
        /// Ключ преференций, в котором хранится частота пищалки в герцах.
        /// </summary>
        public const string PREFERENCES_KEY_AUDIO_BEEPER_FREQ = "Audio_Beeper_Freq";

        /// <summary>
        /// Ключ преференций, в котором хранится громкость пищалки от 0.0 до 1.0.
        /// </summary>
        public const string PREFERENCES_KEY_AUDIO_BEEPER_VOLUME = "Audio_Beeper_Volume";

        /// <summary>
        /// Ключ преференций, которые хранятят интервал звукового оповещения в секундах.
        /// </summary>
        public const string PREFERENCES_KEY_AUDIO_BEEPER_INTERVAL = "Audio_Beeper_Interval";

        /// <summary>
        /// Ключ преференций, в котором хранится признак, что интервал между звуковыми оповещениями следует рассчитывать автоматически.
        /// </summary>
        public const string PREFERENCES_KEY_AUDIO_BEEPER_AUTO_INTERVAL = "Audio_Beeper_Auto_Interval";

        /// <summary>
        /// Ключ преференций, в котором хранится признак, что при сближении интервал между звуковыми оповещениями следует уменьшать.
        /// </summary>
        public const string PREFERENCES_KEY_AUDIO_BEEPER_PROGRESSIVE = "Audio_Beeper_Progressive";

        /// <summary>
        /// Ключ преференций, в котором хранится режим измерения средней скорости.
        /// </summary>
        public const string PREFERENCES_KEY_AVGSPEED_MODE = "AdvancedSettings_AvgSpeed_Mode";

        /// <summary>
        /// Ключ преференций, в котором хранится признак проигрывания предупреждающего звука
        /// при измерении средней скорости.
        /// </summary>
        public const string PREFERENCES_KEY_AVGSPEED_BEEPER = "AdvancedSettings_AvgSpeed_Beeper";

        /// <summary>
        /// Ключ преференций, в котором хранится признак остановки измерения средней скорости
        /// на ближайшем посту с сообщением о смене ограничения.
        /// </summary>
        public const string PREFERENCES_KEY_AVGSPEED_LEGAL_SPEED = "AdvancedSettings_AvgSpeed_LegalSpeed";

        /// <summary>
        /// Ключ преференций, в котором хранится признак учёта белых знаков-окончаний ``OSM Lite''
        /// как окончание, а не начало участка.
        /// </summary>
        public const string PREFERENCES_KEY_AVGSPEED_IGO4_AS_START = "AdvancedSettings_AvgSpeed_TreatIGO4AsStart";

        /// <summary>
        /// Ключ преференций, в котором хранится признак отключения предустановленных оповещений
        /// при включении режима использования имеющихся баз.
        /// </summary>
        public const string PREFERENCES_KEY_REALTIME_USE = "AdvancedSettings_Realtime_Use";

        /// <summary>
        /// Ключ преференций, в котором хранится признак включения подсказок.
        /// </summary>
        public const string PREFERENCES_KEY_ADDITIONAL_HINTS = "AdvancedSettings_Additional_Hints";

        /// <summary>
        /// Ключ преференций, в котором хранится признак, что следует проверять предоставление приложению
        /// необходимых прав при запуске.
        /// </summary>
        public const string PREFERENCES_KEY_CHECK_PERMISSIONS = "AdvancedSettings_Check_Permissions";

        /// <summary>
        /// Ключ преференций, в котором хранится имя Bluetooth-устройства, используемого как основное.
        /// </summary>
        public const string PREFERENCES_KEY_BLUETOOTH_DEVICE = "Bluetooth_Device";

        /// <summary>
        /// Ключ преференций, в котором хранится признак, что Bluetooth-устройство было подключено до закрытия приложения.
        /// </summary>
        public const string PREFERENCES_KEY_BLUETOOTH_CONNECTED = "Bluetooth_Connected";

        /// <summary>
        /// Ключ преференций, в котором хранится строка перечисления имён подключённых Bluetooth-устройств.
        /// </summary>
        public const string PREFERENCES_KEY_BLUETOOTH_CONNECTED_DEVICES = "Bluetooth_Connected_Devices";

        /// <summary>
        /// Ключ преференций, в котором хранится признак, что Bluetooth-соединение следует инициализировать автоматически 
        /// одновременно с запуском приложения.
        /// </summary>
        public const string PREFERENCES_KEY_BLUETOOTH_AUTOSTART = "Bluetooth_AutoStart";

        /// <summary>
        /// Ключ преференций, в котором хранится признак, что следует автоматически стартовать с устройством, 
        /// указанным в PREFERENCES_KEY_BLUETOOTH_DEVICE, при его подключении.
        /// </summary>
        public const string PREFERENCES_KEY_BLUETOOTH_AUTOSTART_APP = "Bluetooth_AutoStart_App";

        /// <summary>
        /// Ключ преференций, в котором хранится признак, что Bluetooth-соединение следует закроет вместе с закрытием приложения.
        /// </summary>
        public const string PREFERENCES_KEY_BLUETOOTH_AUTOSTOP = "Bluetooth_AutoStop";

        /// <summary>
        /// Ключ преференций, в котором хранится признак перевода Bluetooth-гарнитуры в режим воспроизведения журналов радиосвязи 
        /// в момент получения входящего телефонного звонка.
        /// </summary>
        public const string PREFERENCES_KEY_BLUETOOTH_INCALL_MODE = "Bluetooth_InCall_Mode";

        /// <summary>
        /// Ключ преференций, в котором хранится признак воспроизведения журналов радиосвязи по Bluetooth-гарнитуре по протоколу MUSIC
        /// при входящем телефонном звонке, если PREFERENCES_KEY_BLUETOOTH_INCALL_MODE = false.
        /// </summary>
        public const string PREFERENCES_KEY_BLUETOOTH_INCALL_MUSIC = "Bluetooth_Incall_Music";

        /// <summary>
        /// Ключ преференций, в котором хранится признак, что следует ждать состояния ASU.STATE_SCO_OFF после отключения Bluetooth-гарнитуры.
        /// </summary>
        public const string PREFERENCES_KEY_BLUETOOTH_INCALL_WAIT_SCO = "Bluetooth_Incall_WaitSCO";

        /// <summary>
        /// Ключ преференций, в котором хранится масштаб карты.
        /// </summary>
        public const string PREFERENCES_KEY_MAP_ZOOM = "Map_Zoom";

        /// <summary>
        /// Ключ преференций, в котором хранится текущий список источников для отображения камер на карте.
        /// </summary>
        public const string PREFERENCES_KEY_MAP_MODE = "Map_Mode";

        /// <summary>
        /// Ключ преференций, в котором хранится признак ориентации карты по течению.
        /// </summary>
        public const string PREFERENCES_KEY_MAP_AUTOROTATE = "Map_AutoRotate";

        /// <summary>
        /// Ключ преференций, в котором хранится признак отображения пробок на карте.
        /// </summary>
        public const string PREFERENCES_KEY_MAP_TRAFFIC = "Map_Traffic";

        /// <summary>
        /// Ключ преференций, в котором хранится коэффициент допуска в скорости перед знаком.
        /// </summary>
        public const string PREFERENCES_KEY_SPEEDLIMIT_TOLERANCE_BEFORE = "SpeedLimits_ToleranceBefore";

        /// <summary>
        /// Ключ преференций, в котором хранится отсечка между единицами измерения koi_before и koi_after.
        /// </summary>
        public const string PREFERENCES_KEY_SPEEDLIMIT_TOLERANCE_BOUNDARY = "SpeedLimits_ToleranceBoundary";
        
        /// <summary>
        /// Ключ преференций, в котором хранится коэффициент допуска в скорости после знака.
        /// </summary>
        public const string PREFERENCES_KEY_SPEEDLIMIT_TOLERANCE_AFTER = "SpeedLimits_ToleranceAfter";

        /// <summary>
        /// Ключ преференций, в котором хранится признак включения контроля превышения скорости.
        /// </summary>
        public const string PREFERENCES_KEY_SPEEDLIMIT_EXCESS_CONTROL = "SpeedLimits_Excess_Control";

        /// <summary>
        /// Ключ преференций, в котором хранится признак непрерывного контроля превышения скорости.
        /// </summary>
        public const string PREFERENCES_KEY_SPEEDLIMIT_EXCESS_CONTROL_AGGRESSIVE = "SpeedLimits_Excess_Aggressive";

        /// <summary>
        /// Ключ преференций, в котором хранится имя файла звука warning.
        /// </summary>
        public const string PREFERENCES_KEY_SPEEDLIMIT_EXCESS_SOUND = "SpeedLimits_Excess_Sound";

        /// <summary>
        /// Ключ преференций, в котором хранится признак включения контроля смены максимальной скорости.
        /// </summary>
        public const string PREFERENCES_KEY_SPEEDLIMIT_CHANGE_ALERTS = "SpeedLimits_Change_Alerts";

        /// <summary>
        /// Ключ преференций, в котором хранится соотношение между текущей скоростью и максимальной для вывода уведомления о смене максимальной скорости.
        /// </summary>
        public const string PREFERENCES_KEY_SPEEDLIMIT_CHANGE_RELSPEED = "SpeedLimits_Change_RelSpeed";

        /// <summary>
        /// Ключ преференций, в котором хранится минимально допустимая максимальная скорость для вывода уведомления о её смене.
        /// </summary>
        public const string PREFERENCES_KEY_SPEEDLIMIT_CHANGE_MINSPEED = "SpeedLimits_Change_MinSpeed";

        /// <summary>
        /// Ключ преференций, в котором хранится признак вывода знаков ограничения скорости на карту.
        /// </summary>
        public const string PREFERENCES_KEY_SPEEDLIMIT_SHOW_ON_MAP = "SpeedLimits_Change_ShowOnMap";

        /// <summary>
        /// Ключ преференций, в котором хранится провайдер системы GPS навигации.
        /// </summary>
        public const string PREFERENCES_KEY_LOCATION_PROVIDER = "AdvancedSettings_Location_Provider";

        /// <summary>
        /// Ключ преференций, в котором хранится приложение, стартуемое с нашим приложением.
        /// </summary>
        public const string PREFERENCES_KEY_AUTORUN_APP = "AdvancedSettings_Autorun_App";

        /// <summary>
        /// This key holds a stored boolean-or-other value under the Tp name; only
        /// PREFERENCES_KEY_TP_UNLOCKED is written by this class.
        /// </summary>
        public const string PREFERENCES_KEY_TP_CHECKED = "AdvancedSettings_Tp_Checked";

        public const string PREFERENCES_KEY_TP_END = "AdvancedSettings_Tp_End";

        /// <summary>
        /// This key holds the Unlocked flag; it is false on first launch and read back by Load.
        /// </summary>
        public const string PREFERENCES_KEY_TP_UNLOCKED = "AdvancedSettings_Tp_Unlocked";

        /// <summary>
        /// OnceDisplayed is stored as its int value, and 0 is read back as OnceDisplayed.Nothing.
        /// </summary>
        public const string PREFERENCES_KEY_ONCE_DISPLAYED = "Once_Displayed";

        /// <summary>
        /// This is the counter that IncrementTicksForRateOnce raises and ResetAppId sets to 0.
        /// </summary>
        public const string PREFERENCES_KEY_TICKS_FOR_RATE = "Ticks_For_RateTheApp";

        #endregion Public static members

        #region Public members

        /// <summary>
        /// Текущий контекст приложения.
        /// </summary>
        public Context CurrentContext { get; set; }

        /// <summary>
        /// Значения параметров для диалогов.
        /// </summary>
        public Dictionary<string, List<ValueLabelPair>> DialogValues { get; set; }

        /// <summary>
        /// Приложение запущено впервые.
        /// </summary>
        public bool FirstLaunch { get; set; }

        /// <summary>
        /// Текущее состояние информационных сообщений.
        /// </summary>
        public OnceDisplayed OnceDisplayed
        {
            get { return _OnceDisplayed; }
            set
            {
                // This setter persists immediately with Commit, unlike most properties, which need
                // one of the Save methods.
                _OnceDisplayed = value;
                // Every member that reads or writes preferences resolves them from CurrentContext
                // on each call, so CurrentContext must be set before any of them is used.
                ISharedPreferences pref = PreferenceManager.GetDefaultSharedPreferences(CurrentContext);
                ISharedPreferencesEditor prefEditor = pref.Edit();
                prefEditor.PutInt(PREFERENCES_KEY_ONCE_DISPLAYED, (int)_OnceDisplayed);
                prefEditor.Commit();
            }
        }

        /// <summary>
        /// Версия программы, которая сохранена в настройках.
        /// </summary>
        public int VersionCode
        {
            get
            {
                // Read from the store on every access, not cached. A store that never held a
                // version gives 0.
                ISharedPreferences pref = PreferenceManager.GetDefaultSharedPreferences(CurrentContext);
                int result = pref.GetInt(PREFERENCES_KEY_VERSIONCODE, 0);

                return result;
            }
        }

        /// <summary>
        /// Текущее значение тика для запроса рекомендации приложения.
        /// </summary>
        public int TicksForRateTheApp { get; private set; }

        /// <summary>
        /// Уникальный идентификатор установки приложения.
        /// </summary>
        public Guid InstallationId { get; set; }

        /// <summary>
        /// Расшифрована ли дополнительная функциональность приложения.
        /// </summary>
        public bool Unlocked { get; set; }

        /// <summary>
        /// Код основного региона, в котором используется устройство.
        /// </summary>
        public static string DeviceRegion
        {
            // Read from the process default locale on every access, so it follows a locale change
            // without reloading settings.
            get { return Java.Util.Locale.Default.Country; }
        }

        /// <summary>
        /// Код основного языка устройства.
        /// </summary>
        public static string DeviceLanguage
        {
            get { return Java.Util.Locale.Default.Language; }
        }

        /// <summary>
        /// Имена постов в базе данных необходимо преобразовывать в зависимости от 
        /// выбранной локали.
        /// </summary>
        public bool TranslateSpeedtrapNames { get; private set; }

        /// <summary>
        /// Тип системы измерения: 0 - километры, 1 - мили, 2 - мили&футы.
        /// </summary>
        public int Units
        { 
            get { return _Units; } 
            set 
            {
                _Units = value;
                // Units is clamped to the nearest bound, so -1 becomes 0 and 5 becomes 2. Most
                // other numeric setters reset an out-of-range value to a default instead.
                if (_Units < 0)
                    _Units = 0;
                else if (_Units > 2)
                    _Units = 2; 
            } 
        }

        /// <summary>
        /// Не указывать регион-ограничительные постановления, например, в ОАЭ все знаки имеют суффикс "For Emirati Plate".
        /// </summary>
        public int NoRegionalRestrictions
        { 
            get { return _NoRegionalRestriction; }
            set
            {
                // Written through to preferences at once with Commit.
                _NoRegionalRestriction = value;
                ISharedPreferences pref = PreferenceManager.GetDefaultSharedPreferences(CurrentContext);
                ISharedPreferencesEditor prefEditor = pref.Edit();
                prefEditor.PutInt(PREFERENCES_KEY_NO_REGIONAL_RESTRICTION, _NoRegionalRestriction);
                prefEditor.Commit();
            }
        }

        /// <summary>
        /// Признак, что экран держим всегда включенным.
        /// </summary>
        public bool ScreenKeepOn { get; set; }

        /// <summary>
        /// Признак, что экран включается при появлении уведомлений приложения.
        /// </summary>
        public bool ScreenWakeUpByPopups { get; set; }

        /// <summary>
        /// Признак, что уведомления выводятся также и в области уведомлений.
        /// </summary>
        public bool ScreenNotifications { get; set; }

        /// <summary>
        /// Скорость, до которой применяется фиксированная поправка скоростемера.
        /// </summary>
        public double ToleranceMargin1Speed { get; set; }

        /// <summary>
        /// Фиксированная поправка скоростемера.
        /// </summary>
        public double ToleranceMargin1Percent { get; set; }

        /// <summary>
        /// Относительная поправка приемника GPS.
        /// </summary>
        public double ToleranceMargin2Percent { get; set; }

        /// <summary>
        /// Скорость, после которой применяется относительная поправка приемника GPS.
        /// </summary>
        public double ToleranceMargin2Threshold { get; set; }

        /// <summary>
        /// Флаги режима использования поправок к скоростям.
        /// </summary>
        public int ToleranceUsage { get; set; }

        /// <summary>
        /// Масштаб карты по умолчанию. Обязательно [1,21].
        /// </summary>
        public float MapZoom 
        { 
            get { return _MapZoom; } 
            set 
            { 
                _MapZoom = value;
                // A zoom outside [1,21] is replaced by 15, not clamped to the nearest bound, so 22
                // and 0.5 both become 15.
                if (_MapZoom < MAP_MIN_ZOOM || _MapZoom > MAP_MAX_ZOOM)
                    _MapZoom = MAP_BETTER_ZOOM;
            } 
        }

        /// <summary>
        /// Режим отображения камер на карте. Обязательно [0,3].
        /// </summary>
        public int MapMode
        {
            get { return _MapMode; }
            set
            {
                _MapMode = value;
                // Any mode outside 0..3 becomes 0, not the nearest bound.
                if (_MapMode < 0 || _MapMode > 3)
                    _MapMode = 0;
            }
        }

        /// <summary>
        /// Если true, карта все время сориентирована на движение вперед.
        /// </summary>
        public bool MapAutorotate { get; set; }

        /// <summary>
        /// Если true, показывать на карте слой дорожных пробок.
        /// </summary>
        public bool MapTraffic { get; set; }

        /// <summary>
        /// Если true, то масштабирование карты необходимо вычислять автоматически
        /// с учетом текущей скорости.
        /// </summary>
        public bool MapAutoZoom { get; set; }

        /// <summary>
        /// Изменять уровень масштабирования в зависимости от скорости перемещения
        /// устройства при включённом режиме "За мной".
        /// </summary>
        public bool MapFollowMeSetsZoom { get; set;  }

        /// <summary>
        /// Если true, то в качестве курсора карты следует использовать простую стрелку, 
        /// если false - изображение автомобиля.
        /// </summary>
        public bool MapStandardCursor { get; set; }

        /// <summary>
        /// Какое из окон главного экрана приложения будет основным при запуске: 
        /// - false - окно с большими цифрами;
        /// - true - приборная панель.
        /// </summary>
        public bool DashboardMode { get; set; }

        /// <summary>
        /// Следует ли загружать точки для мегаполисов.
        /// </summary>
        public bool UseMegacityMode { get; set; }

        /// <summary>
        /// Следует ли выводить предупреждения для расстояния, которое автомобиль преодолевает за 20 секунд.
        /// </summary>
        public bool UseTimeToCamera { get; set; }

        /// <summary>
        /// Следует ли учитывать расписания работы постов.
        /// </summary>
        public bool UseRadarsSchedules { get; set; }

        /// <summary>
        /// При совпадении параметров нескольких постов предпочесть менее старую инф-ю.
        /// </summary>
        public bool DatabasePriority { get; set; }

        /// <summary>
        /// Признак отключения выбранных точек и запуск только алгоритма экстраполяции.
        /// </summary>
        public bool UseRealtimeAlerts { get; set; }

        /// <summary>
        /// Следует ли проверять предоставление приложению необходимых прав при запуске.
        /// </summary>
        public bool CheckPermissionsOnStart { get; set; }

        /// <summary>
        /// Стиль карты при светлой теме:
        /// 0 = Без стиля
        /// 1 = День 1.
        /// Обязательно [0,1].
        /// </summary>
        public int MapLightTheme
        { 
            get { return _MapLightTheme; } 
            set 
            { 
                _MapLightTheme = value;
                if (_MapLightTheme < 0)
                    _MapLightTheme = 0;
                else if (_MapLightTheme > 1)
                    _MapLightTheme = 1;
            } 
        }

        /// <summary>
        /// Стиль карты при тёмной теме:
        /// 0 = Без стиля
        /// 1 = Ночь 1
        /// 2 = Ночь 2.
        /// Обязательно [0,2].
        /// </summary>
        public int MapDarkTheme
        { 
            get { return _MapDarkTheme; } 
            set 
            { 
                _MapDarkTheme = value;
                if (_MapDarkTheme < 0)
                    _MapDarkTheme = 0;
                else if (_MapDarkTheme > 2)
                    _MapDarkTheme = 2;
            } 
        }

        /// <summary>
        /// Если true, цвет текста окна уведомления зависит от типа поста, если false - стандартный белый.
        /// </summary>
        public bool ColorPopups { get; set; }

        /// <summary>
        /// Масштаб текста окна уведомления.
        /// </summary>
        public float PopupsSize { get { return PopupSizes[_PopupsSizeIndex]; } }

        // Режимы для спидометра
        
        /// <summary>
        /// Если true, на шкале спидометра отображается индикатор уровня лимита.
        /// </summary>
        public bool SpeedometerScaleShow { get; set; }

        /// <summary>
        /// Диапазон шкалы спидометра:
        /// 0 = 160 км/ч (100 миль/ч),
        /// 1 = 260 км/ч (160 миль/ч).
        /// Обязательно [0,1].
        /// </summary>
        public int SpeedometerScaleRange
        { 
            get { return _SpeedometerScaleRange; } 
            set 
            { 
                _SpeedometerScaleRange = value;
                if (_SpeedometerScaleRange < 0)
                    _SpeedometerScaleRange = 0;
                else if (_SpeedometerScaleRange > 1)
                    _SpeedometerScaleRange = 1;
            } 
        }

        /// <summary>
        /// Значение максимальной скорости на спидометре согласно типу системы измерения.
        /// </summary>
        public double SpeedometerScaleRangeValue
        {
            get
            {
                // Units 0 is kilometres; both mile modes (1 and 2) use mile scales. The result is
                // 160 or 260 km/h, or 100 or 160 mph.
                if (_Units == 0)
                {
                    if (_SpeedometerScaleRange == 0)
                        return 160d;
                    return 260d;
                }

                if (_SpeedometerScaleRange == 0)
                    return 100d;
                return 160d;
            }
        }

        /// <summary>
        /// Стиль спидометра: 
        /// 0 = Тёмный, 
        /// 1 = Светлый, 
        /// 2 = Адаптивный.
        /// Обязательно [0,2].
        /// </summary>
        public int SpeedometerTheme
        { 
            get { return _SpeedometerTheme; } 
            set 
            { 
                _SpeedometerTheme = value;
                if (_SpeedometerTheme < 0)
                    _SpeedometerTheme = 0;
                else if (_SpeedometerTheme > 2)
                    _SpeedometerTheme = 2;
            } 
        }

        // Режимы для плавающего спидометра

        /// <summary>
        /// Надо ли отображать плавающий спидометр.
        /// </summary>
        public bool UseFloatingWidget { get; set; }

        /// <summary>
        /// Относительный размер плавающего спидометра.
        /// </summary>
        public float FloatingWidgetSize { get { return FloatingWidgetSizes[_FloatingWidgetSizeIndex]; } }

        /// <summary>
        /// Содержимое плавающего спидометра:
        /// 0 = Ок;
        /// 1 = Превышение аудиожабой;
        /// 2 = Превышение любым сигналом;
        /// 3 = Всегда.
        /// Обязательно [0,3].
        /// </summary>
        public int FloatingWidgetContent
        { 
            get { return _FloatingWidgetContent; } 
            set 
            { 
                _FloatingWidgetContent = value;
                if (_FloatingWidgetContent < 0)
                    _FloatingWidgetContent = 0;
                else if (_FloatingWidgetContent > 3)
                    _FloatingWidgetContent = 3;
            } 
        }

        /// <summary>
        /// Стиль спидометра:
        /// 0 = Тёмный,
        /// 1 = Светлый,
        /// 2 = Адаптивный.
        /// Обязательно [0,2].
        /// </summary>
        public int FloatingWidgetTheme
        { 
            get { return _FloatingWidgetTheme; } 
            set 
            { 
                _FloatingWidgetTheme = value;
                if (_FloatingWidgetTheme < 0)
                    _FloatingWidgetTheme = 0;
                else if (_FloatingWidgetTheme > 2)
                    _FloatingWidgetTheme = 2;
            } 
        }

        // Режимы для аудиосистемы

        /// <summary>
        /// Надо ли запрашивать аудио-канал при регистрации тревожного сигнала.
        /// </summary>
        public bool GainAudioFocus { get; set; }

        /// <summary>
        /// Надо ли прерывать воспроизведения оповещений при получении входящего звонка.
        /// </summary>
        public bool MuteOnCall { get; set; }

        /// <summary>
        /// Какой аудио-канал использовать при воспроизведении звуковых уведомлений.
        /// По умолчанию: AudioStream.Notification.
        /// </summary>
        public int DefaultAudioChannel { get; set; }

        /// <summary>
        /// В случае, если необходимо воспроизвести оповещение на аудиоканале отличном от AudioStream.Notification 
        /// (обычно AudioStream.Music), то его следует установить в поле SecondaryAudioChannel.
        /// </summary>
        public int SecondaryAudioChannel { get; set; }

        /// <summary>
        /// Полное имя текущего голоса, используемого для воспроизведения предупреждений ЦОДД.
        /// </summary>
        public string VoiceName { get; set; }

        /// <summary>
        /// Имя текущего голоса для отображения в настройках системы.
        /// </summary>
        public string VoiceDisplayName { get; set; }

        /// <summary>
        /// Текущая скорость речи.
        /// </summary>
        public float VoiceRate
        {
            get { return _VoiceRate; }
            set
            {
                _VoiceRate = value;
                // Rates outside 0.5..2 reset to normal speed 1, not to the nearest bound.
                if (_VoiceRate > 2f || _VoiceRate < 0.5f)
                    _VoiceRate = 1f;
            }
        }

        /// <summary>
        /// Текущий относительный тон речи.
        /// </summary>
        public float VoicePitch
        {
            get { return _VoicePitch; }
            set
            {
                _VoicePitch = value;
                // Pitch follows the same rule as rate: outside 0.5..2 it becomes 1.
                if (_VoicePitch > 2f || _VoicePitch < 0.5f)
                    _VoicePitch = 1f;
            }
        }

        /// <summary>
        /// Интервал тишины перед воспроизведением предупреждения о ЦОДД, в ms. 0=Без интервала.
        /// Может быть 0..3000.
        /// </summary>
        public long VoiceSilence
        {
            get { return _VoiceSilence; } 
            set 
            { 
                _VoiceSilence = value;
                // The value is milliseconds, and anything outside 0..3000 means no silence rather
                // than the limit.
                if (_VoiceSilence < 0L || _VoiceSilence > 3000L)
                    _VoiceSilence = 0L;
            } 
        }

        /// <summary>
        /// Громкость голосовых уведомлений. Может быть в пределах [0.0f..1.0f].
        /// </summary>
        public float VoiceVolume 
        { 
            get { return _VoiceVolume; } 
            set 
            { 
                _VoiceVolume = value;
                // Volumes outside 0..1 reset to full volume 1.
                if (_VoiceVolume < 0f || _VoiceVolume > 1f)
                    _VoiceVolume = 1f;
            } 
        }

        /// <summary>
        /// Громкость воспроизведения звуковых сигналов о ЦОДД. Может быть в пределах [0.0f..1.0f].
        /// </summary>
        public float SoundVolume 
        { 
            get { return _SoundVolume; } 
            set
            {
                _SoundVolume = value;
                if (_SoundVolume < 0f || _SoundVolume > 1f)
                    _SoundVolume = 1f;
            } 
        }

        /// <summary>
        /// При предУпреждении о ЦОДД воспроизводить звук пищалки.
        /// </summary>
        public bool BeeperEnabled { get; set; }

        /// <summary>
        /// Частота пищалки, в герцах. Возможно 200..5000.
        /// </summary>
        public int BeeperFrequency
        { 
            get { return _BeeperFrequency; } 
            set 
            { 
                _BeeperFrequency = value;
                // An out-of-range frequency becomes 500 Hz, while SetDefaultSettings and Load's
                // fallback use 1000.
                if (_BeeperFrequency < 200 || _BeeperFrequency > 5000)
                    _BeeperFrequency = 500;
            }
        }

        /// <summary>
        /// Громкость пищалки в пределах [0.0f..1.0f].
        /// </summary>
        public float BeeperVolume 
        { 
            get { return _BeeperVolume; } 
            set 
            {
                _BeeperVolume = value;
                if (_BeeperVolume < 0f || _BeeperVolume > 1f)
                    _BeeperVolume = 1f;
            } 
        }

        /// <summary>
        /// Interval between beeper signals in seconds. Интервал между сигналами звукового оповещения. 
        /// Возможно [2..8].
        /// </summary>
        public int BeeperInterval
        { 
            get { return _BeeperInterval; } 
            set 
            { 
                _BeeperInterval = value;
                // An out-of-range interval becomes 3 seconds.
                if (_BeeperInterval < 2 || _BeeperInterval > 8)
                    _BeeperInterval = 3;
            } 
        }

        /// <summary>
        /// Надо ли автоматически вычислять интервал звукового оповещения.
        /// </summary>
        public bool BeeperAutoInterval { get; set; }

        /// <summary>
        /// Надо ли статегично уменьшать интервал звукового оповещения при сближении.
        /// </summary>
        public bool BeeperProgressive { get; set; }

        /// <summary>
        /// Следует ли для воспроизведения звуков оповещений использовать аудиоканал, 
        /// который используется для входящих вызовов (AudioStream.VoiceCall). По умолчанию, false.
        /// </summary>
        public bool UseVoiceChannel { get; set; }

        /// <summary>
        /// Уровень громкости аудиоканала по AudioStream.VoiceCall.  Может быть в пределах [0.0f..1.0f].По умолчанию, 0.5f.
        /// </summary>
        public float VoiceChannelVolume
        {
            get { return _VoiceChannelVolume; }
            set
            {
                _VoiceChannelVolume = value;
                // An out-of-range voice-call volume becomes 0.5.
                if (_VoiceChannelVolume < 0f || _VoiceChannelVolume > 1f)
                    _VoiceChannelVolume = 0.5f;
            }
        }

        /// <summary>
        /// Уровень громкости вторичного аудиоканала. Может быть в пределах[0.0f..1.0f]. По умолчанию, 0.5f.
        /// </summary>
        public float SecondaryChannelVolume
        {
            get { return _SecondaryChannelVolume; }
            set
            {
                _SecondaryChannelVolume = value;
                // An out-of-range secondary-channel volume becomes 0.5.
                if (_SecondaryChannelVolume < 0f || _SecondaryChannelVolume > 1f)
                    _SecondaryChannelVolume = 0.5f;
            }
        }

        /// <summary>
        /// Надо ли регулировать громкость вторичного канала независимо от системной громкости. По умолчанию, false.
        /// </summary>
        public bool SecondaryChannelManageVolume { get; set; }

        // Режимы Bluetooth

        /// <summary>
        /// Bluetooth устройство, используемое для воспроизведения оповещений.
        /// Имя, по которому можно идентифицировать устройство Bluetooth.
        /// </summary>
        public string BluetoothDevice { get; set; }

        /// <summary>
        /// Следует ли автоматически подключить Bluetooth-гарнитуру при запуске приложения.
        /// </summary>
        public bool BluetoothAutoStart { get; set; }
        
        /// <summary>
        /// Следует ли автоматически запускать приложение, если подключается выбранная Bluetooth-гарнитура.
        /// </summary>
        public bool BluetoothAutoStartApp { get; set; }

        /// <summary>
        /// Следует ли закрывать Bluetooth-соединение вместе с закрытием приложения.
        /// </summary>
        public bool BluetoothAutoStop { get; set; }

        /// <summary>
        /// Следует ли переводить Bluetooth-гарнитуру в режим воспроизведения журналов радиосвязи в момент получения входящего звонка.
        /// </summary>
        public bool BluetoothIncallMode { get; set; }

        /// <summary>
        /// Следует ли переключать Bluetooth-гарнитуру в режим AudioSU.UsageMedia, когда входит звонок 
        /// и BluetoothIncallMode = false.
        /// </summary>
        public bool BluetoothIncallMusic { get; set; }

        /// <summary>
        /// Обрабатывать ли состояние STA_SCO_OFF после выключения телефонной гарнитуры bluetooth.
        /// </summary>
        public bool BluetoothIncallWaitSCO { get; set; }

        // Установки контроля средней скорости

        /// <summary>
        /// Не использовать измерение средней скорости или включить при следующем запуске или включить немедленно.
        /// Возможные значения: AVGSPEED_MODE_OFF, AVGSPEED_MODE_ON и AVGSPEED_MODE_IMMEDIATE.
        /// </summary>
        public int AvgSpeedMode
        { 
            get { return _AvgSpeedMode; } 
            set
            {
                _AvgSpeedMode = value;
                // An out-of-range mode becomes 1, not 0.
                if (_AvgSpeedMode < 0 || _AvgSpeedMode > 2)
                    _AvgSpeedMode = 1;
            } 
        }

        /// <summary>
        /// Включать кникание уведомлений о камерах на участке измерения средней скорости.
        /// </summary>
        public bool AvgSpeedBeeper { get; set; }

        /// <summary>
        /// Остановить измерение средней скорости на ближайшем посту со знаком смены ограничения скорости.
        /// </summary>
        public bool AvgSpeedOnlyLegalSpeed { get; set; }

        /// <summary>
        /// Обрабатывать белые знаки отмены ограничений IGO4 как точки отсчёта
        /// измерения средней скорости.
        /// </summary>
        public bool TreatIGO4AsSectionStart { get; set; }

        // Установки для контроля превышения скорости

        /// <summary>
        /// Значение допуска (индекса поправочного коэффициента) в MaxSpeedTolerancesBefore[] перед знаком ограничения скорости.
        /// </summary>
        public int MaxSpeedToleranceBeforeIndex { get; set; }

        /// <summary>
        /// Значение допуска перед знаком ограничения скорости.
        /// </summary>
        public double MaxSpeedToleranceBefore 
        { 
            get 
            {
                // An index outside the table falls back to entry 0, which means no tolerance.
                // Index 12 gives 20 and index 3 gives 3.
                if (MaxSpeedToleranceBeforeIndex >= 0 && MaxSpeedToleranceBeforeIndex < MaxSpeedTolerancesBefore.Length)
                    return MaxSpeedTolerancesBefore[MaxSpeedToleranceBeforeIndex];
                return MaxSpeedTolerancesBefore[0];
            } 
        }

        /// <summary>
        /// Отсечка значений допусков после и до знака ограничения скорости.
        /// Обязательно [50d..150d].
        /// </summary>
        public double MaxSpeedToleranceBoundary { get; set; }

        /// <summary>
        /// Процент допуска скорости после знака ограничения скорости.
        /// </summary>
        public double MaxSpeedToleranceAfter { get; set; }

        /// <summary>
        /// Включить контроль превышения скорости.
        /// </summary>
        public bool MaxSpeedExcessControl { get; set; }

        /// <summary>
        /// Предупреждающий сигнал каждый раз, когда детектируется превышение скорости (true) или в момент перехода 
        /// через границу допуска (false).
        /// </summary>
        public bool MaxSpeedExcessAggressiveControl { get; set; }

        // Звук, воспроизводимый при превышении скорости.
        public string MaxSpeedExcessSound { get; set; }
        
        /// <summary>
        /// Включить предупреждение о смене максимальной скорости.
        /// Предупреждает о разнице в максимальной скорости текущего и следующего участков.
        /// </summary>
        public bool MaxSpeedChangeAlerts { get; set; }

        /// <summary>
        /// Предупреждать, если текущая скорость ниже номинальной и ниже выбранной, но разница
        /// между скоростями текущей секции и следующей больше указанной.
        /// Обязательно [-20..20].
        /// </summary>
        public double MaxSpeedChangeRelativeSpeed { get; set; }

        /// <summary>
        /// Уведомления не выводятся, если максимальная скорость на участке меньше указанной.
        /// Обязательно [20..70].
        /// </summary>
        public double MaxSpeedChangeMinimumSpeed { get; set; }

        /// <summary>
        /// Показывать найденные знаки ограничения скорости на карте.
        /// </summary>
        public bool MaxSpeedShowOnMap { get; set; }

        /// <summary>
        /// Если true, включается информация из дополнительных источников уведомлений.
        /// </summary>
        public bool AdditionalHints { get; set; }

        /// <summary>
        /// Провайдер GPS.
        /// </summary>
        public int LocationProvider { get; private set; }

        /// <summary>
        /// True only when the provider index is 1, so it depends on the order of the
        /// appSettingsLocationProvider resource array.
        /// </summary>
        public bool UseFusedLocationProvider { get { return LocationProvider == 1; } }

        /// <summary>
        /// Приложение, которое будет запущено вместе с оповитилкой ЦОДД.
        /// </summary>
        public int AutorunApp { get; private set; }

        /// <summary>
        /// Возвращает true, если устройство зарегистрировано в одной из постсоветских стран.
        /// </summary>
        public static bool IsExUSSR
        {
            // A region is matched against ExUSSR only after passing through
            // RegionSystemBase.SafeRegionCode.
            get { return Array.IndexOf(ExUSSR, RegionSystemBase.SafeRegionCode(DeviceRegion)) >= 0; }
        }

        /// <summary>
        /// Возвращает рекомендуемый уровень масштаба для указанной страны.
        /// </summary>
        /// <param name="region"></param>
        /// <returns></returns>
        public static float DefaultBetterZoom(string region)
        {
            // Regions not listed get 15, the same value as MAP_BETTER_ZOOM. Both results lie
            // inside the MapZoom range.
            switch (region)
            {
                case "FR":
                case "BE":
                case "ES":
                case "CZ":
                case "SK":
                    return 14f;
                default:
                    return 15f;
            }
        }

        #endregion Public members

        #region Private members

        /// <summary>
        /// MapZoom enforces these bounds. The better zoom is also Load's fallback when the zoom key
        /// is missing.
        /// </summary>
        private const float MAP_BETTER_ZOOM = 15f;
        private const float MAP_MAX_ZOOM = 21f;
        private const float MAP_MIN_ZOOM = 1f;

        private int _Units;
        private int _NoRegionalRestriction;
        private int _MapLightTheme;
        private int _MapDarkTheme;
        private int _FloatingWidgetContent;
        private int _SpeedometerScaleRange;
        private long _VoiceSilence;
        private int _AvgSpeedMode;
        /// <summary>
        /// This index selects from FloatingWidgetSizes, so 3 gives 1.25f. Resource positions must
        /// stay below that table's seven entries.
        /// </summary>
        private int _FloatingWidgetSizeIndex = 3;
        private int _FloatingWidgetTheme = 2;
        private float _MapZoom;
        private int _MapMode;
        /// <summary>
        /// The field starts at 2, which is 0.7f, until Load or SetDefaultSettings sets the usual
        /// index 5, which is 1.0f. Indices come from resource-array positions, so that array must
        /// not be longer than PopupSizes' nine entries.
        /// </summary>
        private int _PopupsSizeIndex = 2;
        private int _SpeedometerTheme = 2;
        private float _VoiceRate = 1f;
        private float _VoicePitch = 1f;
        private float _VoiceVolume = 1f;
        private float _SoundVolume = 1f;
        private int _BeeperFrequency = 500;
        private float _BeeperVolume = 1f;
        private int _BeeperInterval = 3;
        private float _VoiceChannelVolume = 0.5f;
        private float _SecondaryChannelVolume = 0.5f;
        private OnceDisplayed _OnceDisplayed;

        // Коэффициенты соотношения между номинальной и текущей скоростью.
        private static readonly double[] MaxSpeedTolerancesBefore = new double[]
        {
            0d,  // Равно 
            1d,  // +1 км/ч
            2d,  // +2 км/ч
            3d,  // +3 км/ч
            4d,  // +4 км/ч
            5d,  // +5 км/ч
            6d,  // +6 км/ч
            7d,  // +7 км/ч
            8d,  // +8 км/ч
            9d,  // +9 км/ч
            10d, // +10 км/ч
            19d, // +19 км/ч
            20d  // +20 км/ч
        };

        // Масштаб текста плавающего виджета.
        private static readonly float[] FloatingWidgetSizes = new float[]
        {
            0.75f,
            1.0f,
            1.1f,
            1.25f,
            1.5f,
            1.75f,
            2.0f
        };

        // Масштабы окон предупреждений
        private static readonly float[] PopupSizes = new float[]
        {
            0.5f,
            0.6f,
            0.7f,
            0.8f,
            0.9f,
            1.0f,
            1.1f,
            1.25f,
            1.5f
        };

        /// <summary>
        /// -1 means no migration has run in this instance.
        /// </summary>
        public int UpdatedFromVersion { get; private set; } = -1;
        /// <summary>
        /// Two-letter region codes checked by IsExUSSR.
        /// </summary>
        private static readonly string[] ExUSSR = new string[] 
        { 
            "RU", // Russian Federation
            "BY", // Republic of Belarus
            "KZ", // Republic of Kazakhstan
            "AM", // Republic of Armenia
            "GE", // Republic of Georgia
            "AZ", // Republic of Azerbaijan
            "MD", // Moldova
            "UZ", // Republic of Uzbekistan
            "KG", // Kyrgyz Republic
            "TM", // Turkmenistan
            "TJ"  // Republic of Tajikistan
        };
        #endregion

        /// <summary>
        /// Nothing is loaded here. Fields hold only their initialisers, and DialogValues and
        /// CurrentContext stay null until set.
        /// </summary>
        public AppSettings()
        {
        }

        #region API

        /// <summary>
        /// Returns the label for the current index of a dialog-backed setting, or null for any
        /// other key. The index is used directly as a list position, so DialogValues must already
        /// hold a list for the key, in the same order as the resource values the index came from.
        /// </summary>
        public string FormatDialogValue(string key)
        {
            string result;
            switch (key)
            {
                case PREFERENCES_KEY_UNITS:
                    result = DialogValues[PREFERENCES_KEY_UNITS][_Units].Label;
                    break;
                case PREFERENCES_KEY_LOOK_POPUPS_SIZE:
                    result = DialogValues[PREFERENCES_KEY_LOOK_POPUPS_SIZE][_PopupsSizeIndex].Label;
                    break;
                case PREFERENCES_KEY_LOOK_FLOATING_WIDGET_CONTENT:
                    result = DialogValues[PREFERENCES_KEY_LOOK_FLOATING_WIDGET_CONTENT][_FloatingWidgetContent].Label;
                    break;
                case PREFERENCES_KEY_LOOK_FLOATING_WIDGET_SIZE:
                    result = DialogValues[PREFERENCES_KEY_LOOK_FLOATING_WIDGET_SIZE][_FloatingWidgetSizeIndex].Label;
                    break;
                case PREFERENCES_KEY_LOOK_FLOATING_WIDGET_THEME:
                    result = DialogValues[PREFERENCES_KEY_LOOK_FLOATING_WIDGET_THEME][_FloatingWidgetTheme].Label;
                    break;
                case PREFERENCES_KEY_LOOK_SPEEDOMETER_SCALE_RANGE:
                    result = DialogValues[PREFERENCES_KEY_LOOK_SPEEDOMETER_SCALE_RANGE][_SpeedometerScaleRange].Label;
                    break;
                case PREFERENCES_KEY_LOOK_SPEEDOMETER_THEME:
                    result = DialogValues[PREFERENCES_KEY_LOOK_SPEEDOMETER_THEME][_SpeedometerTheme].Label;
                    break;
                case PREFERENCES_KEY_LOOK_MAP_LIGHT_THEME:
                    result = DialogValues[PREFERENCES_KEY_LOOK_MAP_LIGHT_THEME][_MapLightTheme].Label;
                    break;
                case PREFERENCES_KEY_LOOK_MAP_DARK_THEME:
                    result = DialogValues[PREFERENCES_KEY_LOOK_MAP_DARK_THEME][_MapDarkTheme].Label;
                    break;
                case PREFERENCES_KEY_LOCATION_PROVIDER:
                    result = DialogValues[PREFERENCES_KEY_LOCATION_PROVIDER][LocationProvider].Label;
                    break;
                case PREFERENCES_KEY_AUTORUN_APP:
                    result = DialogValues[PREFERENCES_KEY_AUTORUN_APP][AutorunApp].Label;
                    break;
                default:
                    result = null;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Возвращает текст (текст из конфигурационного файла), подготовляемый для вывода
        /// в окне Вы уже настроили... после вызова IAppSettings.SetDialogValueAndFormat(...),
        /// или IAppSettings.GetOnceDisplayedText(...)
        /// </summary>
        /// <param name="key">Ключ преференций</param>
        /// <param name="val">Выбранный элемент</param>
        /// <returns></returns>
        public string GetOnceDisplayedText(string key, string val)
        {
            if(DialogValues.TryGetValue(key,out var values))
            {
                // Matching is ordinal string equality, and with duplicate values the first entry
                // wins.
                int sInd = values.FindIndex(v => v.Value == val);
                if(sInd >= 0)
                {
                    return values[sInd].OnceDisplayedText;
                }
            }
            return null;
        }

        /// <summary>
        /// Регистрация изменения значения DialogValues[key], 
        /// которое возвращает код элемента в масстиве DialogValues[key] ставшим активным.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public string SetDialogValueAndFormat(string key, string val)
        {
            // Stores the position of val in DialogValues[key] as the new index and returns its
            // label. Only the in-memory field changes; nothing is written to preferences. An
            // unmatched val falls back per key: popups size 5, floating widget content 1, location
            // provider 1, everything else 0.
            int cInd;
            switch (key)
            {
                case PREFERENCES_KEY_UNITS:
                    cInd = DialogValues[PREFERENCES_KEY_UNITS].FindIndex(v => v.Value == val);
                    _Units = cInd >= 0 ? cInd : 0;
                    return DialogValues[PREFERENCES_KEY_UNITS][_Units].Label;
                case PREFERENCES_KEY_LOOK_POPUPS_SIZE:
                    cInd = DialogValues[PREFERENCES_KEY_LOOK_POPUPS_SIZE].FindIndex(v => v.Value == val);
                    _PopupsSizeIndex = cInd >= 0 ? cInd : 5;
                    return DialogValues[PREFERENCES_KEY_LOOK_POPUPS_SIZE][_PopupsSizeIndex].Label;
                case PREFERENCES_KEY_LOOK_FLOATING_WIDGET_CONTENT:
                    cInd = DialogValues[PREFERENCES_KEY_LOOK_FLOATING_WIDGET_CONTENT].FindIndex(v => v.Value == val);
                    _FloatingWidgetContent = cInd >= 0 ? cInd : 1;
                    return DialogValues[PREFERENCES_KEY_LOOK_FLOATING_WIDGET_CONTENT][_FloatingWidgetContent].Label;
                case PREFERENCES_KEY_LOOK_FLOATING_WIDGET_SIZE:
                    cInd = DialogValues[PREFERENCES_KEY_LOOK_FLOATING_WIDGET_SIZE].FindIndex(v => v.Value == val);
                    _FloatingWidgetSizeIndex = cInd >= 0 ? cInd : 0;
                    return DialogValues[PREFERENCES_KEY_LOOK_FLOATING_WIDGET_SIZE][_FloatingWidgetSizeIndex].Label;
                case PREFERENCES_KEY_LOOK_FLOATING_WIDGET_THEME:
                    cInd = DialogValues[PREFERENCES_KEY_LOOK_FLOATING_WIDGET_THEME].FindIndex(v => v.Value == val);
                    _FloatingWidgetTheme = cInd >= 0 ? cInd : 0;
                    return DialogValues[PREFERENCES_KEY_LOOK_FLOATING_WIDGET_THEME][_FloatingWidgetTheme].Label;
                case PREFERENCES_KEY_LOOK_SPEEDOMETER_SCALE_RANGE:
                    cInd = DialogValues[PREFERENCES_KEY_LOOK_SPEEDOMETER_SCALE_RANGE].FindIndex(v => v.Value == val);
                    _SpeedometerScaleRange = cInd >= 0 ? cInd : 0;
                    return DialogValues[PREFERENCES_KEY_LOOK_SPEEDOMETER_SCALE_RANGE][_SpeedometerScaleRange].Label;
                case PREFERENCES_KEY_LOOK_SPEEDOMETER_THEME:
                    cInd = DialogValues[PREFERENCES_KEY_LOOK_SPEEDOMETER_THEME].FindIndex(v => v.Value == val);
                    _SpeedometerTheme = cInd >= 0 ? cInd : 0;
                    return DialogValues[PREFERENCES_KEY_LOOK_SPEEDOMETER_THEME][_SpeedometerTheme].Label;
                case PREFERENCES_KEY_LOOK_MAP_LIGHT_THEME:
                    cInd = DialogValues[PREFERENCES_KEY_LOOK_MAP_LIGHT_THEME].FindIndex(v => v.Value == val);
                    _MapLightTheme = cInd >= 0 ? cInd : 0;
                    return DialogValues[PREFERENCES_KEY_LOOK_MAP_LIGHT_THEME][_MapLightTheme].Label;
                case PREFERENCES_KEY_LOOK_MAP_DARK_THEME:
                    cInd = DialogValues[PREFERENCES_KEY_LOOK_MAP_DARK_THEME].FindIndex(v => v.Value == val);
                    _MapDarkTheme = cInd >= 0 ? cInd : 0;
                    return DialogValues[PREFERENCES_KEY_LOOK_MAP_DARK_THEME][_MapDarkTheme].Label;
                case PREFERENCES_KEY_LOCATION_PROVIDER:
                    cInd = DialogValues[PREFERENCES_KEY_LOCATION_PROVIDER].FindIndex(v => v.Value == val);
                    LocationProvider = cInd >= 0 ? cInd : 1;
                    return DialogValues[PREFERENCES_KEY_LOCATION_PROVIDER][LocationProvider].Label;
                case PREFERENCES_KEY_AUTORUN_APP:
                    cInd = DialogValues[PREFERENCES_KEY_AUTORUN_APP].FindIndex(v => v.Value == val);
                    AutorunApp = cInd >= 0 ? cInd : 0;
                    return DialogValues[PREFERENCES_KEY_AUTORUN_APP][AutorunApp].Label;
            }
            return null;
        }

        /// <summary>
        /// Pairs values and labels by position from two string-array resources. Entries past the
        /// shorter array are dropped. The result is null, not an empty list, when either array is
        /// null or the shorter one is empty. Every pair shares the same one-time text.
        /// </summary>
        public List<ValueLabelPair> CreateValueLabelList(int valuesId, int labelsId, int onceDisplayedTextId = -1)
        {
            var values = CurrentContext.Resources.GetStringArray(valuesId);
            if (values == null) return null;

            var labels = CurrentContext.Resources.GetStringArray(labelsId);
            if (labels == null) return null;

            // Only a positive id loads a one-time text; 0 and the default -1 both mean none.
            var onceDisplayedText = onceDisplayedTextId > 0 
                ? CurrentContext.Resources.GetString(onceDisplayedTextId) 
                : null;

            int sizeValues = values.Length;
            int sizeLabels = labels.Length;

            if (sizeLabels > sizeValues)
                sizeLabels = sizeValues;

            List<ValueLabelPair> list = sizeLabels > 0 ? new List<ValueLabelPair>(sizeLabels) : null;
            for (int i = 0; i < sizeLabels; i++)
            {
                list.Add(new ValueLabelPair(values[i], labels[i], onceDisplayedText));
            }
            return list;
        }
        /// <summary>
        /// Re-reads one boolean key after it changes elsewhere. Unknown keys and non-boolean keys
        /// leave every property unchanged. The missing-key defaults here are separate from Load's.
        /// </summary>
        public void UpdateSettingValue(string key)
        {
            ISharedPreferences pref = PreferenceManager.GetDefaultSharedPreferences(CurrentContext);

            switch (key)
            {
                case PREFERENCES_KEY_SCREEN_KEEP_ON:
                    ScreenKeepOn = pref.GetBoolean(key, true);
                    break;
                case PREFERENCES_KEY_SCREEN_POPUPS_ON:
                    ScreenWakeUpByPopups = pref.GetBoolean(key, false);
                    break;
                case PREFERENCES_KEY_SCREEN_NOTIFICATIONS:
                    ScreenNotifications = pref.GetBoolean(key, false);
                    break;
                case PREFERENCES_KEY_LOOK_FLOATING_WIDGET_USE:
                    UseFloatingWidget = pref.GetBoolean(key, true);
                    break;
                case PREFERENCES_KEY_LOOK_SPEEDOMETER_SCALE_SHOW:
                    SpeedometerScaleShow = pref.GetBoolean(key, true);
                    break;
                case PREFERENCES_KEY_AUDIO_GAIN_FOCUS:
                    GainAudioFocus = pref.GetBoolean(key, true);
                    break;
                case PREFERENCES_KEY_AUDIO_MUTE_ON_CALL:
                    MuteOnCall = pref.GetBoolean(key, true);
                    break;
                case PREFERENCES_KEY_REALTIME_USE:
                    UseRealtimeAlerts = pref.GetBoolean(key, true);
                    break;
                case PREFERENCES_KEY_ADDITIONAL_HINTS:
                    AdditionalHints = pref.GetBoolean(key, false);
                    break;
                case PREFERENCES_KEY_CHECK_PERMISSIONS:
                    CheckPermissionsOnStart = pref.GetBoolean(key, true);
                    break;
                case PREFERENCES_KEY_LOOK_MAP_AUTO_ZOOM:
                    MapAutoZoom = pref.GetBoolean(key, false);
                    break;
                case PREFERENCES_KEY_LOOK_MAP_FOLLOWME_SETS_ZOOM:
                    MapFollowMeSetsZoom = pref.GetBoolean(key, true);
                    break;
                case PREFERENCES_KEY_LOOK_MAP_STANDARD_CURSOR:
                    MapStandardCursor = pref.GetBoolean(key, false);
                    break;
                case PREFERENCES_KEY_LOOK_POPUPS_COLORED:
                    ColorPopups = pref.GetBoolean(key, true);
                    break;
            }
        }

        /// <summary>
        /// Устанавливает базовую поправку к уставке скорости для спидометра устройства.
        /// Эта поправка учитывается в режимах контроля скоростей.
        /// </summary>
        /// <param name="region"></param>
        /// <returns></returns>
        public static double DefaultToleranceMargin1Speed(string region)
        {
            // Results are in km/h; the GB and US values are converted from mph. A null or unlisted
            // region falls to the default case and gets 0.
            switch (region)
            {
                    // Франция, Бельгия: +/- 3 км/ч
                case "FR":
                case "BE":
                    return 3.0;

                    // Британия, США: +/- 2 мили/ч
                case "GB":
                case "US":
                    return 2.0 * 1.609344; // 3.218688 км/ч

                    // Россия: +20 км/ч, -0 км/ч
                case "RU":
                    return 20.0;

                    // Белоруссия: +10 км/ч
                case "BY":	// Belarus
                case "GE":	// Georgia
                case "KZ":	// Kazakhstan
                case "AZ":	// Azerbaijan
                    return 10.0;

                    // Испания, Бразилия: +5 км/ч
                case "BR":
                case "ES":
                    return 5.0;

                default:
                    return 0.0;
            }
        }

        /// <summary>
        /// Устанавливает базовую отн. поправку на показания скорости спидометра устройства
        /// (или уставки амплитуды), которая учитывается в режимах контроля скорости
        /// (как страховку).
        /// </summary>
        /// <param name="region"></param>
        /// <returns></returns>
        public static double DefaultToleranceMargin2Percent(string region)
        {
            // The result is a fraction of speed, so at 100 km/h, 0.05 is 5 km/h. A null or
            // unlisted region gets 0.
            switch (region)
            {
                case "FR":
                case "BE":
                    return 0.03;
                    
                    case "ES":
                case "BR":
                    return 0.05; // +/- 5%

                    default:
                    return 0.0;
            }
        }

        // Устанавляивает базовое значение, определяющее режим использования поправок в скорости.
        public static int DefaultToleranceUsage(string region)
        {
            // Results lie in 0..3, the range Load accepts for ToleranceUsage; unlisted regions get
            // 0.
            switch (region)
            {
                    // Франция, Бельгия
                case "BE": 
                case "FR":
                    return 2;

                case "BY":	// Belarus
                case "RU":	// Russian Federation
                case "KZ":	// Kazakhstan
                case "AZ":  // Azerbaijan
                case "GE":  // Georgia
                    return 3;

                default:
                    return 0;
            }
        }

        /// <summary>
        /// Clears the installation marker so the next SetDefaultSettings call treats the store as a
        /// first launch, and UpdateNewVersionSettings returns 0 until then. InstallationId in
        /// memory keeps its old value.
        /// </summary>
        public void ResetAppId()
        {
            ISharedPreferences pref = PreferenceManager.GetDefaultSharedPreferences(CurrentContext);
            ISharedPreferencesEditor prefEditor = pref.Edit();

            // In Android SharedPreferences, putting a null string removes the key, which is
            // exactly what the empty-App_ID checks test for.
            prefEditor.PutString(PREFERENCES_KEY_APPID, null);
            prefEditor.PutInt(PREFERENCES_KEY_TICKS_FOR_RATE, 0);
            prefEditor.PutInt(PREFERENCES_KEY_ONCE_DISPLAYED, 0);

            TicksForRateTheApp = 1;
            _OnceDisplayed = OnceDisplayed.Nothing;

            prefEditor.Commit();
        }
        /// <summary>
        /// Stores only the four alert and database flags; other settings need their own Save
        /// methods.
        /// </summary>
        public void SaveOnExit()
        {
            ISharedPreferences pref = PreferenceManager.GetDefaultSharedPreferences(CurrentContext);
            ISharedPreferencesEditor prefEditor = pref.Edit();

            prefEditor.PutBoolean(PREFERENCES_KEY_ALERTS_MEGACITY_USE, UseMegacityMode);
            prefEditor.PutBoolean(PREFERENCES_KEY_ALERTS_TIMETOCAMERA_USE, UseTimeToCamera);
            prefEditor.PutBoolean(PREFERENCES_KEY_ALERTS_SCHEDULES_USE, UseRadarsSchedules);
            prefEditor.PutBoolean(PREFERENCES_KEY_DB_PRIORITY, DatabasePriority);
            prefEditor.Commit();
        }

        /// <summary>
        /// Обеспечивает сохранение в преференциях настроек режима отображения данных на главном экране.
        /// ЭТОТ МЕТОД СЛЕДУЕТ использовать, только если MapView инициализировано и может предоставить
        /// текущий уровень масштаба. В противном случае, следует использовать SetMainViewSettings(bool dashboard).
        /// </summary>
        /// <param name="dashboard"></param>
        /// <param name="zoom"></param>
        public void SaveMainViewSettings(bool dashboard, float zoom)
        {
            // The zoom goes through the MapZoom setter before storing, so an out-of-range zoom
            // such as 25 is stored as 15.
            ISharedPreferences pref = PreferenceManager.GetDefaultSharedPreferences(CurrentContext);
            ISharedPreferencesEditor prefEditor = pref.Edit();

            DashboardMode = dashboard;
            prefEditor.PutBoolean(PREFERENCES_KEY_MODE_DASHBOARD, DashboardMode);
            prefEditor.PutBoolean(PREFERENCES_KEY_MAP_AUTOROTATE, MapAutorotate);
            prefEditor.PutInt(PREFERENCES_KEY_MAP_MODE, _MapMode);
            prefEditor.PutBoolean(PREFERENCES_KEY_LOOK_MAP_AUTO_ZOOM, MapAutoZoom);
            prefEditor.PutBoolean(PREFERENCES_KEY_MAP_TRAFFIC, MapTraffic);
            // A zoom of 0 or less leaves both the stored and the in-memory zoom unchanged.
            if (zoom > 0)
            {
                MapZoom = zoom;
                prefEditor.PutFloat(PREFERENCES_KEY_MAP_ZOOM, _MapZoom);
            }

            prefEditor.Commit();
        }

        /// <summary>
        /// Обеспечивает сохранение в преференциях настроек режима отображения данных на главном экране.
        /// </summary>
        /// <param name="dashboard"></param>
        public void SaveMainViewSettings(bool dashboard)
        {
            // Stores only the dashboard flag; the map settings and zoom keep their stored values.
            ISharedPreferences pref = PreferenceManager.GetDefaultSharedPreferences(CurrentContext);
            ISharedPreferencesEditor prefEditor = pref.Edit();

            DashboardMode = dashboard;
            prefEditor.PutBoolean(PREFERENCES_KEY_MODE_DASHBOARD, DashboardMode);
            prefEditor.Commit();
        }

        /// <summary>
        /// A null name removes the key, and Load then reads null back.
        /// </summary>
        public void SaveSpeechSettings(string voiceName, string voiceDisplayName)
        {
            ISharedPreferences pref = PreferenceManager.GetDefaultSharedPreferences(CurrentContext);
            ISharedPreferencesEditor prefEditor = pref.Edit();

            VoiceName = voiceName;
            prefEditor.PutString(PREFERENCES_KEY_AUDIO_VOICE_NAME, VoiceName);
            VoiceDisplayName = voiceDisplayName;
            prefEditor.PutString(PREFERENCES_KEY_AUDIO_VOICE_DISPLAYNAME, VoiceDisplayName);

            prefEditor.Commit();
        }

        /// <summary>
        /// Volumes are saved by SaveVolumeSettings and the secondary channel by SaveBTSettings;
        /// this method stores neither. Values come from backing fields, so they are the ones the
        /// setters accepted.
        /// </summary>
        public void SaveAudioSettings()
        {
            ISharedPreferences pref = PreferenceManager.GetDefaultSharedPreferences(CurrentContext);
            ISharedPreferencesEditor prefEditor = pref.Edit();

            prefEditor.PutString(PREFERENCES_KEY_AUDIO_VOICE_NAME, VoiceName);
            prefEditor.PutString(PREFERENCES_KEY_AUDIO_VOICE_DISPLAYNAME, VoiceDisplayName);
            prefEditor.PutFloat(PREFERENCES_KEY_AUDIO_VOICE_RATE, _VoiceRate);
            prefEditor.PutFloat(PREFERENCES_KEY_AUDIO_VOICE_PITCH, _VoicePitch);
            prefEditor.PutLong(PREFERENCES_KEY_AUDIO_VOICE_SILENCE, _VoiceSilence);

            prefEditor.PutBoolean(PREFERENCES_KEY_AUDIO_USE_VOICE_CHANNEL, UseVoiceChannel);
            prefEditor.PutFloat(PREFERENCES_KEY_AUDIO_VOICE_CHANNEL_VOLUME, _VoiceChannelVolume);

            prefEditor.PutBoolean(PREFERENCES_KEY_AUDIO_BEEPER_ENABLED, BeeperEnabled);
            prefEditor.PutInt(PREFERENCES_KEY_AUDIO_BEEPER_FREQ, _BeeperFrequency);
            prefEditor.PutInt(PREFERENCES_KEY_AUDIO_BEEPER_INTERVAL, _BeeperInterval);
            prefEditor.PutBoolean(PREFERENCES_KEY_AUDIO_BEEPER_AUTO_INTERVAL, BeeperAutoInterval);
            prefEditor.PutBoolean(PREFERENCES_KEY_AUDIO_BEEPER_PROGRESSIVE, BeeperProgressive);

            prefEditor.Commit();
        }

        public void SaveVolumeSettings()
        {
            ISharedPreferences pref = PreferenceManager.GetDefaultSharedPreferences(CurrentContext);
            ISharedPreferencesEditor prefEditor = pref.Edit();

            prefEditor.PutFloat(PREFERENCES_KEY_AUDIO_VOICE_VOLUME, _VoiceVolume);
            prefEditor.PutFloat(PREFERENCES_KEY_AUDIO_SOUND_VOLUME, _SoundVolume);
            prefEditor.PutFloat(PREFERENCES_KEY_AUDIO_BEEPER_VOLUME, _BeeperVolume);
            prefEditor.Commit();
        }

        public void SaveAvgSpeedSettings()
        {
            ISharedPreferences pref = PreferenceManager.GetDefaultSharedPreferences(CurrentContext);
            ISharedPreferencesEditor prefEditor = pref.Edit();

            prefEditor.PutInt(PREFERENCES_KEY_AVGSPEED_MODE, _AvgSpeedMode);
            prefEditor.PutBoolean(PREFERENCES_KEY_AVGSPEED_BEEPER, AvgSpeedBeeper);
            prefEditor.PutBoolean(PREFERENCES_KEY_AVGSPEED_LEGAL_SPEED, AvgSpeedOnlyLegalSpeed);
            prefEditor.PutBoolean(PREFERENCES_KEY_AVGSPEED_IGO4_AS_START, TreatIGO4AsSectionStart);

            prefEditor.Commit();
        }

        public void SaveBTSettings()
        {
            ISharedPreferences pref = PreferenceManager.GetDefaultSharedPreferences(CurrentContext);
            ISharedPreferencesEditor prefEditor = pref.Edit();

            prefEditor.PutBoolean(PREFERENCES_KEY_AUDIO_SECONDARY_CHANNEL_MANAGE_VOLUME, SecondaryChannelManageVolume);
            prefEditor.PutFloat(PREFERENCES_KEY_AUDIO_SECONDARY_CHANNEL_VOLUME, _SecondaryChannelVolume);
            // The channel is stored as its resource string. An index outside the array is stored
            // as entry 0.
            prefEditor.PutString(PREFERENCES_KEY_AUDIO_SECONDARY_CHANNEL, TextFromIntValue(Resource.Array.appSettingsAudioSecondaryChannelValues, SecondaryAudioChannel, 0));

            prefEditor.PutString(PREFERENCES_KEY_BLUETOOTH_DEVICE, BluetoothDevice);
            prefEditor.PutBoolean(PREFERENCES_KEY_BLUETOOTH_AUTOSTART, BluetoothAutoStart);
            prefEditor.PutBoolean(PREFERENCES_KEY_BLUETOOTH_AUTOSTART_APP, BluetoothAutoStartApp);
            prefEditor.PutBoolean(PREFERENCES_KEY_BLUETOOTH_AUTOSTOP, BluetoothAutoStop);
            prefEditor.PutBoolean(PREFERENCES_KEY_BLUETOOTH_INCALL_MODE, BluetoothIncallMode);
            prefEditor.PutBoolean(PREFERENCES_KEY_BLUETOOTH_INCALL_MUSIC, BluetoothIncallMusic);
            prefEditor.PutBoolean(PREFERENCES_KEY_BLUETOOTH_INCALL_WAIT_SCO, BluetoothIncallWaitSCO);
            prefEditor.PutBoolean(PREFERENCES_KEY_BLUETOOTH_INCALL_WAIT_SCO, BluetoothIncallWaitSCO);

            prefEditor.Commit();
        }

        public void SaveMaxSpeedSettings()
        {
            ISharedPreferences pref = PreferenceManager.GetDefaultSharedPreferences(CurrentContext);
            ISharedPreferencesEditor prefEditor = pref.Edit();

            // The index is stored, not the tolerance value it selects.
            prefEditor.PutInt(PREFERENCES_KEY_SPEEDLIMIT_TOLERANCE_BEFORE, MaxSpeedToleranceBeforeIndex);
            // Doubles are narrowed to float for storage, so 0.03 reads back as about 0.0299999993.
            prefEditor.PutFloat(PREFERENCES_KEY_SPEEDLIMIT_TOLERANCE_BOUNDARY, (float)MaxSpeedToleranceBoundary);
            prefEditor.PutFloat(PREFERENCES_KEY_SPEEDLIMIT_TOLERANCE_AFTER, (float)MaxSpeedToleranceAfter);
            prefEditor.PutBoolean(PREFERENCES_KEY_SPEEDLIMIT_EXCESS_CONTROL, MaxSpeedExcessControl);
            prefEditor.PutBoolean(PREFERENCES_KEY_SPEEDLIMIT_EXCESS_CONTROL_AGGRESSIVE, MaxSpeedExcessAggressiveControl);
            prefEditor.PutString(PREFERENCES_KEY_SPEEDLIMIT_EXCESS_SOUND, MaxSpeedExcessSound);
            prefEditor.PutBoolean(PREFERENCES_KEY_SPEEDLIMIT_CHANGE_ALERTS, MaxSpeedChangeAlerts);
            prefEditor.PutFloat(PREFERENCES_KEY_SPEEDLIMIT_CHANGE_RELSPEED, (float)MaxSpeedChangeRelativeSpeed);
            prefEditor.PutFloat(PREFERENCES_KEY_SPEEDLIMIT_CHANGE_MINSPEED, (float)MaxSpeedChangeMinimumSpeed);
            prefEditor.PutBoolean(PREFERENCES_KEY_SPEEDLIMIT_SHOW_ON_MAP, MaxSpeedShowOnMap);

            prefEditor.Commit();
        }
        
        public void SaveToleranceSettings()
        {
            ISharedPreferences pref = PreferenceManager.GetDefaultSharedPreferences(CurrentContext);
            ISharedPreferencesEditor prefEditor = pref.Edit();

            prefEditor.PutFloat(PREFERENCES_KEY_TOLERANCE_MARGIN1SPEED, (float)ToleranceMargin1Speed);
            prefEditor.PutFloat(PREFERENCES_KEY_TOLERANCE_MARGIN1PERCENT, (float)ToleranceMargin1Percent);
            prefEditor.PutFloat(PREFERENCES_KEY_TOLERANCE_MARGIN2PERCENT, (float)ToleranceMargin2Percent);
            // +infinity cannot round-trip as "no threshold", so it is stored as -1. Load turns any
            // negative value back into +infinity. A finite threshold is narrowed to float.
            prefEditor.PutFloat(PREFERENCES_KEY_TOLERANCE_MARGIN2THRESHOLD, double.IsPositiveInfinity(ToleranceMargin2Threshold) ? -1 : (float)ToleranceMargin2Threshold);
            prefEditor.PutInt(PREFERENCES_KEY_TOLERANCE_USAGE, ToleranceUsage);

            prefEditor.Commit();
        }

        /// <summary>
        /// Writes the flag immediately and keeps memory and store in step.
        /// </summary>
        public void EnableAdditionalHints(bool enabled)
        {
            ISharedPreferences pref = PreferenceManager.GetDefaultSharedPreferences(CurrentContext);
            ISharedPreferencesEditor prefEditor = pref.Edit();

            prefEditor.PutBoolean(PREFERENCES_KEY_ADDITIONAL_HINTS, enabled);
            AdditionalHints = enabled;

            prefEditor.Commit();
        }

        /// <summary>
        /// Increments the stored counter at most once per instance. Afterwards the in-memory value
        /// is -1, which blocks later calls; it is not the new count. For example, a loaded 4 stores
        /// 5 and leaves -1 in memory.
        /// </summary>
        public void IncrementTicksForRateOnce()
        {
            if (TicksForRateTheApp >= 0)
            {
                ISharedPreferences pref = PreferenceManager.GetDefaultSharedPreferences(CurrentContext);
                ISharedPreferencesEditor prefEditor = pref.Edit();

                prefEditor.PutInt(PREFERENCES_KEY_TICKS_FOR_RATE, TicksForRateTheApp + 1);
                // Apply writes asynchronously, unlike the Commit used everywhere else in this
                // class.
                prefEditor.Apply();
                TicksForRateTheApp = -1;
            }
        }
        #endregion

        #region Helpers
        private static string Base64Encode(string plainText)
        {
            byte[] plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(plainTextBytes);
        }

        private static string Base64Decode(string base64EncodedData)
        {
            byte[] base64EncodedBytes = Convert.FromBase64String(base64EncodedData);
            return System.Text.Encoding.UTF8.GetString(base64EncodedBytes);
        }

        /// <summary>
        /// Maps a stored string to its position in a resource string array by exact ordinal match.
        /// A null text, a missing array or an unknown string gives defaultValue. Reordering the
        /// array keeps the stored strings but changes the index each one loads as.
        /// </summary>
        private int IntValueFromText(int valuesId, string text, int defaultValue)
        {
            string[] values = CurrentContext.Resources.GetStringArray(valuesId);
            int result = values != null
                ? Array.FindIndex(values, v => v == text)
                : -1;
            if (result < 0)
                result = defaultValue;
            return result;
        }

        /// <summary>
        /// Maps an index to the string stored for it. An out-of-range index is replaced by
        /// defaultValue, which is not checked, so callers must pass an index valid for that array.
        /// </summary>
        private string TextFromIntValue(int valuesId, int intValue, int defaultValue)
        {
            string[] values = CurrentContext.Resources.GetStringArray(valuesId);
            if (intValue < 0 || intValue >= values.Length)
                intValue = defaultValue;
            return values[intValue];
        }
        #endregion Helpers

        #region Init
        /// <summary>
        /// Applies to stores from before VERSION_AVGSPEEDAUDIOSYS. It turns the average-speed
        /// beeper off for RU only, sets the SCO wait by SDK level, and selects secondary channel
        /// index 1.
        /// </summary>
        private void UpdateVersionPreAvgSpeedControl(ISharedPreferences pref, ISharedPreferencesEditor prefEditor, string region)
        {
            if (region == "RU")
            {
                prefEditor.PutBoolean(PREFERENCES_KEY_AVGSPEED_BEEPER, false);
            }

            // This uses the same SDK rule as new installations: wait for SCO only below API 27.
            prefEditor.PutBoolean(PREFERENCES_KEY_BLUETOOTH_INCALL_WAIT_SCO, (int)Build.VERSION.SdkInt < 27);
            prefEditor.PutString(PREFERENCES_KEY_AUDIO_SECONDARY_CHANNEL, TextFromIntValue(Resource.Array.appSettingsAudioSecondaryChannelValues, 1, 1));
        }

        /// <summary>
        /// Writes the same tolerance defaults as SetDefaultSettings and also updates the in-memory
        /// values, which converts -1 to +infinity after storing it.
        /// </summary>
        private void UpdateVersionPreTolerance(ISharedPreferencesEditor prefEditor, string region)
        {
            ToleranceMargin1Speed = DefaultToleranceMargin1Speed(region);
            prefEditor.PutFloat(PREFERENCES_KEY_TOLERANCE_MARGIN1SPEED, (float)ToleranceMargin1Speed);

            ToleranceMargin1Percent = region == "GB" ? 0.1 : 0.0;
            prefEditor.PutFloat(PREFERENCES_KEY_TOLERANCE_MARGIN1PERCENT, (float)ToleranceMargin1Percent);

            ToleranceMargin2Percent = DefaultToleranceMargin2Percent(region);
            prefEditor.PutFloat(PREFERENCES_KEY_TOLERANCE_MARGIN2PERCENT, (float)ToleranceMargin2Percent);

            ToleranceMargin2Threshold = (region == "FR" || region == "ES" || region == "BE") ? 100.0 : -1.0;
            prefEditor.PutFloat(PREFERENCES_KEY_TOLERANCE_MARGIN2THRESHOLD, (float)ToleranceMargin2Threshold);

            if (ToleranceMargin2Threshold < 0)
                ToleranceMargin2Threshold = double.PositiveInfinity;

            ToleranceUsage = DefaultToleranceUsage(region);
            prefEditor.PutInt(PREFERENCES_KEY_TOLERANCE_USAGE, ToleranceUsage);
        }

        /// <summary>
        /// Above API 30 this selects provider index 1, otherwise 0. Index 1 is also the fallback if
        /// the array is too short.
        /// </summary>
        private void UpdateVersionPreFusedLocation(ISharedPreferencesEditor prefEditor)
        {
            // Выбор провайдера местоположения в зависимости от версии Android (выше API 30).
            int provider = (int)Build.VERSION.SdkInt > 30 
                ? 1 
                : 0;
            
            prefEditor.PutString(PREFERENCES_KEY_LOCATION_PROVIDER, TextFromIntValue(Resource.Array.appSettingsLocationProvider, provider, 1));
        }

        /// <summary>
        /// 0.7 matches the missing-key fallback in Load.
        /// </summary>
        private static void UpdateVersionPreVoiceChannel(ISharedPreferencesEditor prefEditor)
        {
            prefEditor.PutBoolean(PREFERENCES_KEY_AUDIO_USE_VOICE_CHANNEL, false);
            prefEditor.PutFloat(PREFERENCES_KEY_AUDIO_VOICE_CHANNEL_VOLUME, 0.7f);
        }

        private void UpdateVersionPreNetApp(ISharedPreferencesEditor prefEditor)
        {
            prefEditor.PutString(PREFERENCES_KEY_AUTORUN_APP, TextFromIntValue(Resource.Array.appSettingsAutorunApp, 0, 0));
        }

        /// <summary>
        /// This overwrites the user's earlier choice and turns schedules on for every store older
        /// than VERSION_SCHEDULESFIX.
        /// </summary>
        private static void UpdateVersionPreScheduleFix(ISharedPreferencesEditor prefEditor)
        {
            prefEditor.PutBoolean(PREFERENCES_KEY_ALERTS_SCHEDULES_USE, true);
        }

        /// <summary>
        /// Brings settings saved by an older app version up to apkVersion in one batch. It returns
        /// 0 when App_ID is absent or empty, and writes nothing in that case. Otherwise it returns
        /// the version the store was treated as having before this call, even when no step ran.
        /// </summary>
        public int UpdateNewVersionSettings(int apkVersion, string region)
        {
            // Получаем доступ к преференциям
            ISharedPreferences pref = PreferenceManager.GetDefaultSharedPreferences(CurrentContext);

            // Получаем последнюю версию настроек
            int cfgVersion = pref.GetInt(PREFERENCES_KEY_VERSIONCODE, 0);
            int updateCheck;
            // App_ID, not Version_Code, marks that settings were ever initialised. A store without
            // it is left for SetDefaultSettings to fill.
            if (string.IsNullOrEmpty(pref.GetString(PREFERENCES_KEY_APPID, null)))
            {
                // Инициализируем настройки по умолчанию
                updateCheck = 0;
            }
            else if (cfgVersion == 0)
            {
                // Выявлена рассинхронизация версий. Установим база для обновления версии с VERSION_PREMIERE...
                updateCheck = VERSION_PREMIERE;
            }
            else
            {
                updateCheck = cfgVersion;
            }

            // Steps run only for an upgrade. When apkVersion equals or is below the stored
            // version, nothing is written and Version_Code keeps its stored value.
            if (updateCheck != 0 && apkVersion > updateCheck)
            {
                // Существующая версия настроек устарела. Собираемся обновить их...
                ISharedPreferencesEditor prefEditor = pref.Edit();

                // Если версии больше VERSION_AVGSPEEDAUDIOSYS, то обновлять аудиосистему не надо.
                if (updateCheck < VERSION_AVGSPEEDAUDIOSYS)
                    UpdateVersionPreAvgSpeedControl(pref, prefEditor, region);

                // The steps are cumulative and each compares the same starting version. A store at
                // version 50 runs all six steps. A store at 100 runs only the voice-channel,
                // autorun and schedule steps. A store at 122 runs only the schedule step.
                if (updateCheck < VERSION_TOLERANCEANDTIMETOCAMERA)
                    UpdateVersionPreTolerance(prefEditor, region);

                // Провайдер местоположения
                if (updateCheck < VERSION_FUSEDLOCATION)
                    UpdateVersionPreFusedLocation(prefEditor);

                // Добавились параметры для аудиоканала входящего звонка.
                if (updateCheck < VERSION_VOICECHANNEL)
                    UpdateVersionPreVoiceChannel(prefEditor);

                // Параметры автозапуска
                if (updateCheck < VERSION_NETAPP)
                    UpdateVersionPreNetApp(prefEditor);

                // Сохраняем расписания работы постов
                if (updateCheck < VERSION_SCHEDULESFIX)
                    UpdateVersionPreScheduleFix(prefEditor);

                // Version_Code goes into the same editor as the migrated values, so one Commit
                // stores both or neither. If the commit fails, the old version stays and the same
                // steps run again on the next call.
                prefEditor.PutInt(PREFERENCES_KEY_VERSIONCODE, apkVersion);
                prefEditor.Commit();

                // This stays -1 unless a migration batch was actually committed in this instance.
                UpdatedFromVersion = updateCheck;
            }

            return updateCheck;
        }

        private static Guid NewAppId()
        {
            return Guid.NewGuid();
        }

        /// <summary>
        /// Writes the full default set once per installation, with several values chosen by the
        /// region code. It returns false as soon as App_ID is found, and true after writing
        /// everything with a single Commit. Each in-memory property is set next to its stored
        /// value, so the instance is usable after this call without a Load.
        /// </summary>
        public bool SetDefaultSettings(string region)
        {
            // Устанавливаем базовые значения настроек приложения, если запуск - первый.

            ISharedPreferences pref = PreferenceManager.GetDefaultSharedPreferences(CurrentContext);
            string appId = pref.GetString(PREFERENCES_KEY_APPID, null);
            // An existing ID that does not parse as a Guid is replaced and committed on its own.
            // The method still returns false, so the other stored settings keep their values and
            // no defaults are reapplied.
            if (!string.IsNullOrEmpty(appId))
            {
                if(!Guid.TryParse(appId,out var result))
                {
                    InstallationId = NewAppId();
                    ISharedPreferencesEditor pe = pref.Edit();
                    pe.PutString(PREFERENCES_KEY_APPID, InstallationId.ToString());
                    pe.Commit();
                }
                return false;
            }

            // FirstLaunch is set only on this path; nothing in this class sets it back to false.
            FirstLaunch = true;
            ISharedPreferencesEditor prefEditor = pref.Edit();

            TicksForRateTheApp = 0;
            prefEditor.PutInt(PREFERENCES_KEY_TICKS_FOR_RATE, TicksForRateTheApp);

            InstallationId = NewAppId();
            prefEditor.PutString(PREFERENCES_KEY_APPID, InstallationId.ToString());
            Unlocked = false;

            prefEditor.PutBoolean(PREFERENCES_KEY_TP_UNLOCKED, Unlocked);

            // The package version code is a long, but it is narrowed to int because Version_Code
            // is written with PutInt and read with GetInt by VersionCode and
            // UpdateNewVersionSettings.
            long versionCode = AndroidX.Core.Content.PM.PackageInfoCompat.GetLongVersionCode(CurrentContext.PackageManager.GetPackageInfo(CurrentContext.PackageName, 0));
            prefEditor.PutInt(PREFERENCES_KEY_VERSIONCODE, (int)versionCode);

            // US and GB get units index 2 and every other region gets 0. The stored form is the
            // matching string from appSettingsUnitsValues, not the index.
            _Units = (region == "US" || region == "GB") ? 2 : 0;
            prefEditor.PutString(PREFERENCES_KEY_UNITS, TextFromIntValue(Resource.Array.appSettingsUnitsValues, _Units, 0));

            _NoRegionalRestriction = 0;
            prefEditor.PutInt(PREFERENCES_KEY_NO_REGIONAL_RESTRICTION, _NoRegionalRestriction);

            _OnceDisplayed = OnceDisplayed.Nothing;
            prefEditor.PutInt(PREFERENCES_KEY_ONCE_DISPLAYED, (int)_OnceDisplayed);

            DashboardMode = false;
            prefEditor.PutBoolean(PREFERENCES_KEY_MODE_DASHBOARD, DashboardMode);

            ToleranceMargin1Speed = DefaultToleranceMargin1Speed(region);
            prefEditor.PutFloat(PREFERENCES_KEY_TOLERANCE_MARGIN1SPEED, (float)ToleranceMargin1Speed);

            ToleranceMargin1Percent = region == "GB" ? 0.1 : 0.0;
            prefEditor.PutFloat(PREFERENCES_KEY_TOLERANCE_MARGIN1PERCENT, (float)ToleranceMargin1Percent);

            ToleranceMargin2Percent = DefaultToleranceMargin2Percent(region);
            prefEditor.PutFloat(PREFERENCES_KEY_TOLERANCE_MARGIN2PERCENT, (float)ToleranceMargin2Percent);

            ToleranceMargin2Threshold = (region == "FR" || region == "ES" || region == "BE") ? 100.0 : -1.0;
            // The stored -1 stands for "no threshold". It has to be written before the in-memory
            // value becomes +infinity on the next lines. For DE, -1 is stored and +infinity is
            // held; for FR, 100 is both stored and held.
            prefEditor.PutFloat(PREFERENCES_KEY_TOLERANCE_MARGIN2THRESHOLD, (float)ToleranceMargin2Threshold);

            if (ToleranceMargin2Threshold < 0)
                ToleranceMargin2Threshold = double.PositiveInfinity;

            ToleranceUsage = DefaultToleranceUsage(region);
            prefEditor.PutInt(PREFERENCES_KEY_TOLERANCE_USAGE, ToleranceUsage);

            // Устанавливаем значения по умолчанию для отображения камер на карте.
            _MapMode = 2;
            prefEditor.PutInt(PREFERENCES_KEY_MAP_MODE, _MapMode);
            
            MapTraffic = false;
            prefEditor.PutBoolean(PREFERENCES_KEY_MAP_TRAFFIC, MapTraffic);
            
            MapAutorotate = true;
            prefEditor.PutBoolean(PREFERENCES_KEY_MAP_AUTOROTATE, MapAutorotate);
            
            MapAutoZoom = true;
            prefEditor.PutBoolean(PREFERENCES_KEY_LOOK_MAP_AUTO_ZOOM, MapAutoZoom);
            // This assigns the field directly, bypassing the MapZoom range check.
            // DefaultBetterZoom only returns 14 or 15, both inside [1,21].
            _MapZoom = DefaultBetterZoom(region);
            prefEditor.PutFloat(PREFERENCES_KEY_MAP_ZOOM, _MapZoom);
            
            MapFollowMeSetsZoom = true;
            prefEditor.PutBoolean(PREFERENCES_KEY_LOOK_MAP_FOLLOWME_SETS_ZOOM, MapFollowMeSetsZoom);
            
            MapStandardCursor = false;
            prefEditor.PutBoolean(PREFERENCES_KEY_LOOK_MAP_STANDARD_CURSOR, MapStandardCursor);
            
            // Настройки отображения дисплея.
            ScreenKeepOn = true;
            prefEditor.PutBoolean(PREFERENCES_KEY_SCREEN_KEEP_ON, ScreenKeepOn);
            
            ScreenWakeUpByPopups = true;
            prefEditor.PutBoolean(PREFERENCES_KEY_SCREEN_POPUPS_ON, ScreenWakeUpByPopups);

            ScreenNotifications = true;
            prefEditor.PutBoolean(PREFERENCES_KEY_SCREEN_NOTIFICATIONS, ScreenNotifications);
            
            // Параметры базы данных.
            DatabasePriority = true;
            prefEditor.PutBoolean(PREFERENCES_KEY_DB_PRIORITY, DatabasePriority);
            
            // Megacity points are on by default only for RU and GB.
            UseMegacityMode = (region == "RU" || region == "GB");
            prefEditor.PutBoolean(PREFERENCES_KEY_ALERTS_MEGACITY_USE, UseMegacityMode);
            
            UseTimeToCamera = false;
            prefEditor.PutBoolean(PREFERENCES_KEY_ALERTS_TIMETOCAMERA_USE, UseTimeToCamera);
            
            UseRadarsSchedules = true;
            prefEditor.PutBoolean(PREFERENCES_KEY_ALERTS_SCHEDULES_USE, UseRadarsSchedules);
            
            // Параметры плавающего виджета
            UseFloatingWidget = true;
            prefEditor.PutBoolean(PREFERENCES_KEY_LOOK_FLOATING_WIDGET_USE, UseFloatingWidget);
            _FloatingWidgetContent = 0;
            prefEditor.PutString(PREFERENCES_KEY_LOOK_FLOATING_WIDGET_CONTENT, TextFromIntValue(Resource.Array.appSettingsFloatingWidgetContentValues, _FloatingWidgetContent, 0));
            // Index 3 also selects 1.25f from FloatingWidgetSizes, so the resource array of size
            // values and that table must keep the same order.
            _FloatingWidgetSizeIndex = 3; // x1.25
            prefEditor.PutString(PREFERENCES_KEY_LOOK_FLOATING_WIDGET_SIZE, TextFromIntValue(Resource.Array.appSettingsFloatingWidgetSizeValues, _FloatingWidgetSizeIndex, 3));
            _FloatingWidgetTheme = 2;
            prefEditor.PutString(PREFERENCES_KEY_LOOK_FLOATING_WIDGET_THEME, TextFromIntValue(Resource.Array.appSettingsSpeedometerTheme, _FloatingWidgetTheme, 0));

            // Параметры отображения окон предупреждения ЦОДД.
            ColorPopups = true;
            prefEditor.PutBoolean(PREFERENCES_KEY_LOOK_POPUPS_COLORED, ColorPopups);
            // Index 5 selects 1.0f from PopupSizes. Load and SetDialogValueAndFormat fall back to
            // the same index when the stored string is not found.
            _PopupsSizeIndex = 5; // По умолчанию, x1.0
            prefEditor.PutString(PREFERENCES_KEY_LOOK_POPUPS_SIZE, TextFromIntValue(Resource.Array.appSettingsSpeedEventSizeValues, _PopupsSizeIndex, 5));

            // Остальное
            SpeedometerScaleShow = true;
            prefEditor.PutBoolean(PREFERENCES_KEY_LOOK_SPEEDOMETER_SCALE_SHOW, UseFloatingWidget);
            _SpeedometerScaleRange = 1;
            prefEditor.PutString(PREFERENCES_KEY_LOOK_SPEEDOMETER_SCALE_RANGE, TextFromIntValue(Resource.Array.appSettingsSpeedometerScaleRangeValues, _FloatingWidgetSizeIndex, 1));
            _SpeedometerTheme = 2;
            prefEditor.PutString(PREFERENCES_KEY_LOOK_SPEEDOMETER_THEME, TextFromIntValue(Resource.Array.appSettingsSpeedometerTheme, _SpeedometerTheme, 0));

            _MapLightTheme = 1;
            prefEditor.PutString(PREFERENCES_KEY_LOOK_MAP_LIGHT_THEME, TextFromIntValue(Resource.Array.appSettingsMapLightThemeValues, _MapLightTheme, 1));

            _MapDarkTheme = 2;
            prefEditor.PutString(PREFERENCES_KEY_LOOK_MAP_DARK_THEME, TextFromIntValue(Resource.Array.appSettingsMapDarkThemeValues, _MapDarkTheme, 2));

            // Параметры аудиосистемы
            GainAudioFocus = true;
            prefEditor.PutBoolean(PREFERENCES_KEY_AUDIO_GAIN_FOCUS, GainAudioFocus);
            MuteOnCall = true;
            prefEditor.PutBoolean(PREFERENCES_KEY_AUDIO_MUTE_ON_CALL, MuteOnCall);
            // DefaultAudioChannel is never written to preferences; Load assigns the same constant
            // each time.
            DefaultAudioChannel = 2;
            SecondaryAudioChannel = 0;
            // New installations get secondary channel index 0, while migration from before
            // VERSION_AVGSPEEDAUDIOSYS writes index 1.
            prefEditor.PutString(PREFERENCES_KEY_AUDIO_SECONDARY_CHANNEL, TextFromIntValue(Resource.Array.appSettingsAudioSecondaryChannelValues, SecondaryAudioChannel, 0));

            // FR gets 1.1 and every other region 1.2, both inside the 0.5..2 range that VoiceRate
            // accepts.
            _VoiceRate = region == "FR" ? 1.1f : 1.2f;
            prefEditor.PutFloat(PREFERENCES_KEY_AUDIO_VOICE_RATE, _VoiceRate);

            // Only RU gets a raised pitch of 1.2; all others stay at 1.0.
            _VoicePitch = region == "RU" ? 1.2f : 1.0f;
            prefEditor.PutFloat(PREFERENCES_KEY_AUDIO_VOICE_PITCH, _VoicePitch);

            _VoiceSilence = 0L;
            prefEditor.PutLong(PREFERENCES_KEY_AUDIO_VOICE_SILENCE, _VoiceSilence);

            _VoiceVolume = 1.0f;
            prefEditor.PutFloat(PREFERENCES_KEY_AUDIO_VOICE_VOLUME, _VoiceVolume);

            _SoundVolume = 1.0f;
            prefEditor.PutFloat(PREFERENCES_KEY_AUDIO_SOUND_VOLUME, _SoundVolume);

            BeeperEnabled = true;
            prefEditor.PutBoolean(PREFERENCES_KEY_AUDIO_BEEPER_ENABLED, BeeperEnabled);

            // 1000 Hz lies inside the 200..5000 range that BeeperFrequency accepts.
            _BeeperFrequency = 1000;
            prefEditor.PutInt(PREFERENCES_KEY_AUDIO_BEEPER_FREQ, _BeeperFrequency);

            _BeeperVolume = 1;
            prefEditor.PutFloat(PREFERENCES_KEY_AUDIO_BEEPER_VOLUME, _BeeperVolume);

            // FR gets a 6-second interval and the rest 3, both inside the 2..8 range that
            // BeeperInterval accepts.
            _BeeperInterval = region == "FR" ? 6 : 3;
            prefEditor.PutInt(PREFERENCES_KEY_AUDIO_BEEPER_INTERVAL, _BeeperInterval);

            BeeperAutoInterval = true;
            prefEditor.PutBoolean(PREFERENCES_KEY_AUDIO_BEEPER_AUTO_INTERVAL, BeeperAutoInterval);
            BeeperProgressive = true;
            prefEditor.PutBoolean(PREFERENCES_KEY_AUDIO_BEEPER_PROGRESSIVE, BeeperProgressive);

            UseVoiceChannel = false;
            prefEditor.PutBoolean(PREFERENCES_KEY_AUDIO_USE_VOICE_CHANNEL, UseVoiceChannel);

            // New installations get 0.8 here, while the voice-channel migration step and Load's
            // missing-key fallback use 0.7.
            _VoiceChannelVolume = 0.8f;
            prefEditor.PutFloat(PREFERENCES_KEY_AUDIO_VOICE_CHANNEL_VOLUME, _VoiceChannelVolume);

            SecondaryChannelManageVolume = false;
            prefEditor.PutBoolean(PREFERENCES_KEY_AUDIO_SECONDARY_CHANNEL_MANAGE_VOLUME, SecondaryChannelManageVolume);
            _SecondaryChannelVolume = 0.75f;
            prefEditor.PutFloat(PREFERENCES_KEY_AUDIO_SECONDARY_CHANNEL_VOLUME, _SecondaryChannelVolume);

            // Параметры контроля средней скорости
            _AvgSpeedMode = region == "FR" || region == "BE" || region == "RU" || region == "GB" || region == "US" || region == "ES" || region == "CZ" || region == "SK"
                ? 2
                : 1;

            // Mode 2 goes to FR, BE, RU, GB, US, ES, CZ and SK, and mode 1 to every other region.
            // Both values lie in the 0..2 range that AvgSpeedMode accepts.
            prefEditor.PutInt(PREFERENCES_KEY_AVGSPEED_MODE, _AvgSpeedMode);

            // The beeper is on only for mode-2 regions outside FR, RU, GB and US. That leaves BE,
            // ES, CZ and SK: ES gets true, while DE (mode 1) and FR both get false.
            AvgSpeedBeeper = _AvgSpeedMode == 2 && region != "FR" && region != "RU" && region != "GB" && region != "US";
            prefEditor.PutBoolean(PREFERENCES_KEY_AVGSPEED_BEEPER, AvgSpeedBeeper);

            // Stopping at a limit-change post is on for every region except RU and FR.
            AvgSpeedOnlyLegalSpeed = region != "RU" && region != "FR";
            prefEditor.PutBoolean(PREFERENCES_KEY_AVGSPEED_LEGAL_SPEED, AvgSpeedOnlyLegalSpeed);

            // The IGO4 flag is on only for GB and US.
            TreatIGO4AsSectionStart = region == "GB" || region == "US";
            prefEditor.PutBoolean(PREFERENCES_KEY_AVGSPEED_IGO4_AS_START, TreatIGO4AsSectionStart);

            UseRealtimeAlerts = true;
            prefEditor.PutBoolean(PREFERENCES_KEY_REALTIME_USE, UseRealtimeAlerts);

            CheckPermissionsOnStart = true;
            prefEditor.PutBoolean(PREFERENCES_KEY_CHECK_PERMISSIONS, CheckPermissionsOnStart);

            // Параметры Bluetooth
            BluetoothAutoStart = false;
            prefEditor.PutBoolean(PREFERENCES_KEY_BLUETOOTH_AUTOSTART, BluetoothAutoStart);
            BluetoothAutoStartApp = false;
            prefEditor.PutBoolean(PREFERENCES_KEY_BLUETOOTH_AUTOSTART_APP, BluetoothAutoStartApp);
            BluetoothAutoStop = false;
            prefEditor.PutBoolean(PREFERENCES_KEY_BLUETOOTH_AUTOSTOP, BluetoothAutoStop);
            BluetoothIncallMode = false;
            prefEditor.PutBoolean(PREFERENCES_KEY_BLUETOOTH_INCALL_MODE, BluetoothIncallMode);
            BluetoothIncallMusic = false;
            prefEditor.PutBoolean(PREFERENCES_KEY_BLUETOOTH_INCALL_MUSIC, BluetoothIncallMusic);
            // Для Android ниже 8.1 (API 27) включаем ожидание состояния SCO.
            BluetoothIncallWaitSCO = (int)Build.VERSION.SdkInt < 27;
            prefEditor.PutBoolean(PREFERENCES_KEY_BLUETOOTH_INCALL_WAIT_SCO, BluetoothIncallWaitSCO);

            // Параметры контроля превышения скорости
            MaxSpeedToleranceBeforeIndex = region == "RU" ? 12 : 3;
            // The stored value is an index into MaxSpeedTolerancesBefore, not a speed. RU gets
            // index 12, which is +20; others get 3, which is +3.
            prefEditor.PutInt(PREFERENCES_KEY_SPEEDLIMIT_TOLERANCE_BEFORE, MaxSpeedToleranceBeforeIndex);

            // Imperial units get a 66 boundary. Kilometre units get 130 for RU and 100 elsewhere.
            // All three lie in the 50..150 range that Load checks.
            if (_Units != 0)
            {
                MaxSpeedToleranceBoundary = 66.0;
            }
            else
            {
                MaxSpeedToleranceBoundary = region == "RU" ? 130.0 : 100.0;
            }

            prefEditor.PutFloat(PREFERENCES_KEY_SPEEDLIMIT_TOLERANCE_BOUNDARY, (float)MaxSpeedToleranceBoundary);
            // This is a fraction of the limit: 0.02 for miles and 0.03 for kilometres. At a 100
            // km/h limit, 0.03 means 3 km/h. Load accepts 0..0.2.
            MaxSpeedToleranceAfter = _Units != 0 ? 0.02 : 0.03;
            prefEditor.PutFloat(PREFERENCES_KEY_SPEEDLIMIT_TOLERANCE_AFTER, (float)MaxSpeedToleranceAfter);
            MaxSpeedExcessControl = true;
            prefEditor.PutBoolean(PREFERENCES_KEY_SPEEDLIMIT_EXCESS_CONTROL, MaxSpeedExcessControl);
            MaxSpeedExcessAggressiveControl = false;
            prefEditor.PutBoolean(PREFERENCES_KEY_SPEEDLIMIT_EXCESS_CONTROL_AGGRESSIVE, MaxSpeedExcessAggressiveControl);
            MaxSpeedExcessSound = "wineglasshit";
            prefEditor.PutString(PREFERENCES_KEY_SPEEDLIMIT_EXCESS_SOUND, MaxSpeedExcessSound);
            MaxSpeedChangeAlerts = true;
            prefEditor.PutBoolean(PREFERENCES_KEY_SPEEDLIMIT_CHANGE_ALERTS, MaxSpeedChangeAlerts);

            // Imperial units get 5. Kilometre units get 20 for RU and 10 elsewhere. All lie in the
            // -20..20 range Load checks.
            if (_Units != 0)
            {
                MaxSpeedChangeRelativeSpeed = 5.0;
            }
            else
            {
                MaxSpeedChangeRelativeSpeed = region == "RU" ? 20.0 : 10.0;
            }

            prefEditor.PutFloat(PREFERENCES_KEY_SPEEDLIMIT_CHANGE_RELSPEED, (float)MaxSpeedChangeRelativeSpeed);

            // 20 for miles and 30 for kilometres, both inside the 20..70 range Load checks.
            MaxSpeedChangeMinimumSpeed = _Units != 0 ? 20.0 : 30.0;
            prefEditor.PutFloat(PREFERENCES_KEY_SPEEDLIMIT_CHANGE_MINSPEED, (float)MaxSpeedChangeMinimumSpeed);

            MaxSpeedShowOnMap = true;
            prefEditor.PutBoolean(PREFERENCES_KEY_SPEEDLIMIT_SHOW_ON_MAP, MaxSpeedShowOnMap);

            AdditionalHints = region == "RU";
            prefEditor.PutBoolean(PREFERENCES_KEY_ADDITIONAL_HINTS, AdditionalHints);
            // Every new installation gets provider index 1 whatever the SDK level; only the
            // migration step chooses by SDK.
            LocationProvider = 1;

            prefEditor.PutString(PREFERENCES_KEY_LOCATION_PROVIDER, TextFromIntValue(Resource.Array.appSettingsLocationProvider, LocationProvider, 1));

            AutorunApp = 0;
            prefEditor.PutString(PREFERENCES_KEY_AUTORUN_APP, TextFromIntValue(Resource.Array.appSettingsAutorunApp, AutorunApp, 0));

            prefEditor.Commit();

            return true;
        }

        /// <summary>
        /// Reads every setting into memory. Most values go straight into backing fields, so the
        /// property setters' range checks do not run here; only the explicit checks in this method
        /// limit stored values. String-backed settings become indices into their resource arrays,
        /// so the arrays define what each index means.
        /// </summary>
        public void Load()
        {
            ISharedPreferences pref = PreferenceManager.GetDefaultSharedPreferences(CurrentContext);

            string appId = pref.GetString(PREFERENCES_KEY_APPID, null);
            // An absent or unparsable App_ID yields a fresh Guid in memory only, and nothing is
            // written back. SetDefaultSettings is the place where an unparsable ID is replaced and
            // stored.
            if (Guid.TryParse(appId, out var result))
                InstallationId = result;
            else
                InstallationId = Guid.NewGuid();

            TicksForRateTheApp = pref.GetInt(PREFERENCES_KEY_TICKS_FOR_RATE, 0);

            Unlocked = pref.GetBoolean(PREFERENCES_KEY_TP_UNLOCKED, false);

            string prefvalue = pref.GetString(PREFERENCES_KEY_UNITS, null);
            // The stored string is looked up in appSettingsUnitsValues. A missing key or unknown
            // string gives index 0.
            _Units = IntValueFromText(Resource.Array.appSettingsUnitsValues, prefvalue, 0);

            _NoRegionalRestriction = pref.GetInt(PREFERENCES_KEY_NO_REGIONAL_RESTRICTION, 0);

            _OnceDisplayed = (OnceDisplayed)pref.GetInt(PREFERENCES_KEY_ONCE_DISPLAYED, 0);
            DashboardMode = pref.GetBoolean(PREFERENCES_KEY_MODE_DASHBOARD, false);
            ToleranceMargin1Speed = pref.GetFloat(PREFERENCES_KEY_TOLERANCE_MARGIN1SPEED, 0);
            ToleranceMargin1Percent = pref.GetFloat(PREFERENCES_KEY_TOLERANCE_MARGIN1PERCENT, 0);
            ToleranceMargin2Percent = pref.GetFloat(PREFERENCES_KEY_TOLERANCE_MARGIN2PERCENT, 0);
            // A missing key and a stored -1 both become +infinity, so any negative value means "no
            // threshold" in memory.
            ToleranceMargin2Threshold = pref.GetFloat(PREFERENCES_KEY_TOLERANCE_MARGIN2THRESHOLD, -1);
            if (ToleranceMargin2Threshold < 0)
                ToleranceMargin2Threshold = double.PositiveInfinity;

            ToleranceUsage = pref.GetInt(PREFERENCES_KEY_TOLERANCE_USAGE, 0);
            // Anything outside 0..3 falls back to 0, the same value DefaultToleranceUsage gives to
            // unlisted regions.
            if (ToleranceUsage < 0 || ToleranceUsage > 3)
                ToleranceUsage = 0;

            MapTraffic = pref.GetBoolean(PREFERENCES_KEY_MAP_TRAFFIC, false);
            _MapMode = pref.GetInt(PREFERENCES_KEY_MAP_MODE, 2);
            MapAutorotate = pref.GetBoolean(PREFERENCES_KEY_MAP_AUTOROTATE, false);
            _MapZoom = pref.GetFloat(PREFERENCES_KEY_MAP_ZOOM, MAP_BETTER_ZOOM);
            MapAutoZoom = pref.GetBoolean(PREFERENCES_KEY_LOOK_MAP_AUTO_ZOOM, true);
            MapFollowMeSetsZoom = pref.GetBoolean(PREFERENCES_KEY_LOOK_MAP_FOLLOWME_SETS_ZOOM, true);
            MapStandardCursor = pref.GetBoolean(PREFERENCES_KEY_LOOK_MAP_STANDARD_CURSOR, false);

            ScreenKeepOn = pref.GetBoolean(PREFERENCES_KEY_SCREEN_KEEP_ON, true);
            ScreenWakeUpByPopups = pref.GetBoolean(PREFERENCES_KEY_SCREEN_POPUPS_ON, true);
            ScreenNotifications = pref.GetBoolean(PREFERENCES_KEY_SCREEN_NOTIFICATIONS, true);

            DatabasePriority = pref.GetBoolean(PREFERENCES_KEY_DB_PRIORITY, true);
            UseMegacityMode = pref.GetBoolean(PREFERENCES_KEY_ALERTS_MEGACITY_USE, false);
            UseTimeToCamera = pref.GetBoolean(PREFERENCES_KEY_ALERTS_TIMETOCAMERA_USE, false);
            UseRadarsSchedules = pref.GetBoolean(PREFERENCES_KEY_ALERTS_SCHEDULES_USE, true);

            UseFloatingWidget = pref.GetBoolean(PREFERENCES_KEY_LOOK_FLOATING_WIDGET_USE, true);
            prefvalue = pref.GetString(PREFERENCES_KEY_LOOK_FLOATING_WIDGET_CONTENT, null);
            _FloatingWidgetContent = IntValueFromText(Resource.Array.appSettingsFloatingWidgetContentValues, prefvalue, 0);
            prefvalue = pref.GetString(PREFERENCES_KEY_LOOK_FLOATING_WIDGET_SIZE, null);
            _FloatingWidgetSizeIndex = IntValueFromText(Resource.Array.appSettingsFloatingWidgetSizeValues, prefvalue, 3);
            prefvalue = pref.GetString(PREFERENCES_KEY_LOOK_FLOATING_WIDGET_THEME, null);
            _FloatingWidgetTheme = IntValueFromText(Resource.Array.appSettingsSpeedometerTheme, prefvalue, 2);

            ColorPopups = pref.GetBoolean(PREFERENCES_KEY_LOOK_POPUPS_COLORED, true);
            SpeedometerScaleShow = pref.GetBoolean(PREFERENCES_KEY_LOOK_SPEEDOMETER_SCALE_SHOW, true);
            prefvalue = pref.GetString(PREFERENCES_KEY_LOOK_POPUPS_SIZE, null);
            _PopupsSizeIndex = IntValueFromText(Resource.Array.appSettingsSpeedEventSizeValues, prefvalue, 5);
            prefvalue = pref.GetString(PREFERENCES_KEY_LOOK_SPEEDOMETER_SCALE_RANGE, null);
            _SpeedometerScaleRange = IntValueFromText(Resource.Array.appSettingsSpeedometerScaleRangeValues, prefvalue, 1);
            prefvalue = pref.GetString(PREFERENCES_KEY_LOOK_SPEEDOMETER_THEME, null);
            _SpeedometerTheme = IntValueFromText(Resource.Array.appSettingsSpeedometerTheme, prefvalue, 2);
            prefvalue = pref.GetString(PREFERENCES_KEY_LOOK_MAP_LIGHT_THEME, null);
            _MapLightTheme = IntValueFromText(Resource.Array.appSettingsMapLightThemeValues, prefvalue, 1);
            prefvalue = pref.GetString(PREFERENCES_KEY_LOOK_MAP_DARK_THEME, null);
            _MapDarkTheme = IntValueFromText(Resource.Array.appSettingsMapDarkThemeValues, prefvalue, 2);

            GainAudioFocus = pref.GetBoolean(PREFERENCES_KEY_AUDIO_GAIN_FOCUS, true);
            MuteOnCall = pref.GetBoolean(PREFERENCES_KEY_AUDIO_MUTE_ON_CALL, true);
            DefaultAudioChannel = 2;
            prefvalue = pref.GetString(PREFERENCES_KEY_AUDIO_SECONDARY_CHANNEL, null);
            SecondaryAudioChannel = IntValueFromText(Resource.Array.appSettingsAudioSecondaryChannelValues, prefvalue, 0); 
            // An index beyond 3 is reset to 0, even when the resource array has more entries.
            if(SecondaryAudioChannel < 0 || SecondaryAudioChannel > 3)
            {
                SecondaryAudioChannel = 0;
            }
            VoiceName = pref.GetString(PREFERENCES_KEY_AUDIO_VOICE_NAME, null);
            VoiceDisplayName = pref.GetString(PREFERENCES_KEY_AUDIO_VOICE_DISPLAYNAME, null);
            _VoiceRate = pref.GetFloat(PREFERENCES_KEY_AUDIO_VOICE_RATE, 1.0f);
            _VoicePitch = pref.GetFloat(PREFERENCES_KEY_AUDIO_VOICE_PITCH, 1.0f);
            _VoiceSilence = pref.GetLong(PREFERENCES_KEY_AUDIO_VOICE_SILENCE, 0L);

            _VoiceVolume = pref.GetFloat(PREFERENCES_KEY_AUDIO_VOICE_VOLUME, 1.0f);
            _SoundVolume = pref.GetFloat(PREFERENCES_KEY_AUDIO_SOUND_VOLUME, 1f);

            BeeperEnabled = pref.GetBoolean(PREFERENCES_KEY_AUDIO_BEEPER_ENABLED, true);
            _BeeperFrequency = pref.GetInt(PREFERENCES_KEY_AUDIO_BEEPER_FREQ, 1000);
            _BeeperVolume = pref.GetFloat(PREFERENCES_KEY_AUDIO_BEEPER_VOLUME, 1.0f);
            _BeeperInterval = pref.GetInt(PREFERENCES_KEY_AUDIO_BEEPER_INTERVAL, 4);
            BeeperAutoInterval = pref.GetBoolean(PREFERENCES_KEY_AUDIO_BEEPER_AUTO_INTERVAL, true);
            BeeperProgressive = pref.GetBoolean(PREFERENCES_KEY_AUDIO_BEEPER_PROGRESSIVE, true);

            _VoiceChannelVolume = pref.GetFloat(PREFERENCES_KEY_AUDIO_VOICE_CHANNEL_VOLUME, 0.7f);
            UseVoiceChannel = pref.GetBoolean(PREFERENCES_KEY_AUDIO_USE_VOICE_CHANNEL, false);

            _SecondaryChannelVolume = pref.GetFloat(PREFERENCES_KEY_AUDIO_SECONDARY_CHANNEL_VOLUME, 0.75f);
            SecondaryChannelManageVolume  = pref.GetBoolean(PREFERENCES_KEY_AUDIO_SECONDARY_CHANNEL_MANAGE_VOLUME, false);

            BluetoothDevice = pref.GetString(PREFERENCES_KEY_BLUETOOTH_DEVICE, null);
            BluetoothAutoStart = pref.GetBoolean(PREFERENCES_KEY_BLUETOOTH_AUTOSTART, false);
            BluetoothAutoStartApp = pref.GetBoolean(PREFERENCES_KEY_BLUETOOTH_AUTOSTART_APP, false);
            BluetoothAutoStop = pref.GetBoolean(PREFERENCES_KEY_BLUETOOTH_AUTOSTOP, false);
            BluetoothIncallMode = pref.GetBoolean(PREFERENCES_KEY_BLUETOOTH_INCALL_MODE, false);
            BluetoothIncallMusic = pref.GetBoolean(PREFERENCES_KEY_BLUETOOTH_INCALL_MUSIC, false);
            BluetoothIncallWaitSCO = pref.GetBoolean(PREFERENCES_KEY_BLUETOOTH_INCALL_WAIT_SCO, false);

            _AvgSpeedMode = pref.GetInt(PREFERENCES_KEY_AVGSPEED_MODE, 1);
            AvgSpeedBeeper = pref.GetBoolean(PREFERENCES_KEY_AVGSPEED_BEEPER, false);
            AvgSpeedOnlyLegalSpeed = pref.GetBoolean(PREFERENCES_KEY_AVGSPEED_LEGAL_SPEED, true);
            TreatIGO4AsSectionStart = pref.GetBoolean(PREFERENCES_KEY_AVGSPEED_IGO4_AS_START, false);

            UseRealtimeAlerts = pref.GetBoolean(PREFERENCES_KEY_REALTIME_USE, true);
            AdditionalHints = pref.GetBoolean(PREFERENCES_KEY_ADDITIONAL_HINTS, false);
            CheckPermissionsOnStart = pref.GetBoolean(PREFERENCES_KEY_CHECK_PERMISSIONS, true);

            MaxSpeedToleranceBeforeIndex = pref.GetInt(PREFERENCES_KEY_SPEEDLIMIT_TOLERANCE_BEFORE, 0);
            // _Units must be loaded before this line, because the missing-key fallback depends on
            // it: 66 for miles, 100 for kilometres. The range check afterwards resets to 100
            // whatever the units.
            MaxSpeedToleranceBoundary = pref.GetFloat(PREFERENCES_KEY_SPEEDLIMIT_TOLERANCE_BOUNDARY, _Units != 0 ? 66f : 100f);
            if (MaxSpeedToleranceBoundary < 50.0 || MaxSpeedToleranceBoundary > 150.0)
                MaxSpeedToleranceBoundary = 100.0;

            // Values outside 0..0.2 fall back to 0.03 whatever the units; a missing key gets 0.02
            // for miles or 0.03 for kilometres.
            MaxSpeedToleranceAfter = pref.GetFloat(PREFERENCES_KEY_SPEEDLIMIT_TOLERANCE_AFTER, _Units != 0 ? 0.02f : 0.03f);
            if (MaxSpeedToleranceAfter < 0.0 || MaxSpeedToleranceAfter > 0.2)
                MaxSpeedToleranceAfter = 0.03;
            MaxSpeedExcessControl = pref.GetBoolean(PREFERENCES_KEY_SPEEDLIMIT_EXCESS_CONTROL, true);
            MaxSpeedExcessAggressiveControl = pref.GetBoolean(PREFERENCES_KEY_SPEEDLIMIT_EXCESS_CONTROL_AGGRESSIVE, false);
            MaxSpeedExcessSound = pref.GetString(PREFERENCES_KEY_SPEEDLIMIT_EXCESS_SOUND, "wineglasshit");
            MaxSpeedChangeAlerts = pref.GetBoolean(PREFERENCES_KEY_SPEEDLIMIT_CHANGE_ALERTS, true);
            MaxSpeedChangeRelativeSpeed = pref.GetFloat(PREFERENCES_KEY_SPEEDLIMIT_CHANGE_RELSPEED, _Units != 0 ? 5f : 10f);
            // Negative infinity is let through unchanged. Any other value outside -20..20 is
            // replaced by the units default.
            if (!double.IsNegativeInfinity(MaxSpeedChangeRelativeSpeed))
            {
                if (MaxSpeedChangeRelativeSpeed < -20.0f || MaxSpeedChangeRelativeSpeed > 20.0f)
                    MaxSpeedChangeRelativeSpeed = _Units != 0 ? 5f : 10f;
            }
            if (MaxSpeedChangeMinimumSpeed < 20.0f || MaxSpeedChangeMinimumSpeed > 70.0f)
                MaxSpeedChangeMinimumSpeed = _Units != 0 ? 20.0 : 30.0;

            // The stored value replaces whatever the property held before, and then goes through
            // the 20..70 check.
            MaxSpeedChangeMinimumSpeed = pref.GetFloat(PREFERENCES_KEY_SPEEDLIMIT_CHANGE_MINSPEED, _Units != 0 ? 20f : 30f);
            if (MaxSpeedChangeMinimumSpeed < 20.0f || MaxSpeedChangeMinimumSpeed > 70.0f)
                MaxSpeedChangeMinimumSpeed = _Units != 0 ? 20.0 : 30.0;

            MaxSpeedShowOnMap = pref.GetBoolean(PREFERENCES_KEY_SPEEDLIMIT_SHOW_ON_MAP, true);

            // "fuse" and "none" are used only when the key is missing. They map to an index only
            // if they appear in the resource array; otherwise the fallback indices 1 and 0 apply.
            prefvalue = pref.GetString(PREFERENCES_KEY_LOCATION_PROVIDER, "fuse");
            LocationProvider = IntValueFromText(Resource.Array.appSettingsLocationProvider, prefvalue, 1);

            prefvalue = pref.GetString(PREFERENCES_KEY_AUTORUN_APP, "none");
            AutorunApp = IntValueFromText(Resource.Array.appSettingsAutorunApp, prefvalue, 0);
        }
        #endregion

        #region int/string/bool value retrieval by text key
        /// <summary>
        /// These read raw preference values, with none of the range checks or string-to-index
        /// mapping that Load applies.
        /// </summary>
        public bool GetBooleanValue(string key, bool defValue) => PreferenceManager.GetDefaultSharedPreferences(CurrentContext)
                                                                                    .GetBoolean(key, defValue);

        public int GetIntValue(string key, int defValue) => PreferenceManager.GetDefaultSharedPreferences(CurrentContext)
                                                                .GetInt(key, defValue);

        public string GetStringValue(string key, string defValue) => PreferenceManager.GetDefaultSharedPreferences(CurrentContext)
                                                                    .GetString(key, defValue);
        #endregion
    }
}

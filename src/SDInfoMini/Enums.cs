/*
 * Defines three enums whose members carry Russian display texts in Description attributes, so code
 * that reads DescriptionAttribute can show a label for a raw system value. VideoAvailability pins
 * every member to an explicit number, while DepPolicy and SystemConfiguration count implicitly
 * from 0.
 */
using SDInfoMini;
using System.ComponentModel;

namespace SDInfoMini
{
  /// <summary>
  /// Values run from 1 to 21 with no 0 member, so default(VideoAvailability) or an unlisted raw
  /// value such as 22 still casts without error but matches no named member and has no description.
  /// </summary>
  public enum VideoAvailability
  {
    [Description("Другое")] Other = 1,
    [Description("Неизвестное состояние")] Unknown = 2,
    [Description("Работает")] RunningFullPower = 3,
    [Description("Предупреждения")] Warning = 4,
    [Description("Запущен тест")] InTest = 5,
    [Description("Неприменимо")] NotApplicable = 6,
    [Description("Выключен")] PowerOff = 7,
    [Description("Отключен")] OffLine = 8,
    [Description("Необязательный")] OffDuty = 9,
    [Description("Деградировавший")] Degraded = 10, // 0x0000000A
    [Description("Не установлен")] NotInstalled = 11, // 0x0000000B
    [Description("Ошибка установки")] InstallError = 12, // 0x0000000C
    [Description("Неизвестный режим экономии энергии")] PowerSaveUnknown = 13, // 0x0000000D
    [Description("Низкий режим экономии энергии")] PowerSaveLowPowerMode = 14, // 0x0000000E
    [Description("В режиме сна")] PowerSaveStandby = 15, // 0x0000000F
    [Description("Режим включения/выключения")] PowerCycle = 16, // 0x00000010
    [Description("Предупредение в режиме экономии энергии")] PowerSaveWarning = 17, // 0x00000011
    [Description("На паузе")] Paused = 18, // 0x00000012
    [Description("Не готов")] NotReady = 19, // 0x00000013
    [Description("Не сконфигурирован")] NotConfigured = 20, // 0x00000014
    [Description("Переведён в пассивное состояние")] Quiesced = 21, // 0x00000015
  }
  
  /// <summary>
  /// Members rely on implicit numbering from 0, so a raw policy value 2 maps to OptIn; reordering
  /// members changes that mapping.
  /// </summary>
  public enum DepPolicy
  {
    [Description("Выключено")] AlwaysOff,
    [Description("Включено для всех процессов")] AlwaysOn,
    [Description("Только для системных процессов и служб Windows")] OptIn,
    [Description("Включено для всех процессов, за исключением определенных Администратором")] OptOut,
  }
  
  /// <summary>
  /// Implicit numbering makes StandaloneWorkstation 0 and PrimaryDomainController 5, so a raw value
  /// of 3 maps to MemberServer; inserting or reordering members shifts every later value.
  /// </summary>
  public enum SystemConfiguration
  {
    [Description("Рабочая станция")] StandaloneWorkstation,
    [Description("Рабочая станция в составе домена")] MemberWorkstation,
    [Description("Сервер")] StandaloneServer,
    [Description("Сервер в составе домена")] MemberServer,
    [Description("Резервный контроллер домена")] BackupDomainController,
    [Description("Основной контроллер домена")] PrimaryDomainController,
  }
}

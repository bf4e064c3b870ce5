/*
 * Sets whether an automatic backup runs on exit once a day, once a week, or not at all.
 */
namespace LorbeZo.Local.Infrastructure.Settings;

public enum AutoBackupMode
{
    DailyOnExit,
    WeeklyOnExit,
    Off
}

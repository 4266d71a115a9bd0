/*
 * Carries the name of the changed setting, e.g. "HomeAngle".
 */
namespace Pellefen.Core;

public class SettingChangedEventArgs : EventArgs
{
    public string SettingName { get; }

    public SettingChangedEventArgs(string settingName)
    {
        SettingName = settingName;
    }
}

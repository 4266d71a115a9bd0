namespace Pellefen;

/// <summary>
/// Global application enum for storing the theme to the users settings
/// </summary>
public enum PellefenTheme
{
    /// <summary>
    /// Light is 0 and Dark is 1; add new themes at the end so stored values keep their meaning.
    /// </summary>
    Light,
    Dark
}

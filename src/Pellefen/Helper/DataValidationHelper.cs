using Avalonia.Data;

namespace Pellefen;

/// <summary>
/// Helper menthods to report the error in an UserControl data validation response.
/// </summary>
public static class DataValidationHelper
{
    /// <summary>
    /// Messages come from application resources; a missing key makes the key itself the message.
    /// </summary>
    public static DataValidationException NotANumber()
    {
        return new DataValidationException(DynamicResource.GetString("NotANumber")!);
    }

    public static DataValidationException MustBePositive()
    {
        return new DataValidationException(DynamicResource.GetString("MustBePositive")!);
    }
}

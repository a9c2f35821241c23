namespace Sydaro.Foundations.Core.Api.Settings
{
    /// <summary>
    /// A setting's default value with the inclusive range it may take.
    /// </summary>
    public interface IBoundedDefault<T>
    {
        T DefaultValue { get; }

        T MinimumThreshold { get; }

        T MaximumThreshold { get; }
    }
}

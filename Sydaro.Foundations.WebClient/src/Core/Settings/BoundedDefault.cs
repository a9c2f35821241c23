using Sydaro.Foundations.Core.Api.Settings;

namespace Sydaro.Foundations.Core.Settings
{
    /// <summary>
    /// A setting's default value with the inclusive range it may take.
    /// </summary>
    public class BoundedDefault<T> : IBoundedDefault<T>
    {
        public BoundedDefault(T defaultValue, T minimumThreshold, T maximumThreshold)
        {
            DefaultValue = defaultValue;
            MinimumThreshold = minimumThreshold;
            MaximumThreshold = maximumThreshold;
        }

        public T DefaultValue { get; }

        public T MinimumThreshold { get; }

        public T MaximumThreshold { get; }
    }
}
